/*
 * Shows the update flow inside Civil 3D. Choices, results and errors appear in blocking message
 * boxes, while download progress and status lines go to the active drawing's command line. The
 * only shared state is the last progress step, which is reset whenever the install question is
 * asked.
 */
using System.Threading.Tasks;
using System.Windows;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// The update flow's screens inside Civil 3D: message boxes for the install choice, the
    /// results and errors, and the command line for download progress and status.
    /// </summary>
    public class CadUpdateUI : IUpdateUI
    {
        private const string Caption = "LORDETEC Update";

        /// <summary>
        /// Progress is written at each tenth of the download (or each 10 MiB when the size is
        /// unknown), not at every block.
        /// </summary>
        private const long UnknownSizeStepBytes = 10L * 1024L * 1024L;

        /// <summary>
        /// The last progress step written to the command line. It starts at -1, so the first step
        /// of a download (step 0) is always written.
        /// </summary>
        private long _lastReportedStep = -1;

        public Task<UpdateInstallChoice> AskInstallChoiceAsync(string version, string releaseNotes)
        {
            // The step is reset here, so a new download's progress starts again from 0% instead of
            // being suppressed by the previous run's last step.
            _lastReportedStep = -1;
            string notes = string.IsNullOrWhiteSpace(releaseNotes) ? string.Empty : "\n\n" + releaseNotes.Trim();
            MessageBoxResult answer = MessageBox.Show(
                "LORDETEC " + version + " is available." + notes +
                "\n\nYes: download it and install now (Civil 3D closes; save your drawings first)." +
                "\nNo: download it and install when Civil 3D closes." +
                "\nCancel: not now.",
                Caption,
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Information);

            // Any result other than Yes or No maps to Cancel, including the box being closed.
            UpdateInstallChoice choice = answer switch
            {
                MessageBoxResult.Yes => UpdateInstallChoice.InstallNow,
                MessageBoxResult.No => UpdateInstallChoice.InstallOnNextClose,
                _ => UpdateInstallChoice.Cancel
            };
            // MessageBox.Show blocks until answered, so the task is already complete when
            // returned.
            return Task.FromResult(choice);
        }

        public void ShowDownloadProgress(string version, long downloadedBytes, long? totalBytes)
        {
            // Multiplying before the integer division keeps precision. For example, 23 MB of 50 MB
            // gives 230 / 50 = 4, shown as 40%. With no usable total, 25 MiB gives step 2 (one
            // step per 10 MiB).
            long step = totalBytes.HasValue && totalBytes.Value > 0
                ? downloadedBytes * 10 / totalBytes.Value
                : downloadedBytes / UnknownSizeStepBytes;
            // Calls within the same step write nothing, which limits output to about one line per
            // step.
            if (step == _lastReportedStep)
            {
                return;
            }

            _lastReportedStep = step;
            // The percentage is printed in tens because it comes from the step. With an unknown
            // size, the whole MiB count is shown.
            string progress = totalBytes.HasValue && totalBytes.Value > 0
                ? (step * 10) + "%"
                : (downloadedBytes / (1024 * 1024)) + " MiB";
            WriteToCommandLine("Downloading LORDETEC " + version + ": " + progress);
        }

        public void ShowUpdateStatus(string status)
        {
            WriteToCommandLine(status);
        }

        public void ShowNoUpdatesAvailable(string currentVersion)
        {
            MessageBox.Show(
                "You are on the latest version (" + currentVersion + ").",
                Caption,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        public void ShowError(string message)
        {
            MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void FocusMainWindow()
        {
            // This does nothing when there is no main window.
            AcadApplication.MainWindow?.Focus();
        }

        /// <summary>
        /// The message boxes close themselves, so no window is left to close.
        /// </summary>
        public void CloseUpdateWindow()
        {
        }

        public void ShowInstallScheduled(string version)
        {
            MessageBox.Show(
                "LORDETEC " + version + " is downloaded and will be installed when Civil 3D closes.",
                Caption,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private static void WriteToCommandLine(string message)
        {
            // With no active drawing or editor, the message is dropped without an error.
            AcadApplication.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage("\n[LORDETEC] " + message);
        }
    }
}
