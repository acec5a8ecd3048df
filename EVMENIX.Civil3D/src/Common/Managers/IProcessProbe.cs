namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Interface for probing whether a process can be started - allows mocking in tests
    /// Tests can provide custom implementations that simulate success/failure conditions
    /// </summary>
    public interface IProcessProbe
    {
        /// <summary>
        /// Checks whether the given file and arguments could be launched.
        /// </summary>
        bool CanStart(string fileName, string arguments);
    }
}
