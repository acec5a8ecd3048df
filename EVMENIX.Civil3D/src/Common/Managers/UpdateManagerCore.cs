/*
 * Drives an update through three calls that must come in order. CheckForUpdatesAsync reads the
 * channel manifest and records the offered update and its identity. DownloadAndPrepareUpdateAsync
 * takes that identity back, asks how to install, downloads the installer to a partial file and
 * checks its SHA-256 before keeping it. InstallPreparedUpdateAsync checks the kept file again and
 * hands it to the launcher to run after the host exits. Each later step goes ahead only while the
 * identity it is given still matches the one recorded by the last check. The offered, prepared and
 * scheduled state is shared across the calls and changed under one lock, while prompts, downloads
 * and hashing run outside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using EVMENIX.Models;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// The update flow without its host: reads the channel's manifest
    /// (<c>&lt;endpointBaseUrl&gt;/&lt;channel&gt;/latest.json</c>, see <see cref="UpdateInfo"/>),
    /// compares its version with the running one, asks the user how to install, downloads and
    /// verifies the installer, and schedules it to run after the host closes. The downloader, the
    /// screens, the installer launcher and the logger are handed in, so tests can replace them.
    /// </summary>
    public class UpdateManagerCore
    {
        /// <summary>
        /// Last segment of every manifest address; BuildManifestUrl appends it after the channel.
        /// </summary>
        public const string ManifestFileName = "latest.json";

        private readonly IHttpDownloader _downloader;
        private readonly IUpdateUI _ui;
        private readonly IProcessLauncher _installer;
        private readonly IUpdateLogger _logger;
        /// <summary>
        /// Stored trimmed and without a trailing slash. Empty means no server is configured, and
        /// every check is then skipped.
        /// </summary>
        private readonly string _endpointBaseUrl;
        /// <summary>
        /// Holds both the verified installers and the partial .part file of a download in progress;
        /// the folder is created on each download.
        /// </summary>
        private readonly string _pendingDownloadsDir;
        /// <summary>
        /// Only true changes behaviour: the prompt is skipped and the choice becomes
        /// InstallOnNextClose, so a forced silent update never quits the host itself.
        /// </summary>
        private readonly bool? _forceInstallerSilent;
        /// <summary>
        /// Guards the latest, prepared and scheduled fields as a group, so a check cannot replace
        /// the offered update in the middle of a prepare or install decision.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// Set only after a download whose hash matched. Together with the path and the choice, it
        /// names the one installer InstallPreparedUpdateAsync may schedule.
        /// </summary>
        private UpdateIdentity _preparedUpdate;
        private string _preparedInstallerPath;
        private UpdateInstallChoice _preparedChoice;
        /// <summary>
        /// Set once the launcher accepted the installer and never cleared, not even by
        /// ResetUpdateState. From then on, both prepare and install answer AlreadyScheduled.
        /// </summary>
        private UpdateIdentity _scheduledUpdate;

        /// <summary>
        /// <paramref name="forceInstallerSilent"/> true installs without asking, when the host
        /// closes; null or false asks the user.
        /// </summary>
        public UpdateManagerCore(
            IHttpDownloader downloader,
            IUpdateUI ui,
            IProcessLauncher installer,
            IUpdateLogger logger,
            string endpointBaseUrl,
            string pendingDownloadsDir,
            bool? forceInstallerSilent)
        {
            _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
            _ui = ui ?? throw new ArgumentNullException(nameof(ui));
            _installer = installer ?? throw new ArgumentNullException(nameof(installer));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // A null base becomes empty rather than throwing; CheckForUpdatesAsync treats that as
            // no server configured.
            _endpointBaseUrl = (endpointBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            _pendingDownloadsDir = pendingDownloadsDir ?? throw new ArgumentNullException(nameof(pendingDownloadsDir));
            _forceInstallerSilent = forceInstallerSilent;
        }

        /// <summary>
        /// Raised just before the download begins. OnDownloadEndedOrCancelled is raised from a
        /// finally block, so it follows whether the download succeeds, fails its hash check or
        /// throws.
        /// </summary>
        public event Action DownloadStarted;

        public event Action OnDownloadEndedOrCancelled;

        /// <summary>
        /// The update the last check offered; null when it offered none.
        /// </summary>
        public UpdateInfo LatestUpdateInfo { get; private set; }

        /// <summary>
        /// The identity (version and installer hash) of <see cref="LatestUpdateInfo"/>.
        /// </summary>
        public UpdateIdentity LatestUpdateIdentity { get; private set; }

        /// <summary>
        /// The manifest's address for a channel.
        /// </summary>
        public static string BuildManifestUrl(string endpointBaseUrl, string channel)
        {
            // The channel is escaped so it stays one path segment. For example, channel "pre
            // release" gives <base>/pre%20release/latest.json, and a null channel leaves an empty
            // segment.
            return (endpointBaseUrl ?? string.Empty).Trim().TrimEnd('/') + "/" + Uri.EscapeDataString(channel ?? string.Empty) + "/" + ManifestFileName;
        }

        /// <summary>
        /// Reads the channel's manifest. A server that cannot be read or answers nonsense gives "no
        /// update". When not <paramref name="silent"/>, "no update" and errors are shown to the
        /// user; an update found is only reported, the prompt comes with
        /// <see cref="DownloadAndPrepareUpdateAsync"/>.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync(string channel, string currentVersion, bool silent)
        {
            // Gives the same result as a failed check, but tells the user nothing even when the
            // check is not silent.
            if (string.IsNullOrEmpty(_endpointBaseUrl))
            {
                _logger.LogMessage("Update check skipped: no update server is configured.");
                return new UpdateCheckResult(false, string.Empty);
            }

            string manifestUrl = BuildManifestUrl(_endpointBaseUrl, channel);
            UpdateInfo info;
            // Only the exception kinds listed in the filter count as a failed check; any other
            // exception propagates to the caller.
            try
            {
                _logger.LogMessage($"Checking for updates: {manifestUrl} (running {currentVersion})");
                string json = await _downloader.GetStringAsync(manifestUrl);
                info = JsonConvert.DeserializeObject<UpdateInfo>(json);
                // A manifest that deserializes to null, such as the JSON text null, or that has no
                // version, is handled like an unreadable one through the InvalidDataException.
                if (info == null || string.IsNullOrWhiteSpace(info.Version))
                {
                    throw new InvalidDataException("The update manifest names no version.");
                }

                // A relative installer address is resolved against the manifest's own address. An
                // empty address throws InvalidDataException and a malformed one throws
                // UriFormatException; both count as a failed check.
                info.InstallerUrl = ResolveInstallerUrl(manifestUrl, info.InstallerUrl);
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException
                || ex is TaskCanceledException
                || ex is JsonException
                || ex is InvalidDataException
                || ex is UriFormatException
                || ex is IOException)
            {
                // A failed check leaves LatestUpdateInfo and LatestUpdateIdentity as the previous
                // check left them.
                _logger.LogException($"Update check failed: {manifestUrl}", ex);
                if (!silent)
                {
                    _ui.ShowError("Could not check for updates: " + ex.Message);
                }

                return new UpdateCheckResult(false, string.Empty);
            }

            // Only a strictly newer server version counts. An equal version gives 0 and an older
            // one gives a negative number, so an older server version is never offered.
            bool available = CompareVersions(info.Version, currentVersion) > 0;
            lock (_stateLock)
            {
                // Both are cleared when nothing newer is offered, so DownloadAndPrepareUpdateAsync
                // then answers Superseded for any identity from an earlier check.
                LatestUpdateInfo = available ? info : null;
                LatestUpdateIdentity = available ? new UpdateIdentity(info.Version, info.Sha256) : null;
            }

            _logger.LogMessage(available
                ? $"Update available: {info.Version} (running {currentVersion})"
                : $"No update: the server offers {info.Version}, running {currentVersion}");
            if (!available && !silent)
            {
                _ui.ShowNoUpdatesAvailable(currentVersion);
            }

            // The returned version is trimmed, while the stored UpdateInfo keeps the manifest's
            // text unchanged.
            return new UpdateCheckResult(available, info.Version.Trim());
        }

        /// <summary>
        /// Asks how to install <paramref name="expectedUpdate"/> (unless forced silent), then
        /// downloads its installer into the pending downloads folder and checks its SHA-256.
        /// Cancel gives <see cref="UpdateInstallOutcome.NotPrepared"/>.
        /// </summary>
        public async Task<UpdateInstallOutcome> DownloadAndPrepareUpdateAsync(UpdateIdentity expectedUpdate)
        {
            UpdateInfo info;
            lock (_stateLock)
            {
                // The guards run in this order: a null identity wins over an install already
                // scheduled, and both win over a superseded identity.
                if (expectedUpdate == null)
                {
                    return UpdateInstallOutcome.NoUpdateIdentity;
                }

                if (_scheduledUpdate != null)
                {
                    return UpdateInstallOutcome.AlreadyScheduled;
                }

                // Only the identity from the latest check is accepted. After ResetUpdateState, or
                // after a check that found nothing, LatestUpdateInfo is null and every request
                // answers Superseded.
                if (!expectedUpdate.Equals(LatestUpdateIdentity) || LatestUpdateInfo == null)
                {
                    return UpdateInstallOutcome.Superseded;
                }

                // Copied under the lock, so the rest of the method works on this manifest even if
                // a new check replaces it meanwhile.
                info = LatestUpdateInfo;
            }

            // The prompt runs outside the lock, so a check can finish while the user decides.
            // InstallPreparedUpdateAsync compares the stored identity with the latest one again.
            UpdateInstallChoice choice = _forceInstallerSilent == true
                ? UpdateInstallChoice.InstallOnNextClose
                : await _ui.AskInstallChoiceAsync(expectedUpdate.Version, info.ReleaseNotes ?? string.Empty);
            // Cancelling prepares nothing and leaves any earlier prepared download in place.
            if (choice == UpdateInstallChoice.Cancel)
            {
                _logger.LogMessage($"Update {expectedUpdate.Version} declined by the user.");
                _ui.CloseUpdateWindow();
                return UpdateInstallOutcome.NotPrepared;
            }

            // The download goes to the final name plus .part, so an unverified or broken file
            // never sits under the installer's name.
            string installerPath = Path.Combine(_pendingDownloadsDir, BuildInstallerFileName(expectedUpdate.Version, info.InstallerUrl));
            string partialPath = installerPath + ".part";
            DownloadStarted?.Invoke();
            try
            {
                Directory.CreateDirectory(_pendingDownloadsDir);
                _logger.LogMessage($"Downloading update {expectedUpdate.Version} from {info.InstallerUrl}");
                await _downloader.DownloadFileAsync(
                    info.InstallerUrl,
                    partialPath,
                    (downloaded, total) => _ui.ShowDownloadProgress(expectedUpdate.Version, downloaded, total));

                // ComputeFileSha256 gives lowercase hex and the comparison is ordinal, so the
                // published value matches only when written in lowercase hex. An empty published
                // hash skips the check entirely.
                string actualHash = ComputeFileSha256(partialPath);
                if (!string.IsNullOrEmpty(expectedUpdate.Sha256)
                    && !string.Equals(actualHash, expectedUpdate.Sha256, StringComparison.Ordinal))
                {
                    _logger.LogMessage($"Update {expectedUpdate.Version}: installer hash {actualHash} differs from the published {expectedUpdate.Sha256}");
                    TryDelete(partialPath);
                    _ui.ShowError("The downloaded update does not match the published one and was discarded.");
                    return UpdateInstallOutcome.ArtifactMissing;
                }

                // The rename happens only after verification and replaces any earlier file of the
                // same name, such as an installer from an earlier prepare of this version.
                File.Move(partialPath, installerPath, overwrite: true);
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException
                || ex is TaskCanceledException
                || ex is IOException
                || ex is UnauthorizedAccessException
                || ex is UriFormatException
                || ex is ArgumentException)
            {
                // Each listed failure, including a cancelled request, removes the partial file and
                // ends as ArtifactMissing. Other exception kinds propagate, and the finally block
                // still raises OnDownloadEndedOrCancelled.
                _logger.LogException($"Update {expectedUpdate.Version}: download failed", ex);
                TryDelete(partialPath);
                _ui.ShowError("The update could not be downloaded: " + ex.Message);
                return UpdateInstallOutcome.ArtifactMissing;
            }
            finally
            {
                OnDownloadEndedOrCancelled?.Invoke();
            }

            lock (_stateLock)
            {
                // Stored only once the file is verified and in place. All three fields are written
                // together, so they always describe one download.
                _preparedUpdate = expectedUpdate;
                _preparedInstallerPath = installerPath;
                _preparedChoice = choice;
            }

            _ui.ShowUpdateStatus($"Update {expectedUpdate.Version} is downloaded.");
            _logger.LogMessage($"Update {expectedUpdate.Version} prepared: {installerPath}");
            return UpdateInstallOutcome.Succeeded;
        }

        /// <summary>
        /// Schedules the prepared installer of <paramref name="expectedUpdate"/> to run once the
        /// host has exited, after checking it is still the latest update and its file is intact.
        /// "Install now" then closes the host; "on next close" tells the user it is scheduled.
        /// </summary>
        public Task<UpdateInstallOutcome> InstallPreparedUpdateAsync(UpdateIdentity expectedUpdate)
        {
            string installerPath;
            UpdateInstallChoice choice;
            lock (_stateLock)
            {
                // The guards match those of DownloadAndPrepareUpdateAsync, but NotPrepared is
                // tested before Superseded. An identity that was never downloaded therefore
                // answers NotPrepared even if a newer check replaced it.
                if (expectedUpdate == null)
                {
                    return Task.FromResult(UpdateInstallOutcome.NoUpdateIdentity);
                }

                if (_scheduledUpdate != null)
                {
                    return Task.FromResult(UpdateInstallOutcome.AlreadyScheduled);
                }

                if (_preparedUpdate == null || !_preparedUpdate.Equals(expectedUpdate))
                {
                    return Task.FromResult(UpdateInstallOutcome.NotPrepared);
                }

                if (!expectedUpdate.Equals(LatestUpdateIdentity))
                {
                    return Task.FromResult(UpdateInstallOutcome.Superseded);
                }

                installerPath = _preparedInstallerPath;
                choice = _preparedChoice;
            }

            // The file is hashed again because it has sat on disk since preparing; without a
            // published hash, only its presence is checked. The hashing runs outside the lock.
            if (!File.Exists(installerPath)
                || (!string.IsNullOrEmpty(expectedUpdate.Sha256)
                    && !string.Equals(ComputeFileSha256(installerPath), expectedUpdate.Sha256, StringComparison.Ordinal)))
            {
                _logger.LogMessage($"Update {expectedUpdate.Version}: the prepared installer is missing or changed: {installerPath}");
                // Forgets the prepared download, so further install requests answer NotPrepared
                // until DownloadAndPrepareUpdateAsync succeeds again.
                ClearPrepared();
                _ui.ShowError("The downloaded update is missing or was changed; check for updates again.");
                return Task.FromResult(UpdateInstallOutcome.ArtifactMissing);
            }

            try
            {
                // The launcher receives the current process id so it can run the installer after
                // that process exits; its return value is only logged.
                int helperProcessId = _installer.SchedulePostExitLaunch(installerPath, expectedUpdate, _installer.CurrentProcessId);
                // Marked as scheduled only after the launcher returned without throwing, so a
                // failed scheduling can be retried with the same prepared file.
                lock (_stateLock)
                {
                    _scheduledUpdate = expectedUpdate;
                }

                _logger.LogMessage($"Update {expectedUpdate.Version} scheduled after process {_installer.CurrentProcessId} exits (helper {helperProcessId})");
            }
            catch (Exception ex) when (ex is InvalidOperationException
                || ex is System.ComponentModel.Win32Exception
                || ex is IOException
                || ex is ArgumentException
                || ex is UnauthorizedAccessException)
            {
                _logger.LogException($"Update {expectedUpdate.Version}: the installer could not be scheduled", ex);
                _ui.ShowError("The update could not be scheduled: " + ex.Message);
                // Unlike a missing or changed file, a scheduling failure keeps the prepared
                // download.
                return Task.FromResult(UpdateInstallOutcome.NotPrepared);
            }

            // The window is closed and the log buffer flushed before the host is asked to quit, so
            // buffered log lines are written first.
            if (choice == UpdateInstallChoice.InstallNow)
            {
                _ui.CloseUpdateWindow();
                _logger.FlushLogBuffer();
                _installer.QuitApplication();
            }
            else
            {
                _ui.ShowInstallScheduled(expectedUpdate.Version);
                _ui.FocusMainWindow();
            }

            // The method never awaits; every result comes back as an already completed task.
            return Task.FromResult(UpdateInstallOutcome.Succeeded);
        }

        /// <summary>
        /// Forgets the last check and any prepared download, for a new check. An install already
        /// scheduled stays scheduled.
        /// </summary>
        public void ResetUpdateState()
        {
            // Clearing the latest identity makes every identity handed out so far answer
            // Superseded in DownloadAndPrepareUpdateAsync.
            lock (_stateLock)
            {
                LatestUpdateInfo = null;
                LatestUpdateIdentity = null;
            }

            ClearPrepared();
        }

        /// <summary>
        /// Compares dotted versions ("1.4.2", "v1.10.0", "1.4.2-beta" counts as 1.4.2) numerically;
        /// versions that do not parse are compared as text, ignoring case.
        /// </summary>
        internal static int CompareVersions(string left, string right)
        {
            // Both sides must parse to compare as numbers. For example, "1.10.0" against "1.9.0"
            // is then positive. If either side fails to parse, the texts are compared instead,
            // where "1.10.0" sorts before "1.9.0".
            if (TryParseVersion(left, out Version leftVersion) && TryParseVersion(right, out Version rightVersion))
            {
                return leftVersion.CompareTo(rightVersion);
            }

            return string.Compare((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        internal static string ComputeFileSha256(string path)
        {
            // Opening with FileShare.Read lets other readers keep the file open. The call throws
            // if the file is missing or another handle has it open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                // The digest comes back as 64 lowercase hex characters.
                return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            }
        }

        private static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            // TrimStart removes every leading v or V.
            string value = (text ?? string.Empty).Trim().TrimStart('v', 'V');
            // Everything from the first hyphen, plus or space onward is dropped. For example,
            // "v1.4.2-beta" ends as "1.4.2" and compares equal to "1.4.2".
            int suffix = value.IndexOfAny(new[] { '-', '+', ' ' });
            if (suffix >= 0)
            {
                value = value.Substring(0, suffix);
            }

            // Version.TryParse needs at least two parts, so a bare number such as "2" becomes
            // "2.0". Text with other characters is left as it is and fails to parse.
            if (value.Length > 0 && value.All(c => char.IsDigit(c) || c == '.') && !value.Contains('.'))
            {
                value += ".0";
            }

            return Version.TryParse(value, out version);
        }

        private static string ResolveInstallerUrl(string manifestUrl, string installerUrl)
        {
            if (string.IsNullOrWhiteSpace(installerUrl))
            {
                throw new InvalidDataException("The update manifest names no installer.");
            }

            // Standard URI resolution applies: "setup.exe" against a manifest at
            // .../stable/latest.json gives .../stable/setup.exe, and an absolute address replaces
            // the manifest's address entirely.
            return new Uri(new Uri(manifestUrl), installerUrl.Trim()).ToString();
        }

        /// <summary>
        /// The installer's own file name when the address has a usable one, else one built from the
        /// version; never a path.
        /// </summary>
        private static string BuildInstallerFileName(string version, string installerUrl)
        {
            string name = string.Empty;
            try
            {
                // Only the last path segment is kept, so the result cannot point outside the
                // downloads folder. An address ending in a slash gives an empty name.
                name = Path.GetFileName(new Uri(installerUrl).AbsolutePath);
            }
            catch (UriFormatException)
            {
            }

            // Falls back to a fixed pattern around the version when the address gives no usable
            // name. Only letters, digits, dots and hyphens of the version are kept, so "1.4.2
            // beta" becomes "1.4.2beta".
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                string safeVersion = new string(version.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
                name = "LORDETEC-Civil3D-" + safeVersion + "-setup.exe";
            }

            return name;
        }

        private void ClearPrepared()
        {
            lock (_stateLock)
            {
                _preparedUpdate = null;
                _preparedInstallerPath = null;
                // Cancel stands for "no prepared choice".
                _preparedChoice = UpdateInstallChoice.Cancel;
            }
        }

        /// <summary>
        /// A file that cannot be deleted is left behind silently, so the cleanup never replaces the
        /// error being reported.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
    }
}
