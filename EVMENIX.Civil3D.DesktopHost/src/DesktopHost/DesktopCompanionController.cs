using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// The companion's core. It runs the crash listener (a detected crash opens the hosted bug-report
/// page with the crash's support bundle; a submitted report finishes the incident, a window closed
/// without one leaves it prompted, so this run does not offer it again), shows the result of a
/// failed update install, keeps the tray icon whose menu opens the bug-report and test-report
/// pages, checks for updates and quits, opens the hosted pages, and carries out the flags the
/// plug-in's DesktopCompanionLauncher passes, at start and when a second launch relays them:
/// <c>--owner-pid &lt;pid&gt;</c> (exit once every owning Civil 3D has exited), <c>--shutdown</c>,
/// <c>--open-testing-files</c> with <c>--civil-year &lt;yyyy&gt;</c>, and <c>--dev-startup</c>.
/// Window work runs on the application's dispatcher; the decisions are plain static methods.
/// </summary>
internal sealed class DesktopCompanionController : IDisposable
{
    internal const string DevStartupFlag = "--dev-startup";
    internal const string OwnerProcessIdFlag = "--owner-pid";
    internal const string ShutdownFlag = "--shutdown";
    internal const string OpenTestingFilesFlag = "--open-testing-files";
    internal const string CivilYearFlag = "--civil-year";
    internal const string BugReportRoute = "bug-report";
    internal const string TestReportRoute = "test-report";
    internal const string TestingFilesRoute = "testing-files";

    private readonly App _app;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DesktopCrashBundleFactory _bundleFactory = new();
    private readonly HashSet<int> _ownerProcessIds = new();
    private readonly Dictionary<int, Process> _ownerProcesses = new();
    private readonly Dictionary<DesktopHostedWindow, DesktopCrashRecord> _crashPrompts = new();
    private readonly Dictionary<string, (DesktopHostedWindow Window, int? CivilYear)> _routeWindows = new(StringComparer.OrdinalIgnoreCase);
    private readonly DesktopUpdateUi _updateUi = new();
    private DesktopCrashListener? _crashListener;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private UpdateManagerCore? _updates;
    private UpdateInstallConsent? _updateConsent;
    private bool _startedWithoutOwner;
    private int _disposed;

