namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Interface for launching external processes - allows mocking in tests
    /// </summary>
    public interface IProcessLauncher
    {
        /// <summary>
        /// Current process identifier, exposed for handoff/diagnostic logging.
        /// </summary>
        int CurrentProcessId { get; }

        /// <summary>
        /// Schedule a deferred NSIS launch that runs after the supplied process exits.
        /// Returns the helper process id for auditing; the installer's own GUID-derived
        /// mutex remains the fail-closed same-session single-instance lock.
        /// </summary>
        int SchedulePostExitLaunch(
            string installerPath,
            global::EVMENIX.Models.UpdateIdentity expectedUpdate,
            int waitForProcessId,
            string scheduledLeaseId = null);

        /// <summary>
        /// Schedule a deferred NSIS launch that first waits for any running process
        /// whose image name matches one of the supplied entries before starting the
        /// installer. Empty process-name list degenerates to a zero-grace launch.
        /// </summary>
        int ScheduleLaunchAfterProcessesExit(
            string installerPath,
            global::EVMENIX.Models.UpdateIdentity expectedUpdate,
            string[] processNames,
            string scheduledLeaseId = null);

        /// <summary>
        /// Quit the AutoCAD application
        /// </summary>
        void QuitApplication();
    }
}
