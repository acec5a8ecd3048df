/*
 * Hosts a web page in a WebView2 control inside an AutoCAD window or palette, and turns the page's
 * JSON messages into drawing commands, telemetry and view-model calls. The constructor finds a
 * Modal for the path, builds the page URI with query flags and prepares the initializer.
 * OnLoadedAsync then creates the core and navigates. Each incoming message is filtered on the
 * WebView2 callback, then handled again in the AutoCAD application context, where a switch on its
 * type runs the matching work before the raw text goes to the wrapped view model. Closing can
 * start from the page's window.close(), from the host window or from CloseWindow, and each route
 * ends in one Dispose guarded by _disposalLock.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Dtos;
using Newtonsoft.Json;
using System;
using System.Web;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Telemetry;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Components;
using EVMENIX.Civil3D.Common.MVVM.ViewModels.Base;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Commands.Production;
using EVMENIX.Civil3D.Common.Commands.Standalone.PreFileCheck;
using Commands.Production;
using static Commands.Production.GradingStateManager;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using EVMENIX.Civil3D.Common.Loggers;
using System.Runtime.InteropServices;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Wraps a base view model and the WebView2 found in the host view. Instance state covers one
    /// page's lifetime. The static pending-progress fields are shared by every instance, so a
    /// Submit in one view can be finished by a ProgressReady message that arrives in another.
    /// </summary>
    public class WebView2ViewModel : ViewModelBase
    {
        /// <summary>
        /// Raised only for successful navigations, from WebView_NavigationCompleted. A failed
        /// navigation is logged and not raised.
        /// </summary>
        public event EventHandler<EventArgs> NavigationCompleted;
        #region Fields
        /// <summary>
        /// Built in the constructor with the environment's development flag and the security mode
        /// of the resolved modal. OnLoadedAsync calls InitializeAsync on it, and Dispose calls
        /// EmergencyCleanup before any other WebView2 teardown.
        /// </summary>
        private readonly WebViewInitializer _webViewInitializer;
        private readonly WebView2ErrorLogger _errorLogger;
        private readonly WebView2InitLogger _logger;
        private readonly ViewModelBase _viewModel;
        /// <summary>
        /// Taken once, from the document that was active when the view was built. Message handling
        /// compares it with the current session to drop messages meant for an older document, and
        /// Dispose uses it to cancel pending graph approvals for that session.
        /// </summary>
        private readonly CadDocumentSession _originSession;
        private readonly FrameworkElement _hostView;
        /// <summary>
        /// Set by InitializeUri and left null when no modal matches the path. A null modal makes
        /// ResolveSecurityMode choose LegacyInterop. Dispose clears the field.
        /// </summary>
        private Modal _modal;
        private string _pathName;
        private WebView2 _webView;
        /// <summary>
        /// Stays null when the path is empty or matches no modal. OnLoadedAsync then logs and
        /// returns without creating the WebView2 core.
        /// </summary>
        private string _currentUri;
        /// <summary>
        /// Public cancel flag read by outside callers. HandleWebClose sets it to true.
        /// HandleWebSubmit sets it to false. HandleWindowClosed forces it to true only while
        /// _closeShouldCancel is still true.
        /// </summary>
        public bool Cancelled;
        private EnvironmentManager _environmentManager;

        /// <summary>
        /// Written only under _disposalLock. The IsDisposed property also reads it under that lock.
        /// </summary>
        private volatile bool _disposed = false;

        // Track if we've already handled window closed to prevent recursion
        private bool _windowCloseRequestedHandled = false;
        /// <summary>
        /// Set once HandleWindowClosed has started. It is cleared again only when its own Dispose
        /// call throws before _disposed is set, so a later close can retry.
        /// </summary>
        private bool _windowClosedHandled = false;
        /// <summary>
        /// Makes sure WindowClosing is raised at most once, whether WindowCloseRequested or
        /// HandleWindowClosed gets there first.
        /// </summary>
        private bool _windowClosingNotified = false;
        /// <summary>
        /// Kept as one delegate instance so that RemoveEvents can unsubscribe exactly the handler
        /// that InitializeEvents added.
        /// </summary>
        private EventHandler<CoreWebView2WebMessageReceivedEventArgs> _webMessageReceivedHandler;
        #endregion
        /// <summary>
        /// Subscribers are invoked one by one through NotifyWindowClosingOnce, so an exception in
        /// one handler does not stop the others.
        /// </summary>
        public event EventHandler<EventArgs> WindowClosing;

        // Completion-ping workflow. Populated by the "Submit" web message path and
        // consumed by the "ProgressReady" handler or the fallback timer, under _pendingLock.
        private static readonly object _pendingLock = new object();
        /// <summary>
        /// The Submit branch sets this together with a one-shot timer. The ProgressReady branch or
        /// the timer takes it and clears it. A later Submit replaces whatever action is still
        /// stored.
        /// </summary>
        private static Action _pendingProgressWorkflow;
        /// <summary>
        /// The dispatcher that the stored workflow is marshalled onto. The one-argument
        /// RunPendingProgressWorkflow overload reads it from here.
        /// </summary>
        private static Dispatcher _pendingProgressDispatcher;
        /// <summary>
        /// One-shot timer that calls RunPendingProgressWorkflow with the reason "fallback-timeout"
        /// if ProgressReady has not arrived within ProgressReadyFallbackMs.
        /// </summary>
        private static System.Threading.Timer _pendingProgressFallbackTimer;
        /// <summary>
        /// Milliseconds before the fallback timer fires. It is used as the due time, with
        /// Timeout.Infinite as the period, so the timer fires once.
        /// </summary>
        private const int ProgressReadyFallbackMs = 5000;

        /// <summary>
        /// Atomically clear the pending-progress workflow. Safe to call multiple times.
        /// </summary>
        private static void ClearPendingProgressWorkflow()
        {
            // Only the two fields are cleared under the lock. The timer is disposed after the lock
            // is released.
            lock (_pendingLock)
            {
                _pendingProgressWorkflow = null;
                _pendingProgressDispatcher = null;
            }
            // Disposing the timer stops a later fallback tick. A tick that is already running
            // finds a null workflow and returns without doing anything.
            _pendingProgressFallbackTimer?.Dispose();
            _pendingProgressFallbackTimer = null;
        }

        /// <summary>
        /// Atomically consume and invoke the pending-progress workflow. Ensures the
        /// workflow fires at most once per Submit, even if <c>ProgressReady</c> and
        /// the fallback timer race.
        /// </summary>
        private static void RunPendingProgressWorkflow(string reason)
        {
            // Passes on whatever dispatcher is stored now. The callers in this class pass an
            // explicit dispatcher through the two-argument overload instead.
            RunPendingProgressWorkflow(reason, _pendingProgressDispatcher);
        }

        private static void RunPendingProgressWorkflow(string reason, Dispatcher dispatcher)
        {
            // Takes the action and clears the stored fields in one locked step. Of two racing
            // callers, only the first gets a non-null action, so the workflow runs at most once.
            Action run = null;
            lock (_pendingLock)
            {
                run = _pendingProgressWorkflow;
                _pendingProgressWorkflow = null;
                _pendingProgressDispatcher = null;
            }
            _pendingProgressFallbackTimer?.Dispose();
            _pendingProgressFallbackTimer = null;

            // A ProgressReady that arrives after the timer has already fired finds run null and
            // returns here. A null dispatcher also stops the run, even if an action was stored.
            if (run == null || dispatcher == null)
            {
                return;
            }

            // Telemetry is recorded only when the timer path fires. A normal ProgressReady run
            // records nothing here.
            if (string.Equals(reason, "fallback-timeout", StringComparison.OrdinalIgnoreCase))
            {
                var properties = PluginTelemetryContextFactory.Create(null);
                properties["reason"] = reason;
                CaptureTelemetrySafe("plugin_progress_fallback_triggered", properties);
            }

            // Marshal onto the captured dispatcher registered for the current run.
            dispatcher.BeginInvoke(new Action(() => run()), DispatcherPriority.Background);
        }

        /// <summary>
        /// Swallows every exception from the telemetry call, so callers in the close and submit
        /// paths never see a telemetry failure.
        /// </summary>
        private static void CaptureTelemetrySafe(string eventName, Dictionary<string, object> properties)
        {
            try
            {
                PluginTelemetry.Capture(eventName, properties);
            }
            catch
            {
                // Telemetry must never affect the workflow.
            }
        }

        #region Properties
        /// <summary>
        /// The wrapped view model from the constructor. Every message that reaches the end of the
        /// switch is passed to it, along with the Save and Submit payloads.
        /// </summary>
        public ViewModelBase ViewModel => _viewModel;
        public Modal Modal => _modal;
        public WebView2 WebViewControl => _webView;
        public string PathName
        {
            get => _pathName;
            set => _pathName = value;
        }
        public string TabName { get; set; }
        /// <summary>
        /// Starts as true, so CloseWindow does nothing until OnLoadedAsync has begun. It becomes
        /// true again in HandleWindowClosed.
        /// </summary>
        private bool _isClosed = true;

        private readonly object _disposalLock = new object();

        /// <summary>
        /// Cancelled by Dispose under _disposalLock. OnLoadedAsync passes its token to the
        /// initializer and checks it after each await so that it does not navigate a view that has
        /// closed.
        /// </summary>
        private readonly CancellationTokenSource _initializationCancellation = new CancellationTokenSource();

        /// <summary>
        /// Controls whether HandleWindowClosed marks the run as cancelled. CloseWindow(false) from
        /// a submit and WindowCloseRequested after a submit both set it to false.
        /// </summary>
        private bool _closeShouldCancel = true;

        /// <summary>
        /// Read again from the environment manager each time it is used, so it reflects the current
        /// environment rather than one fixed at construction.
        /// </summary>
        private string _baseUrl => _environmentManager.GetUrl();

        public bool IsClosed => _isClosed;
        public EnvironmentManager EnvironmentManager
        {
            get => _environmentManager;
            set => _environmentManager = value;
        }
        /// <summary>
        /// Reads the flag under the lock, which orders it with the checks and writes that other
        /// paths make under that lock.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                lock (_disposalLock)
                {
                    return _disposed;
                }
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Needs non-null arguments and a WebView2 named "webView" in the host view; otherwise it
        /// throws. It registers the instance with WebViewManager before the URI and initializer are
        /// set up, and Dispose unregisters it.
        /// </summary>
        public WebView2ViewModel(FrameworkElement hostView, ViewModelBase baseViewModel, string path)
        {
            try
            {
                _hostView = hostView ?? throw new ArgumentNullException(nameof(hostView));
                _viewModel = baseViewModel ?? throw new ArgumentNullException(nameof(baseViewModel));
                // An empty path passes this check. InitializeUri then logs an error and leaves
                // _currentUri null.
                _pathName = path ?? throw new ArgumentNullException(nameof(path));

                // Capture the AutoCAD document session at WebView creation. Command gates use
                // this instead of re-reading MdiActiveDocument after asynchronous web events.
                _originSession = CadCommandGate.GetSession(DocumentManager.ActiveDocument);

                _environmentManager = EnvironmentManager.Instance;
                _logger = WebView2InitLogger.Instance;
                _logger.LogMessage("Initializing WebView2ViewModel");


                // Find the WebView control in the host view
                _webView = (WebView2)_hostView.FindName("webView");
                // FindName returns null when no element has that name. The cast throws if the
                // named element is not a WebView2.
                if (_webView == null)
                {
                    throw new InvalidOperationException("WebView2 control not found in host view");
                }

                // Register this instance with the manager for proper cleanup management
                WebViewManager.RegisterWebView(this);

                // Wire up navigation event here to ensure it's only added once
                _webView.NavigationCompleted += WebView_NavigationCompleted;
                _logger.LogMessage("NavigationCompleted event handler wired up in constructor");


                // The log file goes in the user's roaming application data folder. The steps after
                // it must keep their order: InitializeUri sets _modal, and ResolveSecurityMode
                // reads it when the initializer is built.
                _errorLogger = new WebView2ErrorLogger(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "WebView2Errors.log")
                );
                // Initialize the URI based on the path
                InitializeUri();

                // Initialize the WebView with security policy based on environment
                _webViewInitializer = new WebViewInitializer(
                    _webView,
                    _environmentManager.IsDevelopment,
                    ResolveSecurityMode(_modal));

                // Wire up events that are common to all WebView2ViewModels
                InitializeEvents();

                _logger.LogMessage("WebView2ViewModel initialization completed successfully");
            }
            catch (Exception ex)
            {
                // Logs the failure and rethrows it, so the host view is not left holding a
                // half-built view model.
                _logger.LogMessage("Failed to initialize WebView2ViewModel", ex);
                throw;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Subscribes to core initialization before awaiting InitializeAsync. It returns quietly
        /// when the URI is missing or the view closes during the await. Setting Source starts the
        /// navigation that later raises NavigationCompleted.
        /// </summary>
        public async Task OnLoadedAsync()
        {
            if (string.IsNullOrEmpty(_currentUri))
            {
                _logger.LogMessage("OnLoaded called with empty URI");
                return;
            }

            try
            {
                _logger.LogMessage("Starting WebView2 initialization");

                // Marks the view open before the await, so CloseWindow and the close handlers act
                // on it even while initialization is still running.
                _isClosed = false;

                // Wired before initialization, because the event is raised while the core is
                // being created inside InitializeAsync.
                _webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;

                // Initialize the WebView2 control first
                await _webViewInitializer.InitializeAsync(_modal, _initializationCancellation.Token);

                // A disposed WebView2 wrapper can still have a valid COM wrapper
                // object, but calling into it will fail. A closed/canceled
                // palette is not an initialization error either.
                if (IsDisposed || _initializationCancellation.IsCancellationRequested)
                {
                    _logger.LogMessage("Skipping post-initialization navigation because the WebView2 view was closed");
                    return;
                }

                _logger.LogMessage($"Navigating to URI: {_currentUri}");

                // Check for cancellation before navigation
                if (IsDisposed || _initializationCancellation.IsCancellationRequested)
                {
                    _logger.LogMessage("Skipping URI navigation because the WebView2 view was closed");
                    return;
                }

                // Setting Source starts navigation to the composed URI. The URI can carry the
                // webSocketUrl, E2E and preFileCheckBlocked query flags.
                _webView.Source = new Uri(_currentUri);
            }
            catch (OperationCanceledException) when (_initializationCancellation.IsCancellationRequested || IsDisposed)
            {
                // A cancellation is swallowed only when it comes from the view closing. Any other
                // OperationCanceledException falls through to the general catch, which logs and
                // rethrows it.
                _logger.LogMessage("WebView2 initialization canceled because the view was closed");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Failed to initialize WebView2", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs when navigation finishes. Success raises NavigationCompleted for subscribers.
        /// Failure only logs the WebErrorStatus.
        /// </summary>
        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess)
                {
                    _logger.LogMessage($"Navigation completed successfully to {_currentUri}");
                    NavigationCompleted?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _logger.LogMessage($"Navigation failed: {e.WebErrorStatus}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error in navigation completed handler", ex);
            }
        }

        /// <summary>
        /// On success, turns on web messaging and listens for the page's window.close() request.
        /// Both need CoreWebView2, which exists only after initialization. Failures are only
        /// logged.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess)
                {
                    _logger.LogMessage("CoreWebView2 initialization completed successfully");

                    // Enable communication from the web view to the CoreWebView2 bridge.
                    if (_webView?.CoreWebView2 != null)
                    {
                        _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;

                        // Subscribe to WindowCloseRequested event for JavaScript window.close() support
                        _webView.CoreWebView2.WindowCloseRequested += OnWindowCloseRequested;
                        _logger.LogMessage("Subscribed to WindowCloseRequested event");
                    }
                }
                else
                {
                    _logger.LogMessage($"CoreWebView2 initialization failed: {e.InitializationException}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error in CoreWebView2 initialization completed handler", ex);
            }
        }

        /// <summary>
        /// Handles WindowCloseRequested event from WebView2 when JavaScript calls window.close().
        /// </summary>
        /// <remarks>
        /// This event fires on the WebView2's owner thread (likely main thread).
        /// The JavaScript window.close() API allows web content to request its host window close.
        /// 
        /// CRITICAL: To avoid deadlocks, we defer disposal through the dispatcher so this
        /// event handler returns immediately, allowing WebView2 to properly release resources.
        /// </remarks>
        private void OnWindowCloseRequested(object sender, object e)
        {
            _logger.LogMessage("WindowCloseRequested event received");
            LogLifecycleBreadcrumb("WindowCloseRequested.Received");

            // Checks and sets the handled flag under the lock, so repeated requests or a request
            // after disposal fall through without acting twice.
            lock (_disposalLock)
            {
                if (_disposed || _windowCloseRequestedHandled)
                {
                    _logger.LogMessage("WindowCloseRequested ignored because disposal is already in progress");
                    return;
                }

                _windowCloseRequestedHandled = true;
            }

            // Copies the current cancel state. After a submit, Cancelled is false, so the later
            // HandleWindowClosed does not mark the run as cancelled.
            _closeShouldCancel = Cancelled;
            NotifyWindowClosingOnce("WindowCloseRequested");

            // Queue disposal on the dispatcher so this CoreWebView2 event handler returns
            // immediately; disposing synchronously from inside the event can deadlock.
            // The whole view is disposed, not just the WebView2. Dispose is idempotent
            // via the _disposed guard.
            try
            {
                // Prefers the host view's dispatcher. If the host is null, it falls back to the
                // dispatcher of the thread that raised the event.
                Dispatcher dispatcher = _hostView?.Dispatcher ?? Dispatcher.CurrentDispatcher;

                dispatcher.BeginInvoke(() =>
                {
                    LogLifecycleBreadcrumb("WindowCloseRequested.DeferredDispose");
                    // Respect the idempotent Dispose guard - HandleWindowClosed may
                    // already have torn the view down by the time the deferred callback fires.
                    if (!IsDisposed)
                    {
                        Dispose();
                    }
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error scheduling deferred dispose from WindowCloseRequested", ex);

                // Last resort: try a direct dispose guarded by the disposed flag.
                try
                {
                    LogLifecycleBreadcrumb("WindowCloseRequested.FallbackDispose");
                    if (!IsDisposed)
                    {
                        Dispose();
                    }
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogMessage("Error during fallback dispose from WindowCloseRequested", fallbackEx);

                    // ONLY reset the close guard if disposal actually failed
                    // This prevents retry storms from WebView2 event handlers
                    lock (_disposalLock)
                    {
                        // The flag is reset only when disposal never completed, so a later
                        // WindowCloseRequested can try again.
                        if (!_disposed)
                        {
                            _windowCloseRequestedHandled = false;
                        }
                    }
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds _currentUri from the environment's base URL and the normalized path. It appends
        /// query flags and writes the result onto the matched Modal. It also starts a wizard
        /// session and records the active plugin session for the drawing. Any exception is logged
        /// and rethrown to the constructor.
        /// </summary>
        private void InitializeUri()
        {
            try
            {
                _logger.LogMessage($"Initializing URI for path: {_pathName}");

                // Validate path
                if (string.IsNullOrEmpty(_pathName))
                {
                    _logger.LogMessage("ERROR: _pathName is null or empty");
                    return;
                }

                var modalManager = new ModalManager(); // Create once
                // Trim strips slashes at both ends. For example, "/wizard/2d-checks/x/" becomes
                // "wizard/2d-checks/x", which is the form used for modal matching and in the URI.
                string normalizedPath = _pathName.Trim('/');

                // Opening a wizard page starts a wizard session for the active drawing if none exists.
                if (normalizedPath.StartsWith("wizard", StringComparison.OrdinalIgnoreCase))
                {
                    // Any path that begins with "wizard" makes sure the active drawing has a
                    // wizard session before the page loads. An existing session is reused.
                    var wizardDoc = Application.DocumentManager?.MdiActiveDocument;
                    if (WizardStateService.GetWizardSessionId(wizardDoc) == null)
                    {
                        WizardStateService.StartWizardSession(wizardDoc);
                    }
                }

                // Find the modal for this path
                _modal = ModalManager.All.FirstOrDefault(m =>
                    string.Equals(m.Path.Trim('/'), normalizedPath, StringComparison.OrdinalIgnoreCase) ||
                    normalizedPath.StartsWith(m.Path.Trim('/') + "/", StringComparison.OrdinalIgnoreCase));

                // A modal matches when its trimmed path equals the normalized path, or is a prefix
                // of it followed by "/". Both tests ignore case. For example, "wizard/2d-checks/x"
                // matches a modal with path "wizard", but "wizardx" does not. With no match,
                // _currentUri stays null and the page is never loaded.
                if (_modal == null)
                {
                    _logger.LogMessage($"ERROR: No modal found for path: {_pathName}");
                    return;
                }

                // Allow for localhosting and website link
                string baseUrlWithSlash = this._baseUrl.TrimEnd('/') + "/";
                // The base URL keeps one trailing slash because relative URI resolution replaces
                // the last segment of a base that has no trailing slash. With the slash, the clean
                // path is appended under the whole base path.
                string cleanPath = normalizedPath.TrimStart('/');

                _currentUri = new Uri(new Uri(baseUrlWithSlash), cleanPath).ToString();

                _logger.LogMessage($"Base URL: {baseUrlWithSlash}");
                _logger.LogMessage($"Clean Path: {cleanPath}");

                // Inject WebSocket URL for the progress, layer review, lot/block and wizard views.
                if (cleanPath.Equals("progress", StringComparison.OrdinalIgnoreCase)
                    || cleanPath.Equals("layer-review", StringComparison.OrdinalIgnoreCase)
                    || cleanPath.Equals("lot-block-v2", StringComparison.OrdinalIgnoreCase)
                    || normalizedPath.StartsWith("wizard", StringComparison.OrdinalIgnoreCase))
                {
                    // The exact tests on cleanPath mean that "progress" qualifies and "progress/x"
                    // does not, while every wizard path qualifies. The listener URL is escaped and
                    // appended with "?" or "&", depending on whether the URI already has a query.
                    var server = global::Core.WebSocketServerManager.Server;
                    var wsUrl = global::Core.WebSocketServerManager.ListenerUrl;
                    _currentUri += (_currentUri.Contains("?") ? "&" : "?")
                                   + "webSocketUrl=" + Uri.EscapeDataString(wsUrl);
                }

                // E2E-only: select the lot/block sync mode for this WebView2 host.
                if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("EVMENIX_E2E_WEBVIEW2_PORT")))
                {
                    // This block runs only while the E2E port variable is set. The sync mode is
                    // "powersync" when the second variable equals it, ignoring case, and "socket"
                    // otherwise.
                    const string defaultSyncMode = "socket";
                    string syncMode = string.Equals(
                        Environment.GetEnvironmentVariable("EVMENIX_E2E_LOT_BLOCK_SYNC_MODE"),
                        "powersync",
                        StringComparison.OrdinalIgnoreCase)
                        ? "powersync"
                        : defaultSyncMode;
                    _currentUri += (_currentUri.Contains("?") ? "&" : "?")
                                   + "evmenixE2E=1&lbmSync=" + syncMode;
                }

                // The flag is added only when the wrapped view model has a pre-file-check
                // decision, so the page can open in its blocked state.
                if (_viewModel is IPreFileCheckHoldUpViewModel preFileCheckHoldUp
                    && preFileCheckHoldUp.PreFileCheckDecision != null)
                {
                    _currentUri += (_currentUri.Contains("?") ? "&" : "?")
                                   + "preFileCheckBlocked=1";
                }

                // Writes the final URI, with all query flags, and the view model onto the matched
                // modal.
                _modal.Url = _currentUri;
                _modal.ViewModel = _viewModel;

                _logger.LogMessage($"URI initialized successfully: {_currentUri}");

                // Track drawing + resolved palette name for crash attribution.
                string drawingName = null;
                string eventFileId = null;
                // Reading the drawing name and file id is optional. On failure both stay null and
                // the session is still recorded below.
                try
                {
                    var activeDoc = Application.DocumentManager?.MdiActiveDocument;
                    drawingName = activeDoc?.Name;
                    eventFileId = PersistentFileIdService.GetPersistentFileId(activeDoc);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage($"Failed to read active drawing name", ex);
                }

                EVMENIX.Civil3D.Common.Configuration.PluginActivityTracker
                    .SetActiveSession(cleanPath, _modal.Name, drawingName, eventFileId);
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Failed to initialize URI: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Chooses the policy from the modal's trimmed, lower-cased path. For example, "/Progress/"
        /// becomes "progress" and gets SecureHosted. A null modal, an empty path or any path not
        /// listed gets LegacyInterop.
        /// </summary>
        private static WebViewSecurityMode ResolveSecurityMode(Modal modal)
        {
            if (modal == null || string.IsNullOrWhiteSpace(modal.Path))
            {
                return WebViewSecurityMode.LegacyInterop;
            }

            switch (modal.Path.Trim('/').ToLowerInvariant())
            {
                case "login":
                case "account":
                case "settings":
                case "progress":
                case "layer-review":
                case "lot-block-v2":
                case "bug-report":
                case "2d-hold-up":
                case "grading-prep-review":
                case "2d-3d-hold-up":
                case "pre-2d-hold-up":
                case "wizard":
                    return WebViewSecurityMode.SecureHosted;
                default:
                    return WebViewSecurityMode.LegacyInterop;
            }
        }

        /// <summary>
        /// Public close entry point, also called directly by CloseWindow for hosts that are not
        /// windows. It runs once per instance. It raises WindowClosing, detaches handlers, marks
        /// the modal and the view closed, sends a close signal and resets the progress bar, and
        /// then disposes the whole view in the finally block.
        /// </summary>
        public void HandleWindowClosed(object sender, EventArgs e)
        {
            LogLifecycleBreadcrumb("HandleWindowClosed.Entry");

            // Clear active plugin tracker before anything else - ensures detached WebView2
            // close flows also clear the snapshot consumed by Sentry crash attribution.
            EVMENIX.Civil3D.Common.Configuration.PluginActivityTracker.ClearActiveSession();

            // Becomes true only for the call that claims the handled flag, so duplicate calls skip
            // the final Dispose as well.
            bool shouldDisposeViewModel = false;

            try
            {
                lock (_disposalLock)
                {
                    // Guard against recursion - if we're already handling this event, skip
                    if (_windowClosedHandled)
                    {
                        _logger.LogMessage("Window closed handling already completed, skipping duplicate invocation");
                        return;
                    }
                    _windowClosedHandled = true;
                    shouldDisposeViewModel = true;
                }

                // Cancelled is forced on only when the close was not a submit. CloseWindow(false)
                // and WindowCloseRequested after a submit leave it unchanged.
                if (_closeShouldCancel)
                {
                    Cancelled = true;
                }

                // Notify subscribers that the window is closing, only the first time.
                NotifyWindowClosingOnce(nameof(HandleWindowClosed));

                try
                {
                    // Only the wizard view stops live layer sync when it closes.
                    if (_viewModel is WizardViewModel)
                    {
                        ProjectLayersLiveSyncService.Instance.Stop();
                    }

                    // Detaches handlers before the modal is marked closed and before disposal, so
                    // no web message is handled by a view that is closing.
                    RemoveEvents();

                    if (_modal != null)
                    {
                        _modal.IsOpen = false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error during HandleWindowClosed event cleanup", ex);
                }

                _isClosed = true;

                // Send a single "Ready to start" close signal so the web side
                // can detect the close.
                try
                {
                    // The server may be null. The null-conditional call then sends nothing.
                    global::Core.WebSocketServerManager.Server?.SendProgress("Ready to start");
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error sending ready progress during HandleWindowClosed", ex);
                }

                // Reset progress bar on close
                try
                {
                    // The pattern "is false" matches only when a dispatcher exists and is on
                    // another thread. Then the reset is queued on that thread. A null instance or
                    // dispatcher gives null, not false, so the else branch runs the null-safe
                    // reset directly.
                    if (MVVM.Components.ProgressProcess.Instance?.Dispatcher?.CheckAccess() is false)
                    {
                        MVVM.Components.ProgressProcess.Instance.Dispatcher.InvokeAsync(() =>
                        {
                            MVVM.Components.ProgressProcess.Instance?.ResetProgress();
                        });
                    }
                    else
                    {
                        MVVM.Components.ProgressProcess.Instance?.ResetProgress();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error resetting progress during HandleWindowClosed", ex);
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error during window closed handling", ex);
                _isClosed = true;
            }
            finally
            {
                // Safe-final disposal of the whole view. Idempotent via the _disposed
                // guard in Dispose - if the WindowCloseRequested path already disposed,
                // this call is skipped once _disposed is true.
                if (shouldDisposeViewModel && !IsDisposed)
                {
                    // Runs even when the body threw. If the WindowCloseRequested path has already
                    // disposed the view, IsDisposed is true and this call is skipped.
                    try
                    {
                        Dispose();
                    }
                    catch (Exception disposeEx)
                    {
                        _logger.LogMessage("Error disposing after window close handling", disposeEx);

                        lock (_disposalLock)
                        {
                            if (!_disposed)
                            {
                                // Reopens the guard only when Dispose failed before it set
                                // _disposed.
                                _windowClosedHandled = false; // Allow a later close handler to retry cleanup.
                            }
                        }
                    }
                }

                LogLifecycleBreadcrumb("HandleWindowClosed.Exit");
            }
        }

        /// <summary>
        /// Takes the flag and a snapshot of the handlers under the lock, then invokes them outside
        /// it, so a subscriber that calls back into this class cannot deadlock on _disposalLock.
        /// </summary>
        private void NotifyWindowClosingOnce(string source)
        {
            EventHandler<EventArgs> handlers;

            lock (_disposalLock)
            {
                if (_windowClosingNotified)
                {
                    _logger.LogMessage($"WindowClosing notification already sent, skipping duplicate from {source}");
                    return;
                }

                _windowClosingNotified = true;
                handlers = WindowClosing;
            }

            if (handlers == null)
            {
                _logger.LogMessage($"No WindowClosing subscribers to notify from {source}");
                return;
            }

            foreach (EventHandler<EventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage($"Error raising WindowClosing event from {source}", ex);
                }
            }

            _logger.LogMessage($"WindowClosing event raised from {source}");
        }

        /// <summary>
        /// cancelOnly is stored in both _closeShouldCancel and Cancelled before closing. A Window
        /// host is closed with Close. Any other host runs HandleWindowClosed directly. If closing
        /// throws, HandleWindowClosed still runs.
        /// </summary>
        public void CloseWindow(bool cancelOnly = true)
        {
            LogLifecycleBreadcrumb("CloseWindow.Entry");

            // Returns when the view was never loaded or has already closed, so repeated close
            // requests do nothing.
            if (_isClosed)
            {
                return;
            }

            try
            {
                _closeShouldCancel = cancelOnly;
                Cancelled = cancelOnly;

                if (_hostView is Window window)
                {
                    window.Close();
                }
                else
                {
                    HandleWindowClosed(_hostView, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error during window close", ex);
                HandleWindowClosed(_hostView, EventArgs.Empty);
            }

            LogLifecycleBreadcrumb("CloseWindow.Exit");
        }
        /// <summary>
        /// Looks up the WebView2 again by name and attaches the cached message handler.
        /// RemoveEvents runs first, so calling this again does not add the message handler twice.
        /// Throws when the control is missing.
        /// </summary>
        internal void InitializeEvents()
        {
            try
            {
                _logger.LogMessage("Initializing WebView2ViewModel events");

                // Find the WebView control
                var webView = (WebView2)_hostView.FindName("webView");
                if (webView == null)
                {
                    throw new InvalidOperationException("WebView2 control not found in host view");
                }

                // Remove existing event handler first to prevent duplicates
                RemoveEvents();

                // Add event handlers
                if (_webMessageReceivedHandler == null)
                {
                    _webMessageReceivedHandler = new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(OnWebMessageReceived);
                }

                webView.WebMessageReceived += _webMessageReceivedHandler;

                _logger.LogMessage("WebView2ViewModel events initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Failed to initialize WebView2ViewModel events", ex);
                throw;
            }
        }

        /// <summary>
        /// Detaches each handler in its own try block, so one failure does not leave the others
        /// attached. The whole step is skipped when the host or the stored WebView is null, when
        /// the lookup fails, or when the control looks disposed.
        /// </summary>
        internal void RemoveEvents()
        {
            LogLifecycleBreadcrumb("RemoveEvents.Entry");

            try
            {
                _logger.LogMessage("Removing WebView2ViewModel events");

                if (_hostView == null || _webView == null)
                {
                    _logger.LogMessage("Host view or WebView is null, skipping event removal");
                    return;
                }

                // Find the WebView control when still needed
                WebView2 webView = null;
                try
                {
                    webView = (WebView2)_hostView.FindName("webView");
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error finding WebView control, skip event removal", ex);
                    return;
                }

                if (webView != null && !IsWebViewDisposed(webView))
                {
                    // Safe event removal with individual exception handling
                    try
                {
                    if (_webMessageReceivedHandler != null)
                    {
                        webView.WebMessageReceived -= _webMessageReceivedHandler;
                    }
                    _logger.LogMessage("Removed this.OnWebMessageReceived handler");
                }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error removing this.OnWebMessageReceived handler", ex);
                    }

                    try
                    {
                        webView.NavigationCompleted -= WebView_NavigationCompleted;
                        _logger.LogMessage("Removed NavigationCompleted handler");
                    }
                    catch (ObjectDisposedException)
                    {
                        _logger.LogMessage("WebView disposed during NavigationCompleted event removal");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error removing NavigationCompleted handler", ex);
                    }

                    try
                    {
                        webView.CoreWebView2InitializationCompleted -= WebView_CoreWebView2InitializationCompleted;
                        _logger.LogMessage("Removed CoreWebView2InitializationCompleted handler");
                    }
                    catch (ObjectDisposedException)
                    {
                        _logger.LogMessage("WebView disposed during CoreWebView2InitializationCompleted event removal");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error removing CoreWebView2InitializationCompleted handler", ex);
                    }

                    // CRITICAL: Unsubscribe from WindowCloseRequested BEFORE disposal
                    // This prevents COM event cleanup race conditions
                    try
                    {
                        // CoreWebView2 is read only after checking that the control is alive. It
                        // is null before initialization, and then there is nothing to detach.
                        if (webView.CoreWebView2 != null && !IsInvalidComObject(webView.CoreWebView2))
                        {
                            try
                            {
                                webView.CoreWebView2.WindowCloseRequested -= OnWindowCloseRequested;
                                _logger.LogMessage("Unsubscribed from WindowCloseRequested event");
                            }
                            catch (ObjectDisposedException)
                            {
                                _logger.LogMessage("WebView disposed during WindowCloseRequested event removal");
                            }
                            catch (InvalidComObjectException comEx)
                            {
                                _logger.LogMessage("COM object already released: WindowCloseRequested", comEx);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogMessage("Error unsubscribing from WindowCloseRequested event", ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error accessing CoreWebView2 during event removal", ex);
                    }
                }

                _logger.LogMessage("WebView2ViewModel events removed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Failed to remove WebView2ViewModel events", ex);
            }

            LogLifecycleBreadcrumb("RemoveEvents.Exit");
        }

        // Helper method to check if a COM object has been released
        private bool IsInvalidComObject(object comObject)
        {
            // Returns true for null or when the check throws. When the call completes it returns
            // false, whatever IsComObject itself returned.
            if (comObject == null)
                return true;

            try
            {
                // This will throw if the COM object has been released
                Marshal.IsComObject(comObject);
                return false;
            }
            catch
            {
                return true;
            }
        }

        // Helper method to check if the WebView is disposed
        private bool IsWebViewDisposed(WebView2 webView)
        {
            if (webView == null)
                return true;

            // Reads Source, CoreWebView2 and DocumentTitle as probes. Disposal, invalid-operation
            // and COM exceptions count as disposed. A NullReferenceException counts as alive. Any
            // other exception counts as disposed.
            try
            {
                // Try to access a property that will throw if disposed
                var source = webView.Source;
                var coreWebView = webView.CoreWebView2;

                if (coreWebView != null)
                {
                    // Also check if CoreWebView2 is disposed
                    var title = coreWebView.DocumentTitle;
                }

                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (COMException)
            {
                return true;
            }
            catch (InvalidComObjectException)
            {
                return true;
            }
            catch (Exception ex)
            {
                // Handle NullReferenceException and other potential issues
                if (ex is NullReferenceException)
                {
                    return false; // Not necessarily disposed, just null
                }

                return true; // Assume disposed for other exceptions
            }
        }




        /// <summary>
        /// Logs one line with the stage name, the thread id and the close, dispose and handler
        /// state. It reads _disposed under the lock and guards the CoreWebView2 read, so logging
        /// cannot throw during teardown.
        /// </summary>
        private void LogLifecycleBreadcrumb(string stage)
        {
            try
            {
                bool disposed;
                lock (_disposalLock)
                {
                    disposed = _disposed;
                }

                var hasWebView = _webView != null;
                var hasCoreWebView = false;

                if (hasWebView)
                {
                    try
                    {
                        hasCoreWebView = _webView.CoreWebView2 != null;
                    }
                    catch
                    {
                        hasCoreWebView = false;
                    }
                }

                _logger.LogMessage(
                    $"WebView2Lifecycle[{stage}] thread={Thread.CurrentThread.ManagedThreadId} " +
                    $"isClosed={_isClosed} isDisposed={disposed} " +
                    $"windowCloseHandled={_windowCloseRequestedHandled} hasWebView={hasWebView} hasCoreWebView2={hasCoreWebView}");
            }
            catch
            {
                // Never allow lifecycle diagnostics to affect teardown.
            }
        }




        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// Runs the full disposal once and suppresses the finalizer. After this, the finalizer's
        /// own unregister call does not run.
        /// </summary>
        public void Dispose()
        {
            LogLifecycleBreadcrumb("Dispose.Entry");
            Dispose(true);
            GC.SuppressFinalize(this);
            LogLifecycleBreadcrumb("Dispose.Exit");
        }

        /// <summary>
        /// Runs once: the first caller sets _disposed and cancels initialization under the lock,
        /// and later calls return. It then cancels graph approvals for progress-type views, runs
        /// emergency cleanup, closes the window and detaches handlers, removes host objects,
        /// navigates to a blank page, detaches and disposes the control, and unregisters. Each step
        /// has its own try block, so a failure does not stop the later steps.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            LogLifecycleBreadcrumb("DisposeCore.Entry");

            // Thread-safe check to ensure dispose is called only once
            lock (_disposalLock)
            {
                if (_disposed) return;
                _disposed = true;

                // Cancelling here, inside the same lock that sets _disposed, means OnLoadedAsync
                // sees either flag after its await and skips navigation.
                _initializationCancellation.Cancel();
            }

            _logger.LogMessage($"Disposing WebView2ViewModel (disposing={disposing})");

            try
            {
                if (disposing)
                {
                    // Only wizard and progress view models cancel approvals for the session
                    // captured when the view was built, not for whatever document is active now.
                    if (_viewModel is WizardViewModel
                        || _viewModel is MVVM.ViewModels.ProgressViewModel
                        || _viewModel is EVMENIX.Civil3D.MVVM.ViewModels.ProgressBarViewModel)
                    {
                        GraphApprovalGate.CancelForSession(_originSession);
                    }
                }

                // CRITICAL: Emergency cleanup - stop all COM activity immediately
                // This must happen BEFORE any blocking operations that could cause deadlocks
                try
                {
                    _logger.LogMessage("Performing emergency cleanup");
                    _webViewInitializer?.EmergencyCleanup();
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error during emergency cleanup", ex);
                }

                if (disposing)
                {

                    // Dispose managed resources
                    _logger.LogMessage("Disposing managed resources");


                    try
                    {
                        // Close window if not already closed
                        if (!_isClosed)
                        {
                            // Closing the window can lead back to HandleWindowClosed and Dispose.
                            // That nested Dispose returns at the _disposed check.
                            if (_hostView is Window window)
                            {
                                _logger.LogMessage("Window still open, closing it");
                                window.Close();
                            }
                        }

                        // Remove all events
                        RemoveEvents();

                        // Clear references
                        _modal = null;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error disposing managed resources", ex);
                    }

                }

                // Clean up WebView2 COM references
                try
                {
                    _logger.LogMessage("Cleaning up WebView2 COM references");

                    if (_webView != null && !IsWebViewDisposed(_webView))
                    {
                        try
                        {
                            var webView = _webView;
                            var hasCoreWebView = false;

                            // CRITICAL: Check CoreWebView2 validity FIRST before any access
                            // This must be inside its own try-catch because accessing a disposed
                            // WebView's CoreWebView2 property can throw COMException or InvalidComObjectException
                            try
                            {
                                if (webView.CoreWebView2 != null && !IsInvalidComObject(webView.CoreWebView2))
                                {
                                    hasCoreWebView = true;

                                    try
                                    {
                                        // Removes each named host object in turn. An
                                        // ObjectDisposedException ends the loop, because the
                                        // remaining removals would fail the same way. COM and
                                        // invalid-COM-object errors are ignored and the loop
                                        // continues.
                                        _logger.LogMessage("Removing any host objects");

                                        // Safe host object removal with COM exception handling
                                        string[] hostObjects = { "connection", "lotLinesType", "modelData", "WebAPI", "viewModel" };
                                        foreach (var hostObject in hostObjects)
                                        {
                                            try
                                            {
                                                webView.CoreWebView2.RemoveHostObjectFromScript(hostObject);
                                            }
                                            catch (ObjectDisposedException)
                                            {
                                                _logger.LogMessage($"WebView disposed during host object removal: {hostObject}");
                                                break;
                                            }
                                            catch (InvalidComObjectException)
                                            {
                                                // Expected when COM object is already released - continue silently
                                            }
                                            catch (COMException)
                                            {
                                                // Expected during disposal - continue silently
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.LogMessage($"Error removing host object '{hostObject}'", ex);
                                            }
                                        }

                                        // Safe navigation - check validity again as state may have changed
                                        try
                                        {
                                            if (!IsWebViewDisposed(webView))
                                            {
                                                _logger.LogMessage("Navigating to blank page");

                                                // Checks again first, because the removals above may
                                                // have found the control disposed in the meantime.
                                                webView.CoreWebView2.Navigate("about:blank");
                                            }
                                        }
                                        catch (ObjectDisposedException)
                                        {
                                            _logger.LogMessage("WebView disposed during navigation to blank page");
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogMessage("Error during navigation to blank page", ex);
                                        }
                                    }
                                    catch (ObjectDisposedException)
                                    {
                                        _logger.LogMessage("WebView disposed during CoreWebView2 cleanup operations");
                                        // Gracefully skip WebView2-specific cleanup if disposed
                                    }
                                    catch (InvalidComObjectException comEx)
                                    {
                                        _logger.LogMessage("CoreWebView2 COM object became invalid during cleanup", comEx);
                                        // Continue with base WebView2 cleanup
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogMessage("Error during CoreWebView2 cleanup operations", ex);
                                    }
                                }
                            }
                            catch (ObjectDisposedException)
                            {
                                _logger.LogMessage("WebView disposed while checking CoreWebView2 validity");
                                // WebView was disposed, skip CoreWebView2 cleanup
                            }
                            catch (Exception ex)
                            {
                                _logger.LogMessage("Error checking CoreWebView2 validity", ex);
                                // Skip CoreWebView2 cleanup to prevent further exceptions
                            }

                            if (!hasCoreWebView)
                            {
                                _logger.LogMessage("CoreWebView2 was null or invalid, skipped CoreWebView2 cleanup");
                            }

                            // Safe disposal of WebView control with validity checks
                            _logger.LogMessage("Disposing WebView control via lifecycle helper");
                            // Handles the rest of the control's teardown with the host view and
                            // logger. The field is cleared afterwards whether or not this step
                            // threw.
                            WebView2LifecycleHelper.DetachAndDispose(webView, _hostView, _logger);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogMessage("Error during WebView cleanup process", ex);
                        }

                        _webView = null;
                    }
                    else if (_webView != null)
                    {
                        _logger.LogMessage("WebView was already disposed, skipping cleanup operations");
                        _webView = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Critical error during WebView COM cleanup", ex);
                    // Don't rethrow - we want disposal to continue with other cleanup
                }

                // Unregister from the WebViewManager
                try
                {
                    // Balances the RegisterWebView call in the constructor.
                    WebViewManager.UnregisterWebView(this);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error unregistering from WebViewManager", ex);
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Unexpected error during disposal", ex);
                // Don't rethrow - disposal should be resilient
            }

            _logger.LogMessage("WebView2ViewModel disposal completed");
            LogLifecycleBreadcrumb("DisposeCore.Exit");
        }

        // Finalizer - should not access COM objects
        ~WebView2ViewModel()
        {
            try
            {
                // Touches no COM objects; it only unregisters. Runs only when Dispose was never
                // called, because Dispose suppresses finalization.
                WebViewManager.UnregisterWebView(this);
            }
            catch
            {
                // We're in finalizer, can't do much but suppress exceptions
            }
        }
        #endregion

        /// <summary>
        /// Opens the wizard in the progress palette for the drawing. A drawing that has finished
        /// the wizard once gets returning=true. For example,
        /// "wizard/2d-checks/grading-feature-line?reviewIssues=1" becomes
        /// "...?reviewIssues=1&amp;returning=true". The tab title is the one recorded for the
        /// drawing, or the wizard's name when none is recorded.
        /// </summary>
        private static void OpenWizardAtPath(Document doc, string wizardPath)
        {
            if (doc == null)
                return;

            if (WizardStateService.HasCompletedWizardOnce(doc))
                wizardPath += (wizardPath.Contains("?") ? "&" : "?") + "returning=true";

            var webView2View = new MVVM.Views.Web2ViewControl(new WizardViewModel(), wizardPath);
            var drawingName = WindowFocusHelper.GetC3DFileName();

            // Use the form title recorded for this drawing, with the wizard title as a fallback,
            // so the tab matches the one the exit path looks up.
            string targetTitle = GradingStateManager.FormTitlesByFile.TryGetValue(drawingName, out var t)
                && !string.IsNullOrEmpty(t)
                    ? t
                    : ModalManager.Wizard.Name;
            PaletteSetServices.ShowProgressPalette(targetTitle, webView2View, true, 100, true, true);
        }

        /// <summary>
        /// Undoes the setup step of a Run2D dispatch, but only when the dispatch failed. After a
        /// successful dispatch, the flags stay set for the command to use.
        /// </summary>
        private static void Reset2DDispatchState(Document doc, CadDispatchOutcome outcome)
        {
            if (outcome != CadDispatchOutcome.Failed)
            {
                return;
            }

            GradingFeatureLines2DWorkCommand.SkipValidation = false;
            GradingFeatureLines2DWorkCommand.RunWorkOnly = false;
            ResetDispatchSessionState(doc);
        }

        private static void Reset3DDispatchState(Document doc, CadDispatchOutcome outcome)
        {
            if (outcome != CadDispatchOutcome.Failed)
            {
                return;
            }

            GradingFeatureLines3DWorkCommand.SkipValidation = false;
            GradingFeatureLines3DWorkCommand.RunWorkOnly = false;
            ResetDispatchSessionState(doc);
        }

        private static void ResetPreFileCheckDispatchState(Document doc, CadDispatchOutcome outcome)
        {
            if (outcome != CadDispatchOutcome.Failed)
            {
                return;
            }

            PreFileCheckCommand.SkipValidation = false;
            PreFileCheckCommand.RunWorkOnly = false;
            ResetDispatchSessionState(doc);
        }

        /// <summary>
        /// Turns document activation back on and clears the active telemetry command for the
        /// drawing. With a null document, only activation is restored.
        /// </summary>
        private static void ResetDispatchSessionState(Document doc)
        {
            DocumentActivationManager.Enable();
            if (doc != null)
            {
                PluginTelemetrySessionContextService.ClearActiveCommand(doc.Name);
            }
        }

        /// <summary>
        /// Marks the run as cancelled and closes with cancelOnly set, so HandleWindowClosed keeps
        /// Cancelled true.
        /// </summary>
        private void HandleWebClose(object obj = null)
        {
            _logger.LogMessage("Handling web close");
            Cancelled = true;
            CloseWindow(true);
        }

        /// <summary>
        /// Saves the payload through the view model, then closes as a non-cancelled submit.
        /// CloseWindow(false) sets _closeShouldCancel to false, so the close handler leaves
        /// Cancelled as false. Nothing is saved or closed when the view is disposed or the control
        /// looks disposed.
        /// </summary>
        private void HandleWebSubmit(object obj)
        {
            try
            {
                lock (_disposalLock)
                {
                    if (_disposed)
                    {
                        _logger.LogMessage("Skipping web submit - WebView2ViewModel is disposed");
                        return;
                    }
                }

                _logger.LogMessage("Handling web submit");

                // Safe access to WebView control
                var webView = (WebView2)_hostView.FindName("webView");
                if (!IsWebViewDisposed(webView))
                {
                    _viewModel.OnSave(obj, _viewModel, webView);
                    Cancelled = false;
                    CloseWindow(false);
                }
                else
                {
                    _logger.LogMessage("Skipping web submit - WebView control is disposed");
                }
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogMessage("WebView disposed during web submit", ex);
                lock (_disposalLock)
                {
                    _disposed = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error during web submit", ex);
            }
        }

        /// <summary>
        /// Same save path as a submit, but it leaves the window open and the cancel state
        /// unchanged.
        /// </summary>
        private void HandleWebSave(object obj)
        {
            try
            {
                lock (_disposalLock)
                {
                    if (_disposed)
                    {
                        _logger.LogMessage("Skipping web save - WebView2ViewModel is disposed");
                        return;
                    }
                }

                _logger.LogMessage("Handling web save");

                // Safe access to WebView control
                var webView = (WebView2)_hostView.FindName("webView");
                if (!IsWebViewDisposed(webView))
                {
                    _viewModel.OnSave(obj, _viewModel, webView);
                }
                else
                {
                    _logger.LogMessage("Skipping web save - WebView control is disposed");
                }
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogMessage("WebView disposed during web save", ex);
                lock (_disposalLock)
                {
                    _disposed = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error during web save", ex);
            }
        }

        /// <summary>
        /// Reads the message text through WebView2MessageHelper, which decides how the text is
        /// taken from the event args.
        /// </summary>
        private static string GetIncomingWebMessageText(CoreWebView2WebMessageReceivedEventArgs e)
        {
            return WebView2MessageHelper.GetMessageText(e);
        }

        // Web messages can cross from WebView2's callback context back into AutoCAD/COM
        // command state, so processing is moved into the AutoCAD application context.
        public override void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // An ObjectDisposedException marks the view disposed, so later messages are skipped.
            // Critical exceptions are not caught.
            try
            {
                ProcessWebMessageReceived(sender, e);
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogMessage("WebView disposed before message processing completed", ex);
                lock (_disposalLock)
                {
                    _disposed = true;
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogMessage("Error entering web message processing", ex);
            }
        }

        /// <summary>
        /// Runs on the WebView2 callback. It drops messages for a disposed or closed view, for
        /// empty or non-JSON text, and for test-report context requests, which it answers at once.
        /// Everything else is queued into the AutoCAD application context and not awaited, and a
        /// continuation logs only failures to enter that context.
        /// </summary>
        private void ProcessWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            lock (_disposalLock)
            {
                if (_disposed || _isClosed)
                {
                    _logger.LogMessage("Skipping web message processing - ViewModel disposed or window closed");
                    return;
                }
            }

            string message = GetIncomingWebMessageText(e);
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // Quick filter: only JSON messages are relevant (skip Settings@ plain messages)
            if (!message.TrimStart().StartsWith("{"))
            {
                // For example, "Settings@..." is dropped here, while "  {\"Type\":\"Save\"}"
                // passes because leading whitespace is trimmed before the check.
                return;
            }

            // Found anywhere in the raw text, ignoring case. The request is answered only by a
            // TestReportViewModel and is never passed to the switch.
            if (message.IndexOf("requestTestReportContext", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (_viewModel is TestReportViewModel testReportViewModel)
                {
                    testReportViewModel.TryPostContextPayloadForRequest(message, sender as WebView2);
                }
                return;
            }

            // The source and session id are copied into locals, so the queued work uses plain
            // strings rather than the event args.
            string source = e.Source;
            var originSessionId = _originSession?.Id;
            _ = ApplicationThreadExecutor
                .ExecuteAsync(() => ProcessWebMessageInApplicationContext(message, source, originSessionId))
                .ContinueWith(
                    faulted => _logger.LogMessage(
                        "Failed to enter AutoCAD application context for web message processing",
                        faulted.Exception?.InnerException ?? faulted.Exception),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
        }

        /// <summary>
        /// Runs in the AutoCAD application context. It deserializes the message and drops it when
        /// the captured document session is no longer current. Review messages go to the wizard's
        /// review. Telemetry identity and the auth bridge are updated, then a switch on the type
        /// runs the command work. Unless a branch returns early, the raw message is finally passed
        /// to the wrapped view model.
        /// </summary>
        private void ProcessWebMessageInApplicationContext(string message, string source, string originSessionId)
        {
            Document doc = null;
            EventData dt = null;
            try
            {
                // JSON that is not valid throws and is logged by the general catch. A literal JSON
                // null gives a null object and returns quietly.
                dt = JsonConvert.DeserializeObject<EventData>(message);
                if (dt == null)
                {
                    return;
                }

                // Drops the message when the session id is unknown or when that session is no
                // longer the current one. For example, a page opened over drawing A that posts
                // after drawing B became active does nothing.
                if (!CadCommandGate.TryGetSession(originSessionId, out var session) ||
                    !CadCommandGate.IsSessionCurrent(session))
                {
                    _logger.LogMessage(
                        $"Skipping web message for inactive document session: type={dt.Type}, session={originSessionId ?? "(none)"}");
                    return;
                }

                // Command orchestration still acquires the DocumentLock below.
                doc = session.Document;
                // These types go straight to the wizard's review view model when the view is the
                // wizard and a review exists. They skip the switch below and the final hand-off to
                // the view model.
                var reviewHandled = dt.Type == "AutoFix"
                    || dt.Type == "AutoFixAll"
                    || dt.Type == "Dismiss"
                    || dt.Type == "DismissAll"
                    || dt.Type == "Focus"
                    || dt.Type == "UpdateIssueOrder"
                    || dt.Type == "SetAutoFocus"
                    || dt.Type == "Reprocess";
                if (_viewModel is WizardViewModel
                    && GradingStateManager.Wizard2DReviewViewModel is { } review
                    && reviewHandled)
                {
                    // While the review is closing or blocked, the message is dropped, and the log
                    // line records why.
                    if (review.IsReviewInteractionBlocked)
                    {
                        _logger.LogMessage(
                            $"Skipping forwarded review web message during teardown/close: type={dt.Type}, " +
                            $"reviewDisposed={review.IsDisposed}, reviewTeardown={ZoomHelpers.IsReviewTeardownInProgress}, " +
                            $"entirePanelClosed={GradingStateManager.EntirePanelClosed}, " +
                            $"documentClosing={DocumentManager.IsDocumentCloseOrShutdownInProgress}");
                        return;
                    }

                    review.ProcessWebMessageFromHost(message);
                    // Do not restore document activation while the review/document is
                    // closing.
                    if (!DocumentManager.IsDocumentCloseOrShutdownInProgress)
                    {
                        DocumentActivationManager.Enable();
                    }
                    return;
                }
                _ = doc?.Editor;

                // The form title recorded for the current drawing. Submit uses it below to decide
                // whether the original form tab still exists.
                GradingStateManager.FormTitlesByFile.TryGetValue(WindowFocusHelper.GetC3DFileName(), out var initialTitle);

                // Dev bridge for the reentrancy stress kit, guarded by an environment
                // variable so it's inert in normal use.
                if (dt.Type == "E2ECadQuiescenceStress"
                    && Environment.GetEnvironmentVariable("EVMENIX_E2E_CAD_QUIESCENCE_STRESS") == "1")
                {
                    // Runs only when the stress variable is exactly "1". Otherwise this message
                    // type goes on to the switch and reaches the default branch.
                    CadCommandGate.Dispatch(
                        doc,
                        "EVMENIX_E2E_CAD_QUIESCENCE_STRESS ",
                        "E2ECadQuiescenceStress",
                        null,
                        null,
                        true);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(dt?.SessionId))
                {
                    PluginTelemetrySessionContextService.SetFrontendSessionId(doc?.Name, dt.SessionId);
                }

                // Actor identity is stored when the drawing is known and at least one identity
                // field is non-blank. The blank fields are stored as they came in.
                if (doc != null && (!string.IsNullOrWhiteSpace(dt?.DistinctId)
                    || !string.IsNullOrWhiteSpace(dt?.UserId)
                    || !string.IsNullOrWhiteSpace(dt?.Email)
                    || !string.IsNullOrWhiteSpace(dt?.CompanyId)
                    || !string.IsNullOrWhiteSpace(dt?.UserType)))
                {
                    PluginTelemetrySessionContextService.SetActorIdentity(
                        doc.Name,
                        new PluginTelemetrySessionContextService.ActorIdentityContext
                        {
                            DistinctId = dt.DistinctId,
                            UserId = dt.UserId,
                            Email = dt.Email,
                            CompanyId = dt.CompanyId,
                            UserType = dt.UserType
                        });
                }

                if (dt != null)
                {
                    // Counts only the types in _highValueMessageTypes, compared without regard to
                    // case.
                    if (_highValueMessageTypes.Contains(dt.Type))
                    {
                        var properties = PluginTelemetryContextFactory.Create(doc);
                        properties["message_type"] = dt.Type;
                        CaptureTelemetrySafe("plugin_web_message_received", properties);
                    }

                    // Every message that gets this far goes to the auth bridge, together with its
                    // source and the current base URL, before the type switch.
                    Common.Auth.PluginAuthBridgeService.Current.HandleAuthBridgeEvent(
                        dt,
                        source,
                        this._environmentManager.GetUrl());

                    switch (dt.Type)
                    {
                        case "UpdateIssueOrder":
                            if (doc != null)
                                DocumentActivationManager.Enable();
                            break;
                        // Reads the layer names from the message's Object payload and isolates
                        // them under a document lock. A missing payload or an empty name list does
                        // nothing.
                        case "Isolate":
                            if (doc != null)
                            {
                                var eventPayload = dt.Object as JObject;
                                if (eventPayload != null)
                                {
                                    var payload = eventPayload.ToObject<EventPayload>();
                                    if (payload?.LayerNames != null && payload.LayerNames.Count > 0)
                                    {
                                        using var docLockIso = doc.LockDocument();
                                        LayerIsolationManager.IsolateLayers(doc, payload.LayerNames);
                                    }
                                }
                            }
                            break;
                        case "Unisolate":
                            if (doc != null)
                            {
                                using var docLockUnisolate = doc.LockDocument();
                                LayerIsolationManager.UnisolateLayer(doc);
                            }
                            break;
                        // The layer type comes from the typed payload, then from the raw event
                        // payload, then from the default property-line name. Validation runs only
                        // when a single layer name is present, the type is eligible, the payload
                        // parsed and entity validation is turned on.
                        case "ValidatePropertyLineLayer":
                            if (doc == null)
                                return;

                            {
                                EventPayload propertyValidationPayload = EventPayloadReader.TryDeserialize(dt.EventPayload);
                                string singleValidationLayer = EventPayloadReader.GetSingleLayerName(dt.EventPayload);

                                string validationLayerJsonName = propertyValidationPayload?.LayerType
                                    ?? EventPayloadReader.GetLayerType(dt.EventPayload)
                                    ?? Managers.LayerManager.PROPERTY_LINE_JSON_NAME;

                                _logger.LogMessage(
                                    $"[LimitOfGrade] ValidatePropertyLineLayer received: layer='{singleValidationLayer}' type='{validationLayerJsonName}' " +
                                    $"eligible={Dtos.BoundaryLayer3DProfiles.IsBoundaryValidationEligibleJsonName(validationLayerJsonName)} " +
                                    $"enableEntityValidation={propertyValidationPayload?.EnablePropertyLineEntityValidation}");

                                if (!string.IsNullOrWhiteSpace(singleValidationLayer)
                                    && Dtos.BoundaryLayer3DProfiles.IsBoundaryValidationEligibleJsonName(validationLayerJsonName)
                                    && propertyValidationPayload != null
                                    && propertyValidationPayload.EnablePropertyLineEntityValidation == true)
                                {
                                    PropertyLineLayerValidationResult validation;
                                    // Validation runs with live-sync notifications suppressed and
                                    // under a document lock. Both are released before the result
                                    // is broadcast back with the payload's layer and name indexes.
                                    using (ProjectLayersLiveSyncService.Instance.SuppressNotifications())
                                    {
                                        using var docLockValidate = doc.LockDocument();
                                        validation = PropertyLineLayerValidator.ValidateLayerForDropdownSelection(
                                            doc,
                                            singleValidationLayer,
                                            validationLayerJsonName,
                                            propertyValidationPayload?.WizardSiteName);
                                    }
                                    _logger.LogMessage(
                                        $"[LimitOfGrade] validation result for '{singleValidationLayer}' type='{validationLayerJsonName}': " +
                                        $"valid={validation?.IsValid} warningOnly={validation?.IsWarningOnly} " +
                                        $"failureCode='{validation?.FailureCode}' " +
                                        $"message='{validation?.Message}'");
                                    PropertyLineValidationMessenger.BroadcastResult(
                                        singleValidationLayer,
                                        validationLayerJsonName,
                                        validation,
                                        propertyValidationPayload.LayerIndex,
                                        propertyValidationPayload.NameIndex);
                                }
                                break;
                            }
                        // With no document, the pick cannot start. A pick-cancelled result is
                        // broadcast with whatever layer type and indexes can be read, and the
                        // pending pick context is cleared.
                        case "TargetLayer":
                            {
                                if (doc == null)
                                {
                                    EventPayload cancelPayload = EventPayloadReader.TryDeserialize(dt.EventPayload);
                                    PropertyLineValidationMessenger.BroadcastPickCancelled(
                                        cancelPayload?.LayerType ?? EventPayloadReader.GetLayerType(dt.EventPayload),
                                        cancelPayload?.LayerIndex,
                                        cancelPayload?.NameIndex);
                                    GetSelectedLayerCommand.ClearPendingPickContext();
                                    return;
                                }

                                // The payload values are copied into locals so that the setup
                                // callback can set them as GetSelectedLayerCommand's pending
                                // context when the dispatch runs. A failed dispatch clears that
                                // context again.
                                EventPayload targetLayerPayload = EventPayloadReader.TryDeserialize(dt.EventPayload);
                                string pendingLayerType = targetLayerPayload?.LayerType
                                    ?? EventPayloadReader.GetLayerType(dt.EventPayload);
                                int? pendingLayerIndex = targetLayerPayload?.LayerIndex;
                                int? pendingNameIndex = targetLayerPayload?.NameIndex;
                                bool pendingPropertyValidation = targetLayerPayload?.EnablePropertyLineEntityValidation == true;
                                string pendingWizardSiteName = targetLayerPayload?.WizardSiteName;

                                CadCommandGate.DispatchAsync(
                                    CadCommandGate.GetSession(doc),
                                    "GetSelectedLayer ",
                                    "TargetLayer",
                                    () =>
                                    {
                                        GetSelectedLayerCommand.PendingLayerType = pendingLayerType;
                                        GetSelectedLayerCommand.PendingLayerIndex = pendingLayerIndex;
                                        GetSelectedLayerCommand.PendingNameIndex = pendingNameIndex;
                                        GetSelectedLayerCommand.PendingEnablePropertyLineEntityValidation = pendingPropertyValidation;
                                        GetSelectedLayerCommand.PendingWizardSiteName = pendingWizardSiteName;
                                    },
                                    outcome =>
                                    {
                                        if (outcome == CadDispatchOutcome.Failed)
                                        {
                                            GetSelectedLayerCommand.ClearPendingPickContext();
                                        }
                                    });
                            }
                            break;
                        // Starts or reuses the wizard session, closes this view as cancelled, and
                        // reopens the wizard at the 2D project-name step.
                        case "ProceedTo2D":
                            if (doc != null)
                            {
                                WizardStateService.StartWizardSession(doc);
                                HandleWebClose(null);
                                OpenWizardAtPath(doc, "wizard/2d-checks/set-your-project_name");
                            }
                            break;
                        // Closes this view, then queues the 2D line-work command with validation
                        // skipped. A failed dispatch turns the skip flag off again.
                        case "ProceedTo2DAnyway":
                            if (doc != null)
                            {
                                HandleWebClose(null);
                                CadCommandGate.DispatchAsync(
                                    CadCommandGate.GetSession(doc),
                                    "2DLINEWORK ",
                                    "ProceedTo2DAnyway",
                                    () => GradingFeatureLines2DWorkCommand.SkipValidation = true,
                                    outcome =>
                                    {
                                        if (outcome == CadDispatchOutcome.Failed)
                                        {
                                            GradingFeatureLines2DWorkCommand.SkipValidation = false;
                                        }
                                    });
                            }
                            break;
                        case "ProceedTo3D":
                            if (doc != null)
                            {
                                WizardStateService.StartWizardSession(doc);
                                HandleWebClose(null);
                                OpenWizardAtPath(doc, "wizard/3d-checks/site-configuration");
                            }
                            break;
                        case "ProceedTo3DAnyway":
                            if (doc != null)
                            {
                                HandleWebClose(null);
                                CadCommandGate.DispatchAsync(
                                    CadCommandGate.GetSession(doc),
                                    "3DLINEWORK ",
                                    "ProceedTo3DAnyway",
                                    () => GradingFeatureLines3DWorkCommand.SkipValidation = true,
                                    outcome =>
                                    {
                                        if (outcome == CadDispatchOutcome.Failed)
                                        {
                                            GradingFeatureLines3DWorkCommand.SkipValidation = false;
                                        }
                                    });
                            }
                            break;
                        // Takes the same path as ProceedTo2D and opens the wizard at the same 2D
                        // project-name step.
                        case "ProceedToGradingAnyway":
                            if (doc != null)
                            {
                                WizardStateService.StartWizardSession(doc);
                                HandleWebClose(null);
                                OpenWizardAtPath(doc, "wizard/2d-checks/set-your-project_name");
                            }
                            break;                       
                        // Opens the review only when the unresolved block/lot elements load. The
                        // report is injected 400 ms later from a one-shot dispatcher timer, after
                        // the wizard view has been created. The label manager is built at once
                        // from the document's database and editor.
                        case "ContinueToReview":
                            if (doc != null)
                            {
                                WizardStateService.StartWizardSession(doc);
                                HandleWebClose(null);
                                if (new UnresolvedIssuesReviewService().TryLoadBlockLotElementsForReview(doc, out var blockLotElementsCapture))
                                {
                                    OpenWizardAtPath(doc, "wizard/2d-checks/grading-feature-line?reviewIssues=1");
                                    var labelManager = new LabelManager(doc.Database, doc.Editor);
                                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                                    timer.Tick += (s, ev) =>
                                    {
                                        timer.Stop();
                                        Wizard2DReportInjector.InjectReport(blockLotElementsCapture, string.Empty, labelManager);
                                    };
                                    timer.Start();
                                }
                            }
                            break;
                        // The setup callback sets the telemetry command, tells the 2D command to
                        // skip validation and only do the work, and disables document activation.
                        // Reset2DDispatchState restores all of these only when the dispatch fails.
                        case "Run2D":
                            if (doc != null)
                            {
                                CadCommandGate.DispatchAsync(
                                    CadCommandGate.GetSession(doc),
                                    "2DLINEWORK ",
                                    "Run2D",
                                    () =>
                                    {
                                        PluginTelemetrySessionContextService.SetActiveCommand(doc.Name, "run_2d");
                                        GradingFeatureLines2DWorkCommand.SkipValidation = true;
                                        GradingFeatureLines2DWorkCommand.RunWorkOnly = true;
                                        DocumentActivationManager.Disable();
                                    },
                                    outcome => Reset2DDispatchState(doc, outcome));
                            }
                            break;
                        // Reads the optional "force" and "mode" fields from the Object payload.
                        // For example, {"force":true,"mode":"m"} gives a forced rewrap in mode
                        // "m". A missing or null force gives false, and a missing or null mode
                        // gives null.
                        case "WrapSelectedGeometry":
                            if (doc != null)
                            {
                                bool wrapForceRewrap = false;
                                string wrapWizardMode = null;
                                if (dt.Object is JObject wrapObj)
                                {
                                    var forceToken = wrapObj["force"];
                                    wrapForceRewrap = forceToken != null
                                        && forceToken.Type != JTokenType.Null
                                        && forceToken.Value<bool>();
                                    var modeToken = wrapObj["mode"];
                                    wrapWizardMode = modeToken != null && modeToken.Type != JTokenType.Null
                                        ? modeToken.Value<string>()
                                        : null;
                                }

                                CadCommandGate.Dispatch(
                                    doc,
                                    "WRAPGEOMETRY ",
                                    "WrapSelectedGeometry",
                                    () => WrapSelectedGeometryCommand.EnqueueRequest(wrapForceRewrap, wrapWizardMode),
                                    WrapSelectedGeometryInjector.NotifyFailed,
                                    false);
                            }
                            break;
                        case "Run3D":
                            if (doc != null)
                            {
                                CadCommandGate.DispatchAsync(
                                    CadCommandGate.GetSession(doc),
                                    "3DLINEWORK ",
                                    "Run3D",
                                    () =>
                                    {
                                        PluginTelemetrySessionContextService.SetActiveCommand(doc.Name, "run_3d");
                                        GradingFeatureLines3DWorkCommand.SkipValidation = true;
                                        GradingFeatureLines3DWorkCommand.RunWorkOnly = true;
                                        DocumentActivationManager.Disable();
                                    },
                                    outcome => Reset3DDispatchState(doc, outcome));
                            }
                            break;
                        // Same setup and reset pattern as Run2D, applied to the pre-file-check
                        // command with the telemetry name run_pre_file_check.
                        case "RunPreFileCheck":
                            if (doc != null)
                            {
                                CadCommandGate.DispatchAsync(
                                    CadCommandGate.GetSession(doc),
                                    "DRTWRK_PRE_FILE_CHECK ",
                                    "RunPreFileCheck",
                                    () =>
                                    {
                                        PluginTelemetrySessionContextService.SetActiveCommand(doc.Name, "run_pre_file_check");
                                        PreFileCheckCommand.SkipValidation = true;
                                        PreFileCheckCommand.RunWorkOnly = true;
                                        DocumentActivationManager.Disable();
                                    },
                                    outcome => ResetPreFileCheckDispatchState(doc, outcome));
                            }
                            break;
                        // Closes this view and dispatches the pre-file-check command without any
                        // setup or outcome callbacks, so validation is not skipped.
                        case "RunPreFileCheckFromHoldUp":
                            if (doc != null)
                            {
                                HandleWebClose(null);
                                CadCommandGate.Dispatch(
                                    doc,
                                    "DRTWRK_PRE_FILE_CHECK ",
                                    commandSource: "RunPreFileCheckFromHoldUp");
                            }
                            break;
                        // Closes the view even when no drawing is available. The summary hold-up
                        // is shown only for a known document.
                        case "ShowPreFileCheckHoldUp":
                            HandleWebClose(null);
                            if (doc != null)
                            {
                                GradingCommandValidationHelper.ShowPreFileCheckSummaryHoldUp(doc);
                            }
                            break;
                        // The Object payload becomes a dismiss payload and is handled with this
                        // view's WebView2. A missing or non-object payload is ignored.
                        case "DismissPreFileCheckDefect":
                            if (doc != null)
                            {
                                var dismissPayload = dt.Object as JObject;
                                if (dismissPayload != null)
                                {
                                    var payload = dismissPayload.ToObject<PreFileCheckDismissPayload>();
                                    PreFileCheckDismissService.Dismiss(doc, payload, _webView);
                                }
                            }
                            break;
                        // Marks the wizard complete and queues grading with validation skipped,
                        // then clears the wizard session. A failed dispatch turns the skip flag
                        // off again.
                        case "OpenGrading":
                            if (doc != null)
                            {
                                PluginTelemetrySessionContextService.SetActiveCommand(doc.Name, "lot_zone_grading");
                                WizardStateService.SetWizardCompleted(doc);
                                CadCommandGate.DispatchAsync(
                                    CadCommandGate.GetSession(doc),
                                    "LOTZONEGRADING ",
                                    "OpenGrading",
                                    () => LotBlockGradingCommand.SkipValidation = true,
                                    outcome =>
                                    {
                                        if (outcome == CadDispatchOutcome.Failed)
                                        {
                                            LotBlockGradingCommand.SkipValidation = false;
                                        }
                                    });
                                _logger.LogMessage("Queued lot and zone grading command; the grading view will replace the wizard tab after this WebView message returns");
                                WizardStateService.ClearWizardSession(doc);
                            }
                            break;
                        // Bug-report and test-report views close themselves. Other views close
                        // their named palette tab, or the active tab when TabName is empty.
                        case "Close":
                            if (_viewModel is BugReportViewModel or TestReportViewModel)
                            {
                                HandleWebClose(null);
                            }
                            else if (!string.IsNullOrEmpty(TabName))
                            {
                                PaletteSetServices.CloseActiveTab(TabName);
                            }
                            else
                            {
                                PaletteSetServices.CloseActiveTab();
                            }
                            break;
                        // Runs even when no drawing is known. The document and its name are then
                        // passed on as null.
                        case "Cancel":
                            HandleWebClose(null);
                            WizardStateService.ClearWizardSession(doc);
                            PluginTelemetrySessionContextService.ClearActiveCommand(doc?.Name);
                            break;
                        case "InspectGraph":
                            if (dt.Object is JObject inspectObj)
                            {
                                var payload = inspectObj.ToObject<GraphInspectPayload>();
                                if (payload != null)
                                {
                                    GraphApprovalInspectionService.Inspect(payload);
                                }
                            }
                            EVMENIX.Civil3D.Common.Managers.DocumentActivationManager.Enable();
                            break;
                        // Completes the approval named by documentSessionId in the payload.
                        // Approve passes true and Cancel passes false. A missing field passes
                        // null.
                        case "GraphApprovalApprove":
                        case "GraphApprovalCancel":
                            if (dt.Object is JObject decisionObj)
                            {
                                GraphApprovalGate.Complete(
                                    decisionObj.Value<string>("documentSessionId"),
                                    dt.Type == "GraphApprovalApprove");
                            }
                            break;
                        case "InspectEntity":
                            BoundaryEntityInspectionService.Inspect(EventPayloadReader.TryDeserialize(dt.Object));
                            break;
                        case "Save":
                            HandleWebSave(dt.Object);
                            break;
                        // Has three paths. A grading review that is this view's own view model
                        // handles the message itself. When the form tab is gone, the form command
                        // is dispatched directly. Otherwise the form is saved and closed, a
                        // progress palette opens, and any layer-name review workflow is held until
                        // ProgressReady or the fallback timer.
                        case "Submit":
                            // A review that is this view's own view model flushes its JSON,
                            // starts the next command, and closes itself and then this view.
                            if (_viewModel is GradingFeatureLinesReviewViewModel)
                            {
                                _viewModel.ProcessWebMessageFromHost(message);
                                return;
                            }
                            // If the originating form tab is already gone, skip the normal
                            // form-submit path and dispatch the form command directly.
                            if (string.IsNullOrEmpty(initialTitle) || !PaletteSetServices.TabExistsInPalette(initialTitle))
                            {
                                // On the detached path, the project id is cleared. The command is
                                // the drawing's form parameter followed by a space, and it is sent
                                // to whichever document is active now. The message is not passed
                                // to the view model.
                                EVMENIX.Civil3D.Common.Services.PersistentFileIdService.CurrentProjectId = null;
                                var cmdDetached = $"{GradingStateManager.GetFormParameter(doc)} ";
                                Helpers.CadCommandGate.Dispatch(
                                    EVMENIX.Civil3D.Common.Managers.DocumentManager.ActiveDocument,
                                    cmdDetached,
                                    commandSource: dt.Type);
                                return;
                            }
                            // Read before the submit, which closes this view.
                            var viewModel = ViewModel;
                            HandleWebSubmit(dt.Object);
                            // A fresh progress view is shown under the progress task's title. Its
                            // dispatcher is the one the deferred review work later runs on.
                            var progressViewModel = new ProgressViewModel();
                            var webView2View = new MVVM.Views.Web2ViewControl(progressViewModel, ModalManager.ProgressBar.Path);

                            PaletteSetServices.ShowProgressPalette(global::Core.WebSocketTask.Progress.Name, webView2View, false, 100, true, true);

                            if (viewModel != null && webView2View.Dispatcher != null)
                            {
                                // Only base and plain layer-name review view models get deferred
                                // work. Each one is wrapped to run at background priority on the
                                // progress view's dispatcher, and its exceptions are logged rather
                                // than rethrown.
                                Action deferredWorkflow = null;
                                if (viewModel is BaseLayerNameReviewViewModel baseLayerVm)
                                {
                                    deferredWorkflow = () =>
                                    {
                                        webView2View.Dispatcher.BeginInvoke(new Action(async () =>
                                        {
                                            try
                                            {
                                                await baseLayerVm.ExecuteCommandAsync();
                                            }
                                            catch (OperationCanceledException ex)
                                            {
                                                _logger.LogMessage("Deferred ExecuteCommandAsync (BaseLayerNameReviewViewModel) was cancelled", ex);
                                            }
                                            catch (ObjectDisposedException ex)
                                            {
                                                _logger.LogMessage("Deferred ExecuteCommandAsync (BaseLayerNameReviewViewModel) aborted because resources were disposed", ex);
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.LogMessage("Error in deferred ExecuteCommandAsync (BaseLayerNameReviewViewModel)", ex);
                                            }
                                        }), DispatcherPriority.Background);
                                    };
                                }
                                else if (viewModel is LayerNameReviewViewModel layerNameReviewViewModel)
                                {
                                    deferredWorkflow = () =>
                                    {
                                        webView2View.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            try
                                            {
                                                layerNameReviewViewModel.ExecuteCommandAsync();
                                            }
                                            catch (OperationCanceledException ex)
                                            {
                                                _logger.LogMessage("Deferred ExecuteCommandAsync (LayerNameReviewViewModel) was cancelled", ex);
                                            }
                                            catch (ObjectDisposedException ex)
                                            {
                                                _logger.LogMessage("Deferred ExecuteCommandAsync (LayerNameReviewViewModel) aborted because resources were disposed", ex);
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.LogMessage("Error in deferred ExecuteCommandAsync (LayerNameReviewViewModel)", ex);
                                            }
                                        }), DispatcherPriority.Background);
                                    };
                                }

                                // Stores the workflow and starts the fallback timer under the
                                // lock. If ProgressReady never comes, the work runs about 5000 ms
                                // later on the progress view's dispatcher.
                                if (deferredWorkflow != null)
                                {
                                    var currentDispatcher = webView2View.Dispatcher;
                                    lock (_pendingLock)
                                    {
                                        _pendingProgressWorkflow = deferredWorkflow;
                                        _pendingProgressFallbackTimer = new System.Threading.Timer(
                                            _ => RunPendingProgressWorkflow("fallback-timeout", currentDispatcher),
                                            null,
                                            ProgressReadyFallbackMs,
                                            Timeout.Infinite);
                                    }
                                }
                            }
                            break;
                        // In a wizard view, any held workflow is dropped. In any other view, it
                        // runs now on this host's dispatcher, and the fallback timer is stopped.
                        case "ProgressReady":
                            if (doc != null)
                            {
                                var properties = PluginTelemetryContextFactory.Create(doc);
                                properties["message_type"] = dt.Type;
                                CaptureTelemetrySafe("plugin_progress_ready_received", properties);
                            }

                            if (ViewModel is WizardViewModel)
                            {
                                ClearPendingProgressWorkflow();
                            }
                            else
                            {
                                RunPendingProgressWorkflow("ProgressReady", _hostView.Dispatcher);
                            }
                            break;
                        // Document activation is turned back on, cancellation is requested, a
                        // telemetry event is recorded, and the page is told through the socket
                        // server that the process was cancelled.
                        case "CancelProcess":
                            // Defensive activation reset before cancelling the running process.
                            DocumentActivationManager.Enable();
                            Helpers.ProgressCancellationHelper.Cancel();
                            if (doc != null)
                            {
                                var properties = PluginTelemetryContextFactory.Create(doc);
                                properties["command_name"] = PluginTelemetrySessionContextService.GetActiveCommand(doc.Name) ?? "cancel_process";
                                properties["error_stage"] = "web_message";
                                properties["error_code"] = "cancel_process";
                                properties["error_message"] = "Process cancellation requested from web message.";
                                CaptureTelemetrySafe("plugin_command_cancelled", properties);
                            }
                            global::Core.WebSocketServerManager.Server?.SendProgress(
                                null,
                                null,
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    { "status", global::Core.WebSocketTask.CancelProcess.Name },
                                    { "Process was cancelled", true },
                                    { "Please wait...", true }
                                });
                            break;
                        // Flips the view model's Reset flag each time. The new value is the
                        // opposite of the old one.
                        case "Reset":
                            _viewModel.Reset = !_viewModel.Reset;
                            break;
                        // After any review has queued its rerun, this view closes as cancelled,
                        // and the wizard session and active command are cleared. The message is
                        // then still passed to the view model below.
                        case "Reprocess":
                            // A review that is this view's own view model queues its rerun
                            // while it is alive. The view then closes, and the closing review
                            // drops the message passed on below.
                            if (_viewModel is GradingFeatureLinesReviewViewModel)
                            {
                                _viewModel.ProcessWebMessageFromHost(message);
                            }
                            HandleWebClose(null);
                            WizardStateService.ClearWizardSession(doc);
                            PluginTelemetrySessionContextService.ClearActiveCommand(doc?.Name);
                            break;
                        // Any other type, such as "Save2" or a review message outside the wizard,
                        // removes layer isolation under a document lock before the view model sees
                        // the message.
                        default:
                            if (doc != null)
                            {
                                using var docLockDefault = doc.LockDocument();
                                LayerIsolationManager.UnisolateLayer(doc);
                            }
                            break;
                    }
                    // Every message that did not return early reaches the wrapped view model. This
                    // includes Save, Submit on the normal path, and types the switch handles.
                    _viewModel.ProcessWebMessageFromHost(message);
                }


            }
            catch (ObjectDisposedException ex)
            {
                // A control disposed during processing marks this view disposed, so later messages
                // are skipped.
                _logger.LogMessage("WebView disposed during message processing", ex);
                lock (_disposalLock)
                {
                    _disposed = true;
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogMessage("Error processing web message", ex);
            }
        }

        /// <summary>
        /// Builds a new review service and lets it load the drawing's unresolved 2D issues and open
        /// the review.
        /// </summary>
        private void LoadUnresolved2DIssuesAndOpenReview(Document doc)
        {
            var service = new UnresolvedIssuesReviewService();
            service.LoadUnresolved2DIssuesAndOpenReview(doc);
        }

        /// <summary>
        /// Compared without regard to case, while the switch above compares exactly. For example,
        /// "submit" counts for telemetry but reaches the default branch.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _highValueMessageTypes = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "ProceedTo2D",
            "ProceedTo2DAnyway",
            "ProceedTo3D",
            "ProceedTo3DAnyway",
            "ProceedToGradingAnyway",
            "ContinueToReview",
            "Run2D",
            "Run3D",
            "RunPreFileCheck",
            "RunPreFileCheckFromHoldUp",
            "ShowPreFileCheckHoldUp",
            "DismissPreFileCheckDefect",
            "OpenGrading",
            "Cancel",
            "CancelProcess",
            "ProgressReady",
            "Submit",
            "Reprocess"
        };
    }
}
