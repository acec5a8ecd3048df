/*
 * Schedules the focus that follows an automatic fix or a selection in the grading review. It first
 * queues an immediate UI-side track of the issue, then a deferred CAD zoom that waits until the
 * fix chain has been idle for 250 ms and the drawing's command surface is ready. The shared
 * integer _deferredAutofocusToken ties the stages together: each scheduling or cancellation
 * increments it, and every pending stage compares its captured value before acting, so only the
 * newest request runs. Waits run as background tasks, host reads and focus work go through
 * ApplicationThreadExecutor, and each exit hands the optional completion callback to
 * InvokeDeferredAutofocusCompletion. Trim/extend repairs get their own 150 ms delay and
 * pending-anchor fields, and lot-line issues are mapped to a CAD command name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the Simplified Grading Review dialog.
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Entry point after a fix in the chain. During a bulk autofix nothing is scheduled and
        /// onComplete runs at once on the caller's thread, not through the dispatcher. Otherwise a
        /// UI-only track is queued right away. Unless scheduleCadZoom is false, a quiet-chain
        /// deferred zoom is also scheduled, and that zoom calls onComplete when it finishes or is
        /// dropped. The pending autofix anchor is cleared on every call, including the bulk case.
        /// </summary>
        private void TriggerAutofixChainAutofocus(
            string? anchorIssueIdForNavigation,
            bool scheduleCadZoom = true,
            bool allowActiveManualEditCommand = false,
            string? traceSessionId = null,
            Action? onComplete = null)
        {
            // Called before the bulk check, so it runs on every call, including calls that
            // schedule nothing.
            MarkAutofixActivity();
            _pendingAutofixAutofocusAnchor = null;
            if (_bulkAutofixInProgress)
            {
                onComplete?.Invoke();
                return;
            }

            // Used only for the start trace. With no trace id passed, the active autofix session's
            // id is used.
            var completionTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
            RecordAutofixUiTraceEvent(
                completionTraceSessionId,
                "autofocus_chain_start",
                "post_fix_autofocus",
                null,
                "started",
                data: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = anchorIssueIdForNavigation ?? string.Empty,
                    ["prefer_command_zoom_only"] = true,
                    ["schedule_cad_zoom"] = scheduleCadZoom,
                    ["allow_active_manual_edit_command"] = allowActiveManualEditCommand,
                },
                forceFlush: true);

            // Navigation/state trackStatement runs first on the caller's thread, then inside the
            // deferred execute after the post-fix quiet window (see RunDeferredAutofocusOnAppThread).
            QueueBackgroundTask(
                TriggerAutoFocusIfEnabledAsync(null, anchorIssueIdForNavigation, true, false, traceSessionId),
                "AutofixChainUiFocus");

            // When the CAD zoom is suppressed, incrementing the token makes any deferred zoom
            // already scheduled see a mismatch and drop out. The quiet wait is also cancelled and
            // pending zoom operations are invalidated, so an earlier request cannot still zoom the
            // drawing. onComplete is then called directly on the current thread.
            if (!scheduleCadZoom)
            {
                Interlocked.Increment(ref _deferredAutofocusToken);
                CancelDeferredAutofocusQuietWaitCancellation();
                ZoomHelpers.InvalidatePendingFocusOperations();
                RecordAutofixUiTraceEvent(
                    traceSessionId ?? _activeAutofixTraceSessionId,
                    "autofocus_zoom_skipped",
                    "post_fix_autofocus",
                    null,
                    "skipped",
                    data: new Dictionary<string, object?>
                    {
                        ["reason"] = "post_dismiss_cad_zoom_suppressed",
                        ["anchor_issue_id"] = anchorIssueIdForNavigation ?? string.Empty,
                        ["process_type"] = _currentProcessType.ToString(),
                    },
                    forceFlush: true);
                onComplete?.Invoke();
                return;
            }

            // The specific issue is whatever _currentFocusedIssueId holds now; the string is
            // passed by value, so later changes to the field do not affect this request.
            // requireQuietChain true routes the request through the polling wait rather than
            // straight to the application thread.
            ScheduleDeferredAutofocus(
                anchorIssueIdForNavigation: anchorIssueIdForNavigation,
                specificIssueId: _currentFocusedIssueId,
                requireQuietChain: true,
                forceViewportWork: false,
                allowActiveManualEditCommand: allowActiveManualEditCommand,
                onComplete: onComplete,
                traceSessionId: traceSessionId);
        }

        /// <summary>
        /// Drops every kind of pending autofocus and viewer refresh in one call. Incrementing
        /// _deferredAutofocusToken and _pendingDrawingRefreshToken makes queued work stale, because
        /// those stages compare their captured token before acting. The coordinator cancellations
        /// cover the trim/extend delay and the viewer refresh worker. No completion callback is
        /// called here: the quiet wait and application-thread stages report their own completion
        /// when they notice the new token or the cancelled wait. Zoom operations held by
        /// ZoomHelpers are invalidated only when invalidateZoomOperations is true.
        /// </summary>
        private void CancelPendingAutofocusWork(string reason, string? traceSessionId = null, bool invalidateZoomOperations = false)
        {
            var token = Interlocked.Increment(ref _deferredAutofocusToken);
            var refreshToken = Interlocked.Increment(ref _pendingDrawingRefreshToken);
            var trimExtendDelayToken = _autofocusCoordinator.CancelTrimExtendDelay();
            // Reports whether a quiet-wait cancellation was pending; this one value feeds both
            // had_idle_work and had_quiet_wait in the trace.
            var hadIdleWork = CancelDeferredAutofocusQuietWaitCancellation();
            var hadQuietWait = hadIdleWork;
            var viewerRefreshWorkerToken = _autofocusCoordinator.CancelViewerRefreshWorker();
            AbortPendingViewerRefreshDispatcherOperation(reason, traceSessionId, refreshToken, false);

            bool hadPendingTrimExtendAutofocus;
            // The trim/extend anchor and its trace id are read and cleared as a pair under the
            // lock that ScheduleDelayedAutofocusAfterTrimExtend uses to write them. A request
            // counts as pending when either string is non-blank.
            lock (_pendingTrimExtendAutofocusLock)
            {
                hadPendingTrimExtendAutofocus = !string.IsNullOrWhiteSpace(_pendingTrimExtendAutofocusAnchor) ||
                    !string.IsNullOrWhiteSpace(_pendingTrimExtendAutofocusTraceSessionId);
                _pendingTrimExtendAutofocusAnchor = null;
                _pendingTrimExtendAutofocusTraceSessionId = null;
            }

            bool hadPendingTrimExtendViewerRefresh;
            lock (_pendingTrimExtendViewerRefreshLock)
            {
                hadPendingTrimExtendViewerRefresh = !string.IsNullOrWhiteSpace(_pendingTrimExtendViewerRefreshReason) ||
                    !string.IsNullOrWhiteSpace(_pendingTrimExtendViewerRefreshTraceSessionId);
                _pendingTrimExtendViewerRefreshReason = null;
                _pendingTrimExtendViewerRefreshTraceSessionId = null;
            }

            // Read before clearing so the trace can show which anchor was abandoned. Unlike the
            // trim/extend pair, this field is not guarded by a lock.
            var pendingAnchor = _pendingAutofixAutofocusAnchor;
            _pendingAutofixAutofocusAnchor = null;
            if (invalidateZoomOperations)
                ZoomHelpers.InvalidatePendingFocusOperations();

            RecordAutofixUiTraceEvent(
                traceSessionId ?? _activeAutofixTraceSessionId,
                "autofocus_pending_cancelled",
                "post_fix_autofocus",
                null,
                "cancelled",
                data: new Dictionary<string, object?>
                {
                    ["reason"] = reason ?? string.Empty,
                    ["had_pending_anchor"] = !string.IsNullOrWhiteSpace(pendingAnchor),
                    ["pending_anchor_issue_id"] = pendingAnchor ?? string.Empty,
                    ["had_idle_work"] = hadIdleWork,
                    ["had_quiet_wait"] = hadQuietWait,
                    ["had_pending_trim_extend_autofocus"] = hadPendingTrimExtendAutofocus,
                    ["had_pending_trim_extend_viewer_refresh"] = hadPendingTrimExtendViewerRefresh,
                    ["deferred_autofocus_token"] = token,
                    ["trim_extend_delay_token"] = trimExtendDelayToken,
                    ["viewer_refresh_token"] = refreshToken,
                    ["viewer_refresh_worker_token"] = viewerRefreshWorkerToken,
                    ["invalidate_zoom_operations"] = invalidateZoomOperations,
                },
                forceFlush: true);
        }

        /// <summary>
        /// Runs onComplete on the owning UI dispatcher, or on the application dispatcher when there
        /// is none. From another thread the call is posted at Background priority, and the posted
        /// action re-enters this method; there CheckAccess succeeds and the callback runs inline.
        /// With no dispatcher, or one that is shutting down or shut down, the callback runs on the
        /// current thread rather than being lost. A null callback is a no-op and records no trace.
        /// </summary>
        private void InvokeDeferredAutofocusCompletion(
            Action? onComplete,
            string? traceSessionId,
            string source,
            string? anchorIssueId = null,
            string? specificIssueId = null)
        {
            if (onComplete == null)
                return;

            var dispatcher = _owningUiDispatcher ?? Application.Current?.Dispatcher;
            // Example: a quiet wait that resumed on a thread-pool thread after
            // ConfigureAwait(false) gets false from CheckAccess, so its callback is posted. The
            // same call made on the UI thread skips straight to onComplete.
            if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished && !dispatcher.CheckAccess())
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId ?? _activeAutofixTraceSessionId,
                    "autofocus_completion_dispatch_posted",
                    "post_fix_autofocus",
                    null,
                    "posted",
                    data: new Dictionary<string, object?>
                    {
                        ["source"] = source ?? string.Empty,
                        ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                        ["specific_issue_id"] = specificIssueId ?? string.Empty,
                    },
                    forceFlush: true);

                // Passing all arguments through keeps the source and issue ids intact, so the
                // later inline call carries the same context.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    InvokeDeferredAutofocusCompletion(onComplete, traceSessionId, source, anchorIssueId, specificIssueId);
                }), DispatcherPriority.Background);
                return;
            }

            onComplete();
        }

        /// <summary>
        /// Shared gate for every deferred stage: blocked review interaction or a bulk autofix stops
        /// new scheduling and makes pending stages exit early.
        /// </summary>
        private bool ShouldSkipDeferredFocusWork()
        {
            return IsReviewInteractionBlocked || _bulkAutofixInProgress;
        }

        /// <summary>
        /// Background wait that polls until the chain is quiet and the CAD host is ready, then
        /// hands over to RunDeferredAutofocusOnAppThread. Each pass checks cancellation, then the
        /// skip gate, then the token, in that order. The skip, superseded, cancelled and fault
        /// exits each call InvokeDeferredAutofocusCompletion here. After the hand-over, the
        /// application-thread stage owns the callback, so a normal run reports it once.
        /// </summary>
        private async Task RunDeferredAutofocusAfterQuietWindowAsync(
            int token,
            string? capturedAnchor,
            string? capturedSpecific,
            string? capturedTraceSessionId,
            bool capturedForceViewportWork,
            bool capturedAllowActiveManualEditCommand,
            Action? onComplete,
            CancellationToken cancellationToken)
        {
            // Times the whole wait; each exit trace reports it as totalOperationMs.
            var quietWaitStopwatch = Stopwatch.StartNew();
            RecordAutofixUiTraceEvent(
                capturedTraceSessionId,
                "autofocus_quiet_wait_start",
                "post_fix_autofocus",
                null,
                "waiting",
                data: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                    ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                    ["deferred_autofocus_token"] = token,
                    ["quiet_ms_required"] = 250,
                    ["poll_ms"] = AutofixQuietWaitPollMs,
                    ["ms_since_last_autofix"] = GetMsSinceLastAutofixActivity(),
                },
                forceFlush: true);

            try
            {
                while (true)
                {
                    // Checked at the top of each pass, so a cancel that arrives during a host read
                    // is noticed before the next read or sleep.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Blocked interaction or a bulk autofix ends the wait with the completion
                    // callback and no focus work.
                    if (ShouldSkipDeferredFocusWork())
                    {
                        RecordAutofixUiTraceEvent(
                            capturedTraceSessionId,
                            "autofocus_quiet_wait_skipped",
                            "post_fix_autofocus",
                            totalOperationMs: quietWaitStopwatch.ElapsedMilliseconds,
                            "disposed",
                            data: new Dictionary<string, object?>
                            {
                                ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                                ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                                ["deferred_autofocus_token"] = token,
                            },
                            forceFlush: true);
                        InvokeDeferredAutofocusCompletion(
                            onComplete,
                            capturedTraceSessionId,
                            "autofocus_quiet_wait_skipped",
                            capturedAnchor,
                            capturedSpecific);
                        return;
                    }

                    // A newer ScheduleDeferredAutofocus, a CancelPendingAutofocusWork call or a
                    // suppressed chain zoom has incremented the token, so this older request stops
                    // without zooming. Volatile.Read returns the latest value written by
                    // Interlocked from any thread.
                    if (token != Volatile.Read(ref _deferredAutofocusToken))
                    {
                        RecordAutofixUiTraceEvent(
                            capturedTraceSessionId,
                            "autofocus_quiet_wait_skipped",
                            "post_fix_autofocus",
                            totalOperationMs: quietWaitStopwatch.ElapsedMilliseconds,
                            "superseded",
                            data: new Dictionary<string, object?>
                            {
                                ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                                ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                                ["deferred_autofocus_token"] = token,
                            },
                            forceFlush: true);
                        InvokeDeferredAutofocusCompletion(
                            onComplete,
                            capturedTraceSessionId,
                            "autofocus_quiet_wait_skipped",
                            capturedAnchor,
                            capturedSpecific);
                        return;
                    }

                    // Example: if the last fix was 120 ms ago, the chain is not quiet, the host is
                    // not queried and the loop sleeps for AutofixQuietWaitPollMs. Once 250 ms or
                    // more have passed, the host state is read.
                    var msSinceLastAutofix = GetMsSinceLastAutofixActivity();
                    var chainQuiet = msSinceLastAutofix >= 250L;

                    string commandInProgress = string.Empty;
                    bool transactionInProgress = false;
                    bool cadReady = false;
                    // Host reads go through ApplicationThreadExecutor only when the chain is
                    // already quiet, so a busy chain costs no round trip. The command and
                    // transaction values only feed the trace; readiness comes from
                    // IsCadHostCommandSurfaceReady alone.
                    if (chainQuiet)
                    {
                        await ApplicationThreadExecutor.ExecuteAsync(() =>
                        {
                            var (cmd, busy) = TryGetCivilHostCommandBusySnapshot();
                            commandInProgress = cmd ?? string.Empty;
                            transactionInProgress = busy;
                            cadReady = IsCadHostCommandSurfaceReady(capturedAllowActiveManualEditCommand);
                        }).ConfigureAwait(false);
                    }

                    // Both conditions must hold in the same pass. A quiet chain with a busy
                    // drawing keeps polling, and a fix in the meantime makes the chain non-quiet
                    // again.
                    if (chainQuiet && cadReady)
                    {
                        RecordAutofixUiTraceEvent(
                            capturedTraceSessionId,
                            "autofocus_quiet_wait_complete",
                            "post_fix_autofocus",
                            totalOperationMs: quietWaitStopwatch.ElapsedMilliseconds,
                            "ready",
                            data: new Dictionary<string, object?>
                            {
                                ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                                ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                                ["deferred_autofocus_token"] = token,
                                ["quiet_ms_required"] = 250,
                                ["ms_since_last_autofix"] = msSinceLastAutofix,
                                ["command_in_progress"] = commandInProgress,
                                ["transaction_in_progress"] = transactionInProgress,
                                ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand,
                            },
                            forceFlush: true);
                        break;
                    }

                    // The delay honours the cancellation token, so cancelling the quiet-wait
                    // source wakes a sleeping loop through the OperationCanceledException handler
                    // below.
                    await Task.Delay(AutofixQuietWaitPollMs, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches this handler from either ThrowIfCancellationRequested or
                // the delay. The caller still gets its completion callback.
                RecordAutofixUiTraceEvent(
                    capturedTraceSessionId,
                    "autofocus_quiet_wait_cancelled",
                    "post_fix_autofocus",
                    totalOperationMs: quietWaitStopwatch.ElapsedMilliseconds,
                    "cancelled",
                    data: new Dictionary<string, object?>
                    {
                        ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                        ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                        ["deferred_autofocus_token"] = token,
                    },
                    forceFlush: true);
                InvokeDeferredAutofocusCompletion(
                    onComplete,
                    capturedTraceSessionId,
                    "autofocus_quiet_wait_cancelled",
                    capturedAnchor,
                    capturedSpecific);
                return;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Non-critical faults are traced, logged and reported as completion, so a caller
                // waiting on onComplete is not left hanging.
                RecordAutofixUiTraceEvent(
                    capturedTraceSessionId,
                    "autofocus_quiet_wait_fault",
                    "post_fix_autofocus",
                    totalOperationMs: quietWaitStopwatch.ElapsedMilliseconds,
                    "faulted",
                    data: new Dictionary<string, object?>
                    {
                        ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                        ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                        ["deferred_autofocus_token"] = token,
                    },
                    error: ex,
                    forceFlush: true);
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.RunDeferredAutofocusAfterQuietWindowAsync",
                    "Deferred autofocus quiet-window wait failed",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["DeferredAutofocusToken"] = token,
                        ["NavigationAnchor"] = capturedAnchor ?? "none",
                        ["SpecificIssueId"] = capturedSpecific ?? "none",
                    });
                InvokeDeferredAutofocusCompletion(
                    onComplete,
                    capturedTraceSessionId,
                    "autofocus_quiet_wait_fault",
                    capturedAnchor,
                    capturedSpecific);
                return;
            }

            // Reached only after the loop breaks on a ready pass. requireQuietChain true selects
            // the post-fix path in the application-thread stage.
            RunDeferredAutofocusOnAppThread(
                token,
                capturedAnchor,
                capturedSpecific,
                capturedTraceSessionId,
                requireQuietChain: true,
                capturedForceViewportWork,
                capturedAllowActiveManualEditCommand,
                onComplete);
        }

        /// <summary>
        /// Single scheduling point for deferred focus. A skipped request still reports completion.
        /// Otherwise the arguments are captured and the trace id falls back to the active session.
        /// The token is incremented, which makes every earlier deferred request stale. Without
        /// requireQuietChain the work goes straight to the application-thread stage; with it, a
        /// fresh quiet-wait cancellation source is installed and the polling wait is queued on that
        /// source's token.
        /// </summary>
        private void ScheduleDeferredAutofocus(
            string? anchorIssueIdForNavigation = null,
            string? specificIssueId = null,
            bool requireQuietChain = false,
            bool forceViewportWork = false,
            bool allowActiveManualEditCommand = false,
            Action? onComplete = null,
            string? traceSessionId = null)
        {
            if (ShouldSkipDeferredFocusWork())
            {
                InvokeDeferredAutofocusCompletion(
                    onComplete,
                    traceSessionId,
                    "schedule_deferred_autofocus_skip",
                    anchorIssueIdForNavigation,
                    specificIssueId);
                return;
            }

            var capturedAnchor = anchorIssueIdForNavigation;
            var capturedSpecific = specificIssueId;
            var capturedTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
            var capturedForceViewportWork = forceViewportWork;
            var capturedAllowActiveManualEditCommand = allowActiveManualEditCommand;
            // The incremented value is this request's identity, which later stages compare with
            // the current field. Example: two calls in a row get tokens 7 and 8; when the first
            // wait wakes, 7 differs from 8, so it reports superseded and calls its completion
            // without zooming.
            var token = Interlocked.Increment(ref _deferredAutofocusToken);
            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.ScheduleDeferredAutofocus",
                "Scheduling deferred autofocus",
                new Dictionary<string, object>
                {
                    ["DeferredAutofocusToken"] = token,
                    ["NavigationAnchor"] = capturedAnchor ?? "none",
                    ["SpecificIssueId"] = capturedSpecific ?? "none",
                    ["PreferCommandZoomOnly"] = true,
                    ["RequireQuietChain"] = requireQuietChain,
                    ["ForceViewportWork"] = capturedForceViewportWork,
                    ["AllowActiveManualEditCommand"] = capturedAllowActiveManualEditCommand,
                    ["MsSinceLastAutofix"] = GetMsSinceLastAutofixActivity(),
                    ["InAutofixChain"] = IsInAutofixChain(),
                    ["Disposed"] = _disposed
                });

            // Without the quiet chain, the token check still applies inside the application-thread
            // stage, so even a direct request can be superseded before it runs.
            if (!requireQuietChain)
            {
                RunDeferredAutofocusOnAppThread(
                    token,
                    capturedAnchor,
                    capturedSpecific,
                    capturedTraceSessionId,
                    requireQuietChain,
                    capturedForceViewportWork,
                    capturedAllowActiveManualEditCommand,
                    onComplete);
                return;
            }

            var quietWaitCancellationTokenSource = ReplaceDeferredAutofocusQuietWaitCancellationTokenSource();
            QueueBackgroundTask(
                RunDeferredAutofocusAfterQuietWindowAsync(
                    token,
                    capturedAnchor,
                    capturedSpecific,
                    capturedTraceSessionId,
                    capturedForceViewportWork,
                    capturedAllowActiveManualEditCommand,
                    onComplete,
                    quietWaitCancellationTokenSource.Token),
                "DeferredAutofocusQuietWait");
        }

        /// <summary>
        /// Last stage: posts the focus work to ApplicationThreadExecutor and tracks it through
        /// QueueBackgroundTask. The skip gate and token are checked again inside, because they can
        /// change between posting and execution. The finally block calls the completion on the
        /// skip, success and caught-fault paths alike, so this stage owns the callback once it is
        /// reached.
        /// </summary>
        private void RunDeferredAutofocusOnAppThread(
            int token,
            string? capturedAnchor,
            string? capturedSpecific,
            string? capturedTraceSessionId,
            bool requireQuietChain,
            bool capturedForceViewportWork,
            bool capturedAllowActiveManualEditCommand,
            Action? onComplete)
        {
            RecordAutofixUiTraceEvent(
                capturedTraceSessionId,
                "autofocus_app_thread_dispatch_posted",
                "post_fix_autofocus",
                null,
                "routed",
                data: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                    ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                    ["deferred_autofocus_token"] = token,
                    ["require_quiet_chain"] = requireQuietChain,
                    ["force_viewport_work"] = capturedForceViewportWork,
                    ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand,
                    ["execution_path"] = "application_thread_executor"
                },
                forceFlush: true);

            QueueBackgroundTask(
                ApplicationThreadExecutor.ExecuteAsync(async () =>
                {
                    try
                    {
                        // Returning inside the try still runs the finally block, so skipped work
                        // reports completion too.
                        if (ShouldSkipDeferredFocusWork() || token != Volatile.Read(ref _deferredAutofocusToken))
                        {
                            RecordAutofixUiTraceEvent(
                                capturedTraceSessionId,
                                "autofocus_app_thread_skipped",
                                "post_fix_autofocus",
                                null,
                                _disposed ? "disposed" : "superseded",
                                data: new Dictionary<string, object?>
                                {
                                    ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                                    ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                                    ["deferred_autofocus_token"] = token,
                                    ["require_quiet_chain"] = requireQuietChain,
                                    ["force_viewport_work"] = capturedForceViewportWork,
                                    ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand
                                },
                                forceFlush: true);
                            return;
                        }

                        RecordAutofixUiTraceEvent(
                            capturedTraceSessionId,
                            "autofocus_app_thread_start",
                            "post_fix_autofocus",
                            null,
                            "started",
                            data: new Dictionary<string, object?>
                            {
                                ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                                ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                                ["deferred_autofocus_token"] = token,
                                ["require_quiet_chain"] = requireQuietChain,
                                ["force_viewport_work"] = capturedForceViewportWork,
                                ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand
                            },
                            forceFlush: true);

                        // Post-fix: track Statement then CAD zoom (requireQuietChain). Live selection: zoom first, then track (see TriggerAutoFocusIfEnabledAsync; requireQuietChain false).
                        if (requireQuietChain)
                        {
                            // The post-fix path always passes true as the fourth argument,
                            // whatever capturedForceViewportWork holds. The live-selection path
                            // below passes the captured flag instead.
                            await TriggerAutoFocusIfEnabledAsync(capturedSpecific, capturedAnchor, false, true, capturedTraceSessionId);
                            RecordAutofixUiTraceEvent(
                                capturedTraceSessionId,
                                "autofocus_app_thread_complete",
                                "post_fix_autofocus",
                                null,
                                "completed",
                                data: new Dictionary<string, object?>
                                {
                                    ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                                    ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                                    ["deferred_autofocus_token"] = token,
                                    ["require_quiet_chain"] = true,
                                    ["ui_track_only"] = false,
                                    ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand
                                },
                                forceFlush: true);
                        }
                        else
                        {
                            await TriggerAutoFocusIfEnabledAsync(capturedSpecific, capturedAnchor, false, capturedForceViewportWork, capturedTraceSessionId);
                            RecordAutofixUiTraceEvent(
                                capturedTraceSessionId,
                                "autofocus_app_thread_complete",
                                "post_fix_autofocus",
                                null,
                                "completed",
                                data: new Dictionary<string, object?>
                                {
                                    ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                                    ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                                    ["deferred_autofocus_token"] = token,
                                    ["require_quiet_chain"] = false,
                                    ["force_viewport_work"] = capturedForceViewportWork,
                                    ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand
                                },
                                forceFlush: true);
                        }
                    }
                    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                    {
                        // Caught faults are traced and logged but not rethrown, so the background
                        // task ends normally and the finally block reports completion.
                        RecordAutofixUiTraceEvent(
                            capturedTraceSessionId,
                            "autofocus_app_thread_fault",
                            "post_fix_autofocus",
                            null,
                            "faulted",
                            data: new Dictionary<string, object?>
                            {
                                ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                                ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                                ["deferred_autofocus_token"] = token,
                                ["require_quiet_chain"] = requireQuietChain,
                                ["force_viewport_work"] = capturedForceViewportWork
                            },
                            error: ex,
                            forceFlush: true);
                        _logger.LogError("SimplifiedGradingReviewViewModel.RunDeferredAutofocusOnAppThread", "Deferred autofocus failed", ex,
                            new Dictionary<string, object>
                            {
                                ["DeferredAutofocusToken"] = token,
                                ["NavigationAnchor"] = capturedAnchor ?? "none",
                                ["SpecificIssueId"] = capturedSpecific ?? "none",
                                ["RequireQuietChain"] = requireQuietChain,
                                ["ForceViewportWork"] = capturedForceViewportWork,
                                ["AllowActiveManualEditCommand"] = capturedAllowActiveManualEditCommand
                            });
                    }
                    finally
                    {
                        // Also runs when a critical exception escapes the filter, so the callback
                        // is offered before that exception propagates.
                        InvokeDeferredAutofocusCompletion(
                            onComplete,
                            capturedTraceSessionId,
                            "autofocus_app_thread_complete",
                            capturedAnchor,
                            capturedSpecific);
                    }
                }),
                "DeferredAutofocus.ApplicationThread");
        }

        /// <summary>
        /// Selection-driven focus. Returns without acting for a null or empty id, disabled
        /// autofocus, a bulk autofix or a disposed model. Otherwise it queues an immediate
        /// UI-selection-only track, then a quiet-chain deferred zoom for the same issue with no
        /// navigation anchor, so the drawing zoom waits for the 250 ms quiet window and a ready
        /// host. No completion callback is involved.
        /// </summary>
        private void ScheduleUiOrderAutofocus(string? specificIssueId, string logReason)
        {
            if (string.IsNullOrEmpty(specificIssueId) || !_autoFocusEnabled || _bulkAutofixInProgress || _disposed)
                return;

            QueueBackgroundTask(
                TriggerAutoFocusIfEnabledAsync(specificIssueId, null, forceUiSelectionOnly: true),
                "UiOrderAutofocusTrack");
            ScheduleDeferredAutofocus(
                specificIssueId: specificIssueId,
                requireQuietChain: true);
        }

        /// <summary>
        /// Immediate variant: clears the trim/extend flag and starts the chain autofocus with
        /// default arguments. The CAD zoom is scheduled, and the trace id comes from the active
        /// session because none is passed on.
        /// </summary>
        private void ScheduleAutofocusAfterTrimExtend(string anchorIssueId, string? traceSessionId = null)
        {
            _trimExtendAutofixInProgress = false;
            TriggerAutofixChainAutofocus(anchorIssueId);
        }

        /// <summary>
        /// The flag is cleared before the guard, so it is reset even when no autofocus is queued. A
        /// blank anchor, disabled autofocus, a bulk autofix or a disposed model stops here.
        /// Otherwise the coordinator's earlier trim/extend delay is cancelled, and its returned
        /// token is recorded in the queued trace.
        /// </summary>
        private void ScheduleDelayedAutofocusAfterTrimExtend(string anchorIssueId, string? traceSessionId = null)
        {
            _trimExtendAutofixInProgress = false;
            if (!_autoFocusEnabled || _bulkAutofixInProgress || string.IsNullOrWhiteSpace(anchorIssueId) || _disposed)
                return;

            var capturedTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
            var token = _autofocusCoordinator.CancelTrimExtendDelay();
            // Anchor and trace id are written together under the lock that
            // CancelPendingAutofocusWork uses to read and clear them as a pair.
            lock (_pendingTrimExtendAutofocusLock)
            {
                _pendingTrimExtendAutofocusAnchor = anchorIssueId;
                _pendingTrimExtendAutofocusTraceSessionId = capturedTraceSessionId;
            }

            RecordAutofixUiTraceEvent(
                capturedTraceSessionId,
                "autofocus_delayed_requested",
                "post_fix_autofocus",
                null,
                "queued",
                data: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                    ["trim_extend_delay_token"] = token,
                },
                forceFlush: true);
        }

        /// <summary>
        /// Delayed trim/extend stage. It waits a fixed 150 ms, then starts the chain autofocus with
        /// the CAD zoom and passes onComplete on, but only if the model is live, autofocus is
        /// enabled and the coordinator still treats the token as current. Cancellation during the
        /// delay and each skip report completion here. After a successful hand-off,
        /// TriggerAutofixChainAutofocus owns the callback.
        /// </summary>
        private async Task RunDelayedTrimExtendAutofocusAsync(int token, string anchorIssueId, string? traceSessionId, CancellationToken cancellationToken, Action? onComplete)
        {
            var totalStopwatch = Stopwatch.StartNew();
            var intentionalDelayStopwatch = Stopwatch.StartNew();
            try
            {
                // Only this delay observes the cancellation token; once it has elapsed, the
                // remaining checks and the hand-off run without it.
                await Task.Delay(150, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                intentionalDelayStopwatch.Stop();
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "autofocus_delayed_cancelled",
                    "post_fix_autofocus",
                    totalOperationMs: totalStopwatch.ElapsedMilliseconds,
                    "cancelled",
                    data: new Dictionary<string, object?>
                    {
                        ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                        ["trim_extend_delay_token"] = token,
                        ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds,
                    },
                    forceFlush: true);
                InvokeDeferredAutofocusCompletion(
                    onComplete,
                    traceSessionId,
                    "trim_extend_autofocus_cancelled",
                    anchorIssueId);
                return;
            }

            intentionalDelayStopwatch.Stop();

            // Checked after the delay because any of these can change while waiting. The trace
            // status is chosen in order: disposed, then disabled, then superseded for a token the
            // coordinator no longer treats as current.
            if (_disposed || !_autoFocusEnabled || !_autofocusCoordinator.IsCurrentTrimExtendDelay(token))
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "autofocus_delayed_skipped",
                    "post_fix_autofocus",
                    totalOperationMs: totalStopwatch.ElapsedMilliseconds,
                    _disposed ? "disposed" : !_autoFocusEnabled ? "disabled" : "superseded",
                    data: new Dictionary<string, object?>
                    {
                        ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                        ["publish_release_wait_ms"] = 0L,
                        ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds,
                    },
                    forceFlush: true);
                InvokeDeferredAutofocusCompletion(
                    onComplete,
                    traceSessionId,
                    "trim_extend_autofocus_skipped",
                    anchorIssueId);
                return;
            }

            RecordAutofixUiTraceEvent(
                traceSessionId,
                "autofocus_delayed_wait_complete",
                "post_fix_autofocus",
                totalOperationMs: totalStopwatch.ElapsedMilliseconds,
                "ready",
                data: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                    ["publish_release_wait_ms"] = 0L,
                    ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds,
                },
                forceFlush: true);

            RecordAutofixUiTraceEvent(
                traceSessionId,
                "autofocus_delayed_start",
                "post_fix_autofocus",
                null,
                "started",
                data: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                    ["delay_ms"] = 150,
                    ["publish_release_wait_ms"] = 0L,
                    ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds,
                    ["total_wait_before_start_ms"] = totalStopwatch.ElapsedMilliseconds,
                },
                forceFlush: true);

            // dispatchSucceeded guards the callback only against a synchronous throw from
            // TriggerAutofixChainAutofocus. In that case the finally reports completion, the
            // exception propagates, and the complete trace is skipped. On success the callback is
            // left to the chain, so it is not reported twice.
            var dispatchSucceeded = false;
            try
            {
                TriggerAutofixChainAutofocus(anchorIssueId, scheduleCadZoom: true, traceSessionId: traceSessionId, onComplete: onComplete);
                dispatchSucceeded = true;
            }
            finally
            {
                if (!dispatchSucceeded)
                {
                    InvokeDeferredAutofocusCompletion(
                        onComplete,
                        traceSessionId,
                        "trim_extend_autofocus_schedule_fault",
                        anchorIssueId);
                }
            }
            // Complete here means the chain was scheduled; the CAD zoom itself may still be
            // waiting in the quiet window.
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "autofocus_delayed_complete",
                "post_fix_autofocus",
                totalOperationMs: totalStopwatch.ElapsedMilliseconds,
                "completed",
                data: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                    ["delay_ms"] = 150,
                    ["publish_release_wait_ms"] = 0L,
                    ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds,
                },
                forceFlush: true);
        }

        // Determine the correct AutoCAD command based on the error type
        private string DetermineCommandForErrorType(GradingElementPreparationStatus issue)
        {
            // Only Node and Overhang issues with a non-empty description can yield a trim or
            // extend. Every other case, including those two types with an empty description, falls
            // through to "SELECT". Any exception also returns "SELECT", so callers always get one
            // of three strings.
            try
            {
                // For Node or Overhang errors, we need to determine if we should EXTEND or TRIM
                if (issue.LotLineIssueType == "Node" || issue.LotLineIssueType == "Overhang")
                {
                    // Matching is a case-insensitive substring test on the lowered description.
                    // "shorthand" and "underhang" are checked before "overhang", so a description
                    // mentioning both kinds returns "_EXTEND". Example: "Overhang of 0.3 ft"
                    // lowers to "overhang of 0.3 ft", matches neither of the first two words, and
                    // returns "_TRIM".
                    if (!string.IsNullOrEmpty(issue.Description))
                    {
                        var description = issue.Description.ToLowerInvariant();
                        
                        if (description.Contains("shorthand") || description.Contains("underhang"))
                        {
                            _logger.LogOperation(
                                "SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                                "Determined EXTEND command for shorthand/underhang node error",
                                new Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["Description"] = issue.Description,
                                    ["Command"] = "EXTEND"
                                });
                            
                            // The leading underscore is the AutoCAD prefix for the English,
                            // language-independent command name; "SELECT" is returned without it.
                            return "_EXTEND";
                        }
                        else if (description.Contains("overhang"))
                        {
                            _logger.LogOperation(
                                "SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                                "Determined TRIM command for overhang node error",
                                new Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["Description"] = issue.Description,
                                    ["Command"] = "TRIM"
                                });
                            
                            return "_TRIM";
                        }
                        else
                        {
                            _logger.LogOperation(
                                "SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                                "Unknown node error type - defaulting to SELECT",
                                new Dictionary<string, object?>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["Description"] = issue.Description,
                                    ["Command"] = "SELECT"
                                });
                            
                            return "SELECT";
                        }
                    }
                }

                // For non-node issues, just select the object
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                    "Non-node error type - using SELECT command",
                    new Dictionary<string, object?>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["Command"] = "SELECT"
                    });
                
                return "SELECT";
            }
            catch (Exception ex)
            {
                // The null-conditional reads keep the logging itself from failing when issue is
                // null, so the SELECT fallback is still returned.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                    "Error determining command for error type",
                    ex,
                    new Dictionary<string, object?>
                    {
                        ["IssueId"] = issue?.IssueId ?? "null",
                        ["IssueType"] = issue?.LotLineIssueType ?? "null"
                    });
                
                // Default to SELECT on error
                return "SELECT";
            }
        }

        /// <summary>
        /// Reads the active drawing's command in progress and whether a transaction is open. A
        /// missing drawing, or a host that cannot be read, gives no command and no transaction.
        /// </summary>
        private (string CommandInProgress, bool TransactionInProgress) TryGetCivilHostCommandBusySnapshot()
        {
            try
            {
                var document = EVMENIX.Civil3D.Common.Managers.DocumentManager.ActiveDocument;
                if (document == null || document.IsDisposed)
                {
                    return (string.Empty, false);
                }

                // A transaction counts as open when the database's transaction manager has a top
                // transaction. A null database or manager reads as no transaction.
                return (
                    document.CommandInProgress ?? string.Empty,
                    document.Database?.TransactionManager?.TopTransaction != null);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                return (string.Empty, false);
            }
        }

        /// <summary>
        /// True when deferred CAD focus work may run on the active drawing now: the drawing is
        /// ready for quiescent CAD work, or, when allowed, only a manual edit command the user is
        /// running is active and no transaction is open.
        /// </summary>
        private bool IsCadHostCommandSurfaceReady(bool allowActiveManualEditCommand)
        {
            // No active command-gate session means not ready, whatever the allow flag says.
            var session = CadCommandGate.GetActiveSession();
            if (session == null)
            {
                return false;
            }

            // Passing the quiescent check is enough on its own; the manual-edit fallback is tried
            // only when it fails.
            if (CadCommandGate.IsDocumentReadyForCadWork(session, CadWorkPolicy.RequireQuiescence))
            {
                return true;
            }

            // The fallback also requires the session to still be current, so a session that is no
            // longer current is refused even when manual edits are allowed.
            if (!allowActiveManualEditCommand || !CadCommandGate.IsSessionCurrent(session))
            {
                return false;
            }

            // Example: with the allow flag set, a command that IsManualCadEditCommand accepts and
            // no top transaction, this returns true. A blank command or an open transaction
            // returns false.
            var (commandInProgress, transactionInProgress) = TryGetCivilHostCommandBusySnapshot();
            return !transactionInProgress
                && !string.IsNullOrWhiteSpace(commandInProgress)
                && IsManualCadEditCommand(commandInProgress);
        }
    }
}
