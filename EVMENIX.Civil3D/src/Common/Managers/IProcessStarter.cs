using System.Diagnostics;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Interface for starting processes - allows mocking in tests
    /// </summary>
    public interface IProcessStarter
    {
        /// <summary>
        /// Start a process with the specified start information
        /// </summary>
        /// <param name="startInfo">Process start information</param>
        /// <returns>The started process, or null if it failed to start</returns>
        Process Start(ProcessStartInfo startInfo);
    }
}
