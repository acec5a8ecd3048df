namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Interface for AutoCAD application operations - allows mocking in tests
    /// </summary>
    public interface IAutoCADApplication
    {
        /// <summary>
        /// Quit the AutoCAD application
        /// </summary>
        void Quit();
    }
}
