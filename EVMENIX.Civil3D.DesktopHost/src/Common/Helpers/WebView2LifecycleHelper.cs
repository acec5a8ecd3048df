/*
 * Tears down WebView2 controls so that teardown errors never reach the caller. DetachAndDispose
 * chooses a thread and runs DisposeWebViewCore there. Each teardown step catches and logs its own
 * failures so later steps still run. IsWebViewDisposed and IsInvalidComObject probe an object by
 * touching it and treat specific exceptions as evidence that it is already gone.
 */
using System.Runtime.InteropServices;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EVMENIX.Civil3D.Common.Helpers;

/// <summary>
/// WebView2 teardown helpers.
/// Detach → clear source → navigate about:blank/CoreWebView2.Stop → dispose control.
/// </summary>
internal static class WebView2LifecycleHelper
{
    /// <summary>
    /// Handles three parent kinds: a Panel, a Decorator whose Child is the control, and a
    /// ContentControl whose Content is the control. Any other parent, or no parent, leaves the
    /// control attached. Errors go to the shared logger instance, not to a logger passed by the
    /// caller.
    /// </summary>
    internal static void DetachFromVisualTree(WebView2? webView)
    {
        if (webView is null)
        {
            return;
        }

        try
        {
            var parent = System.Windows.LogicalTreeHelper.GetParent(webView);
            if (parent is System.Windows.Controls.Panel panel)
            {
                panel.Children.Remove(webView);
                return;
            }

            if (parent is System.Windows.Controls.Decorator decorator && decorator.Child == webView)
            {
                decorator.Child = null;
                return;
            }

            if (parent is System.Windows.Controls.ContentControl contentControl && contentControl.Content == webView)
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
    /// Returns early if the core was never created or its COM object is invalid. Navigate and Stop
    /// are attempted independently, so a failed navigation still lets Stop run.
    /// </summary>
    internal static void TryCloseCoreWebView2(WebView2? webView, WebView2InitLogger? logger)
    {
        if (webView is null)
        {
            return;
        }

        try
        {
            var coreWebView = webView.CoreWebView2;
            if (coreWebView is null || IsInvalidComObject(coreWebView))
            {
                return;
            }

            try
            {
                coreWebView.Navigate("about:blank");
            }
            catch (ObjectDisposedException ex)
            {
                LogTeardownSkipped(logger, "navigate to about:blank", ex);
            }
            catch (InvalidComObjectException ex)
            {
                LogTeardownSkipped(logger, "navigate to about:blank", ex);
            }
            catch (COMException ex)
            {
                LogTeardownSkipped(logger, "navigate to about:blank", ex);
            }

            try
            {
                coreWebView.Stop();
            }
            catch (ObjectDisposedException ex)
            {
                LogTeardownSkipped(logger, "stop", ex);
            }
            catch (InvalidComObjectException ex)
            {
                LogTeardownSkipped(logger, "stop", ex);
            }
            catch (COMException ex)
            {
                LogTeardownSkipped(logger, "stop", ex);
            }
        }
        catch (ObjectDisposedException)
        {
            logger?.LogMessage("WebView2 already disposed while closing CoreWebView2");
        }
        catch (Exception ex)
        {
            logger?.LogMessage("Error closing CoreWebView2", ex);
        }
    }

    /// <summary>
    /// Prefers the control's own Dispatcher, then dispatcherSource, then the application
    /// dispatcher. From another thread it disposes through a synchronous Invoke, so the control is
    /// gone when this returns; errors from that call are logged and swallowed. With no dispatcher
    /// at all it disposes on the current thread.
    /// </summary>
    internal static void DetachAndDispose(
        WebView2? webView,
        System.Windows.FrameworkElement? dispatcherSource,
        WebView2InitLogger? logger)
    {
        if (webView is null)
        {
            return;
        }

        var dispatcher = webView.Dispatcher
            ?? dispatcherSource?.Dispatcher
            ?? System.Windows.Application.Current?.Dispatcher;

        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            try
            {
                dispatcher.Invoke(() => DisposeWebViewCore(webView, logger));
            }
            catch (Exception ex)
            {
                logger?.LogMessage("Error invoking WebView2 dispose on dispatcher", ex);
            }

            return;
        }

        DisposeWebViewCore(webView, logger);
    }

    /// <summary>
    /// Checks for disposal first so a control torn down elsewhere is left alone, and checks again
    /// before Dispose because the intermediate steps may already have disposed it.
    /// </summary>
    private static void DisposeWebViewCore(WebView2 webView, WebView2InitLogger? logger)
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
        catch (ObjectDisposedException ex)
        {
            LogTeardownSkipped(logger, "clear Source", ex);
        }
        catch (Exception ex)
        {
            logger?.LogMessage("Error clearing WebView2 Source during dispose", ex);
        }

        TryCloseCoreWebView2(webView, logger);

        try
        {
            if (!IsWebViewDisposed(webView))
            {
                webView.Dispose();
                logger?.LogMessage("WebView2 control disposed successfully");
            }
        }
        catch (ObjectDisposedException)
        {
            logger?.LogMessage("WebView2 was already disposed");
        }
        catch (InvalidOperationException ex)
        {
            logger?.LogMessage("WebView2 already disposed or invalid", ex);
        }
        catch (Exception ex) when (ex is NullReferenceException)
        {
            logger?.LogMessage(
                "WebView2 Dispose skipped due to uninitialized control state",
                ex);
        }
        catch (Exception ex)
        {
            logger?.LogMessage("Error disposing WebView2 control", ex);
        }
    }

    /// <summary>
    /// Null counts as disposed. Reading Source, and DocumentTitle when a core exists, forces
    /// access. Disposal, invalid-operation and COM errors mean disposed, while a
    /// NullReferenceException is read as not disposed.
    /// </summary>
    internal static bool IsWebViewDisposed(WebView2? webView)
    {
        if (webView is null)
        {
            return true;
        }

        try
        {
            _ = webView.Source;
            var coreWebView = webView.CoreWebView2;
            if (coreWebView is not null)
            {
                _ = coreWebView.DocumentTitle;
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

    /// <summary>
    /// The return value of Marshal.IsComObject is discarded. The object counts as invalid only when
    /// it is null or when the call throws one of the two caught exceptions.
    /// </summary>
    internal static bool IsInvalidComObject(object? comObject)
    {
        if (comObject is null)
        {
            return true;
        }

        try
        {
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

    /// <summary>
    /// Writes one line containing the operation and the exception's type name; nothing is written
    /// when the logger is null.
    /// </summary>
    private static void LogTeardownSkipped(
        WebView2InitLogger? logger,
        string operation,
        Exception ex)
    {
        logger?.LogMessage($"WebView2 teardown ({operation}): {ex.GetType().Name}", ex);
    }
}
