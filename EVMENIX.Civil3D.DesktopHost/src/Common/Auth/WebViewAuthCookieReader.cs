/*
 * Reads the access and refresh token cookies that a WebView2 profile holds for the API's auth
 * status endpoint, and returns null whenever they can't be read. TryReadAuthCookiesAsync picks a
 * dispatcher and moves the work onto it. ReadAuthCookiesOnDispatcherAsync then hosts a fresh
 * WebView2 in an off-screen window, attaches it to the shared secure-hosted environment from
 * WebViewInitializer, and queries its cookie manager. Cookie names are matched through
 * AuthCookieNameResolver using a prefix derived from the base URL. The finally block tears down
 * the window and the control through WebView2LifecycleHelper whatever the outcome.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EVMENIX.Civil3D.Common.Auth;

/// <summary>
/// Holds no state besides its two providers, so each call performs a new read. The base URL
/// provider is required; the dispatcher provider is optional.
/// </summary>
internal sealed class WebViewAuthCookieReader : IWebViewAuthCookieReader
{
    private const string AccessTokenCookieName = "access_token";
    private const string RefreshTokenCookieName = "refresh_token";
    /// <summary>
    /// Invoked on every read, so a changed base URL takes effect on the next call without
    /// rebuilding the reader.
    /// </summary>
    private readonly Func<string> _apiBaseUrlProvider;
    /// <summary>
    /// When this is null or returns null, dispatcher selection falls back to the ribbon dispatcher
    /// and then to the application dispatcher.
    /// </summary>
    private readonly Func<Dispatcher>? _dispatcherProvider;

    internal WebViewAuthCookieReader(
        Func<string> apiBaseUrlProvider,
        Func<System.Windows.Threading.Dispatcher>? dispatcherProvider = null)
    {
        _apiBaseUrlProvider = apiBaseUrlProvider ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
        _dispatcherProvider = dispatcherProvider;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Desktop-side implementation:
    /// marshals the read onto the UI dispatcher
    /// (WebView2 objects require the owning dispatcher thread).
    /// </remarks>
    public Task<WebViewAuthCookieState?> TryReadAuthCookiesAsync(
        CancellationToken cancellationToken = default)
    {
        // Any non-blank value in this environment variable skips the read entirely and yields
        // null.
        if (!string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("EVMENIX_E2E_WEBVIEW2_PORT")))
        {
            return Task.FromResult<WebViewAuthCookieState?>(null);
        }

        var apiBaseUrl = _apiBaseUrlProvider();
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            return Task.FromResult<WebViewAuthCookieState?>(null);
        }

        // Dispatchers are tried in order: the injected provider, then the host ribbon's dispatcher
        // found by reflection, then the WPF application's. If none is available the result is
        // null, so WebView2 is never created on an arbitrary thread.
        var dispatcher = _dispatcherProvider?.Invoke()
            ?? TryGetAutodeskRibbonDispatcher()
            ?? System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return Task.FromResult<WebViewAuthCookieState?>(null);
        }

        // On the owning thread the read runs inline. Otherwise InvokeAsync queues a lambda that
        // itself returns a Task, and Unwrap flattens the resulting nested task into the inner read
        // task.
        if (dispatcher.CheckAccess())
        {
            return ReadAuthCookiesOnDispatcherAsync(apiBaseUrl, cancellationToken);
        }

        return dispatcher.InvokeAsync(
            () => ReadAuthCookiesOnDispatcherAsync(apiBaseUrl, cancellationToken)).Task.Unwrap();
    }

    /// <summary>
    /// Must run on the dispatcher thread because it creates WPF and WebView2 objects. Cancellation
    /// and every non-critical failure end in null; only exceptions that ExceptionHelper counts as
    /// critical propagate. Cancellation is the only failure that is not logged.
    /// </summary>
    private static async Task<WebViewAuthCookieState?> ReadAuthCookiesOnDispatcherAsync(
        string apiBaseUrl,
        CancellationToken cancellationToken)
    {
        WebView2? webView = null;
        System.Windows.Window? hiddenWindow = null;

        try
        {
            webView = new WebView2();
            cancellationToken.ThrowIfCancellationRequested();

            // WebView2 needs a live window to initialize. The control is therefore hosted in a
            // borderless 1x1 window placed far off screen, which does not activate and does not
            // appear in the taskbar.
            hiddenWindow = new System.Windows.Window
            {
                Width = 1,
                Height = 1,
                Left = -10000,
                Top = -10000,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStyle = System.Windows.WindowStyle.None,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Content = webView
            };

            hiddenWindow.Show();
            // Awaiting an empty Background-priority item lets the dispatcher finish processing the
            // newly shown window before the core is created. The token can cancel this wait.
            await hiddenWindow.Dispatcher.InvokeAsync(
                () => { },
                System.Windows.Threading.DispatcherPriority.Background,
                cancellationToken);

            // Uses the cached secure-hosted environment, and therefore the same user data folder
            // as other secure-hosted views, so their cookies are visible here.
            var environment = await WebViewInitializer.GetSharedCoreWebView2EnvironmentAsync(
                WebViewSecurityMode.SecureHosted);
            await webView.EnsureCoreWebView2Async(environment);

            // Trailing slashes are trimmed so that a base URL ending in '/' does not produce a
            // doubled slash before 'api'.
            var statusUri = apiBaseUrl.TrimEnd('/') + "/api/v1/auth/status";
            var currentCookiePrefix = AuthCookieNameResolver.InferCookiePrefixFromApiBaseUrl(apiBaseUrl);
            var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync(statusUri);
            // Both tokens are looked up in the same cookie list. Each lookup uses name variants
            // built from the fixed base name plus the inferred prefix, and the resolver also
            // receives the path selector.
            var accessToken = AuthCookieNameResolver.FindCookieValueByNameVariants(
                cookies,
                cookie => cookie.Name,
                cookie => cookie.Value,
                cookie => cookie.Path,
                AuthCookieNameResolver.GetCookieNameVariants(
                    AccessTokenCookieName, currentCookiePrefix));
            var refreshToken = AuthCookieNameResolver.FindCookieValueByNameVariants(
                cookies,
                cookie => cookie.Name,
                cookie => cookie.Value,
                cookie => cookie.Path,
                AuthCookieNameResolver.GetCookieNameVariants(
                    RefreshTokenCookieName, currentCookiePrefix));

            // The result is null only when both tokens are blank. If just one is found, a state is
            // still returned with the other value left blank.
            if (string.IsNullOrWhiteSpace(accessToken) && string.IsNullOrWhiteSpace(refreshToken))
            {
                return null;
            }

            return new WebViewAuthCookieState
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken
            };
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (ObjectDisposedException ex)
        {
            WebView2InitLogger.Instance.LogMessage(
                "[AUTH] Failed to read auth cookies from WebView2 profile", ex);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            WebView2InitLogger.Instance.LogMessage(
                "[AUTH] Failed to read auth cookies from WebView2 profile", ex);
            return null;
        }
        catch (COMException ex)
        {
            WebView2InitLogger.Instance.LogMessage(
                "[AUTH] Failed to read auth cookies from WebView2 profile", ex);
            return null;
        }
        catch (ArgumentException ex)
        {
            WebView2InitLogger.Instance.LogMessage(
                "[AUTH] Failed to read auth cookies from WebView2 profile", ex);
            return null;
        }
        catch (ExternalException ex)
        {
            WebView2InitLogger.Instance.LogMessage(
                "[AUTH] Failed to read auth cookies from WebView2 profile", ex);
            return null;
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage(
                "[AUTH] Failed to read auth cookies from WebView2 profile", ex);
            return null;
        }
        finally
        {
            // Content is cleared before Close so the control is detached from the window before
            // DetachAndDispose runs. Close failures are logged and do not prevent disposal.
            if (hiddenWindow is not null)
            {
                try
                {
                    hiddenWindow.Content = null;
                    hiddenWindow.Close();
                }
                catch (COMException ex)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[AUTH] Failed to close hidden WebView2 auth window", ex);
                }
                catch (InvalidOperationException ex)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[AUTH] Failed to close hidden WebView2 auth window", ex);
                }
            }

            if (webView is not null)
            {
                // hiddenWindow serves as the fallback dispatcher source and may be null if the
                // failure happened before the window was built.
                WebView2LifecycleHelper.DetachAndDispose(webView, hiddenWindow, WebView2InitLogger.Instance);
            }
        }
    }

    /// <summary>
    /// Finds a static Ribbon property on the component-manager type by name through reflection, so
    /// no compile-time reference to that assembly is needed. A missing assembly, type or property,
    /// a null ribbon, or any non-critical exception all yield null.
    /// </summary>
    private static Dispatcher? TryGetAutodeskRibbonDispatcher()
    {
        try
        {
            var componentManagerType = Type.GetType(
                "Autodesk.Windows.ComponentManager, AdWindows",
                throwOnError: false);
            var ribbonProperty = componentManagerType?.GetProperty(
                "Ribbon",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            var ribbon = ribbonProperty?.GetValue(null);
            if (ribbon is null)
            {
                return null;
            }

            var dispatcherProperty = ribbon.GetType().GetProperty(
                "Dispatcher",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return dispatcherProperty?.GetValue(ribbon) as Dispatcher;
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            return null;
        }
    }
}
