/*
 * Runs queued deferred flag-cleanup requests one after another and waits three times before each
 * one: for the autofix trace session that queued it to stop being the active session, for the
 * autofix session to stop being busy, and for a quiet window with no recent autofix activity. The
 * cleanup itself goes through RunSerializedFlagCleanupAsync. It runs a preflight that checks the
 * active drawing and the flag object, then calls CleanupFlagCore, and most stages record a trace
 * event tagged with the request's metadata. A failed cleanup is published as a review delta in the
 * background, and the coordinator is told the request has ended whatever the outcome. The file
 * also holds thin wrappers over the autofocus coordinator, lock-guarded bookkeeping for a single
 * pending viewer-refresh dispatcher operation keyed by a token, and a token-coalesced drawing
 * screen refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators;
using static EVMENIX.Civil3D.Common.Resolvers.ObjectEraser;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Dequeues and fully awaits one request before taking the next, so requests within one
        /// drain run strictly in order. The drain ends as soon as TryDequeue finds the queue empty.
        /// A wait that times out does not drop the request: the wait results are only traced, and
        /// execution goes ahead regardless.
        /// </summary>
        private async Task DrainDeferredFlagCleanupQueueAsync()
        {
            while (true)
            {
                if (!_deferredFlagCleanupCoordinator.TryDequeue(out var request))
                {
                    return;
                }

                try
                {
                    // Each of the three waits only returns a timing result, and none can cancel
                    // the request. The order is trace boundary first, then the busy check, then
                    // the idle window, which adds its own 250 ms quiet requirement.
                    var postAutofixBoundaryWait = await WaitForAutofixTraceBoundaryAsync(request.TraceSessionId);
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_trace_boundary_wait_complete",
                        "flag_cleanup",
                        postAutofixBoundaryWait.DurationMs,
                        postAutofixBoundaryWait.Outcome,
                        metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                        {
                            ["attempts"] = postAutofixBoundaryWait.Attempts,
                            ["timed_out"] = postAutofixBoundaryWait.TimedOut
                        }));
                    var postAutofixHotPathWait = await WaitForAutofixHotPathToSettleAsync();
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_hot_path_wait_complete",
                        "flag_cleanup",
                        postAutofixHotPathWait.DurationMs,
                        postAutofixHotPathWait.Outcome,
                        metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                        {
                            ["attempts"] = postAutofixHotPathWait.Attempts,
                            ["timed_out"] = postAutofixHotPathWait.TimedOut
                        }));
                    var idleWindowWait = await WaitForDeferredCleanupIdleWindowAsync(request);
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_idle_window_complete",
                        "flag_cleanup",
                        idleWindowWait.DurationMs,
                        idleWindowWait.Outcome,
                        metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                        {
                            ["attempts"] = idleWindowWait.Attempts,
                            ["timed_out"] = idleWindowWait.TimedOut,
                            ["wait_reason"] = idleWindowWait.WaitReason ?? string.Empty
                        }));
                    // Count is read after all the waits, so it includes requests enqueued behind
                    // this one while it was waiting, unlike QueueDepthOnEnqueue.
                    var remainingQueueDepth = _deferredFlagCleanupCoordinator.Count;
                    // A request queued 1850 ms ago gives 1850. Math.Max clamps the value to 0 if
                    // QueuedAtUtc lies ahead of the current clock.
                    var queueWaitMs = Math.Max(0L, (long)(DateTimeOffset.UtcNow - request.QueuedAtUtc).TotalMilliseconds);
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_queue_wait_complete",
                        "flag_cleanup",
                        queueWaitMs,
                        "ready",
                        metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                        {
                            ["queue_depth_on_enqueue"] = request.QueueDepthOnEnqueue,
                            ["queue_depth_remaining"] = remainingQueueDepth
                        }));

                    // This stopwatch spans all of ExecuteDeferredFlagCleanupAsync, including any
                    // time spent inside RunSerializedFlagCleanupAsync before the cleanup delegate
                    // starts.
                    var executionStopwatch = Stopwatch.StartNew();
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_start",
                        "flag_cleanup",
                        outcome: "started",
                        metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                        {
                            ["queue_wait_ms"] = queueWaitMs,
                            ["queue_depth_on_enqueue"] = request.QueueDepthOnEnqueue,
                            ["queue_depth_remaining"] = remainingQueueDepth
                        }));
                    var result = await ExecuteDeferredFlagCleanupAsync(request);
                    executionStopwatch.Stop();
                    // When Outcome is null, the fallback checks Success before Skipped. The branch
                    // below checks Skipped first.
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_execution_complete",
                        "flag_cleanup",
                        executionStopwatch.ElapsedMilliseconds,
                        result.Outcome ?? (result.Success ? "completed" : (result.Skipped ? "skipped" : "faulted")),
                        metadata: BuildDeferredCleanupTraceMetadata(request));
                    // This measures only the branch below. The branch records trace events and
                    // hands the fault delta to QueueBackgroundTask without awaiting it, so the
                    // actual publish time is not included.
                    var resultPublishStopwatch = Stopwatch.StartNew();
                    // Skipped results come from a missing flag id, a changed active document or a
                    // flag that is already gone.
                    if (result.Skipped)
                    {
                        RecordAutofixTraceEvent(
                            request.TraceSessionId,
                            "flag_cleanup_deferred_skipped",
                            "flag_cleanup",
                            executionStopwatch.ElapsedMilliseconds,
                            result.Outcome,
                            metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                            {
                                ["skip_reason"] = result.SkipReason ?? string.Empty
                            }));
                    }
                    else if (result.Success)
                    {
                        RecordAutofixTraceEvent(
                            request.TraceSessionId,
                            "flag_cleanup_deferred_complete",
                            "flag_cleanup",
                            executionStopwatch.ElapsedMilliseconds,
                            result.Outcome ?? "completed",
                            metadata: BuildDeferredCleanupTraceMetadata(request));
                    }
                    else
                    {
                        RecordAutofixTraceEvent(
                            request.TraceSessionId,
                            "flag_cleanup_deferred_fault",
                            "flag_cleanup",
                            executionStopwatch.ElapsedMilliseconds,
                            result.Outcome ?? "faulted",
                            result.Exception,
                            metadata: BuildDeferredCleanupTraceMetadata(request));
                        // The delta is queued, not awaited, and every request field falls back to
                        // an empty string. When the result carries no exception, the message falls
                        // back to a fixed text.
                        QueueBackgroundTask(PublishReviewDeltaAsync(
                            "autofix_cleanup_fault",
                            new
                            {
                                IssueId = request.IssueId ?? string.Empty,
                                LineId = request.LineId ?? string.Empty,
                                FlagId = request.FlagId ?? string.Empty,
                                IssueType = request.IssueType ?? string.Empty,
                                Reason = request.Reason ?? string.Empty,
                                Source = request.Source ?? string.Empty,
                                Message = result.Exception?.Message ?? "Deferred flag cleanup failed"
                            },
                            request.TraceSessionId),
                            "AutofixCleanupFaultDelta");
                    }

                    resultPublishStopwatch.Stop();
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_result_publish_complete",
                        "flag_cleanup",
                        resultPublishStopwatch.ElapsedMilliseconds,
                        result.Outcome ?? (result.Success ? "completed" : (result.Skipped ? "skipped" : "faulted")),
                        metadata: BuildDeferredCleanupTraceMetadata(request));
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // This catches non-critical exceptions from the waits, the tracing or the
                    // execution and records them as a fault without publishing a delta. A critical
                    // exception escapes the filter and ends the drain.
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_fault",
                        "flag_cleanup",
                        outcome: "faulted",
                        exception: ex,
                        metadata: BuildDeferredCleanupTraceMetadata(request));
                }
                finally
                {
                    // This runs for every dequeued request, including when a critical exception
                    // leaves the loop, so the coordinator is always told this request has ended.
                    _deferredFlagCleanupCoordinator.Complete(request);
                }
            }
        }

        /// <summary>
        /// Polls every 10 ms until _activeAutofixTraceSessionId no longer equals the given id,
        /// ignoring case. AutofixQuietWaitPollMs is used here as the number of attempts. The
        /// returned attempts value counts the delays taken, so 0 means the session had already
        /// moved on at the first check.
        /// </summary>
        private async Task<CleanupWaitResult> WaitForAutofixTraceBoundaryAsync(string traceSessionId)
        {
            var stopwatch = Stopwatch.StartNew();
            // A blank session id has no boundary to wait for, so the method reports not_applicable
            // with zero attempts.
            if (string.IsNullOrWhiteSpace(traceSessionId))
            {
                stopwatch.Stop();
                return CleanupWaitResult.Completed(stopwatch.ElapsedMilliseconds, 0, "not_applicable");
            }

            for (var attempt = 0; attempt < AutofixQuietWaitPollMs; attempt++)
            {
                if (!string.Equals(_activeAutofixTraceSessionId, traceSessionId, StringComparison.OrdinalIgnoreCase))
                {
                    stopwatch.Stop();
                    return CleanupWaitResult.Completed(stopwatch.ElapsedMilliseconds, attempt, "ready");
                }

                // Task.Delay(10) can overrun on a coarse system timer, so the reported elapsed
                // time can exceed attempts times 10 ms.
                await Task.Delay(10).ConfigureAwait(false);
            }

            stopwatch.Stop();
            return CleanupWaitResult.TimedOutResult(stopwatch.ElapsedMilliseconds, AutofixQuietWaitPollMs, "timed_out");
        }

        /// <summary>
        /// Uses the same bounded 10 ms polling as the trace-boundary wait, but checks
        /// IsAutofixSessionBusy instead of the session id.
        /// </summary>
        private async Task<CleanupWaitResult> WaitForAutofixHotPathToSettleAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            for (var attempt = 0; attempt < AutofixQuietWaitPollMs; attempt++)
            {
                if (!IsAutofixSessionBusy())
                {
                    stopwatch.Stop();
                    return CleanupWaitResult.Completed(stopwatch.ElapsedMilliseconds, attempt, "ready");
                }

                await Task.Delay(10).ConfigureAwait(false);
            }

            stopwatch.Stop();
            return CleanupWaitResult.TimedOutResult(stopwatch.ElapsedMilliseconds, AutofixQuietWaitPollMs, "timed_out");
        }

        /// <summary>
        /// Makes up to 100 checks 25 ms apart, about 2.5 s before any delay overrun. The window is
        /// ready only when the session is not busy and at least 250 ms have passed since the last
        /// autofix activity.
        /// </summary>
        private async Task<CleanupWaitResult> WaitForDeferredCleanupIdleWindowAsync(DeferredFlagCleanupRequest request)
        {
            var stopwatch = Stopwatch.StartNew();
            if (request == null)
            {
                stopwatch.Stop();
                return CleanupWaitResult.Completed(stopwatch.ElapsedMilliseconds, 0, "missing_request");
            }

            var yielded = false;
            var waitReason = string.Empty;
            for (var attempt = 0; attempt < 100; attempt++)
            {
                var sessionBusy = IsAutofixSessionBusy();
                var msSinceLastAutofix = GetMsSinceLastAutofixActivity();
                // With 120 ms since the last activity, recentHotPath is true and waiting
                // continues. At 250 ms or more, this condition no longer holds anything back.
                var recentHotPath = msSinceLastAutofix < 250;
                if (!sessionBusy && !recentHotPath)
                {
                    // yield_complete is traced only when at least one earlier check failed. A
                    // request that was ready on its first check produces no yield events.
                    if (yielded)
                    {
                        RecordAutofixTraceEvent(
                            request.TraceSessionId,
                            "flag_cleanup_deferred_yield_complete",
                            "flag_cleanup",
                            outcome: "ready",
                            metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                            {
                                ["wait_reason"] = waitReason,
                                ["attempts"] = attempt,
                                ["ms_since_last_autofix"] = msSinceLastAutofix
                            }));
                    }

                    stopwatch.Stop();
                    return CleanupWaitResult.Completed(
                        stopwatch.ElapsedMilliseconds,
                        attempt,
                        yielded ? "yielded_ready" : "ready",
                        waitReason);
                }

                // The reason is fixed at the first failing check: autofix_busy if the session is
                // busy, otherwise autofix_chain_active. Later checks do not change it even if the
                // cause changes.
                if (!yielded)
                {
                    waitReason = sessionBusy ? "autofix_busy" : "autofix_chain_active";
                    yielded = true;
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_yield_start",
                        "flag_cleanup",
                        outcome: "waiting",
                        metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                        {
                            ["wait_reason"] = waitReason,
                            ["ms_since_last_autofix"] = msSinceLastAutofix
                        }));
                }

                await Task.Delay(25).ConfigureAwait(false);
            }

            // A timeout does not block the cleanup. It traces proceeding, returns a timed-out
            // result with 100 attempts, and the drain then executes the request anyway.
            if (yielded)
            {
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_yield_timeout",
                    "flag_cleanup",
                    outcome: "proceeding",
                    metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                    {
                        ["wait_reason"] = waitReason,
                        ["ms_since_last_autofix"] = GetMsSinceLastAutofixActivity()
                    }));
            }

            stopwatch.Stop();
            return CleanupWaitResult.TimedOutResult(stopwatch.ElapsedMilliseconds, 100, yielded ? waitReason : string.Empty);
        }

        /// <summary>
        /// Waits for the trace boundary and ignores its result, then polls
        /// IsWebViewPublishSuppressed every 10 ms with the same attempt limit. It returns the same
        /// way whether suppression lifted or the limit ran out, so the caller cannot tell the two
        /// apart.
        /// </summary>
        private async Task WaitForAutofixPublishReleaseAsync(string traceSessionId)
        {
            await WaitForAutofixTraceBoundaryAsync(traceSessionId).ConfigureAwait(false);
            for (var attempt = 0; attempt < AutofixQuietWaitPollMs; attempt++)
            {
                if (!IsWebViewPublishSuppressed())
                {
                    return;
                }

                await Task.Delay(10).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Forwards the check to the shared cleanup coordinator, the same object the drain dequeues
        /// from and completes.
        /// </summary>
        private bool IsDeferredFlagCleanupActive(string flagId)
        {
            return _deferredFlagCleanupCoordinator.IsActive(flagId);
        }

        /// <summary>
        /// A null request or blank flag id is skipped before any work. The cleanup issue is rebuilt
        /// from the request fields, and the trace session falls back to the currently active one
        /// when the request has none.
        /// </summary>
        private async Task<DeferredFlagCleanupResult> ExecuteDeferredFlagCleanupAsync(DeferredFlagCleanupRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.FlagId))
            {
                return DeferredFlagCleanupResult.SkippedResult("missing_flag_id");
            }

            try
            {
                var issue = new GradingElementPreparationStatus
                {
                    IssueId = request.IssueId,
                    LineId = request.LineId,
                    FlagId = request.FlagId,
                    LotLineIssueType = request.IssueType
                };
                var bridgeTraceObserver = CreateCleanupTraceObserver(
                    request.TraceSessionId ?? _activeAutofixTraceSessionId,
                    request.FlagId,
                    issue.IssueId,
                    issue.LineId,
                    issue.LotLineIssueType,
                    "CleanupFlag.Bridge");
                // allow_focus_cleanup_before_erase is recorded as false to match the argument
                // later passed to CleanupFlagCore.
                var bridgeTraceMetadata = new Dictionary<string, object>
                {
                    ["flag_id"] = request.FlagId ?? string.Empty,
                    ["issue_id"] = issue.IssueId ?? string.Empty,
                    ["line_id"] = issue.LineId ?? string.Empty,
                    ["issue_type"] = issue.LotLineIssueType ?? string.Empty,
                    ["allow_focus_cleanup_before_erase"] = false,
                    ["cleanup_path"] = "deferred_serialized_app_thread"
                };
                // The preflight and cleanup are passed as a delegate, not invoked, so
                // RunSerializedFlagCleanupAsync decides when and on which thread they run.
                return await RunSerializedFlagCleanupAsync(
                    () => ExecuteDeferredFlagCleanupOnApplicationThread(request, issue, bridgeTraceObserver, bridgeTraceMetadata),
                    "CleanupFlagDeferred",
                    bridgeTraceObserver,
                    bridgeTraceMetadata).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Non-critical exceptions from building the observer or from the serialized run
                // become a Faulted result instead of reaching the drain's catch.
                return DeferredFlagCleanupResult.Faulted(ex);
            }
        }

        /// <summary>
        /// Runs in three steps, each of which can end the method: document check, flag presence
        /// check, then CleanupFlagCore. The result is skipped, faulted or completed.
        /// </summary>
        private DeferredFlagCleanupResult ExecuteDeferredFlagCleanupOnApplicationThread(
            DeferredFlagCleanupRequest request,
            GradingElementPreparationStatus cleanupIssue,
            EraseTraceObserver bridgeTraceObserver,
            Dictionary<string, object> bridgeTraceMetadata)
        {
            var preflightStopwatch = Stopwatch.StartNew();
            if (bridgeTraceObserver != null)
            {
                bridgeTraceObserver(
                    "flag_cleanup_deferred_preflight_start",
                    0,
                    "started",
                    null,
                    MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                    {
                        ["operation_name"] = "CleanupFlagDeferred"
                    }));
            }

            // The request must carry a non-blank document name equal, ignoring case, to the active
            // document's name. When there is no active document, the empty name never matches. A
            // request queued for Site.dwg while Lot12.dwg is active is skipped as
            // active_document_changed.
            var activeDocumentName = DocumentManager.ActiveDocument?.Name ?? string.Empty;
            var expectedDocumentName = request.DocumentName;
            var documentMatches = !string.IsNullOrWhiteSpace(request.DocumentName)
                && string.Equals(request.DocumentName, activeDocumentName, StringComparison.OrdinalIgnoreCase);
            if (bridgeTraceObserver != null)
            {
                bridgeTraceObserver(
                    "flag_cleanup_deferred_document_check_complete",
                    0,
                    documentMatches ? "matched" : "mismatched",
                    null,
                    MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                    {
                        ["expected_document_name"] = expectedDocumentName ?? string.Empty,
                        ["active_document_name"] = activeDocumentName
                    }));
            }

            // This exit happens before the flag lookup and emits no preflight_skipped or
            // preflight_complete event, only the mismatched document-check event above. The
            // preflight stopwatch is left running.
            if (!documentMatches)
            {
                return DeferredFlagCleanupResult.SkippedResult("active_document_changed");
            }

            bool flagPresent;
            try
            {
                // A non-critical exception while resolving the flag is traced as preflight_fault
                // and returned as Faulted, without attempting the cleanup.
                flagPresent = IsFlagObjectPresent(request.FlagId);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                preflightStopwatch.Stop();
                if (bridgeTraceObserver != null)
                {
                    bridgeTraceObserver(
                        "flag_cleanup_deferred_preflight_fault",
                        preflightStopwatch.ElapsedMilliseconds,
                        "faulted",
                        ex,
                        MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                        {
                            ["operation_name"] = "CleanupFlagDeferred"
                        }));
                }

                return DeferredFlagCleanupResult.Faulted(ex);
            }

            preflightStopwatch.Stop();
            // An unresolvable or erased flag is reported as skipped, and CleanupFlagCore is not
            // called.
            if (!flagPresent)
            {
                if (bridgeTraceObserver != null)
                {
                    bridgeTraceObserver(
                        "flag_cleanup_deferred_preflight_skipped",
                        preflightStopwatch.ElapsedMilliseconds,
                        "flag_already_gone",
                        null,
                        MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                        {
                            ["operation_name"] = "CleanupFlagDeferred"
                        }));
                }

                return DeferredFlagCleanupResult.SkippedResult("flag_already_gone");
            }

            if (bridgeTraceObserver != null)
            {
                bridgeTraceObserver(
                    "flag_cleanup_deferred_preflight_complete",
                    preflightStopwatch.ElapsedMilliseconds,
                    "completed",
                    null,
                    MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                    {
                        ["operation_name"] = "CleanupFlagDeferred"
                    }));
            }

            var executeCleanupFlagStopwatch = Stopwatch.StartNew();
            // Focus cleanup is disabled before the erase on this deferred path.
            var removed = CleanupFlagCore(
                request.FlagId,
                request.TraceSessionId,
                cleanupIssue,
                allowFocusCleanupBeforeErase: false);
            executeCleanupFlagStopwatch.Stop();
            RecordAutofixTraceEvent(
                request.TraceSessionId,
                "flag_cleanup_execute_cleanupflag_returned",
                "flag_cleanup",
                executeCleanupFlagStopwatch.ElapsedMilliseconds,
                removed ? "completed" : "not_removed",
                metadata: BuildDeferredCleanupTraceMetadata(request));
            // A removal that returns false is still a Completed result, with outcome not_removed
            // rather than a fault.
            return DeferredFlagCleanupResult.Completed(removed, removed ? "completed" : "not_removed");
        }

        /// <summary>
        /// Treats flagId as a handle string. It returns false for a blank id, a handle that cannot
        /// be resolved, a null ObjectId or an invalid one. Otherwise it returns true unless the
        /// object is erased. The object itself is never opened.
        /// </summary>
        private static bool IsFlagObjectPresent(string flagId)
        {
            if (string.IsNullOrWhiteSpace(flagId))
            {
                return false;
            }

            if (!ObjectHelpers.TryGetObjectIdFromHandle(flagId, out var objectId))
            {
                return false;
            }

            if (objectId == ObjectId.Null || !objectId.IsValid)
            {
                return false;
            }

            return !objectId.IsErased;
        }

        private Dictionary<string, object> BuildDeferredCleanupTraceMetadata(
            DeferredFlagCleanupRequest request,
            Dictionary<string, object> extras = null)
        {
            // Every field has a default, so a null request yields empty strings, false and 0. The
            // null-conditional chain on QueuedAtUtc makes the whole expression null, and so empty,
            // in that case. The O format writes a round-trip ISO 8601 timestamp.
            var metadata = new Dictionary<string, object>
            {
                ["issue_id"] = request?.IssueId ?? string.Empty,
                ["line_id"] = request?.LineId ?? string.Empty,
                ["flag_id"] = request?.FlagId ?? string.Empty,
                ["issue_type"] = request?.IssueType ?? string.Empty,
                ["reason"] = request?.Reason ?? string.Empty,
                ["source"] = request?.Source ?? string.Empty,
                ["drawing_id"] = request?.DrawingId ?? string.Empty,
                ["persistent_file_id"] = request?.PersistentFileId ?? string.Empty,
                ["document_name"] = request?.DocumentName ?? string.Empty,
                ["viewer_focus_cleanup_first"] = request?.ViewerFocusCleanupFirst ?? false,
                ["queued_at_utc"] = request?.QueuedAtUtc.ToString("O") ?? string.Empty,
                ["queue_depth_on_enqueue"] = request?.QueueDepthOnEnqueue ?? 0
            };

            // Extras are written with the indexer after the base fields, so a matching key
            // replaces the base value. For example, extras holding queue_depth_on_enqueue 3
            // override the request's own value.
            if (extras != null)
            {
                foreach (var extra in extras)
                {
                    metadata[extra.Key] = extra.Value;
                }
            }

            return metadata;
        }

        /// <summary>
        /// This method and the three after it forward straight to _autofocusCoordinator and add no
        /// state or checks of their own.
        /// </summary>
        private void CancelTrimExtendAutofocusDelayCancellation()
        {
            _autofocusCoordinator.CancelTrimExtendDelay();
        }

        private CancellationTokenSource ReplaceDeferredAutofocusQuietWaitCancellationTokenSource()
        {
            return _autofocusCoordinator.ReplaceQuietWait();
        }

        private bool CancelDeferredAutofocusQuietWaitCancellation()
        {
            return _autofocusCoordinator.CancelQuietWait();
        }

        private void CancelTrimExtendViewerRefreshWorkerCancellation()
        {
            _autofocusCoordinator.CancelViewerRefreshWorker();
        }

        /// <summary>
        /// Takes the single pending viewer-refresh registration and clears it under the lock, then
        /// checks and aborts the operation outside the lock. It returns the stored completion only
        /// when preserveAbortedCompletion is set and the abort either succeeded or threw, so the
        /// caller can run the completion the aborted operation would have run. Otherwise it returns
        /// null.
        /// </summary>
        private Action AbortPendingViewerRefreshDispatcherOperation(
            string reason,
            string replacementTraceSessionId = null,
            int replacementToken = 0,
            bool preserveAbortedCompletion = false)
        {
            DispatcherOperation operation = null;
            string traceSessionId = null;
            string pendingReason = null;
            var pendingToken = 0;
            Action pendingCompletion = null;

            lock (_pendingViewerRefreshDispatcherOperationLock)
            {
                // With nothing registered, the method returns null and records no trace.
                if (_pendingViewerRefreshDispatcherOperation == null)
                {
                    return null;
                }

                operation = _pendingViewerRefreshDispatcherOperation;
                traceSessionId = _pendingViewerRefreshDispatcherTraceSessionId;
                pendingReason = _pendingViewerRefreshDispatcherReason;
                pendingToken = _pendingViewerRefreshDispatcherToken;
                pendingCompletion = _pendingViewerRefreshDispatcherCompletion;
                // The slot is emptied before the abort is attempted. If the operation turns out to
                // be already running, its later CompletePendingViewerRefreshDispatcherOperation
                // call finds token 0 and changes nothing.
                _pendingViewerRefreshDispatcherOperation = null;
                _pendingViewerRefreshDispatcherTraceSessionId = null;
                _pendingViewerRefreshDispatcherReason = null;
                _pendingViewerRefreshDispatcherToken = 0;
                _pendingViewerRefreshDispatcherCompletion = null;
            }

            try
            {
                // An operation that is already executing, completed or aborted cannot be aborted.
                // Its completion is not returned even when preserving was requested.
                if (operation.Status != DispatcherOperationStatus.Pending)
                {
                    return null;
                }

                // Abort returns false when the operation had already left the pending state. That
                // case is traced as abort_skipped, and the trace falls back to the replacement
                // session id when the pending one is null.
                var aborted = operation.Abort();
                RecordAutofixUiTraceEvent(
                    traceSessionId ?? replacementTraceSessionId,
                    "viewer_refresh_dispatch_aborted",
                    "post_fix_ui",
                    outcome: aborted ? "aborted" : "abort_skipped",
                    metadata: new Dictionary<string, object>
                    {
                        ["reason"] = pendingReason ?? string.Empty,
                        ["refresh_token"] = pendingToken,
                        ["abort_reason"] = reason ?? string.Empty,
                        ["replacement_token"] = replacementToken,
                        ["abort_succeeded"] = aborted
                    });
                if (aborted && preserveAbortedCompletion)
                {
                    return pendingCompletion;
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Abort failures are logged, and the completion is still handed back when the
                // caller asked to preserve it.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.AbortPendingViewerRefreshDispatcherOperation",
                    "Failed to abort pending viewer refresh dispatcher operation",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["RefreshToken"] = pendingToken,
                        ["AbortReason"] = reason ?? string.Empty
                    });
                if (preserveAbortedCompletion)
                {
                    return pendingCompletion;
                }
            }

            return null;
        }

        /// <summary>
        /// Overwrites all five fields under the same lock that the abort and completion paths use.
        /// Any previous registration is replaced without being aborted.
        /// </summary>
        private void RegisterPendingViewerRefreshDispatcherOperation(
            DispatcherOperation operation,
            string traceSessionId,
            string reason,
            int token,
            Action completion)
        {
            lock (_pendingViewerRefreshDispatcherOperationLock)
            {
                _pendingViewerRefreshDispatcherOperation = operation;
                _pendingViewerRefreshDispatcherTraceSessionId = traceSessionId;
                _pendingViewerRefreshDispatcherReason = reason;
                _pendingViewerRefreshDispatcherToken = token;
                _pendingViewerRefreshDispatcherCompletion = completion;
            }
        }

        /// <summary>
        /// Clears the slot only when the token matches the current registration, so a stale
        /// callback does not erase a newer one. For example, with token 7 registered, a call with 6
        /// leaves it untouched.
        /// </summary>
        private void CompletePendingViewerRefreshDispatcherOperation(int token)
        {
            lock (_pendingViewerRefreshDispatcherOperationLock)
            {
                if (_pendingViewerRefreshDispatcherToken != token)
                {
                    return;
                }

                _pendingViewerRefreshDispatcherOperation = null;
                _pendingViewerRefreshDispatcherTraceSessionId = null;
                _pendingViewerRefreshDispatcherReason = null;
                _pendingViewerRefreshDispatcherToken = 0;
                _pendingViewerRefreshDispatcherCompletion = null;
            }
        }

        /// <summary>
        /// Does nothing while a bulk autofix runs. Each call takes a new token, and the scheduled
        /// work runs only if its token is still the latest. Three quick calls get tokens 1, 2 and
        /// 3; the callbacks for 1 and 2 see 3 and return, so UpdateScreen runs once.
        /// </summary>
        private void ForceDrawingRefresh()
        {
            if (_bulkAutofixInProgress)
            {
                return;
            }

            var refreshToken = Interlocked.Increment(ref _pendingDrawingRefreshToken);

            // The ExecuteAsync call is not awaited, so the method returns before the refresh runs.
            // All errors are handled inside the delegate.
            ApplicationThreadExecutor.ExecuteAsync(() =>
            {
                try
                {
                    if (refreshToken != Volatile.Read(ref _pendingDrawingRefreshToken))
                    {
                        return;
                    }

                    var doc = DocumentManager.ActiveDocument;
                    if (doc == null)
                    {
                        return;
                    }

                    using (doc.LockDocument())
                    {
                        // The token is checked again after LockDocument, because taking the lock
                        // can wait while a newer call bumps the token.
                        if (refreshToken != Volatile.Read(ref _pendingDrawingRefreshToken))
                        {
                            return;
                        }

                        Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
                    }

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.ForceDrawingRefresh",
                        "Successfully forced AutoCAD drawing refresh");
                }
                catch (AccessViolationException avEx)
                {
                    // Access violations are logged only as warnings. The AutoCAD runtime,
                    // invalid-operation and other non-critical exceptions below are logged as
                    // errors, and critical exceptions pass out of the delegate.
                    _logger.LogWarning("SimplifiedGradingReviewViewModel.ForceDrawingRefresh",
                        "Viewport refresh skipped due to access violation",
                        new Dictionary<string, object> { { "Message", avEx.Message } });
                }
                catch (Autodesk.AutoCAD.Runtime.Exception arxEx)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.ForceDrawingRefresh",
                        "Error forcing drawing refresh", arxEx);
                }
                catch (InvalidOperationException invOpEx)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.ForceDrawingRefresh",
                        "Error forcing drawing refresh", invOpEx);
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.ForceDrawingRefresh",
                        "Error forcing drawing refresh", ex);
                }
            });
        }
    }
}
