/*
 * Creates and caches one CoreWebView2Environment per security mode, with LegacyInterop in one slot
 * and every other mode in the other, so all views of a mode share one profile. Callers await a
 * shared creation task taken under a lock, and a task that fails is evicted so the next call
 * retries. Creation prefers a runtime bundled beside the application and falls back to the
 * installed Evergreen runtime if the bundled one fails.
 */
using System.IO;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Core;

namespace EVMENIX.Civil3D.Common.Helpers;

public static class WebViewInitializer
{
    private static readonly object EnvironmentLock = new();
    private static Task<CoreWebView2Environment?>? _secureHostedEnvironmentTask;
    private static Task<CoreWebView2Environment?>? _legacyInteropEnvironmentTask;

    public static async Task<CoreWebView2Environment> GetSharedCoreWebView2EnvironmentAsync(
        WebViewSecurityMode securityMode)
    {
        Task<CoreWebView2Environment?> environmentTask;
        // Lookup and insertion happen under the same lock, so concurrent first callers receive the
        // same task and only one creation starts per mode.
        lock (EnvironmentLock)
        {
            environmentTask = GetCachedEnvironmentTask(securityMode);
            if (environmentTask is null)
            {
                environmentTask = CreateSharedCoreWebView2EnvironmentAsync(securityMode);
                SetCachedEnvironmentTask(securityMode, environmentTask);
            }
        }

        try
        {
            return await environmentTask.ConfigureAwait(false);
        }
        catch
        {
            lock (EnvironmentLock)
            {
                // Clears the slot only if it still holds the failed task, so a newer task cached
                // by another caller is kept. The exception is still rethrown to this caller.
                if (ReferenceEquals(GetCachedEnvironmentTask(securityMode), environmentTask))
                {
                    SetCachedEnvironmentTask(securityMode, null);
                }
            }

            throw;
        }
    }

    private static async Task<CoreWebView2Environment> CreateSharedCoreWebView2EnvironmentAsync(
        WebViewSecurityMode securityMode)
    {
        var browserExecutableFolder = TryResolveBundledBrowserExecutableFolder();
        var userDataFolder = WebView2ProfileManager.GetUserDataFolder(securityMode);

        // Neither mode gets extra browser arguments, so the same-origin policy and file access
        // checks stay on for every page.
        var options = new CoreWebView2EnvironmentOptions();

        try
        {
            EnsureRuntimeAvailable(browserExecutableFolder);
            return await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder,
                userDataFolder,
                options).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // With no bundled folder there is nothing to fall back from, so the error is logged
            // and rethrown. Otherwise the bundled failure is logged and creation is retried with a
            // null folder, which selects the installed runtime.
            if (string.IsNullOrWhiteSpace(browserExecutableFolder))
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost] Failed to create WebView2 environment", ex);
                throw;
            }

            WebView2InitLogger.Instance.LogMessage(
                "[DesktopHost] Bundled WebView2 runtime unavailable; falling back to Evergreen runtime", ex);
            EnsureRuntimeAvailable(null);
            return await CoreWebView2Environment.CreateAsync(
                null,
                userDataFolder,
                options).ConfigureAwait(false);
        }
    }

    private static Task<CoreWebView2Environment?>? GetCachedEnvironmentTask(WebViewSecurityMode securityMode)
    {
        return securityMode == WebViewSecurityMode.LegacyInterop
            ? _legacyInteropEnvironmentTask
            : _secureHostedEnvironmentTask;
    }

    private static void SetCachedEnvironmentTask(
        WebViewSecurityMode securityMode,
        Task<CoreWebView2Environment?>? environmentTask)
    {
        if (securityMode == WebViewSecurityMode.LegacyInterop)
        {
            _legacyInteropEnvironmentTask = environmentTask;
            return;
        }

        _secureHostedEnvironmentTask = environmentTask;
    }

    /// <summary>
    /// Returns the folder only if msedgewebview2.exe exists under runtimes/win-x64/native in the
    /// application base directory. Otherwise it returns null, which leads to the installed runtime.
    /// </summary>
    private static string? TryResolveBundledBrowserExecutableFolder()
    {
        var runtimeFolder = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "runtimes",
            "win-x64",
            "native");
        var runtimeExe = Path.Combine(runtimeFolder, "msedgewebview2.exe");
        return File.Exists(runtimeExe) ? runtimeFolder : null;
    }

    /// <summary>
    /// An empty version string from the probe means no usable runtime. The exception message
    /// distinguishes a missing installed runtime from a missing or incomplete bundled one.
    /// </summary>
    private static void EnsureRuntimeAvailable(string? browserExecutableFolder)
    {
        var version = CoreWebView2Environment.GetAvailableBrowserVersionString(browserExecutableFolder);
        if (string.IsNullOrWhiteSpace(version))
        {
            if (string.IsNullOrWhiteSpace(browserExecutableFolder))
            {
                throw new InvalidOperationException("WebView2 runtime is not installed.");
            }

            throw new InvalidOperationException(
                $"Bundled WebView2 runtime is missing or incomplete at {browserExecutableFolder}");
        }
    }
}
