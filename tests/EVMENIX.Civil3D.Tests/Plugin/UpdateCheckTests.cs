/*
 * Tests the update check against a local HTTP server whose manifest each test sets, checking
 * whether an update is offered, which path is asked for and how the installer address is built.
 * The server picks a free loopback port and answers requests on a background loop. Tests change
 * Manifest between calls so that one core sees several answers in turn. RecordingUpdateUI keeps
 * the errors and no-update notices, so a silent check can be told apart from one the user asked
 * for. NoLauncher throws if the check tries to schedule or launch anything.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Models;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Plugin;

/// <summary>
/// The update check of the Account tab reads its channel's manifest from the update server and
/// compares the version on offer with the one running.
/// </summary>
public class UpdateCheckTests
{
    [Fact]
    public async Task ANewerVersionOnTheChannelIsAnUpdateAndTheSameVersionIsNone()
    {
        using var server = new ManifestServer();
        var core = NewCore(server.BaseUrl, new RecordingUpdateUI());

        // 1.10.0 is newer than 1.4.2 only when compared as numbers.
        server.Manifest = "{\"version\":\"1.10.0\",\"installerUrl\":\"1.10.0/LORDETEC-Civil3D-1.10.0.exe\",\"sha256\":\"ab\",\"releaseNotes\":\"n\"}";
        UpdateCheckResult newer = await core.CheckForUpdatesAsync("development", "1.4.2", silent: true);

        Assert.True(newer.UpdateAvailable);
        Assert.Equal("1.10.0", newer.LatestVersion);
        // The channel name becomes the first path segment, with latest.json under it.
        Assert.Equal("/development/latest.json", server.LastPath);
        // The manifest's relative installerUrl is resolved under the channel's folder:
        // "1.10.0/LORDETEC-Civil3D-1.10.0.exe" becomes BaseUrl +
        // "/development/1.10.0/LORDETEC-Civil3D-1.10.0.exe".
        Assert.Equal(server.BaseUrl + "/development/1.10.0/LORDETEC-Civil3D-1.10.0.exe", core.LatestUpdateInfo.InstallerUrl);

        server.Manifest = "{\"version\":\"1.4.2\",\"installerUrl\":\"1.4.2/LORDETEC-Civil3D-1.4.2.exe\",\"sha256\":\"cd\"}";
        UpdateCheckResult same = await core.CheckForUpdatesAsync("development", "1.4.2", silent: true);

        Assert.False(same.UpdateAvailable);
        Assert.Equal("1.4.2", same.LatestVersion);
        // A check that finds no update clears the info and identity left by the earlier check that
        // found 1.10.0, so the old offer does not remain.
        Assert.Null(core.LatestUpdateInfo);
        Assert.Null(core.LatestUpdateIdentity);
    }

    [Fact]
    public async Task AManifestThatCannotBeReadIsNoUpdateAndOnlyACheckTheUserAskedForSaysSo()
    {
        using var server = new ManifestServer();
        var ui = new RecordingUpdateUI();
        var core = NewCore(server.BaseUrl, ui);

        // A null manifest makes the server answer 404.
        server.Manifest = null;
        UpdateCheckResult silent = await core.CheckForUpdatesAsync("staging", "1.4.2", silent: true);
        Assert.False(silent.UpdateAvailable);
        // When the manifest cannot be read, LatestVersion is the empty string.
        Assert.Equal(string.Empty, silent.LatestVersion);
        Assert.Empty(ui.Errors);

        UpdateCheckResult asked = await core.CheckForUpdatesAsync("staging", "1.4.2", silent: false);
        Assert.False(asked.UpdateAvailable);
        // The same failure, when the user asked for the check, shows exactly one error.
        Assert.Single(ui.Errors);

        // A version with no installerUrl is not an update, even though 1.4.2 is newer than the
        // running 1.4.1, and it adds a second error.
        server.Manifest = "{\"version\":\"1.4.2\"}";
        UpdateCheckResult noInstaller = await core.CheckForUpdatesAsync("staging", "1.4.1", silent: false);
        Assert.False(noInstaller.UpdateAvailable);
        Assert.Equal(2, ui.Errors.Count);

        server.Manifest = "{\"version\":\"1.4.2\",\"installerUrl\":\"x.exe\"}";
        await core.CheckForUpdatesAsync("staging", "1.4.2", silent: false);
        // With an installer and the same version, a check the user asked for shows the no-update
        // notice with the running version.
        Assert.Equal(new[] { "1.4.2" }, ui.NoUpdatesShownFor);
    }

    /// <summary>
    /// Each core downloads into its own folder, named with a fresh Guid, under the test run's
    /// application data.
    /// </summary>
    private static UpdateManagerCore NewCore(string baseUrl, IUpdateUI ui) =>
        new(new HttpClientDownloader(), ui, new NoLauncher(), new NoLogger(), baseUrl,
            Path.Combine(TestMachine.LocalApplicationData, "update-downloads-" + Guid.NewGuid().ToString("N")), null);

    /// <summary>
    /// Serves the manifest at /&lt;channel&gt;/latest.json on 127.0.0.1; a null manifest answers 404.
    /// </summary>
    private sealed class ManifestServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public ManifestServer()
        {
            // A listener on port 0 lets the system choose a free port. It is stopped so that
            // HttpListener can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // The serving loop runs in the background until the listener is closed.
            _ = ServeAsync();
        }

        public string BaseUrl { get; }

        /// <summary>
        /// Volatile because the serving loop reads this field on another thread while the test
        /// writes it.
        /// </summary>
        public volatile string? Manifest;

        public volatile string? LastPath;

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // If no request comes within 30 seconds, or Dispose closes the listener, the
                    // exception ends the loop.
                    context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
                }
                catch (Exception)
                {
                    return;
                }

                LastPath = context.Request.Url!.AbsolutePath;
                // The manifest is read once, so the status code and the body follow the same value
                // even if the test changes it mid-request.
                string? manifest = Manifest;
                bool found = manifest != null && LastPath.EndsWith("/latest.json", StringComparison.Ordinal);
                context.Response.StatusCode = found ? 200 : 404;
                byte[] body = Encoding.UTF8.GetBytes(found ? manifest! : "not found");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
    }

    private sealed class RecordingUpdateUI : IUpdateUI
    {
        public List<string> Errors { get; } = new();

        public List<string> NoUpdatesShownFor { get; } = new();

        /// <summary>
        /// Answers Cancel, so no download or install follows.
        /// </summary>
        public Task<UpdateInstallChoice> AskInstallChoiceAsync(string version, string releaseNotes) => Task.FromResult(UpdateInstallChoice.Cancel);

        public void ShowDownloadProgress(string version, long downloadedBytes, long? totalBytes) { }

        public void ShowUpdateStatus(string status) { }

        public void ShowNoUpdatesAvailable(string currentVersion) => NoUpdatesShownFor.Add(currentVersion);

        public void ShowError(string message) => Errors.Add(message);

        public void FocusMainWindow() { }

        public void CloseUpdateWindow() { }

        public void ShowInstallScheduled(string version) { }
    }

    private sealed class NoLauncher : IProcessLauncher
    {
        public int CurrentProcessId => Environment.ProcessId;

        public int SchedulePostExitLaunch(string installerPath, UpdateIdentity expectedUpdate, int waitForProcessId, string? scheduledLeaseId = null) =>
            throw new InvalidOperationException("The update check launches nothing.");

        public int ScheduleLaunchAfterProcessesExit(string installerPath, UpdateIdentity expectedUpdate, string[] processNames, string? scheduledLeaseId = null) =>
            throw new InvalidOperationException("The update check launches nothing.");

        public void QuitApplication() => throw new InvalidOperationException("The update check quits nothing.");
    }

    private sealed class NoLogger : IUpdateLogger
    {
        public void LogMessage(string message) { }

        public void LogException(string message, Exception ex) { }

        public void FlushLogBuffer() { }
    }
}
