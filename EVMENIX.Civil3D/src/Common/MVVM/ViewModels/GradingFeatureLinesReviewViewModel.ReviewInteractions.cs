/*
 * Receives review-panel interaction commands, such as focus, autofix, dismiss and reorder, and
 * runs each one in the background on the owning UI dispatcher, one at a time. A command first
 * passes a teardown check and, for AutoFix, a single-slot gate, and only then is it counted as
 * pending. Dispatch then hands it to HandleReviewInteractionCommandAsync, which holds the
 * review-event semaphore while it routes the command to its handler. The finally block of that
 * method, or ReleaseUndispatchedReviewInteraction when the handler never runs, returns the gate
 * and the pending count. The rest of the file supports focus and autofix: it defers manual focus
 * until CAD is idle, resolves flag handles to object ids, builds trace metadata and runs
 * trim/extend autofix through the CAD command gate.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using Commands.Production;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Entry point for every review interaction: it filters the command, counts it as pending
        /// and queues dispatch as a background task labelled with the event name, without waiting
        /// for the handler.
        /// </summary>
        private void QueueReviewInteractionCommand(ReviewInteractionCommand command)
        {
            // A null command is ignored before any tracing or counting, so it leaves no trace and
            // changes no counter.
            if (command == null)
            {
                return;
            }

            string eventType = command.EventName ?? "unknown";
            var eventPayload = command.Payload;

            // When CAD is unloading / panel teardown, swallow queued review events. The UI surface still has
            // RelayCommands in memory
            // and background tasks would otherwise race CloseWithPolicy / shutdown paths.
            if (IsReviewInteractionBlocked)
            {
                var inactiveDiagnostic = new Dictionary<string, object>
                {
                    ["event_type"] = eventType ?? string.Empty,
                    ["payload_type"] = eventPayload?.GetType().Name ?? "null",
                    ["disposed"] = _disposed,
                    ["is_cleaning_up"] = _isCleaningUp,
                    ["entire_panel_closed"] = GradingStateManager.EntirePanelClosed,
                    ["review_teardown_in_progress"] = ZoomHelpers.IsReviewTeardownInProgress,
                    ["document_close_or_shutdown_in_progress"] = DocumentManager.IsDocumentCloseOrShutdownInProgress
                };

                RecordAutofixUiTraceEvent(
                    _activeAutofixTraceSessionId,
                    "review_event_ignored",
                    "review_interaction",
                    outcome: _disposed ? "disposed" : "teardown_or_closed",
                    diagnostic: inactiveDiagnostic,
                    captureScreenshot: true);
                // Returns before the AutoFix gate and the pending counter are touched, so a
                // blocked command needs no release later.
                return;
            }

            // The AutoFix gate is reserved before the pending count goes up, so a dropped
            // duplicate autofix never changes the counter; other command types skip the gate.
            if (command.Type == ReviewInteractionCommandType.AutoFix && !TryReserveAutofixRequestSlot(eventPayload))
            {
                return;
            }

            // Every increment here is matched by exactly one decrement, either in the finally block of
            // HandleReviewInteractionCommandAsync or when dispatch never runs the handler, including
            // when the handler is skipped or faults.
            int pendingReviewEvents = Interlocked.Increment(ref _pendingReviewInteractionCount);
            RecordAutofixUiTraceEvent(
                traceSessionId: null,
                stage: "review_event_queued",
                category: "review_interaction",
                outcome: "queued",
                diagnostic: new Dictionary<string, object>
                {
                    ["event_type"] = eventType ?? string.Empty,
                    ["payload_type"] = eventPayload?.GetType().Name ?? "null",
                    ["pending_review_event_count"] = pendingReviewEvents,
                    ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
                },
                captureScreenshot: true);

            // The dispatch task is created at this point and handed to QueueBackgroundTask, and
            // the caller goes on without waiting for it; the label reads, for example,
            // "ReviewInteraction.Focus".
            QueueBackgroundTask(DispatchReviewInteractionCommandAsync(command), $"ReviewInteraction.{eventType}");
        }

        /// <summary>
        /// Runs the handler on the UI dispatcher at Background priority and returns a task that
        /// completes when the handler does. If no usable dispatcher exists, it runs the handler
        /// directly.
        /// </summary>
        private Task DispatchReviewInteractionCommandAsync(ReviewInteractionCommand command)
        {
            if (command == null)
            {
                return Task.CompletedTask;
            }

            // The dispatcher captured by the view model is preferred, and the current WPF
            // application dispatcher is the fallback.
            var dispatcher = _owningUiDispatcher ?? System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                // When no dispatcher exists or it is shutting down, the handler runs on the
                // calling thread; its own finally block still returns the gate and the count.
                return HandleReviewInteractionCommandAsync(command);
            }

            // RunContinuationsAsynchronously keeps awaiters of the returned task from running
            // inline on the dispatcher thread at the moment the result is set.
            var completionSource = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The lambda is async void because BeginInvoke takes an Action, so its outcome is
            // reported only through completionSource, never by a returned task.
            Action dispatchWork = async () =>
            {
                try
                {
                    // Teardown can begin between queuing and the dispatcher running this work, so
                    // the check is repeated here; the handler is never entered, and the gate and
                    // count are released by hand.
                    if (IsReviewInteractionBlocked)
                    {
                        ReleaseUndispatchedReviewInteraction(command);
                        completionSource.TrySetResult(null);
                        return;
                    }

                    await HandleReviewInteractionCommandAsync(command).ConfigureAwait(false);
                    completionSource.TrySetResult(null);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the handler becomes a cancelled task, not a fault.
                    completionSource.TrySetCanceled();
                }
                catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // Critical exceptions are not caught and propagate out of the async void
                    // lambda; all others fault the returned task.
                    completionSource.TrySetException(ex);
                }
            };

            try
            {
                // BeginInvoke only schedules the work, so an exception here means the handler will
                // never run, and the catch below must release the gate and the count itself.
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, dispatchWork);
            }
            catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                ReleaseUndispatchedReviewInteraction(command);
                completionSource.TrySetException(ex);
            }

            return completionSource.Task;
        }

        /// <summary>
        /// Called only on paths where HandleReviewInteractionCommandAsync is never entered, so
        /// every counted command gets exactly one release.
        /// </summary>
        private void ReleaseUndispatchedReviewInteraction(ReviewInteractionCommand command)
        {
            // Mirrors the finally block of HandleReviewInteractionCommandAsync for commands whose
            // handler never runs.
            if (command?.Type == ReviewInteractionCommandType.AutoFix)
            {
                // Clears the AutoFix gate unconditionally, matching the handler's finally block.
                Interlocked.Exchange(ref _autofixRequestGate, 0);
            }

            Interlocked.Decrement(ref _pendingReviewInteractionCount);
        }

        /// <summary>
        /// Returns true when the caller now owns the single autofix slot. Otherwise it logs the
        /// drop to the focus flow, the operation log and the UI trace, and returns false so the
        /// request is discarded rather than waiting.
        /// </summary>
        private bool TryReserveAutofixRequestSlot(object eventPayload)
        {
            // 0 means free and 1 means reserved. Only the caller that flips 0 to 1 wins; the gate
            // is cleared in the finally block of HandleReviewInteractionCommandAsync for AutoFix
            // commands, or when dispatch never runs the handler.
            if (Interlocked.CompareExchange(ref _autofixRequestGate, 1, 0) == 0)
            {
                // The slot stays reserved until the handler's finally block or
                // ReleaseUndispatchedReviewInteraction sets it back to 0.
                return true;
            }

            // The payload is parsed only so the drop can be logged with issue and flag ids; if
            // parsing fails, the ids are logged as "unknown", or as empty in the UI trace.
            var requestedIssue = TryDeserializeReviewIssue(eventPayload);
            var requestedIssueId = requestedIssue?.IssueId ?? "unknown";
            var dropFlowId = BeginFocusFlow("ReviewInteraction.AutoFixDropped");

            LogFocusFlow(
                dropFlowId,
                "ReviewInteraction.Drop",
                "Dropping autofix request while another autofix is active or queued",
                BuildFocusFlowSnapshot(
                    eventType: "AutoFix",
                    targetIssueId: requestedIssueId,
                    flagId: _currentFocusedIssueId));

            _logger.LogOperation("SimplifiedGradingReviewViewModel.QueueReviewInteractionCommand",
                "Dropping autofix request while another autofix is active or queued",
                new Dictionary<string, object>
                {
                    ["RequestedIssueId"] = requestedIssueId,
                    ["RequestedFlagId"] = requestedIssue?.FlagId ?? "unknown",
                    ["CurrentFocusedIssueId"] = _currentFocusedIssueId ?? "none",
                    ["TrimExtendInProgress"] = _trimExtendAutofixInProgress,
                    ["AutofixPublishBatchDepth"] = Volatile.Read(ref _autofixPublishBatchDepth),
                    ["ReviewDispatchCounter"] = Volatile.Read(ref _reviewEventDispatchCounter)
                });

            RecordAutofixUiTraceEvent(
                _activeAutofixTraceSessionId,
                "autofix_request_ignored",
                "autofix",
                outcome: "dropped",
                diagnostic: new Dictionary<string, object>
                {
                    ["reason"] = "autofix_already_active_or_queued",
                    ["requested_issue_id"] = requestedIssueId,
                    ["requested_flag_id"] = requestedIssue?.FlagId ?? string.Empty,
                    ["current_focused_issue_id"] = _currentFocusedIssueId ?? string.Empty
                },
                captureScreenshot: true);
            return false;
        }

        /// <summary>
        /// Parses a JSON payload into an issue. It returns null for a non-string, null or
        /// whitespace payload, or for malformed JSON; other exception types are not caught here.
        /// </summary>
        private static GradingElementPreparationStatus TryDeserializeReviewIssue(object eventPayload)
        {
            if (!(eventPayload is string jsonString) || string.IsNullOrWhiteSpace(jsonString))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<GradingElementPreparationStatus>(jsonString);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs one review interaction while holding the review-event semaphore, and traces each
        /// stage: wait, acquire, skip or dispatch, complete or fault, release and dequeue. Whatever
        /// happens, the finally block clears the AutoFix gate, releases the semaphore if it was
        /// taken and decrements the pending count.
        /// </summary>
        private async Task HandleReviewInteractionCommandAsync(ReviewInteractionCommand command)
        {
            var eventType = command?.EventName ?? "unknown";
            // Each dispatch gets a process-wide increasing id, so the wait, dispatch and release
            // trace records of one command can be linked.
            var dispatchId = Interlocked.Increment(ref _reviewEventDispatchCounter);
            var flowId = BeginFocusFlow($"ReviewInteraction.{eventType}");
            // The flag lets finally release the semaphore only if WaitAsync actually completed, so
            // a count the method never took is never released.
            var semaphoreAcquired = false;

            try
            {
                LogFocusFlow(
                    flowId,
                    "ReviewInteraction.Wait",
                    "Waiting for review interaction semaphore",
                    BuildFocusFlowSnapshot(dispatchId: dispatchId, eventType: eventType));
                RecordAutofixUiTraceEvent(
                    traceSessionId: null,
                    stage: "review_event_semaphore_wait_start",
                    category: "review_interaction",
                    outcome: "started",
                    diagnostic: new Dictionary<string, object>
                    {
                        ["dispatch_id"] = dispatchId,
                        ["event_type"] = eventType ?? string.Empty,
                        ["pending_review_event_count"] = Volatile.Read(ref _pendingReviewInteractionCount),
                        ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
                    },
                    captureScreenshot: true);
                // No cancellation token is passed, so this waits until earlier interactions
                // release the semaphore.
                await _reviewEventSemaphore.WaitAsync();
                semaphoreAcquired = true;
                RecordAutofixUiTraceEvent(
                    traceSessionId: null,
                    stage: "review_event_semaphore_wait_complete",
                    category: "review_interaction",
                    outcome: "acquired",
                    diagnostic: new Dictionary<string, object>
                    {
                        ["dispatch_id"] = dispatchId,
                        ["event_type"] = eventType ?? string.Empty,
                        ["pending_review_event_count"] = Volatile.Read(ref _pendingReviewInteractionCount),
                        ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
                    },
                    captureScreenshot: true);

                // The panel can start teardown while this command waits on the semaphore, so the
                // blocked check is repeated after acquiring it; the early return still runs
                // finally.
                if (IsReviewInteractionBlocked)
                {
                    LogFocusFlow(
                        flowId,
                        "ReviewInteraction.Disposed",
                        "Skipping review interaction because review processing is blocked",
                        BuildFocusFlowSnapshot(dispatchId: dispatchId, eventType: eventType));
                    RecordAutofixUiTraceEvent(
                        traceSessionId: null,
                        stage: "review_event_dispatch_skipped",
                        category: "review_interaction",
                        outcome: _disposed ? "disposed" : "teardown_or_closed",
                        diagnostic: new Dictionary<string, object>
                        {
                            ["dispatch_id"] = dispatchId,
                            ["event_type"] = eventType ?? string.Empty,
                            ["disposed"] = _disposed,
                            ["is_cleaning_up"] = _isCleaningUp,
                            ["entire_panel_closed"] = GradingStateManager.EntirePanelClosed,
                            ["review_teardown_in_progress"] = ZoomHelpers.IsReviewTeardownInProgress,
                            ["document_close_or_shutdown_in_progress"] = DocumentManager.IsDocumentCloseOrShutdownInProgress
                        },
                        captureScreenshot: true);
                    return;
                }

                LogFocusFlow(
                    flowId,
                    "ReviewInteraction.Dispatch",
                    "Dispatching review interaction",
                    BuildFocusFlowSnapshot(dispatchId: dispatchId, eventType: eventType));
                RecordAutofixUiTraceEvent(
                    traceSessionId: null,
                    stage: "review_event_dispatch_start",
                    category: "review_interaction",
                    outcome: "started",
                    diagnostic: new Dictionary<string, object>
                    {
                        ["dispatch_id"] = dispatchId,
                        ["event_type"] = eventType ?? string.Empty
                    },
                    captureScreenshot: true);

                // BeginReviewInteractionDiagnosticScope returns the shared NoopDiagnosticScope
                // instance, so this using block adds only a scope around the switch.
                using (BeginReviewInteractionDiagnosticScope(eventType, dispatchId))
                {
                    // A type that matches no case runs no handler but is still logged and traced
                    // as completed.
                    switch (command.Type)
                    {
                        case ReviewInteractionCommandType.Focus:
                            OnItemFocused(command.Payload);
                            break;
                        case ReviewInteractionCommandType.AutoFix:
                            // The AutoFix gate stays reserved for the whole of this await and is
                            // freed only in finally, so a second single-issue autofix is dropped
                            // until this one finishes.
                            await OnAutoFixItem(command.Payload);
                            break;
                        case ReviewInteractionCommandType.Dismiss:
                            await OnDismissItem(command.Payload);
                            break;
                        case ReviewInteractionCommandType.DismissAll:
                            await OnDismissAllItems(command.Payload);
                            break;
                        case ReviewInteractionCommandType.AutoFixAll:
                            // AutoFixAll takes no payload and does not use the single-autofix
                            // gate.
                            await OnAutoFixAllItems();
                            break;
                        case ReviewInteractionCommandType.UpdateIssueOrder:
                            OnUpdateIssueOrder(command.Payload);
                            break;
                    }

                    LogFocusFlow(
                        flowId,
                        "ReviewInteraction.Complete",
                        "Review interaction completed",
                        BuildFocusFlowSnapshot(dispatchId: dispatchId, eventType: eventType));
                    RecordAutofixUiTraceEvent(
                        traceSessionId: null,
                        stage: "review_event_dispatch_complete",
                        category: "review_interaction",
                        outcome: "completed",
                        diagnostic: new Dictionary<string, object>
                        {
                            ["dispatch_id"] = dispatchId,
                            ["event_type"] = eventType ?? string.Empty
                        },
                        captureScreenshot: true);
                }
            }
            catch (System.Exception ex) when (ex is not OperationCanceledException)
            {
                LogFocusFlow(
                    flowId,
                    "ReviewInteraction.Error",
                    "Review interaction handler failed",
                    BuildFocusFlowSnapshot(dispatchId, eventType, ex.Message));
                RecordAutofixUiTraceEvent(
                    traceSessionId: null,
                    stage: "review_event_dispatch_fault",
                    category: "review_interaction",
                    outcome: "faulted",
                    exception: ex,
                    diagnostic: new Dictionary<string, object>
                    {
                        ["dispatch_id"] = dispatchId,
                        ["event_type"] = eventType ?? string.Empty
                    },
                    captureScreenshot: true);
                _logger.LogError("SimplifiedGradingReviewViewModel.HandleReviewInteractionCommandAsync", "Review interaction handler failed", ex, new Dictionary<string, object>
                {
                    ["EventType"] = eventType,
                    ["DispatchId"] = dispatchId,
                    ["FocusFlowId"] = flowId
                });
            }
            finally
            {
                // The order is: free the gate, then release the semaphore, then decrement the
                // pending count, which is the one decrement for the increment taken at queue time.
                if (command?.Type == ReviewInteractionCommandType.AutoFix)
                {
                    Interlocked.Exchange(ref _autofixRequestGate, 0);
                }

                if (semaphoreAcquired)
                {
                    _reviewEventSemaphore.Release();
                    RecordAutofixUiTraceEvent(
                        traceSessionId: null,
                        stage: "review_event_semaphore_released",
                        category: "review_interaction",
                        outcome: "released",
                        diagnostic: new Dictionary<string, object>
                        {
                            ["dispatch_id"] = dispatchId,
                            ["event_type"] = eventType ?? string.Empty,
                            ["pending_review_event_count"] = Volatile.Read(ref _pendingReviewInteractionCount),
                            ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
                        },
                        captureScreenshot: true);
                }

                // The value after the decrement is traced; for example, 2 pending before this
                // command finishes leaves 1.
                var pendingAfterDequeue = Interlocked.Decrement(ref _pendingReviewInteractionCount);
                RecordAutofixUiTraceEvent(
                    traceSessionId: null,
                    stage: "review_event_dequeued",
                    category: "review_interaction",
                    outcome: "completed",
                    diagnostic: new Dictionary<string, object>
                    {
                        ["dispatch_id"] = dispatchId,
                        ["event_type"] = eventType ?? string.Empty,
                        ["pending_review_event_count"] = pendingAfterDequeue,
                        ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
                    },
                    captureScreenshot: true);
            }
        }

        /// <summary>
        /// Returns the shared no-op scope, so disposing it in the caller's using block releases
        /// nothing.
        /// </summary>
        private IDisposable BeginReviewInteractionDiagnosticScope(string eventType, int dispatchId)
        {
            var diagnosticContext = new Dictionary<string, object>
            {
                ["Phase"] = "ReviewInteraction",
                ["EventType"] = eventType ?? "unknown",
                ["DispatchId"] = dispatchId,
                ["ProcessType"] = _currentProcessType.ToString()
            };
            return NoopDiagnosticScope.Instance;
        }

        /// <summary>
        /// Returns the document key used for tracing. A non-blank stored key wins; otherwise it
        /// returns empty during document close or shutdown, and the active document's name, or
        /// empty, the rest of the time.
        /// </summary>
        private string GetCurrentDocumentTraceKey()
        {
            if (!string.IsNullOrWhiteSpace(_documentTraceKey))
            {
                return _documentTraceKey;
            }

            if (DocumentManager.IsDocumentCloseOrShutdownInProgress)
            {
                return string.Empty;
            }

            return DocumentManager.ActiveDocument?.Name ?? string.Empty;
        }

        /// <summary>
        /// Builds the standard CAD trace dictionary for an issue, with empty strings for any
        /// missing values. Entries in extra are applied last and overwrite base keys that have the
        /// same name, such as operation_name.
        /// </summary>
        private Dictionary<string, object> BuildCadTraceMetadata(GradingElementPreparationStatus issue, string operationName, Dictionary<string, object> extra = null)
        {
            var metadata = new Dictionary<string, object>
            {
                ["operation_name"] = operationName ?? string.Empty,
                ["issue_id"] = issue?.IssueId ?? string.Empty,
                ["line_id"] = issue?.LineId ?? string.Empty,
                ["flag_id"] = issue?.FlagId ?? string.Empty,
                ["issue_type"] = issue?.LotLineIssueType ?? string.Empty,
                ["current_focused_issue_id"] = _currentFocusedIssueId ?? string.Empty,
                ["session_scope"] = "review"
            };

            if (extra != null)
            {
                foreach (var pair in extra)
                {
                    metadata[pair.Key] = pair.Value;
                }
            }

            return metadata;
        }

        /// <summary>
        /// Turns an issue's flag handle string into an ObjectId through ObjectHelpers, passing
        /// document, process and trace metadata along for diagnostics.
        /// </summary>
        private bool TryResolveIssueFlagObjectId(GradingElementPreparationStatus issue, string operationName, out ObjectId objectId, Dictionary<string, object> extra = null)
        {
            // The out value is set to ObjectId.Null first, so callers get Null whenever this
            // returns false early, for a null issue or a blank FlagId.
            objectId = ObjectId.Null;
            if (issue == null || string.IsNullOrWhiteSpace(issue.FlagId))
            {
                return false;
            }

            return ObjectHelpers.TryGetObjectIdFromHandle(
                issue.FlagId,
                out objectId,
                GetCurrentDocumentTraceKey(),
                _currentProcessType.ToString(),
                BuildCadTraceMetadata(issue, operationName, extra));
        }

        /// <summary>
        /// Handles a Focus command whose payload is a flag id string: it finds the first active
        /// issue with that exact flag id and schedules a deferred focus on it. Unmatched or
        /// non-string payloads are only traced.
        /// </summary>
        private void OnItemFocused(object obj)
        {
            // The CAD session is captured at entry so the crash breadcrumb names the session
            // active when the focus was requested.
            var initiatingSession = CadCommandGate.GetActiveSession();

            // Begin flow tracing at entry to measure entire operation
            var flowId = BeginFocusFlow("OnItemFocused");

            // BulkAutofixAll sweeps the post-merge list and emits PerItemFixReview -> PerItemFixFocus per surviving
            // row; each PerItemFixFocus calls into OnItemFocused. Without this guard we'd flood dozens of
            // LotLinesBasedOnClassification + WebView round-trips per fix.
            if (_bulkAutofixInProgress)
            {
                LogFocusFlow(
                    flowId,
                    "Focus.Skipped",
                    "Focus request ignored during bulk autofix",
                    BuildFocusFlowSnapshot(
                        eventType: "Focus",
                        flagId: obj as string));
                return;
            }

            // Payloads that are not strings, including null, go to the invalid-payload branch.
            if (obj is string flagId)
            {
                // Find the issue by flagId
                var activeIssues = _issueStateManager.GetActiveIssues();
                // Flag ids are compared with ordinal, case-sensitive equality, and the first match
                // in the active issue list wins.
                var issueToFocus = activeIssues.FirstOrDefault(i => i.FlagId == flagId);

                LogFocusFlow(
                    flowId,
                    "Focus.Item",
                    issueToFocus != null ? "Resolved flag to issue for focus" : "No active issue for flag",
                    BuildFocusFlowSnapshot(
                        eventType: "Focus",
                        targetIssueId: issueToFocus?.IssueId,
                        flagId: flagId));

                if (issueToFocus != null)
                {
                    RecordAutofixUiTraceEvent(
                        traceSessionId: null,
                        stage: "review_focus_requested",
                        category: "review_interaction",
                        outcome: "resolved",
                        diagnostic: new Dictionary<string, object>
                        {
                            ["issue_id"] = issueToFocus.IssueId ?? string.Empty,
                            ["flag_id"] = issueToFocus.FlagId ?? string.Empty
                        },
                        captureScreenshot: true);
                    CadCommandGate.RecordCrashBreadcrumb(
                        "review-focus-requested",
                        initiatingSession,
                        "review-focus",
                        "requested",
                        new Dictionary<string, object>
                        {
                            ["issueId"] = issueToFocus.IssueId ?? string.Empty,
                            ["flagId"] = issueToFocus.FlagId ?? string.Empty,
                            ["focusedIssueId"] = _currentFocusedIssueId ?? string.Empty,
                            ["activeIssueCount"] = activeIssues.Count,
                            ["processType"] = _currentProcessType.ToString(),
                            ["autoFocusEnabled"] = _autoFocusEnabled,
                            ["reviewMessageSequence"] = Volatile.Read(ref _reviewMessageSequence),
                            ["reviewDispatchCount"] = Volatile.Read(ref _reviewEventDispatchCounter)
                        },
                        flush: false);
                    // Focus is not performed inline; it is handed to the deferred loop, which
                    // waits until the CAD document is ready for work.
                    ScheduleDeferredManualFocus(issueToFocus);
                }
                else
                {
                    RecordAutofixUiTraceEvent(
                        traceSessionId: null,
                        stage: "review_focus_requested",
                        category: "review_interaction",
                        outcome: "issue_not_found",
                        diagnostic: new Dictionary<string, object>
                        {
                            ["flag_id"] = flagId ?? string.Empty
                        },
                        captureScreenshot: true);
                }
            }
            else
            {
                LogFocusFlow(
                    flowId,
                    "Focus.InvalidPayload",
                    "Focus event payload was not a flag id string",
                    BuildFocusFlowSnapshot(eventType: "Focus"));
                RecordAutofixUiTraceEvent(
                    traceSessionId: null,
                    stage: "review_focus_requested",
                    category: "review_interaction",
                    outcome: "invalid_payload",
                    diagnostic: new Dictionary<string, object>
                    {
                        ["payload_type"] = obj?.GetType().FullName ?? "null"
                    },
                    captureScreenshot: true);
            }
        }

        /// <summary>
        /// Starts a new deferred focus for the issue and makes any earlier one stale. It bumps the
        /// shared token, swaps in a new quiet-wait cancellation source and invalidates zoom work
        /// that is still queued.
        /// </summary>
        private void ScheduleDeferredManualFocus(GradingElementPreparationStatus issue)
        {
            if (issue == null || ShouldSkipDeferredFocusWork())
            {
                return;
            }

            // The loop compares this token against the shared field, so a deferred focus exits as
            // soon as a newer one has been scheduled.
            var token = Interlocked.Increment(ref _deferredAutofocusToken);
            // The new source's token ties this loop to cancellation; a cancel ends the loop
            // through its OperationCanceledException catch.
            var quietWaitCancellation = ReplaceDeferredAutofocusQuietWaitCancellationTokenSource();
            // Old sweeps may have parked handlers in the ZoomHelpers pending queue; same logic as ScheduleAutofocusAfterUi.
            ZoomHelpers.InvalidatePendingFocusOperations();
            QueueBackgroundTask(
                RunDeferredManualFocusWhenCadIdleAsync(issue, token, quietWaitCancellation.Token),
                "ReviewFocus.DeferredUntilCadIdle");
        }

        /// <summary>
        /// Polls until CAD can accept work, then focuses the issue once with command zoom only and
        /// no highlight. It stops when the focus ran, when the document is gone or different, when
        /// focus work should be skipped, when the token is stale, or on cancellation.
        /// </summary>
        private async Task RunDeferredManualFocusWhenCadIdleAsync(
            GradingElementPreparationStatus issue,
            int token,
            CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Checked on the background side before each hop to the application thread, so
                    // a stale or skipped request does not schedule CAD work.
                    if (ShouldSkipDeferredFocusWork() || token != Volatile.Read(ref _deferredAutofocusToken))
                    {
                        return;
                    }

                    var focusExecuted = false;
                    var documentUnavailable = false;
                    await ApplicationThreadExecutor.ExecuteAsync(async () =>
                    {
                        // Checked again on the application thread because state can change between
                        // the hop being queued and running.
                        if (ShouldSkipDeferredFocusWork() || token != Volatile.Read(ref _deferredAutofocusToken))
                        {
                            return;
                        }

                        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        if (document == null)
                        {
                            documentUnavailable = true;
                            return;
                        }

                        // A case-insensitive name mismatch means the active document is no longer
                        // the one under review; during shutdown the key is empty, so this also
                        // stops the loop.
                        if (!string.Equals(GetCurrentDocumentTraceKey(), document.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            documentUnavailable = true;
                            return;
                        }

                        // CAD-owned finalization relies on DocumentLockMode.AutoWrite in foreground app work.
                        // Wait until autofix/queued CAD work has drained before replaying deferred focus so this
                        // manual focus does not become a concurrent corridor writer.
                        if (!CadCommandGate.IsDocumentReadyForCadWork(
                                CadCommandGate.GetSession(document),
                                CadWorkPolicy.RequireQuiescence))
                        {
                            // Returning without setting either flag keeps the loop polling, so the
                            // next attempt comes after AutofixQuietWaitPollMs.
                            return;
                        }

                        // Set before the await, so a focus that starts but then throws still
                        // counts as executed; the exception propagates out of this method.
                        focusExecuted = true;
                        await FocusOnIssueAsync(
                            issue,
                            preferCommandZoomOnly: true,
                            allowSetCurrentViewFallback: false,
                            allowCommandZoomFallback: true,
                            applyHighlight: false,
                            performViewportWork: true);
                    }).ConfigureAwait(false);

                    if (focusExecuted || documentUnavailable)
                    {
                        return;
                    }

                    // The delay observes the cancellation token, so a cancel during the wait ends
                    // the loop right away.
                    await Task.Delay(AutofixQuietWaitPollMs, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Close flow replacement token, a newer deferred focus, a per-row review event, or a new autofix all
                // supersede a pending deferred focus.
            }
        }

        /// <summary>
        /// Records a skipped focus as a crash breadcrumb without flushing and writes an operation
        /// log entry; both use the same metadata dictionary.
        /// </summary>
        private void RecordStaleFocusOutcome(
            CadDocumentSession session,
            GradingElementPreparationStatus issue,
            string operationName,
            string outcome)
        {
            var metadata = new Dictionary<string, object>
            {
                ["issueId"] = issue?.IssueId ?? string.Empty,
                ["flagId"] = issue?.FlagId ?? string.Empty,
                ["operationName"] = operationName ?? string.Empty,
                ["focusOutcome"] = outcome ?? string.Empty,
                ["currentFocusedIssueId"] = _currentFocusedIssueId ?? string.Empty
            };

            CadCommandGate.RecordCrashBreadcrumb(
                "review-focus-skipped",
                session,
                operationName,
                outcome,
                metadata,
                false);

            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.FocusOnIssue",
                "Skipping stale focus flow after non-executed CAD focus work",
                metadata);
        }

        /// <summary>
        /// Starts autofix timing: it hands back an increasing sequence number and a running
        /// stopwatch that the caller must pass to CompleteAutofixDiagnosticScope, and logs the
        /// start context. The returned scope is a no-op.
        /// </summary>
        private IDisposable BeginAutofixDiagnosticScope(
            string phase,
            GradingElementPreparationStatus issue,
            int flowId,
            out int diagnosticSequence,
            out Stopwatch stopwatch)
        {
            diagnosticSequence = Interlocked.Increment(ref _autofixDiagnosticSequence);
            stopwatch = Stopwatch.StartNew();
            var diagnosticContext = new Dictionary<string, object>
            {
                ["Phase"] = phase ?? "unknown",
                ["FixSequence"] = diagnosticSequence,
                ["FlowId"] = flowId,
                ["ProcessType"] = _currentProcessType.ToString(),
                ["IssueId"] = issue?.IssueId ?? "null",
                ["IssueType"] = issue?.LotLineIssueType ?? "null",
                ["LineId"] = issue?.LineId ?? "null",
                ["FlagId"] = issue?.FlagId ?? "null"
            };

            _logger.LogOperation("SimplifiedGradingReviewViewModel.AutofixDiagnostics",
                "Autofix diagnostic scope started",
                diagnosticContext);

            return NoopDiagnosticScope.Instance;
        }

        /// <summary>
        /// Stops the stopwatch and logs the elapsed milliseconds with the outcome. A null stopwatch
        /// means no scope was started, so nothing is logged.
        /// </summary>
        private void CompleteAutofixDiagnosticScope(
            string phase,
            GradingElementPreparationStatus issue,
            int flowId,
            int diagnosticSequence,
            Stopwatch stopwatch,
            string outcome)
        {
            if (stopwatch == null)
            {
                return;
            }

            stopwatch.Stop();
            _logger.LogOperation("SimplifiedGradingReviewViewModel.AutofixDiagnostics",
                "Autofix diagnostic scope completed",
                new Dictionary<string, object>
                {
                    ["Phase"] = phase ?? "unknown",
                    ["FixSequence"] = diagnosticSequence,
                    ["FlowId"] = flowId,
                    ["Outcome"] = outcome ?? "unknown",
                    ["ElapsedMs"] = stopwatch.Elapsed.TotalMilliseconds,
                    ["IssueId"] = issue?.IssueId ?? "null",
                    ["IssueType"] = issue?.LotLineIssueType ?? "null",
                    ["LineId"] = issue?.LineId ?? "null",
                    ["FlagId"] = issue?.FlagId ?? "null"
                });
        }

        /// <summary>
        /// Marks the issue's command status as "Error" in the issue state manager and refreshes the
        /// UI with the given reason unless the view model is disposed; a null issue does nothing.
        /// </summary>
        private void ReportAutofixCommandFailure(GradingElementPreparationStatus issue, string reason)
        {
            if (issue == null)
            {
                return;
            }

            _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error");
            if (!_disposed)
            {
                RefreshUI(reason);
            }
        }

        /// <summary>
        /// Runs one trim/extend autofix through the CAD command gate and returns its result. The
        /// method-level semaphore means only one trim/extend runs at a time, even across separate
        /// review dispatches.
        /// </summary>
        private async Task<AutofixExecutionResult> RunTrimExtendAutofixAsync(
            string command,
            List<ObjectId> curveIds,
            GradingElementPreparationStatus issue,
            string traceSessionId,
            CadDocumentSession originSession)
        {
            await _trimExtendAutofixSemaphore.WaitAsync();
            try
            {
                AutofixExecutionResult executionResult = null;
                // The work waits for CAD quiescence and cannot be cancelled; the key includes the
                // origin session id so the operation can be identified per document session.
                var workOutcome = await CadCommandGate.EnqueueAsyncOperation(
                    originSession,
                    $"review-autofix:trim-extend:{originSession?.Id ?? string.Empty}",
                    async doc =>
                    {
                        // The work refuses to run if CAD hands it a different document or the
                        // origin session is no longer current, so curves from one session are
                        // never edited in another.
                        if (doc == null
                            || !ReferenceEquals(doc, originSession.Document)
                            || !CadCommandGate.IsSessionCurrent(originSession))
                        {
                            return false;
                        }

                        executionResult = await LaunchTrimExtendWithCurvesAsync(
                            command,
                            curveIds,
                            issue,
                            traceSessionId);
                        return executionResult != null;
                    },
                    CancellationToken.None,
                    CadWorkPolicy.RequireQuiescence).ConfigureAwait(false);

                // Any outcome other than Executed, such as a refused or skipped run, becomes an
                // InvalidOperationException naming the outcome.
                if (workOutcome != CadWorkOutcome.Executed)
                {
                    throw new InvalidOperationException(
                        $"Trim/extend autofix CAD work was not executed: {workOutcome}.");
                }

                return executionResult;
            }
            finally
            {
                // Released in finally so a throw or a failed CAD run does not block later
                // trim/extend requests.
                _trimExtendAutofixSemaphore.Release();
            }
        }

        /// <summary>
        /// Compares two handle ids after trimming, ignoring case, and returns false if either is
        /// null or empty; for example, " 1A " and "1a" match, but null never matches null.
        /// </summary>
        private static bool OverlapPairHandleIdEquals(string x, string y)
        {
            return !string.IsNullOrEmpty(x)
                && !string.IsNullOrEmpty(y)
                && string.Equals(x.Trim(), y.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
