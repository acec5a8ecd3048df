using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Install choice carried from the WPF decision dialog to the orchestrator.
    /// </summary>
    public enum UpdateInstallChoice
    {
        /// <summary>
        /// Cancel means nothing is scheduled.
        /// </summary>
        Cancel,
        InstallNow,
        /// <summary>
        /// Installs after AutoCAD closes, using the deferred launch.
        /// </summary>
        InstallOnNextClose
    }

    /// <summary>
    /// Verifier-owned outcome of UpdateManager.InstallUpdateAsync.
    /// </summary>
    public enum UpdateInstallOutcome
    {
        Succeeded,
        NoUpdateIdentity,
        /// <summary>
        /// Another update has already been scheduled.
        /// </summary>
        AlreadyScheduled,
        Superseded,
        ArtifactMissing,
        /// <summary>
        /// The install was not prepared before it was requested.
        /// </summary>
        NotPrepared
    }

    /// <summary>
    /// Interface for UpdateManager UI operations - allows mocking in tests
    /// Handles all user interface interactions for the update process
    /// </summary>
    public interface IUpdateUI
    {
        /// <summary>
        /// Ask the user whether to install now, on the next AutoCAD close, or cancel.
        /// </summary>
        Task<UpdateInstallChoice> AskInstallChoiceAsync(string version, string releaseNotes);

        /// <summary>
        /// Update download progress display
        /// </summary>
        void ShowDownloadProgress(string version, long downloadedBytes, long? totalBytes);

        /// <summary>
        /// Display update status message
        /// </summary>
        /// <param name="status">Status message to display</param>
        void ShowUpdateStatus(string status);

        /// <summary>
        /// Display that no updates are available
        /// </summary>
        /// <param name="currentVersion">Current installed version</param>
        void ShowNoUpdatesAvailable(string currentVersion);

        /// <summary>
        /// Display error message to user
        /// </summary>
        /// <param name="message">Error message to display</param>
        void ShowError(string message);

        /// <summary>
        /// Bring the host's main AutoCAD window to the foreground after the
        /// update window has closed in use-without-writes mode. No-op outside
        /// the Windows host.
        /// </summary>
        void FocusMainWindow();

        /// <summary>
        /// Close the update window
        /// </summary>
        void CloseUpdateWindow();

        /// <summary>
        /// Display that an installer has been scheduled to run after the host application closes.
        /// </summary>
        void ShowInstallScheduled(string version);
    }
}
