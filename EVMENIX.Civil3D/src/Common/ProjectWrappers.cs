namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Base of the groups of recognised drawing content handed to the layer recognition step, such
    /// as the block lot elements and the surface elements.
    /// </summary>
    public abstract class ProjectWrappers
    {
    }
}
