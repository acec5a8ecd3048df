/*
 * Drives one update prompt. The caller creates the window, awaits WaitForChoiceAsync for the
 * user's choice, then calls ReportDownloadProgress, ShowStatus, ShowScheduled or ShowFailure as
 * the install goes on. The choice lives in a TaskCompletionSource that settles once: the first
 * TrySetResult wins and later ones do nothing. Closing the window or showing a failure settles it
 * as Cancel if nothing was chosen. In progress-only mode the choice buttons never show, so the
 * task settles only through closing or a failure.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// The update window: asks whether to install a new version (now, or when Civil 3D closes while it
/// is running), then shows download progress, status, the scheduled install or a failure with its
/// diagnostics.
/// </summary>
public partial class DesktopUpdatePromptWindow : Window
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting caller's continuation from running inline
    /// inside a button handler or the Closed event.
    /// </summary>
    private readonly TaskCompletionSource<UpdateInstallChoice> _choice =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by ShowFailure and read again when the log button is clicked.
    /// </summary>
    private string? _installerLogPath;

    /// <param name="progressOnly">True for a window that only reports an install already chosen.</param>
    public DesktopUpdatePromptWindow(string version, string releaseNotes, bool civil3DRunning, bool progressOnly)
    {
        InitializeComponent();
        HeadingText.Text = progressOnly
            ? "Updating LORDETEC to version " + version
            : "LORDETEC version " + version + " is available";
        ReleaseNotesText.Text = releaseNotes ?? string.Empty;
        // The notes block is shown only when there are notes.
        ReleaseNotesText.Visibility = string.IsNullOrWhiteSpace(releaseNotes) ? Visibility.Collapsed : Visibility.Visible;
        // The running-Civil-3D note is never shown in progress-only mode.
        Civil3DRunningText.Visibility = civil3DRunning && !progressOnly ? Visibility.Visible : Visibility.Collapsed;
        // While Civil 3D runs the installer cannot replace the plug-in, so only the deferred
        // install is offered; otherwise only the immediate one.
        InstallNowButton.Visibility = civil3DRunning ? Visibility.Collapsed : Visibility.Visible;
        InstallOnCloseButton.Visibility = civil3DRunning ? Visibility.Visible : Visibility.Collapsed;
        ChoiceButtons.Visibility = progressOnly ? Visibility.Collapsed : Visibility.Visible;
        // Closing by any means settles the choice as Cancel. After a button choice this
        // TrySetResult has no effect.
        Closed += (_, _) => _choice.TrySetResult(UpdateInstallChoice.Cancel);
    }

    /// <summary>
    /// Completes with the button pressed; closing the window means Cancel.
    /// </summary>
    internal Task<UpdateInstallChoice> WaitForChoiceAsync()
    {
        return _choice.Task;
    }

    internal void ReportDownloadProgress(string version, long downloadedBytes, long? totalBytes)
    {
        // Progress replaces the choice buttons. With a positive total the bar shows a percentage
        // capped at 100, so 30 of 40 MB gives 75. With no total, or a total of zero, the bar runs
        // indeterminate.
        ChoiceButtons.Visibility = Visibility.Collapsed;
        DownloadProgress.Visibility = Visibility.Visible;
        if (totalBytes.HasValue && totalBytes.Value > 0)
        {
            DownloadProgress.IsIndeterminate = false;
            DownloadProgress.Maximum = 100;
            DownloadProgress.Value = Math.Min(100d, downloadedBytes * 100d / totalBytes.Value);
        }
        else
        {
            DownloadProgress.IsIndeterminate = true;
        }

        ShowStatus(DescribeProgress(version, downloadedBytes, totalBytes));
    }

    internal void ShowStatus(string status)
    {
        StatusText.Text = status ?? string.Empty;
        // A blank status hides the status line instead of leaving an empty gap.
        StatusText.Visibility = string.IsNullOrWhiteSpace(status) ? Visibility.Collapsed : Visibility.Visible;
    }

    internal void ShowScheduled(string version)
    {
        ChoiceButtons.Visibility = Visibility.Collapsed;
        DownloadProgress.Visibility = Visibility.Collapsed;
        ShowStatus("LORDETEC " + version + " will be installed when Civil 3D closes.");
    }

    /// <summary>
    /// Diagnostics and the installer log are optional; their buttons show only when given.
    /// </summary>
    internal void ShowFailure(string message, string? diagnostics, string? installerLogPath)
    {
        HeadingText.Text = "The LORDETEC update did not complete";
        ChoiceButtons.Visibility = Visibility.Collapsed;
        DownloadProgress.Visibility = Visibility.Collapsed;
        ReleaseNotesText.Visibility = Visibility.Collapsed;
        Civil3DRunningText.Visibility = Visibility.Collapsed;
        ShowStatus(message);
        DiagnosticsText.Text = diagnostics ?? string.Empty;
        DiagnosticsText.Visibility = string.IsNullOrWhiteSpace(diagnostics) ? Visibility.Collapsed : Visibility.Visible;
        CopyDiagnosticsButton.Visibility = DiagnosticsText.Visibility;
        // The path is kept for the click handler, which checks again that the file exists.
        _installerLogPath = installerLogPath;
        // The log button is shown only when the file exists at the moment the failure is shown.
        OpenInstallerLogButton.Visibility = !string.IsNullOrWhiteSpace(installerLogPath) && File.Exists(installerLogPath)
            ? Visibility.Visible
            : Visibility.Collapsed;
        FailureButtons.Visibility = Visibility.Visible;
        // A failure also settles a still-pending choice as Cancel, so a caller waiting on it is
        // released.
        _choice.TrySetResult(UpdateInstallChoice.Cancel);
    }

    /// <summary>
    /// "Downloading 1.4.2: 12.5 of 40.0 MB", or without the total when it is unknown.
    /// </summary>
    internal static string DescribeProgress(string version, long downloadedBytes, long? totalBytes)
    {
        // Uses binary megabytes, so 13,107,200 bytes reads 12.5. Invariant culture keeps the
        // decimal separator a dot whatever the user's locale.
        const double megabyte = 1024d * 1024d;
        var downloaded = (downloadedBytes / megabyte).ToString("0.0", CultureInfo.InvariantCulture);
        return totalBytes.HasValue && totalBytes.Value > 0
            ? "Downloading " + version + ": " + downloaded + " of " + (totalBytes.Value / megabyte).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
            : "Downloading " + version + ": " + downloaded + " MB";
    }

    /// <summary>
    /// The install buttons hide themselves and leave the window open, so it can go on to show
    /// progress or the scheduled install.
    /// </summary>
    private void OnInstallNowClick(object sender, RoutedEventArgs e)
    {
        ChoiceButtons.Visibility = Visibility.Collapsed;
        _choice.TrySetResult(UpdateInstallChoice.InstallNow);
    }

    private void OnInstallOnCloseClick(object sender, RoutedEventArgs e)
    {
        ChoiceButtons.Visibility = Visibility.Collapsed;
        _choice.TrySetResult(UpdateInstallChoice.InstallOnNextClose);
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        // Cancel is settled before closing; the Closed handler's TrySetResult then does nothing.
        _choice.TrySetResult(UpdateInstallChoice.Cancel);
        Close();
    }

    private void OnCopyDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // A clipboard failure (ExternalException) is logged rather than thrown.
            Clipboard.SetText(DiagnosticsText.Text ?? string.Empty);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException)
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] Could not copy diagnostics", ex);
        }
    }

    private void OnOpenInstallerLogClick(object sender, RoutedEventArgs e)
    {
        // The file is checked again because it may have been removed after the failure was shown.
        if (string.IsNullOrWhiteSpace(_installerLogPath) || !File.Exists(_installerLogPath))
        {
            return;
        }

        try
        {
            // The shell opens the log with its associated program. A start failure is only logged.
            Process.Start(new ProcessStartInfo
            {
                FileName = _installerLogPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] Could not open the installer log", ex);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
