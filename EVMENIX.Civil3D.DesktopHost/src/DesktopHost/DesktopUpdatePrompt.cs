/*
 * Turns the installer's one-shot result file into a user-facing failure message and diagnostics
 * text, and implements the update UI on top of a single prompt window. DesktopUpdateUi keeps that
 * window in a field shared by every method, so progress, status, error and scheduled notices go to
 * whichever window was created last. ShowProgressWindow hands out a consent object that is revoked
 * when its window closes, letting callers see that the user dismissed the progress window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.DesktopHost;

internal static class DesktopUpdateResultStore
{
    /// <summary>
    /// Reads the file and deletes it before parsing, so each result is consumed at most once.
    /// Returns true only when a result parses and its exit code is nonzero. Any read, delete or
    /// parse exception is logged and reported as false with failure left null.
    /// </summary>
    internal static bool TryTakeFailure(out DesktopUpdateFailure failure)
    {
        failure = null;
        string resultPath = GetResultPath();
        if (!File.Exists(resultPath))
        {
            return false;
        }

        try
        {
            string contents = File.ReadAllText(resultPath);
            // Deleting before deserializing means a malformed file is still removed and will not
            // fail again on the next call. If the delete itself throws, the file stays in place.
            File.Delete(resultPath);
            InstallerResult result = JsonConvert.DeserializeObject<InstallerResult>(contents);
            // A JSON literal null, or a missing exitCode that defaults to 0, counts as no failure.
            // The file is already gone in both cases.
            if (result == null || result.ExitCode == 0)
            {
                return false;
            }

            // Precedence runs validation error, then application control block, then launch error,
            // then a generic message. For example, a result with both a validation error and the
            // blocked flag gets the validation summary, while the diagnostics text still lists
            // both.
            string summary;
            if (!string.IsNullOrWhiteSpace(result.ValidationError))
            {
                summary =
                    "LORDETEC refused to start the prepared installer because its final integrity or signature check failed.\n\n" +
                    result.ValidationError;
            }
            else if (result.ApplicationControlBlocked)
            {
                summary =
                    "Your organization’s application control policy blocked the LORDETEC installer. Contact your IT administrator and ask them to allow the LORDETEC installer or its signed publisher.";
                if (!string.IsNullOrWhiteSpace(result.PolicyId))
                {
                    summary = summary + "\n\nPolicy ID: " + result.PolicyId;
                }
            }
            else if (!string.IsNullOrWhiteSpace(result.LaunchError))
            {
                summary = "Windows could not start the LORDETEC installer.\n\n" + result.LaunchError;
            }
            else
            {
                summary =
                    "The installer exited before the update completed. Retry the update or send the diagnostics to LORDETEC support.";
            }

            failure = new DesktopUpdateFailure
            {
                Message = summary,
                Diagnostics = BuildDiagnostics(result),
                InstallerLogPath = result.InstallerLogPath
            };
            return true;
        }
        catch (Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage(
                "[DesktopHost][Update] Failed to read installer result",
                ex);
            return false;
        }
    }

    /// <summary>
    /// Writes one line per field whatever summary was chosen, and substitutes fixed placeholder
    /// text for each null string.
    /// </summary>
    private static string BuildDiagnostics(InstallerResult result)
    {
        return
            "LORDETEC update diagnostics" + Environment.NewLine +
            "Attempted (UTC): " + (result.AttemptedAtUtc ?? "unknown") + Environment.NewLine +
            "Exit code: " + result.ExitCode + Environment.NewLine +
            "Application Control blocked: " + result.ApplicationControlBlocked + Environment.NewLine +
            "Policy ID: " + (result.PolicyId ?? "not reported") + Environment.NewLine +
            "Installer: " + (result.InstallerPath ?? "unknown") + Environment.NewLine +
            "Installer log: " + (result.InstallerLogPath ?? "unknown") + Environment.NewLine +
            "Validation error: " + (result.ValidationError ?? "none") + Environment.NewLine +
            "Launch error: " + (result.LaunchError ?? "none");
    }

    /// <summary>
    /// Resolves to a fixed path under the per-user local application data folder.
    /// </summary>
    private static string GetResultPath()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "LORDETEC", "Civil3D", "Update", "last-update-result.json");
    }

    /// <summary>
    /// Maps the camelCase JSON keys. Absent fields deserialize to null, false or 0.
    /// </summary>
    private sealed class InstallerResult
    {
        [JsonProperty("attemptedAtUtc")]
        public string AttemptedAtUtc { get; set; }

        [JsonProperty("installerPath")]
        public string InstallerPath { get; set; }

        [JsonProperty("installerLogPath")]
        public string InstallerLogPath { get; set; }

        [JsonProperty("exitCode")]
        public int ExitCode { get; set; }

        [JsonProperty("applicationControlBlocked")]
        public bool ApplicationControlBlocked { get; set; }

        [JsonProperty("policyId")]
        public string PolicyId { get; set; }

        [JsonProperty("launchError")]
        public string LaunchError { get; set; }

        [JsonProperty("validationError")]
        public string ValidationError { get; set; }
    }
}

/// <summary>
/// WPF UI for desktop host update prompts and status.
/// </summary>
internal sealed class DesktopUpdateUi : IUpdateUI
{
    /// <summary>
    /// The most recently created window from either ShowProgressWindow or AskInstallChoiceAsync. It
    /// is null after CloseUpdateWindow or after a progress window closes.
    /// </summary>
    private DesktopUpdatePromptWindow? _updateWindow;
    /// <summary>
    /// Set only by ShowProgressWindow, and cleared together with _updateWindow by that window's
    /// Closed handler.
    /// </summary>
    private UpdateInstallConsent? _progressConsent;

    /// <summary>
    /// Reuses a visible window rather than opening a second one. If that window came from
    /// AskInstallChoiceAsync, there is no stored consent, so the caller gets one that is already
    /// revoked.
    /// </summary>
    internal UpdateInstallConsent ShowProgressWindow(string version)
    {
        if (_updateWindow != null && _updateWindow.IsVisible)
        {
            _updateWindow.Activate();
            if (_progressConsent != null)
            {
                return _progressConsent;
            }

            UpdateInstallConsent revokedConsent = new UpdateInstallConsent();
            revokedConsent.Revoke();
            return revokedConsent;
        }

        DesktopUpdatePromptWindow window = new DesktopUpdatePromptWindow(
            version,
            string.Empty,
            false,
            true);
        UpdateInstallConsent consent = new UpdateInstallConsent();
        _progressConsent = consent;
        _updateWindow = window;
        // Revoking here is what signals the caller that the window was dismissed. The fields are
        // cleared only if they still point at this window, so a stale window closing late cannot
        // wipe a newer one.
        window.Closed += (_, _) =>
        {
            consent.Revoke();
            if (ReferenceEquals(_updateWindow, window))
            {
                _updateWindow = null;
                _progressConsent = null;
            }
        };
        window.Show();
        return consent;
    }

    /// <summary>
    /// Checks for running Civil 3D or AutoCAD processes before building the window so it can
    /// reflect that. It then awaits the choice the window produces.
    /// </summary>
    public async Task<UpdateInstallChoice> AskInstallChoiceAsync(string version, string releaseNotes)
    {
        bool civil3DRunning = IsCivil3dRunning();
        _updateWindow = new DesktopUpdatePromptWindow(
            version,
            releaseNotes,
            civil3DRunning,
            false);
        _updateWindow.Show();

        return await _updateWindow.WaitForChoiceAsync();
    }

    public void ShowDownloadProgress(string version, long downloadedBytes, long? totalBytes)
    {
        // Progress is silently dropped when no window exists.
        _updateWindow?.ReportDownloadProgress(version, downloadedBytes, totalBytes);
    }

    public void ShowUpdateStatus(string status)
    {
        _updateWindow?.ShowStatus(status);
    }

    public void ShowNoUpdatesAvailable(string currentVersion)
    {
        MessageBox.Show(
            $"You are already on version {currentVersion}.",
            "LORDETEC Desktop Companion",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Shows the failure inside a visible window. Otherwise it falls back to a modal error box.
    /// </summary>
    public void ShowError(string msg)
    {
        if (_updateWindow != null && _updateWindow.IsVisible)
        {
            _updateWindow.ShowFailure(msg, null, null);
        }
        else
        {
            MessageBox.Show(msg, "LORDETEC Desktop Companion", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shown only in a visible window. With none, the notice is dropped.
    /// </summary>
    public void ShowInstallScheduled(string version)
    {
        if (_updateWindow != null && _updateWindow.IsVisible)
        {
            _updateWindow.ShowScheduled(version);
        }
    }

    public void FocusMainWindow()
    {
    }

    /// <summary>
    /// Closing a progress window also runs its Closed handler, which revokes the consent.
    /// </summary>
    public void CloseUpdateWindow()
    {
        if (_updateWindow != null)
        {
            _updateWindow.Close();
            _updateWindow = null;
        }
    }

    /// <summary>
    /// Matches process names "acad" or "civil3d" case-insensitively. Reading ProcessName can throw
    /// for a process that has already exited, and such processes count as not matching.
    /// </summary>
    private static bool IsCivil3dRunning()
    {
        return Process.GetProcesses().Any(p =>
        {
            try
            {
                return string.Equals(p.ProcessName, "acad", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.ProcessName, "civil3d", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        });
    }
}