    internal DesktopCompanionController(App app)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
    }

    /// <summary>
    /// The companion lives until it is told to stop or its owners exit, not until its last window
    /// closes.
    /// </summary>
    internal void Start(string[] args)
    {
        args ??= Array.Empty<string>();
        _app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _startedWithoutOwner = ReadOwnerProcessId(args) == null;
        WebView2InitLogger.Instance.LogMessage("[DesktopHost] Starting with arguments: " + string.Join(" ", args));

        // A shutdown request that starts the companion finds nothing to stop.
        if (IsShutdownRequest(args))
        {
            RequestShutdown("shutdown requested at start");
            return;
        }

        _ = DesktopSingleInstanceCommandRelay.ListenAsync(OnArgumentsRelayed, _lifetime.Token);
        CreateTrayIcon();
        StartCrashListener();
        ShowPendingUpdateFailure();
        HandleArguments(args);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _lifetime.Cancel();
        _trayIcon?.Dispose();
        _crashListener?.Dispose();
        _crashListener = null;
        foreach (var process in _ownerProcesses.Values)
        {
            process.Dispose();
        }

        _ownerProcesses.Clear();
    }

    internal static bool IsShutdownRequest(IReadOnlyList<string> args)
    {
        return DesktopCommandLine.HasFlag(args, ShutdownFlag);
    }

    internal static bool IsDevStartup(IReadOnlyList<string> args)
    {
        return DesktopCommandLine.HasFlag(args, DevStartupFlag);
    }

    internal static bool IsOpenTestingFilesRequest(IReadOnlyList<string> args)
    {
        return DesktopCommandLine.HasFlag(args, OpenTestingFilesFlag);
    }

    /// <summary>
    /// Null when absent or not a process id.
    /// </summary>
    internal static int? ReadOwnerProcessId(IReadOnlyList<string> args)
    {
        var processId = DesktopCommandLine.GetIntValue(args, OwnerProcessIdFlag);
        return processId > 0 ? processId : null;
    }

    /// <summary>
    /// Null when absent or not a plausible release year.
    /// </summary>
    internal static int? ReadCivilYear(IReadOnlyList<string> args)
    {
        var year = DesktopCommandLine.GetIntValue(args, CivilYearFlag);
        return year is >= 2000 and <= 2100 ? year : null;
    }

    /// <summary>
    /// A shutdown without an owner stops the companion. One from an owner releases that owner, and
    /// the companion stops when no owner is left, unless it was started without one (by the user),
    /// in which case only an ownerless shutdown stops it.
    /// </summary>
    internal static bool ShouldShutDownOnRequest(ISet<int> ownerProcessIds, int? requestingOwner, bool startedWithoutOwner)
    {
        if (!requestingOwner.HasValue)
        {
            ownerProcessIds.Clear();
            return true;
        }

        ownerProcessIds.Remove(requestingOwner.Value);
        return !startedWithoutOwner && ownerProcessIds.Count == 0;
    }

    /// <summary>
    /// True when the exited process was the last owner of a companion started by an owner.
    /// </summary>
    internal static bool ShouldShutDownAfterOwnerExit(ISet<int> ownerProcessIds, int exitedProcessId, bool startedWithoutOwner)
    {
        return ownerProcessIds.Remove(exitedProcessId) && !startedWithoutOwner && ownerProcessIds.Count == 0;
    }

    /// <summary>
    /// Two crash records are one incident when they share the dump or the CER session.
    /// </summary>
    internal static bool IsSameIncident(DesktopCrashRecord first, DesktopCrashRecord second)
    {
        return first != null
            && second != null
            && first.GetAnchorKeys().Intersect(second.GetAnchorKeys(), StringComparer.OrdinalIgnoreCase).Any();
    }

    /// <summary>
    /// An open window of the route is brought forward instead of opening another, except a
    /// testing-files window opened for another Civil 3D release.
    /// </summary>
    internal static bool CanReuseRouteWindow(string route, int? openCivilYear, int? requestedCivilYear)
    {
        return !string.Equals(route, TestingFilesRoute, StringComparison.OrdinalIgnoreCase)
            || openCivilYear == requestedCivilYear;
    }

    internal static string TitleForRoute(string route)
    {
        return route?.Trim('/').ToLowerInvariant() switch
        {
            BugReportRoute => "Report a problem",
            TestReportRoute => "Test report",
            TestingFilesRoute => "Testing files",
            _ => "LORDETEC Desktop Companion"
        };
    }

    /// <summary>
    /// The hosted pages need the configured web UI; without one no page is opened.
    /// </summary>
    internal static bool IsWebUiConfigured()
    {
        return !string.IsNullOrWhiteSpace(EnvironmentManager.Instance.GetUrl());
    }

    /// <summary>
    /// Opens (or brings forward) a hosted page. The bug-report page opened this way carries a
    /// manual support bundle.
    /// </summary>
    internal void ShowHostedRoute(string route, int? civilYear = null)
    {
        if (!IsWebUiConfigured())
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] No web UI address is configured; not opening " + route);
            return;
        }

        if (_routeWindows.TryGetValue(route, out var open))
        {
            if (CanReuseRouteWindow(route, open.CivilYear, civilYear))
            {
                BringForward(open.Window);
                return;
            }

            open.Window.Close();
        }

        try
        {
            var payload = string.Equals(route, BugReportRoute, StringComparison.OrdinalIgnoreCase)
                ? _bundleFactory.CreateManualPayload()
                : null;
            var window = new DesktopHostedWindow(route, TitleForRoute(route), payload, civilYear);
            _routeWindows[route] = (window, civilYear);
            window.Closed += (_, _) =>
            {
                if (_routeWindows.TryGetValue(route, out var current) && ReferenceEquals(current.Window, window))
                {
                    _routeWindows.Remove(route);
                }
            };
            window.Show();
            BringForward(window);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to open hosted route " + route, ex);
        }
    }

    private void HandleArguments(IReadOnlyList<string> args)
    {
        if (IsShutdownRequest(args))
        {
            if (ShouldShutDownOnRequest(_ownerProcessIds, ReadOwnerProcessId(args), _startedWithoutOwner))
            {
                RequestShutdown("shutdown requested");
            }
            else
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Shutdown request released its owner; other owners remain");
            }

            return;
        }

        var ownerProcessId = ReadOwnerProcessId(args);
        if (ownerProcessId.HasValue)
        {
            WatchOwnerProcess(ownerProcessId.Value);
        }

        if (IsDevStartup(args))
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] Started for local development by process " + (ownerProcessId?.ToString() ?? "<unknown>"));
        }

        if (IsOpenTestingFilesRequest(args))
        {
            ShowHostedRoute(TestingFilesRoute, ReadCivilYear(args));
        }
    }

    private void OnArgumentsRelayed(string[] args)
    {
        WebView2InitLogger.Instance.LogMessage("[DesktopHost] Relayed arguments: " + string.Join(" ", args ?? Array.Empty<string>()));
        RunOnDispatcher(() => HandleArguments(args ?? Array.Empty<string>()));
    }

    private void WatchOwnerProcess(int processId)
    {
        if (!_ownerProcessIds.Add(processId))
        {
            return;
        }

        try
        {
            var process = Process.GetProcessById(processId);
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => RunOnDispatcher(() => OnOwnerExited(processId));
            _ownerProcesses[processId] = process;
            if (process.HasExited)
            {
                RunOnDispatcher(() => OnOwnerExited(processId));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The owner is already gone (or cannot be watched, which counts the same).
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] Owner process " + processId + " is not running", ex);
            RunOnDispatcher(() => OnOwnerExited(processId));
        }
    }

    private void OnOwnerExited(int processId)
    {
        if (_ownerProcesses.Remove(processId, out var process))
        {
            process.Dispose();
        }

        if (ShouldShutDownAfterOwnerExit(_ownerProcessIds, processId, _startedWithoutOwner))
        {
            RequestShutdown("owner process " + processId + " exited");
        }
    }

    private void StartCrashListener()
    {
        try
        {
            _crashListener = new DesktopCrashListener(OnCrashDetected);
            _crashListener.CrashRecordEnriched += OnCrashRecordEnriched;
            _crashListener.Start();
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][Crash] Crash listener could not start", ex);
            _crashListener?.Dispose();
            _crashListener = null;
        }
    }

    /// <summary>
    /// Called by the listener off the UI thread; the bundle is built here, the window opened on
    /// the dispatcher. Without a web UI the incident stays in its prompting state for this run, so
    /// it is neither finished nor offered again every poll.
    /// </summary>
    private void OnCrashDetected(DesktopCrashRecord record)
    {
        if (!IsWebUiConfigured())
        {
            WebView2InitLogger.Instance.LogMessage(
                "[DesktopHost][Crash] No web UI address is configured; crash " + record.IdentityHash + " is not shown");
            return;
        }

        var payload = CreateCrashPayload(record);
        RunOnDispatcher(() => ShowCrashBugReport(record, payload));
    }

    private void OnCrashRecordEnriched(DesktopCrashRecord record)
    {
        var payload = CreateCrashPayload(record);
        RunOnDispatcher(() =>
        {
            var prompt = _crashPrompts.FirstOrDefault(entry => IsSameIncident(entry.Value, record));
            if (prompt.Key == null)
            {
                return;
            }

            _crashPrompts[prompt.Key] = record;
            prompt.Key.UpdateBugReportPayload(payload);
        });
    }

    /// <summary>
    /// A bundle that cannot be built still leaves a report to send, with the bundle listed as
    /// missing.
    /// </summary>
    private DesktopBugReportPayload CreateCrashPayload(DesktopCrashRecord record)
    {
        try
        {
            return _bundleFactory.CreatePayload(record);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][Crash] Failed to build crash bundle", ex);
            return new DesktopBugReportPayload
            {
                Prefill = new DesktopBugReportPrefill { Title = "Civil 3D crash detected" },
                Attachments = new List<DesktopHostAttachmentPayload>(),
                AttachmentWarnings = new List<DesktopHostAttachmentMessagePayload>(),
                AttachmentErrors = new List<DesktopHostAttachmentMessagePayload>
                {
                    DesktopHostAttachmentMessagePayload.Unavailable(DesktopHostPaths.RequiredCrashArtifactFileName)
                }
            };
        }
    }

    private void ShowCrashBugReport(DesktopCrashRecord record, DesktopBugReportPayload payload)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        DesktopHostedWindow window;
        try
        {
            window = new DesktopHostedWindow(BugReportRoute, "Civil 3D crash report", payload);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][Crash] Failed to open the crash report window", ex);
            return;
        }

        var submitted = false;
        _crashPrompts[window] = record;
        window.BugReportSubmitted += _ =>
        {
            if (submitted || !_crashPrompts.TryGetValue(window, out var latest))
            {
                return;
            }

            submitted = true;
            _crashListener?.ConfirmCrashReportSubmitted(latest);
        };
        window.Closed += (_, _) => _crashPrompts.Remove(window);
        window.Show();
        BringForward(window);
    }

    /// <summary>
    /// The tray icon's menu: report a problem, test report, check for updates, quit.
    /// </summary>
    private void CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(TitleForRoute(BugReportRoute), null, (_, _) => ShowHostedRoute(BugReportRoute));
        menu.Items.Add(TitleForRoute(TestReportRoute), null, (_, _) => ShowHostedRoute(TestReportRoute));
        menu.Items.Add("Check for updates", null, (_, _) => _ = CheckForUpdatesAsync());
        menu.Items.Add("Quit", null, (_, _) => RequestShutdown("quit from the tray"));
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "LORDETEC Desktop Companion",
            ContextMenuStrip = menu,
            Visible = true
        };
    }

    /// <summary>
    /// The plug-in's update flow with the companion's update window: a fresh check, then for an
    /// update the choice, the download shown in a progress window, and the install, which goes
    /// ahead only while that window's consent holds (closing it withdraws it).
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            if (_updates == null)
            {
                _updates = new UpdateManagerCore(
                    new HttpClientDownloader(),
                    _updateUi,
                    new CadProcessLauncher(() => RequestShutdown("installing an update")),
                    new DesktopUpdateLogger(),
                    EnvironmentManager.Instance.GetUpdatesUrl(),
                    DesktopHostPaths.GetUpdateDownloadsDirectoryPath(),
                    forceInstallerSilent: null);
                _updates.DownloadStarted += () =>
                {
                    _updateUi.CloseUpdateWindow();
                    _updateConsent = _updateUi.ShowProgressWindow(_updates.LatestUpdateIdentity.Version);
                };
            }

            _updates.ResetUpdateState();
            var check = await _updates.CheckForUpdatesAsync(EnvironmentManager.Instance.GetUpdateChannel(), EnvironmentManager.Instance.Version, silent: false);
            var update = _updates.LatestUpdateIdentity;
            if (!check.UpdateAvailable || await _updates.DownloadAndPrepareUpdateAsync(update) != UpdateInstallOutcome.Succeeded)
            {
                return;
            }

            if (_updateConsent.IsRevoked)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] The update window was closed; update " + update.Version + " is not installed");
                return;
            }

            await _updates.InstallPreparedUpdateAsync(update);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] Update check failed", ex);
        }
    }

    /// <summary>
    /// The outcome of the last update attempt is reported once, when it failed.
    /// </summary>
    private void ShowPendingUpdateFailure()
    {
        if (!DesktopUpdateResultStore.TryTakeFailure(out var failure) || failure == null)
        {
            return;
        }

        try
        {
            var window = new DesktopUpdatePromptWindow(EnvironmentManager.Instance.Version, string.Empty, false, true);
            window.ShowFailure(failure.Message, failure.Diagnostics, failure.InstallerLogPath);
            window.Show();
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] Failed to show the update failure", ex);
        }
    }

    private static void BringForward(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    private void RequestShutdown(string reason)
    {
        WebView2InitLogger.Instance.LogMessage("[DesktopHost] Shutting down: " + reason);
        RunOnDispatcher(() => _app.Shutdown(0));
    }

    private void RunOnDispatcher(Action action)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var dispatcher = _app.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(new Action(() =>
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                action();
            }
        }));
    }
}
