/*
 * Creates, configures and tears down WPF WebView2 controls for modal views. WebViewInitializer
 * obtains a CoreWebView2Environment that is cached for the whole process, one per security mode,
 * as a shared creation task. It prefers a fixed runtime bundled beside the add-in and falls back
 * to the machine's Evergreen runtime. It then binds the control, optionally seeds auth cookies,
 * applies settings, registers host objects and a download handler, waits for the view model and
 * navigates. Process failures route to EmergencyCleanup, which undoes those registrations.
 * WebView2LifecycleHelper disposes controls on their dispatcher thread, and WebView2MessageHelper
 * extracts and caches message text per event-args instance.
 */
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Handles WebView2 initialization operations
    /// </summary>
    public class WebViewInitializer
    {
        private readonly WebView2 _webView;
        private readonly bool _isDevelopment;
        private readonly WebViewSecurityMode _securityMode;
        /// <summary>
        /// Environment creation task for every mode other than LegacyInterop. It is static so all
        /// initializers in that mode share one environment, it is read and written only under
        /// _environmentLock, and it is cleared when creation faults so a later call can retry.
        /// </summary>
        private static Task<CoreWebView2Environment>? _secureHostedEnvironmentTask;
        /// <summary>
        /// Environment creation task for LegacyInterop. It follows the same locking and
        /// fault-clearing rules as _secureHostedEnvironmentTask but uses a separate slot, so the
        /// two modes never share an environment.
        /// </summary>
        private static Task<CoreWebView2Environment>? _legacyInteropEnvironmentTask;
        /// <summary>
        /// Theme bridge for the current CoreWebView2 session. It is rebuilt on each
        /// InitializeAsync, and DisposeThemeBridge disposes it and sets it back to null.
        /// </summary>
        private EVMENIX.Civil3D.Common.Theme.ThemeWebViewBridge? _themeBridge;
        /// <summary>
        /// Created in InitializeAsync after the host objects are registered. It stays null if
        /// initialization failed earlier, which is why EmergencyCleanup checks it before detaching.
        /// </summary>
        private WebView2DownloadHandler? _downloadHandler;
        /// <summary>
        /// Set only after EmergencyCleanup gets through its work, so repeated ProcessFailed events
        /// do not repeat the teardown.
        /// </summary>
        private bool _isCleanedUp;

        public WebViewInitializer(WebView2 webView, bool isDevelopment, WebViewSecurityMode securityMode)
        {
            _webView = webView;
            _isDevelopment = isDevelopment;
            _securityMode = securityMode;
            WebView2InitLogger.Instance.LogMessage($"WebViewInitializer created with isDevelopment: {isDevelopment}, securityMode: {securityMode}", null);
        }
        /// <summary>
        /// Serializes the lookup and creation of the static environment tasks, so concurrent
        /// callers for one mode receive the same task instead of creating two environments.
        /// </summary>
        private static readonly object _environmentLock = new object();

        /// <summary>
        /// Emergency cleanup method for WebView2 when process failures or exceptions occur
        /// </summary>
        public void EmergencyCleanup()
        {
            if (_isCleanedUp)
            {
                return;
            }

            try
            {
                WebView2InitLogger.Instance.LogMessage("Performing emergency WebView cleanup", null);
                // When the control is null, the method returns before _isCleanedUp is set, so a
                // later call repeats this check.
                if (_webView == null)
                {
                    WebView2InitLogger.Instance.LogMessage("WebView is null, skipping emergency cleanup", null);
                    return;
                }

                try
                {
                    if (_webView.CoreWebView2 != null)
                    {
                        try
                        {
                            // Navigating away first unloads the page before the host objects it
                            // may be using are removed.
                            _webView.CoreWebView2.Navigate("about:blank");
                            _webView.CoreWebView2.RemoveHostObjectFromScript("connection");
                            _webView.CoreWebView2.RemoveHostObjectFromScript("debuggingMode");
                            // Remove the theme host object if it was registered.
                            try { _webView.CoreWebView2.RemoveHostObjectFromScript("theme"); } catch (ArgumentException) { /* not registered */ } catch (InvalidOperationException) { }
                            // Null when initialization failed before the handler was attached; in
                            // that case there is nothing to detach.
                            if (_downloadHandler != null)
                            {
                                _downloadHandler.Detach(_webView.CoreWebView2);
                            }
                        }
                        catch (InvalidComObjectException comEx)
                        {
                            WebView2InitLogger.Instance.LogMessage("COM object already released during emergency cleanup", comEx);
                        }
                        catch (Exception e)
                        {
                            WebView2InitLogger.Instance.LogMessage("Error during CoreWebView2 emergency cleanup", e);
                        }
                    }
                }
                catch (Exception e)
                {
                    WebView2InitLogger.Instance.LogMessage("Error accessing CoreWebView2 during emergency cleanup", e);
                }

                // Runs even when CoreWebView2 access failed above, so the bridge is released
                // regardless of COM state.
                DisposeThemeBridge();
                _isCleanedUp = true;
                WebView2InitLogger.Instance.LogMessage("Emergency WebView cleanup completed", null);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("Failed to perform emergency WebView cleanup", ex);
            }
        }

        private void DisposeThemeBridge()
        {
            // Calling this with no bridge does nothing, so every exit path can call it
            // unconditionally.
            if (_themeBridge == null)
            {
                return;
            }

            try
            {
                _themeBridge.Dispose();
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("Failed to dispose theme bridge", ex);
            }
            finally
            {
                // Cleared in finally so a failing Dispose still drops the reference and a second
                // call never disposes the same instance twice.
                _themeBridge = null;
            }
        }

        /// <summary>
        /// Initializes WebView2 asynchronously
        /// </summary>
        public async Task InitializeAsync(Modal modal, CancellationToken cancellationToken)
        {
            // The order matters. CoreWebView2 exists only after EnsureCoreWebView2Async, and
            // cookies, settings, host objects and handlers must all be in place before Navigate
            // loads the page. The token is checked between awaits so a view closed mid-setup stops
            // at the next step.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                WebView2InitLogger.Instance.LogMessage("Starting WebView2 initialization", null);

                // Controls in the same security mode reuse one environment; only the first caller
                // pays the creation cost.
                CoreWebView2Environment environment = await GetSharedCoreWebView2EnvironmentAsync(_securityMode);
                cancellationToken.ThrowIfCancellationRequested();

                await _webView.EnsureCoreWebView2Async(environment);
                cancellationToken.ThrowIfCancellationRequested();
                // Cookies are seeded before navigation so the first page request already carries
                // them.
                await SeedAutomationAuthCookiesAsync();
                cancellationToken.ThrowIfCancellationRequested();

                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // Developer tools are available only in development; the context menu and zoom are
                // always off.
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = _isDevelopment;
                _webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

                // Re-create the bridge for this CoreWebView2 session and register
                // the theme host object. Any previous bridge instance is disposed first.
                DisposeThemeBridge();
                // A theme registration failure is logged and the bridge is discarded, but
                // initialization continues without the theme host object.
                try
                {
                    _themeBridge = new EVMENIX.Civil3D.Common.Theme.ThemeWebViewBridge(
                        _webView,
                        WebView2InitLogger.Instance);
                    string hostPayload = _themeBridge.CreateHostPayload();
                    _webView.CoreWebView2.AddHostObjectToScript("theme", hostPayload);
                }
                catch (Exception themeRegEx)
                {
                    // Log but never block UI launch on theme-host fallback.
                    WebView2InitLogger.Instance.LogMessage("Failed to register theme host object", themeRegEx);
                    DisposeThemeBridge();
                }

                // Both flags are exposed to page script as plain booleans. EmergencyCleanup
                // removes them by these same names, so any rename must happen in both places.
                _webView.CoreWebView2.AddHostObjectToScript("connection", true);
                _webView.CoreWebView2.AddHostObjectToScript("debuggingMode", _isDevelopment);

                // Subscribed once per InitializeAsync call; a crashed renderer or browser process
                // then triggers EmergencyCleanup.
                _webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;

                // A new handler is created for each initialization and attached to the current
                // CoreWebView2.
                _downloadHandler = new WebView2DownloadHandler(_webView);
                _downloadHandler.Attach(_webView.CoreWebView2);

                WebView2InitLogger.Instance.LogMessage("Initializing WebView2 with modal URL: " + modal.Url, null);

                cancellationToken.ThrowIfCancellationRequested();
                // The view model receives the initialized control before navigation. If it also
                // implements IAsyncWebViewLoad, navigation waits until its load work finishes or
                // the token is canceled.
                modal.ViewModel.OnLoaded(_webView);

                if (modal.ViewModel is IAsyncWebViewLoad asyncLoad)
                {
                    await WaitForAsyncWebViewLoadAsync(asyncLoad, cancellationToken);
                }

                cancellationToken.ThrowIfCancellationRequested();
                _webView.CoreWebView2.Navigate(modal.Url);

                WebView2InitLogger.Instance.LogMessage("WebView2 initialization completed successfully", null);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                WebView2InitLogger.Instance.LogMessage("WebView2 initialization canceled because the view was closed", null);
                DisposeThemeBridge();
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("Failed to initialize WebView2", ex);
                DisposeThemeBridge();
                throw;
            }
        }

        /// <summary>
        /// Awaits the view model's load work but stops waiting as soon as the token is canceled.
        /// With a token that can never be canceled, it simply awaits the load task.
        /// </summary>
        private static async Task WaitForAsyncWebViewLoadAsync(
            IAsyncWebViewLoad asyncWebViewLoad,
            CancellationToken cancellationToken)
        {
            Task loadTask = asyncWebViewLoad.WaitForWebViewLoadAsync();
            if (!cancellationToken.CanBeCanceled)
            {
                await loadTask;
                return;
            }

            // An infinite delay bound to the token completes only through cancellation, so it acts
            // as the cancellation signal in WhenAny.
            Task cancellationTask = Task.Delay(Timeout.Infinite, cancellationToken);
            Task completedTask = await Task.WhenAny(loadTask, cancellationTask);
            if (completedTask == cancellationTask)
            {
                // When cancellation wins the race, this throws OperationCanceledException and the
                // load task is no longer awaited here.
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Awaiting the completed load task surfaces any exception it ended with.
            await loadTask;
        }

        /// <summary>
        /// Runs only when the automation user-data-root environment variable is set. It copies the
        /// stored desktop session into the WebView cookie store so the isolated profile starts
        /// signed in. Any missing token or unparsable API URL ends it silently after a log line.
        /// </summary>
        private async Task SeedAutomationAuthCookiesAsync()
        {
            string isolatedRoot = Environment.GetEnvironmentVariable("EVMENIX_E2E_WEBVIEW2_USER_DATA_ROOT");
            if (string.IsNullOrWhiteSpace(isolatedRoot))
            {
                return;
            }

            Common.Auth.AuthTokenStore.AuthState? stored =
                await Common.Auth.AuthSessionService.Current.GetValidStateAsync();
            if (stored == null || string.IsNullOrWhiteSpace(stored.Token))
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] No stored session available for isolated automation profile", null);
                return;
            }

            string apiUrl = EnvironmentManager.Instance.GetApiUrl();
            if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri? apiUri))
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Cannot seed automation cookies for invalid API URL", null);
                return;
            }

            string cookiePrefix = Common.Auth.AuthCookieNameResolver.InferCookiePrefixFromApiBaseUrl(apiUrl);
            // Hosts ending in the fixed parent suffix get a cookie scoped to that parent domain,
            // with a leading dot so sibling subdomains receive it. Any other host gets a cookie
            // for its exact host name, for example "localhost".
            string cookieDomain = apiUri.Host.EndsWith(".service.example", StringComparison.OrdinalIgnoreCase)
                ? ".service.example"
                : apiUri.Host;
            // The Secure flag is set only for https, so a plain-http API still receives the
            // cookies.
            bool secure = string.Equals(apiUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

            AddAuthCookie(
                $"{cookiePrefix}access_token",
                stored.Token,
                cookieDomain,
                "/",
                secure);

            // The refresh cookie is written only when a refresh token exists. It is scoped to the
            // auth path, so it is sent only to the auth endpoints, while the access cookie uses
            // "/".
            if (!string.IsNullOrWhiteSpace(stored.RefreshToken))
            {
                AddAuthCookie(
                    $"{cookiePrefix}refresh_token",
                    stored.RefreshToken!,
                    cookieDomain,
                    "/api/v1/auth",
                    secure);
            }

            WebView2InitLogger.Instance.LogMessage("[AUTH] Seeded isolated automation profile from stored desktop session", null);
        }

        /// <summary>
        /// Needs CoreWebView2 to be initialized. The cookie is HttpOnly, so page script cannot read
        /// it, and AddOrUpdateCookie replaces an existing cookie with the same name, domain and
        /// path.
        /// </summary>
        private void AddAuthCookie(
            string name,
            string value,
            string domain,
            string path,
            bool secure)
        {
            CoreWebView2Cookie cookie = _webView.CoreWebView2.CookieManager.CreateCookie(
                name,
                value,
                domain,
                path);
            cookie.IsHttpOnly = true;
            cookie.IsSecure = secure;
            _webView.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
        }

        /// <summary>
        /// Handles WebView2 process failures
        /// </summary>
        private void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Every failure kind leads to emergency cleanup. Exceptions are logged here so they
            // never propagate back into the WebView2 event dispatch.
            try
            {
                WebView2InitLogger.Instance.LogMessage($"WebView2 process failed: {e.ProcessFailedKind}", null);
                EmergencyCleanup();
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error handling WebView2 process failure", ex);
            }
        }

        /// <summary>
        /// Bundled fixed runtime when present matches <c>runtimes\win-&lt;rid&gt;\native\</c> next to the add-in.
        /// Avoids pairing an empty managed loader with a separate machine Evergreen install.
        /// RID must be a fixed directory segment per Microsoft guidance for fixed-version
        /// browser runtimes.
        /// </summary>
        private static string? TryResolveBundledBrowserExecutableFolder()
        {
            // Architectures without a mapping return null here, which makes the caller use the
            // Evergreen runtime.
            string? rid = GetBundledRuntimeRid();
            if (rid == null)
            {
                // Unknown architecture
                return null;
            }

            if (!IsSafeBundledRuntimeRidSegment(rid))
            {
                return null;
            }

            // The runtime is looked for relative to the directory of this assembly's file on disk.
            string? addInDir = Path.GetDirectoryName(typeof(WebViewInitializer).Assembly.Location);
            if (string.IsNullOrEmpty(addInDir))
            {
                return null;
            }

            string? folder = TrustedPathCombine.CombineSegments(addInDir, "runtimes", rid, "native");
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }

            // The folder is accepted only when the browser executable exists in it. For an x64
            // process this is <add-in dir>\runtimes\win-x64\native\msedgewebview2.exe.
            if (!File.Exists(TrustedPathCombine.CombineSegments(folder, "msedgewebview2.exe")))
            {
                return null;
            }

            return folder;
        }

        /// <summary>
        /// The RID becomes one path segment, so this rejects blank values, rooted paths, "." and
        /// "..", any slash or backslash, and invalid file-name characters. "win-x64" passes;
        /// "..\\x" and "C:\\x" fail.
        /// </summary>
        private static bool IsSafeBundledRuntimeRidSegment(string rid)
        {
            if (string.IsNullOrWhiteSpace(rid))
            {
                return false;
            }

            if (Path.IsPathRooted(rid))
            {
                return false;
            }

            if (rid == "." || rid == "..")
            {
                return false;
            }

            if (rid.IndexOfAny(['/', '\\']) >= 0)
            {
                return false;
            }

            return rid.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        private static string? GetBundledRuntimeRid()
        {
            // Uses the process architecture, not the OS architecture, so a 32-bit process on
            // 64-bit Windows picks win-x86.
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.Arm64:
                    return "win-arm64";
                case Architecture.X64:
                    return "win-x64";
                case Architecture.X86:
                    return "win-x86";
                default:
                    return null;
            }
        }

        /// <summary>
        /// No mode switches off the same-origin policy or the file access checks; the arguments
        /// here are the GPU and debugging ones alone.
        /// </summary>
        private static CoreWebView2EnvironmentOptions CreateEnvironmentOptions()
        {
            var options = new CoreWebView2EnvironmentOptions();

            // Force software rendering when the emulated graphics environment asks for it
            // (see EmulatedGraphicsEnvironment for the decision logic).
            if (EmulatedGraphicsEnvironment.ShouldForceSoftwareRendering)
            {
                const string disableGpuArgs = "--disable-gpu --disable-gpu-compositing";
                // Arguments are appended with a space, so the GPU flags and debug port can be
                // present together.
                options.AdditionalBrowserArguments = string.IsNullOrWhiteSpace(options.AdditionalBrowserArguments)
                    ? disableGpuArgs
                    : options.AdditionalBrowserArguments + " " + disableGpuArgs;

                WebView2InitLogger.Instance.LogMessage(
                    "Forcing WebView2 software rendering (--disable-gpu --disable-gpu-compositing) — reason: "
                    + EmulatedGraphicsEnvironment.DecisionReason,
                    null);
            }

            // E2E/diagnostic-only remote debugging: opt-in via EVMENIX_E2E_WEBVIEW2_PORT.
            string? debuggingPort = Environment.GetEnvironmentVariable("EVMENIX_E2E_WEBVIEW2_PORT");
            if (!string.IsNullOrWhiteSpace(debuggingPort))
            {
                // The variable's value is trimmed and appended as given, for example " 9222 "
                // becomes "--remote-debugging-port=9222".
                string debugArg = "--remote-debugging-port=" + debuggingPort.Trim();
                options.AdditionalBrowserArguments = string.IsNullOrWhiteSpace(options.AdditionalBrowserArguments)
                    ? debugArg
                    : options.AdditionalBrowserArguments + " " + debugArg;

                WebView2InitLogger.Instance.LogMessage(
                    "E2E WebView2 remote debugging enabled on port " + debuggingPort.Trim(),
                    null);
            }

            return options;
        }

        /// <summary>
        /// Returns the single environment for the mode. The first caller starts creation inside the
        /// lock, and every later caller awaits that same task, including callers that arrive while
        /// it is still running.
        /// </summary>
        public static async Task<CoreWebView2Environment> GetSharedCoreWebView2EnvironmentAsync(WebViewSecurityMode securityMode)
        {
            Task<CoreWebView2Environment> environmentTask;

            lock (_environmentLock)
            {
                environmentTask = GetCachedEnvironmentTask(securityMode);
                if (environmentTask == null)
                {
                    environmentTask = CreateSharedCoreWebView2EnvironmentAsync(securityMode);
                    SetCachedEnvironmentTask(securityMode, environmentTask);
                }
            }

            try
            {
                // ConfigureAwait(false) lets this continuation run off the UI thread.
                // InitializeAsync awaits without it, so it still resumes on its own context.
                return await environmentTask.ConfigureAwait(false);
            }
            catch
            {
                // A failed task is removed from the cache so the next call retries creation.
                // ReferenceEquals makes sure a newer task started by another caller is not cleared
                // by mistake.
                lock (_environmentLock)
                {
                    if (ReferenceEquals(GetCachedEnvironmentTask(securityMode), environmentTask))
                    {
                        SetCachedEnvironmentTask(securityMode, null);
                    }
                }

                // Every caller awaiting this task receives the same exception.
                throw;
            }
        }

        private static async Task<CoreWebView2Environment> CreateSharedCoreWebView2EnvironmentAsync(WebViewSecurityMode securityMode)
        {
            CoreWebView2EnvironmentOptions options = CreateEnvironmentOptions();
            // Each security mode gets its own user data folder, so the two environments never
            // share a profile.
            string userDataFolder = WebView2ProfileManager.GetUserDataFolder(securityMode);
            string? bundledFolder = TryResolveBundledBrowserExecutableFolder();

            if (bundledFolder != null)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "Using bundled WebView2 fixed runtime (matches shipped NuGet binaries): "
                    + bundledFolder,
                    null);
            }
            else
            {
                WebView2InitLogger.Instance.LogMessage(
                    "Bundled WebView2 not found next to add-in (runtimes\\win-*\\native\\msedgewebview2.exe); using machine Evergreen runtime",
                    null);
            }

            WebView2InitLogger.Instance.LogMessage(
                $"Creating shared WebView2 CoreWebView2Environment for {securityMode} using profile {userDataFolder} (requested security mode: {securityMode}).",
                null);

            try
            {
                // The version check comes first, so a missing runtime fails with a readable
                // message instead of a raw creation error.
                EnsureWebView2RuntimeAvailable(bundledFolder);
                return await CoreWebView2Environment.CreateAsync(bundledFolder, userDataFolder, options)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // With no bundled folder there is nothing to fall back to, so the Evergreen
                // failure is rethrown.
                if (bundledFolder == null)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "WebView2 environment creation failed",
                        ex);
                    throw;
                }

                WebView2InitLogger.Instance.LogMessage(
                    "Bundled WebView2 environment creation failed; falling back to Evergreen runtime.",
                    ex);

                // One retry against the Evergreen runtime. If this check or creation fails, that
                // exception propagates and the shared task faults.
                EnsureWebView2RuntimeAvailable(null);
                return await CoreWebView2Environment.CreateAsync(null, userDataFolder, options)
                    .ConfigureAwait(false);
            }
        }

        private static Task<CoreWebView2Environment>? GetCachedEnvironmentTask(WebViewSecurityMode securityMode)
        {
            // Only LegacyInterop uses the legacy slot; every other mode value maps to the
            // secure-hosted slot.
            return securityMode == WebViewSecurityMode.LegacyInterop
                ? _legacyInteropEnvironmentTask
                : _secureHostedEnvironmentTask;
        }

        private static void SetCachedEnvironmentTask(
            WebViewSecurityMode securityMode,
            Task<CoreWebView2Environment>? environmentTask)
        {
            // Mirrors GetCachedEnvironmentTask's mapping; passing null clears the slot so the next
            // call creates a new environment.
            if (securityMode == WebViewSecurityMode.LegacyInterop)
            {
                _legacyInteropEnvironmentTask = environmentTask;
                return;
            }

            _secureHostedEnvironmentTask = environmentTask;
        }

        /// <summary>
        /// Ensures WebView2 runtime is available on the system
        /// </summary>
        /// <param name="browserExecutableFolder">
        /// Null for Evergreen, or bundled fixed-version folder (see Microsoft guidance).
        /// </param>
        private static void EnsureWebView2RuntimeAvailable(string? browserExecutableFolder)
        {
            // Asks the WebView2 loader for the installed version at the given folder, with null
            // meaning Evergreen. A null or empty version means no usable runtime, and the message
            // tells the bundled case from the Evergreen case. Every failure is logged and
            // rethrown.
            try
            {
                WebView2InitLogger.Instance.LogMessage("Checking WebView2 runtime", null);

                string? version = CoreWebView2Environment.GetAvailableBrowserVersionString(browserExecutableFolder);

                WebView2InitLogger.Instance.LogMessage(
                    $"WebView2 runtime version: {version}, Available: {!string.IsNullOrEmpty(version)}",
                    null);

                if (string.IsNullOrEmpty(version))
                {
                    if (string.IsNullOrEmpty(browserExecutableFolder))
                    {
                        throw new Exception("WebView2 Evergreen runtime is not installed");
                    }

                    throw new Exception(
                        "Bundled WebView2 runtime is missing or incomplete at: " + browserExecutableFolder);
                }

                WebView2InitLogger.Instance.LogMessage("WebView2 runtime check passed", null);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("WebView2 runtime check failed", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Shared cleanup helpers for WebView2 host controls and COM teardown.
    /// </summary>
    internal static class WebView2LifecycleHelper
    {
        /// <summary>
        /// Removes the control from its logical parent when that parent is a Panel, a Decorator
        /// holding it, or a ContentControl whose Content is the control. With any other parent, the
        /// control stays attached.
        /// </summary>
        internal static void DetachFromVisualTree(WebView2? webView)
        {
            if (webView == null)
            {
                return;
            }

            try
            {
                DependencyObject? parent = LogicalTreeHelper.GetParent(webView);
                if (parent is Panel panel)
                {
                    panel.Children.Remove(webView);
                    return;
                }

                if (parent is Decorator decorator && decorator.Child == webView)
                {
                    decorator.Child = null;
                    return;
                }

                if (parent is ContentControl contentControl && contentControl.Content == webView)
                {
                    contentControl.Content = null;
                }
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error detaching WebView2 from visual tree", ex);
            }
        }

        /// <summary>
        /// Navigates to about:blank, then stops loading. Each step has its own catch, so a released
        /// COM object in one step does not skip the other. Nothing is done when the core is absent
        /// or its wrapper is already invalid.
        /// </summary>
        internal static void TryCloseCoreWebView2(WebView2? webView, WebView2InitLogger? logger)
        {
            if (webView == null)
            {
                return;
            }

            try
            {
                CoreWebView2? core = webView.CoreWebView2;
                if (core == null || IsInvalidComObject(core))
                {
                    return;
                }

                try
                {
                    core.Navigate("about:blank");
                }
                catch (Exception ex) when (ex is ObjectDisposedException or InvalidComObjectException or COMException)
                {
                    LogTeardownSkipped(logger, "navigate to about:blank", ex);
                }

                try
                {
                    core.Stop();
                }
                catch (Exception ex) when (ex is ObjectDisposedException or InvalidComObjectException or COMException)
                {
                    LogTeardownSkipped(logger, "stop", ex);
                }
            }
            catch (ObjectDisposedException)
            {
                logger?.LogMessage("WebView2 already disposed while closing CoreWebView2", null);
            }
            catch (Exception ex)
            {
                logger?.LogMessage("Error closing CoreWebView2", ex);
            }
        }

        /// <summary>
        /// Disposal has to run on the control's own thread. This picks the control's dispatcher,
        /// then the supplied element's, then the application's, and marshals over when called from
        /// another thread.
        /// </summary>
        internal static void DetachAndDispose(
            WebView2? webView,
            FrameworkElement? dispatcherSource,
            WebView2InitLogger? logger)
        {
            if (webView == null)
            {
                return;
            }

            Dispatcher? dispatcher =
                ((DispatcherObject)webView).Dispatcher
                ?? dispatcherSource?.Dispatcher
                ?? Application.Current?.Dispatcher;

            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                try
                {
                    // Invoke blocks until disposal finishes on the UI thread. Errors are logged
                    // and not rethrown.
                    dispatcher.Invoke(() => DisposeWebView(webView, logger));
                }
                catch (Exception ex)
                {
                    logger?.LogMessage("Error invoking WebView2 dispose on dispatcher", ex);
                }

                return;
            }

            DisposeWebView(webView, logger);
        }

        /// <summary>
        /// Probes the control by reading Source and, when present, the core's DocumentTitle. Any of
        /// the listed exceptions means the control counts as disposed, and a null control also
        /// counts as disposed.
        /// </summary>
        internal static bool IsWebViewDisposed(WebView2? webView)
        {
            if (webView == null)
            {
                return true;
            }

            try
            {
                _ = webView.Source;
                CoreWebView2? core = webView.CoreWebView2;
                if (core != null)
                {
                    _ = core.DocumentTitle;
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
            catch (Exception ex) when (ex is NullReferenceException)
            {
                return false;
            }
        }

        internal static bool IsInvalidComObject(object? comObject)
        {
            if (comObject == null)
            {
                return true;
            }

            try
            {
                // The return value is discarded; the call is used only to see whether it throws
                // one of the exceptions below, which mark the wrapper as unusable. Null also
                // counts as invalid.
                Marshal.IsComObject(comObject);
                return false;
            }
            catch (InvalidComObjectException)
            {
                return true;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }

        private static void LogTeardownSkipped(WebView2InitLogger? logger, string operation, Exception ex)
        {
            logger?.LogMessage(
                $"WebView2 teardown ({operation}): {ex.GetType().Name}",
                ex);
        }

        /// <summary>
        /// Tears down in order: detach from the tree, clear Source, close the core, then dispose.
        /// The disposed check is repeated before Dispose because the earlier steps may already have
        /// left the control unusable.
        /// </summary>
        private static void DisposeWebView(WebView2 webView, WebView2InitLogger? logger)
        {
            if (IsWebViewDisposed(webView))
            {
                return;
            }

            DetachFromVisualTree(webView);

            try
            {
                webView.Source = new Uri("about:blank");
            }
            catch (ObjectDisposedException odEx)
            {
                LogTeardownSkipped(logger, "clear Source", odEx);
            }
            catch (Exception sourceEx)
            {
                logger?.LogMessage("Error clearing WebView2 Source during dispose", sourceEx);
            }

            TryCloseCoreWebView2(webView, logger);

            try
            {
                if (!IsWebViewDisposed(webView))
                {
                    webView.Dispose();
                    logger?.LogMessage("WebView2 control disposed successfully", null);
                }
            }
            catch (ObjectDisposedException)
            {
                logger?.LogMessage("WebView2 was already disposed", null);
            }
            catch (InvalidOperationException ioEx)
            {
                logger?.LogMessage("WebView2 already disposed or invalid", ioEx);
            }
            catch (Exception disposeEx)
            {
                if (disposeEx is NullReferenceException)
                {
                    logger?.LogMessage("WebView2 Dispose skipped due to uninitialized control state", disposeEx);
                    return;
                }

                logger?.LogMessage("Error disposing WebView2 control", disposeEx);
            }
        }
    }

    /// <summary>
    /// Safely extracts message text from WebView2 message events (string or JSON object from postMessage).
    /// </summary>
    public static class WebView2MessageHelper
    {
        /// <summary>
        /// Cached text is keyed weakly by the event-args instance, so an entry lives only as long
        /// as the args do. This lets several handlers of one event read the same text without
        /// extracting it again.
        /// </summary>
        private static readonly ConditionalWeakTable<CoreWebView2WebMessageReceivedEventArgs, CachedMessage> CachedMessages = new();

        public static string? GetMessageText(CoreWebView2WebMessageReceivedEventArgs? e)
        {
            if (e == null)
                return null;

            if (CachedMessages.TryGetValue(e, out CachedMessage? cached))
                return cached.Text;

            try
            {
                // TryGetWebMessageAsString throws ArgumentException when the message is not a
                // string. That case, and blank strings, fall through to the JSON form. For
                // example, postMessage("hi") yields hi, and postMessage({a:1}) yields {"a":1}.
                string? str = e.TryGetWebMessageAsString();
                if (!string.IsNullOrWhiteSpace(str))
                {
                    CacheMessageText(e, str);
                    return str;
                }
            }
            catch (ArgumentException)
            {
            }

            string json = e.WebMessageAsJson;
            CacheMessageText(e, json);
            return json;
        }

        internal static void CacheMessageText(CoreWebView2WebMessageReceivedEventArgs e, string message)
        {
            if (e == null)
                return;

            // Add throws when the key already exists, so the old entry is removed first. The pair
            // acts as an overwrite.
            CachedMessages.Remove(e);
            CachedMessages.Add(e, new CachedMessage { Text = message });
        }

        /// <summary>
        /// Wraps the text in a class because ConditionalWeakTable values must be reference types.
        /// </summary>
        private sealed class CachedMessage
        {
            internal string Text { get; set; } = string.Empty;
        }
    }
}
