/*
 * Puts a restored grading edge back into the review collection and pushes the refreshed state to
 * the WebView. OnEdgeRestored adds the edge under a re-entrancy flag, awaits UpdateJsonDataAsync,
 * then calls RefreshUI if the view model was not disposed during that await. RefreshUIAsync moves
 * itself onto the WebView dispatcher when called from another thread, then posts the JSON message
 * and records a trace event for each outcome: completed, disposed, faulted or skipped. Both
 * methods read the shared _disposed flag, and RefreshUIAsync can set it when the WebView turns out
 * to be disposed.
 */
using Exception = System.Exception;
using EVMENIX.Civil3D.Common.Dtos;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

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

        /// <summary>
        /// Being async void, callers cannot await this handler; the edge is added synchronously
        /// before the first await, and the JSON update and UI refresh follow later.
        /// </summary>
        private async void OnEdgeRestored(object? sender, EdgeEventArgs e)
        {
            if (_disposed)
            {
                // Only the log entry tolerates a missing edge here, writing "null" for its handle.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeRestored", "Event received after disposal - ignoring", new Dictionary<string, object>
                {
                    { "EdgeId", e.Edge?.ObjectId.Handle.ToString() ?? "null" },
                    { "Disposed", _disposed }
                });
                return;
            }

            // Re-entrancy guard: an edge event that arrives while another is being handled is
            // dropped, not queued. It covers the adding alone and is reset in finally before the
            // UI update is awaited, so the next edge restored by the same cancel is still added.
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
            }
            finally
            {
                _isUpdatingFromEvent = false;
            }

            // ConfigureAwait(true) resumes on the captured context, so the disposal check and
            // RefreshUI run on the thread that raised the event when it has one.
            await UpdateJsonDataAsync("OnEdgeRestored").ConfigureAwait(true);

            // Disposal can happen while the JSON update is awaited, so the flag is checked again
            // before touching the UI.
            if (_disposed) return;

            RefreshUI("Edge restored");
        }

        /// <summary>
        /// Returns without doing anything once disposed; traceSessionId may be null and is only
        /// passed through to the trace events.
        /// </summary>
        private async Task RefreshUIAsync(string operation, string? traceSessionId = null)
        {
            try
            {
                // ?? CRITICAL: Add disposal check to prevent white window crash
                if (_disposed) return;

                // With no dispatcher, or when already on the dispatcher thread, the refresh runs
                // directly on the current thread.
                var dispatcher = GetWebViewDispatcher();
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    // The trace records that the work was handed to the dispatcher before it is
                    // queued there, so this event always comes before the re-entered call's own
                    // events.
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

                    // The method re-enters itself on the dispatcher thread, where CheckAccess is
                    // true. Awaiting .Task waits only until that call returns its Task, but the
                    // direct path contains no await, so by then the message has been posted or
                    // skipped.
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
                        // The stopwatch times only PostWebMessageAsJson, not the trace recording
                        // around it.
                        var refreshStopwatch = Stopwatch.StartNew();
                        PostWebMessageAsJson();
                        refreshStopwatch.Stop();
                        // execution_path becomes "dispatcher_direct" when a dispatcher exists and
                        // this thread owns it, and "direct" when no dispatcher was found.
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
                        // Setting _disposed makes every later RefreshUIAsync call return at its
                        // first check and stops OnEdgeRestored after its await.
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
                        // Any other publishing error is traced and logged, then swallowed, so the
                        // caller sees a normal completion.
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
                    // This branch runs when _webView is null or already disposed; the view model
                    // is left as it is and nothing is retried.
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
                    // Only the cross-thread InvalidOperationException, matched by its message
                    // text, is retried. It is queued with BeginInvoke on the application
                    // dispatcher and not awaited, so this method returns before that retry runs.
                    // With no application dispatcher, the refresh is dropped without logging.
                    if (System.Windows.Application.Current?.Dispatcher != null)
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            RefreshUI(operation, traceSessionId);
                        }));
                    return;
                }

                // All other failures are logged with the WebView and dispatcher availability so a
                // missing-host case can be told apart from a real error.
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
    }
}
