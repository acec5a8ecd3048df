/*
 * Coordinates when review-state changes reach the web view and disk while autofix runs. Nested
 * publish batches and a separate suppression depth with an owner stack act as gates.
 * TryDeferWebViewPublish records a pending UI flush while any gate is closed.
 * EndAutofixPublishBatchAsync, or ExitWebViewPublishSuppression when no batch is active, drains
 * that flush once the outermost level closes. JSON persistence after a batch is debounced through
 * a replaceable cancellation source, and autofocus and trim-extend viewer refresh requests are
 * parked in fields and flushed after the batch, chained through onComplete callbacks. Each step
 * emits a trace event whose session id falls back to the active autofix session.
 */
#nullable disable
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Dtos;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Exception = System.Exception;

#pragma warning disable RS0030

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel
{
    /// <summary>
    /// Closes one level of a nested publish batch; only the call that brings the depth to zero
    /// publishes anything. The nested levels just log and return.
    /// </summary>
    private async Task EndAutofixPublishBatchAsync(string reason, string traceSessionId = null)
    {
        int remainingDepth;
        string batchReason;
        string batchTraceSessionId;
        lock (_autofixPublishBatchLock)
        {
            // An extra End call with depth already at zero does not go negative; it is treated as
            // the outermost close and runs the commit path again.
            remainingDepth = _autofixPublishBatchDepth > 0
                ? --_autofixPublishBatchDepth
                : 0;
            // Read before clearing so the outermost close can still use the batch's reason and
            // trace id as fallbacks after the fields are reset.
            batchReason = _autofixPublishBatchReason;
            batchTraceSessionId = _autofixPublishBatchTraceSessionId;

            if (remainingDepth == 0)
            {
                _autofixPublishBatchReason = null;
                _autofixPublishBatchTraceSessionId = null;
            }
        }

        // Fallback order is the explicit argument, then the id stored when the batch began, then
        // the active autofix session.
        string effectiveTraceSessionId = traceSessionId ?? batchTraceSessionId ?? _activeAutofixTraceSessionId;
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "state_publish_batch_exit",
            "post_fix_ui",
            details: remainingDepth == 0 ? "commit_pending" : "nested_batch_active",
            metadata: new Dictionary<string, object>
            {
                ["reason"] = reason ?? batchReason ?? string.Empty,
                ["batch_depth"] = remainingDepth
            });

        // For example, depth 2 becomes 1: the exit event says nested_batch_active and nothing is
        // published until the matching outer End.
        if (remainingDepth != 0)
        {
            return;
        }

        // The publisher returns the request coalesced during the batch, which may be null if
        // nothing was queued.
        EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators.ReviewStatePublishRequest pendingStatePublish = _statePublisher.TakePendingForBatch();

        bool shouldFlushDeferredUi;
        string deferredUiOperation;
        string deferredUiTraceSessionId;
        // The deferred flag is taken and cleared under the same lock TryDeferWebViewPublish writes
        // under. A deferral recorded during the batch is therefore consumed here and not again by
        // ExitWebViewPublishSuppression.
        lock (_webViewPublishGateLock)
        {
            shouldFlushDeferredUi = _deferredWebViewPublishPending;
            deferredUiOperation = _deferredWebViewPublishOperation;
            deferredUiTraceSessionId = _deferredWebViewPublishTraceSessionId;
            _deferredWebViewPublishPending = false;
            _deferredWebViewPublishOperation = null;
            _deferredWebViewPublishTraceSessionId = null;
        }

        // An empty request lets the RefreshUi and PersistJson checks below run uniformly when
        // nothing was pending.
        pendingStatePublish ??= new EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators.ReviewStatePublishRequest();
        if (shouldFlushDeferredUi)
        {
            pendingStatePublish.RefreshUi = true;
            // The ??= assignments keep values the pending request already carries; deferred-UI
            // values only fill the gaps.
            pendingStatePublish.Reason ??= "AutofixBatchDeferredUiFlush";
            pendingStatePublish.UiOperation ??= deferredUiOperation ?? reason ?? batchReason;
            pendingStatePublish.TraceSessionId ??= deferredUiTraceSessionId ?? effectiveTraceSessionId;
        }

        // The UI refresh is awaited inline, so the caller resumes only after it finishes. With
        // ConfigureAwait(false), the continuation may run off the original context.
        if (pendingStatePublish.RefreshUi)
        {
            Stopwatch autofixUiStopwatch = Stopwatch.StartNew();
            RecordAutofixUiTraceEvent(
                pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId,
                "state_publish_ui_start",
                "state_publish",
                details: "started",
                metadata: _statePublisher.BuildTraceMetadata(pendingStatePublish));
            try
            {
                await RefreshUiCoreAsync(
                    pendingStatePublish.UiOperation ?? reason ?? batchReason,
                    pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId).ConfigureAwait(false);
                autofixUiStopwatch.Stop();
                RecordAutofixUiTraceEvent(
                    pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId,
                    "state_publish_ui_complete",
                    "state_publish",
                    autofixUiStopwatch.ElapsedMilliseconds,
                    "completed",
                    metadata: _statePublisher.BuildTraceMetadata(pendingStatePublish));
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // The fault is logged with its elapsed time and rethrown. JSON scheduling and the
                // commit events below are then skipped. Critical exceptions bypass this filter
                // entirely.
                autofixUiStopwatch.Stop();
                RecordAutofixUiTraceEvent(
                    pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId,
                    "state_publish_ui_fault",
                    "state_publish",
                    autofixUiStopwatch.ElapsedMilliseconds,
                    "faulted",
                    ex,
                    _statePublisher.BuildTraceMetadata(pendingStatePublish));
                throw;
            }
        }

        // Persistence is not done inline; a copy with RefreshUi false goes to the debounce so the
        // UI is not refreshed a second time.
        if (pendingStatePublish.PersistJson)
        {
            ScheduleStatePublishAfterAutofixBurst(
                new EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators.ReviewStatePublishRequest
                {
                    PersistJson = true,
                    RefreshUi = false,
                    Reason = pendingStatePublish.Reason ?? reason ?? batchReason,
                    TraceSessionId = pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId
                },
                "AutofixBatchBackgroundJson");
        }

        // flushed_deferred_ui is true when either a deferred web-view flush was pending or the
        // batch itself requested a UI refresh.
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "state_publish_batch_commit_complete",
            "post_fix_ui",
            details: "completed",
            metadata: new Dictionary<string, object>
            {
                ["reason"] = reason ?? batchReason ?? string.Empty,
                ["flushed_deferred_ui"] = shouldFlushDeferredUi || pendingStatePublish.RefreshUi,
                ["persist_json_background"] = pendingStatePublish.PersistJson
            });
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "state_publish_batch_return_ready",
            "post_fix_ui",
            details: "ready",
            metadata: new Dictionary<string, object>
            {
                ["reason"] = reason ?? batchReason ?? string.Empty
            });
    }

    /// <summary>
    /// Ignored when autofocus is off, a bulk autofix runs, or the anchor is blank. While publishing
    /// is suppressed, the anchor is parked for SchedulePendingAutofixAutofocusAfterBatch; otherwise
    /// focus moves immediately.
    /// </summary>
    private void RequestAutofixAutofocusAdvance(string anchorIssueIdForNavigation, string reason, string traceSessionId = null)
    {
        if (!_autoFocusEnabled || _bulkAutofixInProgress || string.IsNullOrWhiteSpace(anchorIssueIdForNavigation))
        {
            return;
        }

        // Stored before the suppression check so a deferred request survives the gate. A later
        // request overwrites it, so only the newest anchor is kept.
        _pendingAutofixAutofocusAnchor = anchorIssueIdForNavigation;

        string effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "autofocus_advance_requested",
            "post_fix_autofocus",
            details: IsWebViewPublishSuppressed() ? "deferred" : "requested",
            metadata: new Dictionary<string, object>
            {
                ["anchor_issue_id"] = anchorIssueIdForNavigation,
                ["reason"] = reason ?? string.Empty,
                ["batch_active"] = IsAutofixPublishBatchActive(),
                ["trim_extend_in_progress"] = _trimExtendAutofixInProgress,
                ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
            });

        if (IsWebViewPublishSuppressed())
        {
            return;
        }

        // Cleared before triggering so a later batch flush does not focus the same issue a second
        // time.
        _pendingAutofixAutofocusAnchor = null;
        TriggerAutofixChainAutofocus(anchorIssueIdForNavigation, traceSessionId: traceSessionId);
    }

    /// <summary>
    /// Consumes the parked anchor. When there is nothing to do, onComplete runs synchronously;
    /// otherwise it is handed to ScheduleDeferredAutofocus to run later.
    /// </summary>
    private void SchedulePendingAutofixAutofocusAfterBatch(string reason, string traceSessionId = null, Action onComplete = null)
    {
        if (!_autoFocusEnabled || string.IsNullOrWhiteSpace(_pendingAutofixAutofocusAnchor))
        {
            onComplete?.Invoke();
            return;
        }

        string anchorIssueId = _pendingAutofixAutofocusAnchor;
        // Cleared before scheduling, so a second call before the deferred focus runs finds no
        // anchor.
        _pendingAutofixAutofocusAnchor = null;
        string effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "autofocus_batch_flush_scheduled",
            "post_fix_autofocus",
            details: "scheduled",
            metadata: new Dictionary<string, object>
            {
                ["anchor_issue_id"] = anchorIssueId,
                ["reason"] = reason ?? string.Empty
            });
        ScheduleDeferredAutofocus(anchorIssueId, traceSessionId: traceSessionId, onComplete: onComplete);
    }

    /// <summary>
    /// Chains the work in order: regular pending autofocus, then trim-extend autofocus through the
    /// callback, then the caller's onComplete.
    /// </summary>
    private void FlushPendingPostBatchAutofocus(string reason, string traceSessionId, Action onComplete)
    {
        SchedulePendingAutofixAutofocusAfterBatch(
            reason,
            traceSessionId,
            () => FlushPendingTrimExtendAutofocusAfterBatch(traceSessionId, onComplete));
    }

    /// <summary>
    /// When autofocus is disabled or the view model is disposed, a queued trim-extend anchor is
    /// discarded rather than kept for later, and onComplete still runs.
    /// </summary>
    private void FlushPendingTrimExtendAutofocusAfterBatch(string traceSessionId = null, Action onComplete = null)
    {
        if (!_autoFocusEnabled || _disposed)
        {
            lock (_pendingTrimExtendAutofocusLock)
            {
                _pendingTrimExtendAutofocusAnchor = null;
                _pendingTrimExtendAutofocusTraceSessionId = null;
            }

            onComplete?.Invoke();
            return;
        }

        string anchorIssueId;
        string queuedTraceSessionId;
        // The anchor is taken and cleared atomically, so two concurrent flushes cannot both
        // schedule it.
        lock (_pendingTrimExtendAutofocusLock)
        {
            anchorIssueId = _pendingTrimExtendAutofocusAnchor;
            queuedTraceSessionId = _pendingTrimExtendAutofocusTraceSessionId;
            _pendingTrimExtendAutofocusAnchor = null;
            _pendingTrimExtendAutofocusTraceSessionId = null;
        }

        if (string.IsNullOrWhiteSpace(anchorIssueId))
        {
            onComplete?.Invoke();
            return;
        }

        // Here the queued trace id wins over the argument, unlike most methods in this file, where
        // the argument comes first.
        string effectiveTraceSessionId = queuedTraceSessionId ?? traceSessionId ?? _activeAutofixTraceSessionId;
        // The coordinator issues the delay request with its own token and cancellation token. The
        // delayed autofocus runs as a queued background task that receives onComplete.
        EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators.AutofocusCoordinator.AutofocusDelayRequest request =
            _autofocusCoordinator.RequestTrimExtendDelay(anchorIssueId, effectiveTraceSessionId);
        QueueBackgroundTask(
            RunDelayedTrimExtendAutofocusAsync(
                request.Token,
                request.AnchorIssueId,
                request.TraceSessionId,
                request.CancellationToken,
                onComplete),
            "TrimExtendDelayedAutofocus");
    }

    /// <summary>
    /// Only the latest reason and trace id are kept; each call overwrites the previous one. A null
    /// reason is stored as an empty string, so if the trace id is also null, nothing flushable is
    /// recorded.
    /// </summary>
    private void QueueTrimExtendViewerRefreshAfterBatch(string traceSessionId, string reason)
    {
        if (_disposed)
        {
            return;
        }

        string effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        string effectiveReason = reason ?? string.Empty;
        lock (_pendingTrimExtendViewerRefreshLock)
        {
            _pendingTrimExtendViewerRefreshReason = effectiveReason;
            _pendingTrimExtendViewerRefreshTraceSessionId = effectiveTraceSessionId;
        }

        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "viewer_refresh_batch_queued",
            "post_fix_ui",
            details: "queued",
            metadata: new Dictionary<string, object>
            {
                ["reason"] = effectiveReason,
                ["batch_active"] = IsAutofixPublishBatchActive(),
                ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
            });
    }

    /// <summary>
    /// Either a non-blank reason or a non-blank trace id counts as pending; this check does not
    /// consume the entry.
    /// </summary>
    private bool HasPendingTrimExtendViewerRefresh()
    {
        lock (_pendingTrimExtendViewerRefreshLock)
        {
            return !string.IsNullOrWhiteSpace(_pendingTrimExtendViewerRefreshReason)
                || !string.IsNullOrWhiteSpace(_pendingTrimExtendViewerRefreshTraceSessionId);
        }
    }

    /// <summary>
    /// The disposed path discards any queued refresh but still invokes onComplete, so callers
    /// chained on it are not left waiting.
    /// </summary>
    private void FlushPendingTrimExtendViewerRefreshAfterBatch(string traceSessionId = null, Action onComplete = null)
    {
        if (_disposed)
        {
            lock (_pendingTrimExtendViewerRefreshLock)
            {
                _pendingTrimExtendViewerRefreshReason = null;
                _pendingTrimExtendViewerRefreshTraceSessionId = null;
            }
            onComplete?.Invoke();
            return;
        }

        string reason;
        string queuedTraceSessionId;
        // The entry is taken and cleared under the lock, so concurrent flushers schedule at most
        // one refresh for it.
        lock (_pendingTrimExtendViewerRefreshLock)
        {
            reason = _pendingTrimExtendViewerRefreshReason;
            queuedTraceSessionId = _pendingTrimExtendViewerRefreshTraceSessionId;
            _pendingTrimExtendViewerRefreshReason = null;
            _pendingTrimExtendViewerRefreshTraceSessionId = null;
        }

        if (string.IsNullOrWhiteSpace(reason) && string.IsNullOrWhiteSpace(queuedTraceSessionId))
        {
            onComplete?.Invoke();
            return;
        }

        // The queued trace id takes priority over the argument, matching the trim-extend autofocus
        // flush.
        string effectiveTraceSessionId = queuedTraceSessionId ?? traceSessionId ?? _activeAutofixTraceSessionId;
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "viewer_refresh_batch_flush",
            "post_fix_ui",
            details: "scheduled",
            metadata: new Dictionary<string, object>
            {
                ["reason"] = reason ?? string.Empty,
                ["batch_active"] = IsAutofixPublishBatchActive(),
                ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
            });
        // onComplete is forwarded to SchedulePostFixViewerRefresh, so this method does not invoke
        // it itself on this path.
        SchedulePostFixViewerRefresh(effectiveTraceSessionId, reason, onComplete);
    }

    /// <summary>
    /// The pending entry is checked here without being consumed; the background worker consumes it.
    /// ReplaceViewerRefreshWorker issues a new token and cancellation source for that worker.
    /// </summary>
    private void FlushPendingTrimExtendViewerRefreshAfterBatchDeferred(string traceSessionId = null, Action onComplete = null)
    {
        string effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        if (!HasPendingTrimExtendViewerRefresh())
        {
            RecordAutofixUiTraceEvent(
                effectiveTraceSessionId,
                "viewer_refresh_batch_flush_skipped",
                "post_fix_ui",
                details: "skipped",
                metadata: new Dictionary<string, object>
                {
                    ["reason"] = "no_pending_refresh",
                    ["after_batch_return"] = true
                });
            onComplete?.Invoke();
            return;
        }

        int workerToken = _autofocusCoordinator.ReplaceViewerRefreshWorker(out CancellationTokenSource cancellationSource);
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "viewer_refresh_batch_flush_deferred",
            "post_fix_ui",
            details: "scheduled",
            metadata: new Dictionary<string, object>
            {
                ["after_batch_return"] = true
            });
        QueueBackgroundTask(
            RunDeferredTrimExtendViewerRefreshAfterBatchAsync(workerToken, effectiveTraceSessionId, cancellationSource.Token, onComplete),
            "TrimExtendDeferredViewerRefresh");
    }

    /// <summary>
    /// Every exit path leads to onComplete: directly on cancellation, supersession or fault, or
    /// through the flush on success.
    /// </summary>
    private async Task RunDeferredTrimExtendViewerRefreshAfterBatchAsync(
        int workerToken,
        string traceSessionId,
        CancellationToken cancellationToken,
        Action onComplete)
    {
        RecordAutofixUiTraceEvent(
            traceSessionId,
            "viewer_refresh_batch_worker_start",
            "post_fix_ui",
            details: "started",
            metadata: new Dictionary<string, object>
            {
                ["worker_token"] = workerToken
            });

        try
        {
            // The short cancellable delay moves the flush off the caller's stack, so it runs after
            // the caller returns. With ConfigureAwait(false), it resumes on a pool thread.
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_batch_worker_cancelled",
                "post_fix_ui",
                details: "cancelled",
                metadata: new Dictionary<string, object>
                {
                    ["worker_token"] = workerToken
                });
            onComplete?.Invoke();
            return;
        }

        // A worker whose token is no longer current has been replaced by a newer deferred flush
        // and exits without touching the pending entry.
        if (_disposed || !_autofocusCoordinator.IsCurrentViewerRefreshWorker(workerToken))
        {
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_batch_worker_cancelled",
                "post_fix_ui",
                details: _disposed ? "disposed" : "superseded",
                metadata: new Dictionary<string, object>
                {
                    ["worker_token"] = workerToken
                });
            onComplete?.Invoke();
            return;
        }

        try
        {
            // onComplete is passed into the flush, which invokes or forwards it, so it is not
            // invoked again here on success.
            FlushPendingTrimExtendViewerRefreshAfterBatch(traceSessionId, onComplete);
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_batch_worker_complete",
                "post_fix_ui",
                details: "completed",
                metadata: new Dictionary<string, object>
                {
                    ["worker_token"] = workerToken
                });
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_batch_worker_fault",
                "post_fix_ui",
                details: "faulted",
                exception: ex,
                metadata: new Dictionary<string, object>
                {
                    ["worker_token"] = workerToken
                });
            onComplete?.Invoke();
            throw;
        }
    }

    /// <summary>
    /// Any one of four conditions suppresses publishing: an open suppression gate, an active
    /// publish batch, a trim-extend autofix, or cleanup.
    /// </summary>
    private bool IsWebViewPublishSuppressed()
    {
        return Volatile.Read(ref _webViewPublishSuppressionDepth) > 0
            || IsAutofixPublishBatchActive()
            || _trimExtendAutofixInProgress
            || _isCleaningUp;
    }

    /// <summary>
    /// AutofixOwned marks the owner as autofix-related when a trace id is present, a batch is
    /// active or trim-extend runs. ValidateAutofixPublishGateBoundary relies on this flag.
    /// </summary>
    private void EnterWebViewPublishSuppression(string reason, string traceSessionId = null)
    {
        // The counter is incremented atomically outside the lock; the owner stack is updated
        // separately under the gate lock.
        int suppressionDepth = Interlocked.Increment(ref _webViewPublishSuppressionDepth);
        string effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        PublishGateOwnerInfo owner;
        lock (_webViewPublishGateLock)
        {
            owner = new PublishGateOwnerInfo
            {
                Reason = reason ?? string.Empty,
                TraceSessionId = effectiveTraceSessionId ?? string.Empty,
                EnteredAtUtc = DateTimeOffset.UtcNow,
                DepthOnEnter = suppressionDepth,
                AutofixOwned = !string.IsNullOrWhiteSpace(effectiveTraceSessionId)
                    || IsAutofixPublishBatchActive()
                    || _trimExtendAutofixInProgress
            };
            // The stack is LIFO, and Exit pops the top entry whatever reason it is given, so owner
            // records pair correctly only when Enter and Exit calls nest.
            _webViewPublishSuppressionOwners.Push(owner);
        }

        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "ui_publish_gate_enter",
            "post_fix_ui",
            details: "suppressed",
            metadata: new Dictionary<string, object>
            {
                ["reason"] = reason ?? string.Empty,
                ["suppression_depth"] = suppressionDepth
            });
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "publish_gate_owner_enter",
            "post_fix_ui",
            details: "entered",
            metadata: BuildPublishGateOwnerMetadata(owner, suppressionDepth));
    }

    private void ExitWebViewPublishSuppression(string reason, string traceSessionId = null)
    {
        // For example, an Exit without a matching Enter decrements 0 to -1; the depth is reset to
        // 0 and the empty stack yields an owner_missing event.
        int suppressionDepth = Interlocked.Decrement(ref _webViewPublishSuppressionDepth);
        if (suppressionDepth < 0)
        {
            Interlocked.Exchange(ref _webViewPublishSuppressionDepth, 0);
            suppressionDepth = 0;
        }

        string effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        PublishGateOwnerInfo releasedOwner = null;
        lock (_webViewPublishGateLock)
        {
            if (_webViewPublishSuppressionOwners.Count > 0)
            {
                releasedOwner = _webViewPublishSuppressionOwners.Pop();
            }
        }

        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "ui_publish_gate_exit",
            "post_fix_ui",
            details: "released",
            metadata: new Dictionary<string, object>
            {
                ["reason"] = reason ?? string.Empty,
                ["suppression_depth"] = suppressionDepth
            });
        // The duration is the milliseconds since the released owner entered, clamped at zero, or
        // null when no owner was on the stack.
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "publish_gate_owner_exit",
            "post_fix_ui",
            releasedOwner != null ? (long?)Math.Max(0, (DateTimeOffset.UtcNow - releasedOwner.EnteredAtUtc).TotalMilliseconds) : null,
            releasedOwner == null ? "owner_missing" : "released",
            metadata: BuildPublishGateOwnerMetadata(releasedOwner, suppressionDepth));

        // Only the exit that returns the depth to zero may flush.
        if (suppressionDepth != 0)
        {
            return;
        }

        // With a batch still open, the deferred flag is left set for EndAutofixPublishBatchAsync
        // to flush when the batch commits.
        if (IsAutofixPublishBatchActive())
        {
            return;
        }

        bool shouldFlushDeferredUi;
        string deferredUiOperation;
        string deferredUiTraceSessionId;
        lock (_webViewPublishGateLock)
        {
            shouldFlushDeferredUi = _deferredWebViewPublishPending;
            deferredUiOperation = _deferredWebViewPublishOperation;
            deferredUiTraceSessionId = _deferredWebViewPublishTraceSessionId;
            _deferredWebViewPublishPending = false;
            _deferredWebViewPublishOperation = null;
            _deferredWebViewPublishTraceSessionId = null;
        }

        // The flag has already been cleared, so when disposed, the deferred publish is dropped
        // rather than kept.
        if (!shouldFlushDeferredUi || _disposed)
        {
            return;
        }

        // The flush is queued as a background task and not awaited; it refreshes the UI without
        // persisting JSON.
        QueueBackgroundTask(
            PublishStateAsync("DeferredWebViewPublishFlush", persistJson: false, refreshUi: true, deferredUiOperation ?? reason, deferredUiTraceSessionId ?? traceSessionId),
            "DeferredWebViewPublishFlush");
    }

    /// <summary>
    /// Returns false when publishing is open so the caller publishes now. Repeated deferrals
    /// collapse into one pending flush, and operation and trace id are only overwritten by
    /// non-blank values, so a later blank call keeps the earlier ones.
    /// </summary>
    private bool TryDeferWebViewPublish(string operation, string traceSessionId = null)
    {
        if (!IsWebViewPublishSuppressed())
        {
            return false;
        }

        lock (_webViewPublishGateLock)
        {
            _deferredWebViewPublishPending = true;
            if (!string.IsNullOrWhiteSpace(operation))
            {
                _deferredWebViewPublishOperation = operation;
            }

            if (!string.IsNullOrWhiteSpace(traceSessionId))
            {
                _deferredWebViewPublishTraceSessionId = traceSessionId;
            }
        }

        RecordAutofixUiTraceEvent(
            traceSessionId ?? _activeAutofixTraceSessionId,
            "ui_refresh_deferred",
            "post_fix_ui",
            details: "deferred",
            metadata: new Dictionary<string, object>
            {
                ["operation"] = operation ?? string.Empty,
                ["trim_extend_in_progress"] = _trimExtendAutofixInProgress,
                ["is_cleaning_up"] = _isCleaningUp,
                ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
            });
        return true;
    }

    /// <summary>
    /// A null owner yields empty, zero or false values, so the owner_missing exit event still has
    /// every key. The time uses the "O" round-trip format.
    /// </summary>
    private Dictionary<string, object> BuildPublishGateOwnerMetadata(PublishGateOwnerInfo owner, int suppressionDepth)
    {
        return new Dictionary<string, object>
        {
            ["reason"] = owner?.Reason ?? string.Empty,
            ["trace_session_id"] = owner?.TraceSessionId ?? string.Empty,
            ["entered_at_utc"] = owner?.EnteredAtUtc.ToString("O") ?? string.Empty,
            ["depth_on_enter"] = owner?.DepthOnEnter ?? 0,
            ["suppression_depth"] = suppressionDepth,
            ["autofix_owned"] = owner?.AutofixOwned ?? false
        };
    }

    /// <summary>
    /// Null or no-work requests are ignored. When Enqueue returns true, a new drain task is started
    /// and stored. Otherwise the existing task, or a completed one, is queued under the operation
    /// name.
    /// </summary>
    private void ScheduleStatePublishInBackground(EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators.ReviewStatePublishRequest request, string operationName)
    {
        if (request == null || !request.HasWork)
        {
            return;
        }

        if (_statePublisher.Enqueue(request))
        {
            _statePublishTask = DrainPendingStatePublishesAsync();
        }

        QueueBackgroundTask(_statePublishTask ?? Task.CompletedTask, operationName);
    }

    /// <summary>
    /// Each call cancels the previous debounce, so only the last call in a 1500 ms window
    /// publishes. For example, calls at 0 ms and 1000 ms result in one publish at about 2500 ms.
    /// </summary>
    private void ScheduleStatePublishAfterAutofixBurst(EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators.ReviewStatePublishRequest request, string operationName)
    {
        _statePublisher.Enqueue(request, awaitBackground: true);

        CancellationToken cancellationToken;
        lock (_statePublishDebounceLock)
        {
            // Cancel comes before Dispose. The superseded delay then throws
            // OperationCanceledException, which is swallowed below.
            _statePublishDebounceCancellation?.Cancel();
            _statePublishDebounceCancellation?.Dispose();
            _statePublishDebounceCancellation = new CancellationTokenSource();
            cancellationToken = _statePublishDebounceCancellation.Token;
        }

        Task task = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1500, cancellationToken).ConfigureAwait(false);

                // Takes everything accumulated so far, including requests enqueued by calls whose
                // debounce was cancelled.
                var followUpRequest = _statePublisher.TakePendingForBatch();

                ScheduleStatePublishInBackground(followUpRequest, operationName);
            }
            catch (OperationCanceledException)
            {
            }
        });
        QueueBackgroundTask(task, operationName + "Debounce");
    }

    /// <summary>
    /// Cancels and forgets the debounce; it does not take or publish pending requests itself.
    /// </summary>
    private void StopPendingStatePublishDebounce()
    {
        lock (_statePublishDebounceLock)
        {
            _statePublishDebounceCancellation?.Cancel();
            _statePublishDebounceCancellation?.Dispose();
            _statePublishDebounceCancellation = null;
        }
    }

    /// <summary>
    /// Produces only a trace event: a leak is reported when the gate is still held by an
    /// autofix-owned owner with a blank trace id or one matching this session. The match ignores
    /// case.
    /// </summary>
    private void ValidateAutofixPublishGateBoundary(string traceSessionId, string reason)
    {
        if (string.IsNullOrWhiteSpace(traceSessionId))
        {
            return;
        }

        int suppressionDepth = Volatile.Read(ref _webViewPublishSuppressionDepth);
        PublishGateOwnerInfo[] owners;
        lock (_webViewPublishGateLock)
        {
            // The owners are snapshotted under the lock so the LINQ checks below do not run
            // against a stack another thread may push or pop.
            owners = _webViewPublishSuppressionOwners.ToArray();
        }

        if (suppressionDepth <= 0 || owners.Length == 0)
        {
            return;
        }

        bool hasMatchingAutofixOwner = owners.Any(owner =>
            owner != null
            && owner.AutofixOwned
            && (string.IsNullOrWhiteSpace(owner.TraceSessionId) || string.Equals(owner.TraceSessionId, traceSessionId, StringComparison.OrdinalIgnoreCase)));
        if (!hasMatchingAutofixOwner)
        {
            return;
        }

        RecordAutofixUiTraceEvent(
            traceSessionId,
            "publish_gate_owner_leak",
            "post_fix_ui",
            details: "leaked",
            metadata: new Dictionary<string, object>
            {
                ["reason"] = reason ?? string.Empty,
                ["suppression_depth"] = suppressionDepth,
                ["owners"] = string.Join(" | ", owners.Select(owner => owner == null
                    ? "null"
                    : $"{owner.Reason}:{owner.TraceSessionId}:{owner.DepthOnEnter}:{owner.EnteredAtUtc:O}:{owner.AutofixOwned}"))
            });
    }

    /// <summary>
    /// A null issue starts no session and returns null. Only a non-blank id replaces the active
    /// session, so a failed begin keeps the previous one active.
    /// </summary>
    private string BeginAutofixTraceSession(
        GradingElementPreparationStatus issue,
        string operationName,
        Dictionary<string, object> metadata = null)
    {
        if (issue == null)
        {
            return null;
        }

        string traceSessionId = AutofixTraceService.BeginFix(
            DocumentManager.ActiveDocument,
            issue,
            operationName,
            _currentProcessType,
            metadata);

        if (!string.IsNullOrWhiteSpace(traceSessionId))
        {
            _activeAutofixTraceSessionId = traceSessionId;
        }

        return traceSessionId;
    }

    /// <summary>
    /// A null list from the issue state manager counts as zero.
    /// </summary>
    internal int GetActiveIssueCountForTrace()
    {
        return _issueStateManager.GetActiveIssues()?.Count ?? 0;
    }

    internal int GetResolvedIssueCountForTrace()
    {
        return _issueStateManager.GetResolvedIssues()?.Count ?? 0;
    }

    /// <summary>
    /// The active and resolved lists come from two separate calls, and total is their sum; for
    /// example, 3 active and 5 resolved give 8. A null phase is reported as idle.
    /// </summary>
    internal JObject GetLiveInspectionState()
    {
        List<GradingElementPreparationStatus> activeIssues = _issueStateManager.GetActiveIssues();
        List<LotLineSuccessfulOperation> resolvedIssues = _issueStateManager.GetResolvedIssues();
        AutofixSessionSnapshot sessionSnapshot = GetAutofixSessionSnapshot();

        return new JObject
        {
            ["available"] = true,
            ["active"] = activeIssues?.Count ?? 0,
            ["resolved"] = resolvedIssues?.Count ?? 0,
            ["total"] = (activeIssues?.Count ?? 0) + (resolvedIssues?.Count ?? 0),
            ["process_type"] = _currentProcessType.ToString(),
            ["autofix_busy"] = sessionSnapshot.IsBusy,
            ["autofix_phase"] = sessionSnapshot.Phase ?? "idle",
            ["autofix_issue_id"] = sessionSnapshot.IssueId,
            ["next_issue_id"] = sessionSnapshot.NextIssueId,
            ["message_sequence"] = Volatile.Read(ref _reviewMessageSequence),
            ["disposed"] = _disposed
        };
    }
}
#pragma warning restore RS0030
