namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Narrow OS-probe seam for the deferred installer helper. Lets tests
    /// substitute a controllable implementation that reports running PIDs
    /// and proves termination evidence without spawning real processes.
    /// </summary>
    public interface IRunningProcessProbe
    {
        /// <summary>
        /// True when the supplied PID corresponds to a currently running process.
        /// Stale or reused PIDs must be reported as not running so the helper can
        /// skip the wait without stalling.
        /// </summary>
        bool IsProcessRunning(int processId);

        /// <summary>
        /// Best-effort graceful close followed by a bounded kill. Callers must not
        /// swallow possible errors around reading evidence afterwards.
        /// </summary>
        void TerminateProcess(int processId);
    }
}
