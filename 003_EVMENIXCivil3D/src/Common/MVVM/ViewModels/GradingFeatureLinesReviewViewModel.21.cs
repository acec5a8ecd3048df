using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using EVMENIX.Civil3D.Common.Commands;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Dtos.Commands;
using EVMENIX.Civil3D.Common.Flags;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Models;
using EVMENIX.Civil3D.Common.Wrappers;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Services.SimplifiedGrading;
using EVMENIX.Civil3D.Constants;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the Simplified Grading Review window.
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        private enum FlagManagerRegistrationOutcome
        {
            Registered,
            AlreadyRegistered,
            MissingInput,
            FlagUnavailable,
            UnsupportedObjectType,
            Faulted
        }

        private enum ReviewInteractionCommandType
        {
            Focus,
            AutoFix,
            Dismiss,
            DismissAll,
            AutoFixAll,
            UpdateIssueOrder
        }

        private async void OnEdgeRestored(object? sender, EdgeEventArgs e)
        {
            if (_disposed)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeRestored", "Event received after disposal - ignoring", new Dictionary<string, object>
                {
                    { "EdgeId", e.Edge?.ObjectId.Handle.ToString() ?? "null" },
                    { "Disposed", _disposed }
                });
                return;
            }

            // Re-entrancy guard: an edge event that arrives while another is being handled is
            // dropped, not queued. The flag is reset in finally even if the update throws.
            if (_isUpdatingFromEvent) return;
            _isUpdatingFromEvent = true;

            try
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeRestored", "Edge restored - adding back to collection, individual flags will restore via label events", new Dictionary<string, object> 
                { 
                    { "EdgeId", e.Edge.ObjectId.Handle.Value}
                });

                // This event occurs ONLY when the Edit command cancels
                // Edge exists but was hidden (editing to dangling properties)
                // Labels will be restored by their individual events
                AddEdgeToCollection(e.Edge);

                // ConfigureAwait(true) resumes on the captured context. The handler is async void,
                // so the awaited update lets close cleanup run in between.
                await UpdateJsonDataAsync("OnEdgeRestored").ConfigureAwait(true);

                // Checked again after the await because the window may have closed while the JSON
                // update was pending.
                if (_disposed) return;

                RefreshUI("Edge restored");
            }
            finally
            {
                _isUpdatingFromEvent = false;
            }
        }

        private async Task PostWebViewPayloadAsync(
            object? payload,
            string operation,
            string? traceSessionId = null)
        {
            if (_disposed || payload == null) return;

            try
            {
                var dispatcher = GetWebViewDispatcher();
                // Web view calls must run on the web view's dispatcher. Send priority runs ahead
                // of work already queued there, while refreshes use Normal.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    await dispatcher.InvokeAsync(
                        () => PostWebViewPayloadAsync(payload, operation, traceSessionId),
                        DispatcherPriority.Send).Task;
                    return;
                }

                // CoreWebView2 is null until web view initialization has completed, so messages
                // sent before then or after teardown are only traced and dropped.
                if (_webView == null || IsWebViewDisposed(_webView) || _webView.CoreWebView2 == null)
                {
                    RecordAutofixUiTraceEvent(
                        traceSessionId: traceSessionId ?? _activeAutofixTraceSessionId,
                        eventName: "review_delta_skipped",
                        eventScope: "post_fix_ui",
                        outcome: "no_webview",
                        extraProperties: new Dictionary<string, object?>
                        {
                            { "operation", operation ?? string.Empty }
                        },
                        allowColdPath: true);
                    return;
                }

                // Enums are written as their names, not numbers, and properties that are null are
                // still written, so the page receives every field.
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() },
                    NullValueHandling = NullValueHandling.Include
                };

                string? json = JsonConvert.SerializeObject(payload, settings);
                if (string.IsNullOrWhiteSpace(json))
                    return;

                if (!_disposed && _webView?.CoreWebView2 != null && !IsWebViewDisposed(_webView))
                {
                    _webView.CoreWebView2.PostWebMessageAsJson(json);
                }

                RecordAutofixUiTraceEvent(
                    traceSessionId: traceSessionId ?? _activeAutofixTraceSessionId,
                    eventName: "review_delta_posted",
                    eventScope: "post_fix_ui",
                    outcome: "posted",
                    extraProperties: new Dictionary<string, object?>
                    {
                        { "operation", operation ?? string.Empty }
                    },
                    allowColdPath: true);
            }
            catch (ObjectDisposedException)
            {
                // The web view reports teardown through ObjectDisposedException or COMException.
                // Either one marks the whole view model as disposed, so later posts and refreshes
                // return early.
                _disposed = true;
            }
            catch (COMException)
            {
                _disposed = true;
            }
            catch (Exception ex)
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId: traceSessionId ?? _activeAutofixTraceSessionId,
                    eventName: "review_delta_fault",
                    eventScope: "post_fix_ui",
                    outcome: "faulted",
                    exception: ex,
                    extraProperties: new Dictionary<string, object?>
                    {
                        { "operation", operation ?? string.Empty }
                    },
                    allowColdPath: true);
                _logger.LogError("SimplifiedGradingReviewViewModel.PostWebViewPayloadAsync", "Error sending review delta payload", ex, new Dictionary<string, object>
                {
                    { "Operation", operation ?? "unknown" }
                });
            }
        }

        private async Task RefreshUIAsync(string operation, string? traceSessionId = null)
        {
            try
            {
                // ?? CRITICAL: Add disposal check to prevent white window crash
                if (_disposed) return;

                var dispatcher = GetWebViewDispatcher();
                // Refreshes are queued at Normal priority behind pending dispatcher work, unlike
                // payload posts, which use Send.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    RecordAutofixUiTraceEvent(
                        traceSessionId: traceSessionId,
                        eventName: "ui_refresh_dispatch_posted",
                        eventScope: "post_fix_ui",
                        outcome: "posted",
                        extraProperties: new Dictionary<string, object?>
                        {
                            { "operation", operation ?? string.Empty },
                            { "execution_path", "dispatcher" }
                        },
                        allowColdPath: true);

                    await dispatcher.InvokeAsync(
                        () => RefreshUIAsync(operation, traceSessionId),
                        DispatcherPriority.Normal).Task;
                    return;
                }

                // Proper WebView state validation before UI refresh
                if (_webView != null && !IsWebViewDisposed(_webView))
                {
                    try
                    {
                        var refreshStopwatch = Stopwatch.StartNew();
                        PostWebMessageAsJson();
                        refreshStopwatch.Stop();
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            eventName: "ui_refresh_direct_complete",
                            eventScope: "post_fix_ui",
                            durationMs: refreshStopwatch.ElapsedMilliseconds,
                            outcome: "completed",
                            extraProperties: new Dictionary<string, object?>
                            {
                                { "operation", operation ?? string.Empty },
                                { "execution_path", dispatcher != null ? "dispatcher_direct" : "direct" }
                            },
                            allowColdPath: true);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Marks the whole view model as disposed, not only the web view, so later
                        // refreshes return early.
                        _disposed = true;
                        RecordAutofixUiTraceEvent(
                            traceSessionId: traceSessionId,
                            eventName: "ui_refresh_fault",
                            eventScope: "post_fix_ui",
                            outcome: "disposed",
                            extraProperties: new Dictionary<string, object?>
                            {
                                { "operation", operation ?? string.Empty }
                            },
                            allowColdPath: true);
                        // WebView was disposed - fail silently during shutdown
                    }
                    catch (Exception ex)
                    {
                        RecordAutofixUiTraceEvent(
                            traceSessionId: traceSessionId,
                            eventName: "ui_refresh_fault",
                            eventScope: "post_fix_ui",
                            outcome: "dispatcher_fault",
                            exception: ex,
                            extraProperties: new Dictionary<string, object?>
                            {
                                { "operation", operation ?? string.Empty }
                            },
                            allowColdPath: true);
                        _logger.LogError("SimplifiedGradingReviewViewModel.RefreshUI", "Error while publishing UI refresh", ex);
                    }
                }
                else
                {
                    RecordAutofixUiTraceEvent(
                        traceSessionId: traceSessionId,
                        eventName: "ui_refresh_skipped",
                        eventScope: "post_fix_ui",
                        outcome: "skipped",
                        extraProperties: new Dictionary<string, object?>
                        {
                            { "operation", operation ?? string.Empty },
                            { "has_web_view", _webView != null },
                            { "has_dispatcher", dispatcher != null }
                        },
                        allowColdPath: true);
                    // Don't try to refresh UI if WebView is not available - this is normal during initialization/shutdown
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshUI", "WebView not available or disposed - skipping UI refresh", new Dictionary<string, object>
                    {
                        { "Operation", operation },
                        { "HasWebView", _webView != null },
                        { "HasCoreWebView2", _webView?.CoreWebView2 != null },
                        { "IsWebViewDisposed", IsWebViewDisposed(_webView) },
                        { "ViewModelDisposed", _disposed }
                    });
                }
            }
            catch (Exception ex)
            {
                // If we get "different thread" exception, marshal to correct thread
                if (ex is InvalidOperationException && ex.Message.Contains("The calling thread cannot access this object because a different thread owns it"))
                {
                    if (System.Windows.Application.Current?.Dispatcher != null)
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            RefreshUI(operation, traceSessionId);
                        }));
                    return;
                }

                _logger.LogError("SimplifiedGradingReviewViewModel.RefreshUI", "Error refreshing UI", ex, new Dictionary<string, object>
                {
                    { "Operation", operation ?? "null" },
                    { "HasWebView", _webView != null },
                    { "HasCoreWebView2", _webView?.CoreWebView2 != null },
                    { "ApplicationCurrent", System.Windows.Application.Current != null },
                    { "ApplicationDispatcher", System.Windows.Application.Current?.Dispatcher != null },
                    { "ViewModelDisposed", _disposed }
                });
            }
        }

        public async Task RunWindowCloseCleanupAsync(bool waitForPendingStatePublish, bool disposeIfWizard = false)
        {
            // Serializes close cleanup so overlapping close requests cannot tear down twice. A
            // second caller waits here, then sees _disposed and returns. Continuations after
            // ConfigureAwait(false) may run off the UI thread, so the teardown that touches WPF
            // objects goes through ApplicationThreadExecutor.
            await _windowCloseCleanupSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_disposed)
                    return;

                _isCleaningUp = true;
                // When the document is closing, the host is shutting down, or no database is
                // active, only references are released. Focus invalidation, the pending-publish
                // wait and event unhooking are all skipped, and _isCleaningUp stays set.
                if (DocumentManager.IsDocumentCloseOrShutdownInProgress ||
                    DocumentManager.ActiveDocument?.Database == null)
                {
                    RunDocumentCloseReferenceCleanup(disposeIfWizard);
                    return;
                }

                _logger.LogOperation(
                    "GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                    "Window close cleanup started",
                    new Dictionary<string, object>
                    {
                        { "WaitForPendingStatePublish", waitForPendingStatePublish },
                        { "DisposeIfWizard", disposeIfWizard }
                    });

                // Teardown mode is entered before pending focus work is invalidated. The matching
                // exit is in the finally block, so it runs even if the wait or the executor call
                // throws.
                ZoomHelpers.EnterReviewTeardown();
                try
                {
                    // Cancel all queued focus work while still on the AutoCAD thread and before
                    // the UI Dispatcher begins draining. Queued jobs observe this generation and
                    // bail before they ever reach SendCommand.
                    ZoomHelpers.InvalidatePendingFocusOperations();
                    ReleaseTrimExtendFocusTracking();

                    if (waitForPendingStatePublish)
                    {
                        _logger.LogOperation(
                            "GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                            "Waiting for pending review state publication before close",
                            null);

                        // Runs before events are unhooked and the web view is cleaned up, so a
                        // publication already in progress can finish before close.
                        await AwaitPendingStatePublishOnCancelAsync().ConfigureAwait(false);

                        _logger.LogOperation(
                            "GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                            "Pending review state publication completed before close",
                            null);
                    }

                    await ApplicationThreadExecutor.ExecuteAsync(new Action(() =>
                    {
                        lock (_contextLock)
                        {
                            // Checked again under the lock because another path may have set
                            // _disposed between the first check and this delegate running.
                            if (_disposed)
                                return;

                            CancelActiveOperation();
                            UnsubscribeFromEvents();

                            if (_webView != null)
                            {
                                _webView.Unloaded -= WebView_Unloaded;
                            }

                            // Cancel, then dispose, then clear the field, so later code cannot
                            // reach a disposed token source through this field.
                            _activeAutofixCts?.Cancel();
                            _activeAutofixCts?.Dispose();
                            _activeAutofixCts = null;
                            CleanupFlagManager();
                            CleanupWebView();

                            // Only deregisters when the registered context still points at this
                            // view model, so a context owned by another instance is left in place.
                            if (disposeIfWizard && _context.CurrentMode == ReviewApplicationMode.Wizard && ContextManager.Instance.HasReviewContext(out var ctx) &&
                                ReferenceEquals(ctx.ViewModel, this))
                            {
                                ContextManager.Instance.DeregisterContext();
                            }

                            // Set last, inside the lock, so _disposed only reads true once every
                            // cleanup step above has run.
                            _disposed = true;
                        }
                    })).ConfigureAwait(false);

                    _logger.LogOperation(
                        "GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                        "Window close cleanup completed",
                        null);
                }
                finally
                {
                    ZoomHelpers.ExitReviewTeardown();
                }
            }
            finally
            {
                _windowCloseCleanupSemaphore.Release();
            }
        }
    }
}
