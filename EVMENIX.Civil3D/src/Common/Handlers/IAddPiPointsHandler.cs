/*
 * Feature-line handler for PiPoints, with a switch for computing elevations.
 */
namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IAddPiPointsHandler : IFeatureLineHandler
    {
        bool ComputeElevations { get; set; }
    }
}
