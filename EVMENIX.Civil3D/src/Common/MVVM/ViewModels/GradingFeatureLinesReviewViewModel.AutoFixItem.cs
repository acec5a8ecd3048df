/*
 * Runs the auto-fix for one review issue. The issue arrives as a JSON string and is matched to a
 * live entry from the issue state manager. The fix then dispatches by issue type: overlap
 * resolution goes through the CAD command gate, Node and Overhang issues go through an AutoCAD
 * command on the application thread, and any other type gets no handler. Before dispatch the
 * method opens a diagnostic scope, a trace session and a publish batch. Its finally block captures
 * the result, publishes a delta, ends the batch, closes the trace, schedules post-fix autofocus
 * and then disposes the diagnostics. Two small helpers set an issue's attribute status to Valid or
 * None through UpdateAttributeStatus.
 */
#nullable disable

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Types;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Simplified GradingReviewViewModel Activities 4-5
    /// Contains core resolution and selection methods plus supporting methods.
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        #region Helper Methods
        /// <summary>
        /// Expects obj to be a JSON-serialized GradingElementPreparationStatus. Any other input,
        /// including null, is only logged as an error and the method returns without throwing. A
        /// string whose issue cannot be found among the active issues is also only logged, and no
        /// session, batch or trace is opened for it.
        /// </summary>
        async Task OnAutoFixItem(object obj)
        {
            // The flow id links the focus-flow log entries, the operation log and the diagnostic
            // scope for this one invocation, so every record from one click can be grouped
            // together.
            var flowId = BeginFocusFlow(nameof(OnAutoFixItem));
            LogFocusFlow(
                flowId,
                "AutoFix.Start",
                "=== STARTING AUTOFIX ITEM OPERATION ===",
                BuildFocusFlowSnapshot(null, "AutoFix", null, null, null));

            // Logs the raw input and the currently focused issue before any parsing, so a failed
            // or rejected request can still be traced back to what the UI sent.
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "=== STARTING RESOLVE ITEM OPERATION ===",
               new Dictionary<string, object>
               {
                   ["FocusFlowId"] = flowId,
                    ["InputObjectType"] = obj?.GetType().Name ?? "null",
                   ["InputObjectValue"] = obj?.ToString() ?? "null",
                   ["CurrentFocusedIssueId"] = _currentFocusedIssueId ?? "none"
               });

            // Parse the issue
            if (obj is string issueId)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 1: Deserializing issue from JSON string",
                    new Dictionary<string, object> { ["JsonString"] = issueId });

                // Malformed JSON makes DeserializeObject throw here. That exception leaves the
                // method before any diagnostic scope, trace session or publish batch has been
                // opened, so the finally block below does not run for it.
                var desIssue = JsonConvert.DeserializeObject<GradingElementPreparationStatus>(issueId);

                // The null-conditional reads in this log let it show "null" for each missing field
                // of the deserialized issue.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 2: Deserialized issue details",
                    new Dictionary<string, object>
                    {
                        ["DeserializedIssueId"] = desIssue?.IssueId ?? "null",
                        ["DeserializedLineId"] = desIssue?.LineId ?? "null",
                        ["DeserializedFlagId"] = desIssue?.FlagId ?? "null",
                        ["DeserializedIssueType"] = desIssue?.LotLineIssueType ?? "null",
                        ["DeserializedDescription"] = desIssue?.Description ?? "null"
                    });

                // Look up the specific issue by LineId + FlagId composite key
                var activeIssues = _issueStateManager.GetActiveIssues();

                // Logs every active issue id and its key fields so a failed lookup can be compared
                // against what was actually available at that moment.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 3: Searching for issue in active issues",
                    new Dictionary<string, object>
                    {
                        ["SearchingForIssueId"] = desIssue?.IssueId ?? "null",
                        ["TotalActiveIssues"] = activeIssues.Count,
                        ["AllActiveIssueIds"] = string.Join(", ", activeIssues.Select(i => $"'{i.IssueId}'")),
                        ["AllActiveIssueDetails"] = activeIssues.Select(i => new { i.IssueId, i.LineId, i.FlagId, i.LotLineIssueType }).ToArray()
                    });

                // The primary match needs LineId, FlagId and LotLineIssueType all equal, using
                // ordinal string equality. For example, a Node issue and an Overhang issue on the
                // same line with the same flag stay distinct, and only the one whose type matches
                // the request is picked. When several entries match, the first one in the active
                // list wins.
                var issue = activeIssues.FirstOrDefault(i =>
                    i.LineId == desIssue.LineId && i.FlagId == desIssue.FlagId && i.LotLineIssueType == desIssue.LotLineIssueType);

                // Fallback: if composite key (lineId+flagId) didn't match, try IssueId directly.
                // This handles targeted auto-focus backfill issues whose FlagId may differ.
                if (issue == null)
                {
                    // This second pass matches on IssueId alone. It runs only when the composite
                    // key found nothing, so an issue whose FlagId has changed can still be
                    // resolved through its id.
                    issue = activeIssues.FirstOrDefault(i => i.IssueId == desIssue.IssueId);
                    if (issue != null)
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 3B: Issue found by IssueId fallback",
                            new Dictionary<string, object>
                            {
                                ["FoundIssueId"] = issue.IssueId,
                                ["LineId"] = issue.LineId,
                                ["FlagId"] = issue.FlagId
                            });
                    }
                    else
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 3C: Issue not found by composite key or IssueId",
                            new Dictionary<string, object>
                            {
                                ["SearchedLineId"] = desIssue?.LineId ?? "null",
                                ["SearchedFlagId"] = desIssue?.FlagId ?? "null",
                                ["SearchedIssueType"] = desIssue?.LotLineIssueType ?? "null",
                                ["AvailableIssues"] = activeIssues.Select(i => new { i.IssueId, i.LineId, i.FlagId, i.LotLineIssueType }).ToArray()
                            });
                    }
                }

                // Only a found issue enters the auto-fix session below. The else branch further
                // down just logs the failed lookup.
                if (issue != null)
                {
                    // These locals are declared before the try so that the finally block can read
                    // whatever state was reached. Each step overwrites the outcome, metadata and
                    // fault values as the flow progresses. "Completed" is left in place only if no
                    // branch sets a more specific diagnostic outcome.
                    var diagnosticSequence = 0;
                    Stopwatch diagnosticStopwatch = null;
                    IDisposable diagnosticScope = null;
                    var diagnosticOutcome = "Completed";
                    string traceSessionId = null;
                    var traceSessionCompleted = false;
                    // This flag is set to true only after BeginAutofixPublishBatch returns. That
                    // way the finally block ends a publish batch only when one was really begun,
                    // even if an earlier setup step throws.
                    var autofixPublishBatchActive = false;
                    string traceSessionOutcome = null;
                    Dictionary<string, object> traceSessionMetadata = null;
                    Exception traceSessionFault = null;
                    // The active session is captured once, so the flag check, the command gate and
                    // the application-thread calls all target the same document session, even if
                    // another session becomes active while this method is awaiting.
                    var autofixSession = CadCommandGate.GetActiveSession();
                    try
                    {
                        // The out values (sequence number and stopwatch) are handed back to
                        // CompleteAutofixDiagnosticScope in the finally block. If this call
                        // throws, diagnosticScope stays null and that completion step is skipped.
                        diagnosticScope = BeginAutofixDiagnosticScope(
                            nameof(OnAutoFixItem),
                            issue,
                            flowId,
                            out diagnosticSequence,
                            out diagnosticStopwatch);
                        // The returned trace session id is passed to every later trace event, the
                        // publish batch, the state updates and the closing Complete or Fault call.
                        // When it is null or whitespace, the finally block skips closing the
                        // trace.
                        traceSessionId = BeginAutofixTraceSession(
                            issue,
                            "2d_review_autofix",
                            new Dictionary<string, object>
                            {
                                ["process_type"] = _currentProcessType.ToString(),
                                ["flow_id"] = flowId,
                                ["description"] = issue.Description ?? string.Empty
                            });
                        // Opening the publish batch here groups the state publishes made during
                        // the fix. The batch is committed by EndAutofixPublishBatchAsync in the
                        // finally block.
                        BeginAutofixPublishBatch(nameof(OnAutoFixItem), traceSessionId);
                        autofixPublishBatchActive = true;

                        MarkAutofixActivity();
                        // Moves the auto-fix session state to "running" for this issue. The
                        // finally block later moves it through "publishing" or "faulted", then
                        // "focusing", and finally "idle".
                        UpdateAutofixSessionState(true, "running", issue.IssueId, traceSessionId: traceSessionId, reason: "OnAutoFixItem.Start");

                        if (_autoFocusEnabled)
                        {
                            // Preserve the originating issue identity during the repair/re-analysis
                            // window. After the batch completes, the anchor lets the replacement
                            // correlation try the issue's old LineId first before falling back to
                            // a coordinate/flag/type match.
                            _pendingAutofixAutofocusAnchor = issue.IssueId;
                        }
                        // Cancels any queued autofocus and invalidates zoom operations before the
                        // drawing is edited, so that stale focus or zoom work does not act on
                        // geometry this fix is about to change.
                        CancelPendingAutofocusWork("OnAutoFixItem.Start", traceSessionId, invalidateZoomOperations: true);

                        // ObjectId.Null is passed as the target here. Any outcome other than
                        // Executed is turned into an InvalidOperationException, which the catch
                        // below records as a faulted session before rethrowing.
                        var highlightClearOutcome = await ZoomHelpers.ClearReviewHighlightsAsync(ObjectId.Null);
                        if (highlightClearOutcome != CadWorkOutcome.Executed)
                        {
                            var clearFault = new InvalidOperationException(
                                $"Pre-autofix highlight cleanup was not completed: {highlightClearOutcome}.");
                            _logger.LogError(
                                "SimplifiedGradingReviewViewModel.OnAutoFixItem",
                                "Pre-autofix highlight clear did not complete",
                                clearFault,
                                null);
                            throw clearFault;
                        }

                        // The flag-presence check runs on the application thread, pinned to the
                        // captured session. Because of ConfigureAwait(false), the code after this
                        // await may resume on a different thread, which is why the later CAD work
                        // is routed through the application-thread and command-gate helpers.
                        var flagPresentAfterHighlightClear = await RunOnApplicationThreadAsync(
                            () => IsIssueFlagPresentInDatabase(issue),
                            "OnAutoFixItem.FlagPresenceAfterHighlightClear",
                            sessionOverride: autofixSession).ConfigureAwait(false);
                        // When the flag is already gone, there is nothing to fix. The outcome is
                        // recorded as flag_missing, autofocus may advance to the next issue, and
                        // the return still runs the finally block, so the trace, batch and state
                        // are all closed.
                        if (!flagPresentAfterHighlightClear)
                        {
                            diagnosticOutcome = "FlagMissing";
                            traceSessionOutcome = "flag_missing";
                            if (_autoFocusEnabled)
                            {
                                RequestAutofixAutofocusAdvance(issue.IssueId, "OnAutoFixItem.FlagMissing", traceSessionId);
                            }
                            return;
                        }

                        // Update the command status to show processing started
                        _issueStateManager.UpdateCommandStatus(
                            issue.LineId,
                            issue.FlagId,
                            issue.LotLineIssueType,
                            "Processing",
                            false, // IsError = false
                            null
                        );

                        // The dispatch compares issue types with exact, case-sensitive string
                        // equality. A type such as "overlap" in lower case would therefore fall
                        // through to the no-handler branch.
                        if (issue.LotLineIssueType == "Overlap")
                        {
                            diagnosticOutcome = "OverlapResolutionInvoked";
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem",
                                $"STEP 4A: Overlap issue detected - invoking overlap resolution", new Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["IssueType"] = issue.LotLineIssueType,
                                    ["Description"] = issue.Description
                                });

                            // The crash breadcrumb is recorded with flush set to false before the
                            // overlap work is queued, so a later crash log can show that the
                            // request was made.
                            CadCommandGate.RecordCrashBreadcrumb(
                                "review-overlap-resolution-requested",
                                autofixSession,
                                "OnAutoFixItem.OverlapResolution",
                                message: "queued",
                                data: new Dictionary<string, object>
                                {
                                    ["issueId"] = issue.IssueId ?? string.Empty,
                                    ["flagId"] = issue.FlagId ?? string.Empty
                                },
                                flush: false);
                            // This variable is assigned inside the queued lambda. It is read only
                            // after the dispatch returns Executed, since a non-executed dispatch
                            // throws before the read.
                            AutofixExecutionResult overlapResult = null;
                            // The operation key joins a prefix, the session id and a shared
                            // counter. Interlocked.Increment returns the new value, so with
                            // session id "s1" and a counter at 6 the key is
                            // "review-autofix:overlap:s1:7". A null session contributes an empty
                            // id. The RequireQuiescence policy is passed to the gate along with
                            // the key.
                            var overlapDispatch = await CadCommandGate.EnqueueAsyncOperation(
                                autofixSession,
                                "review-autofix:overlap:" + (autofixSession?.Id ?? string.Empty) + ":" + Interlocked.Increment(ref _reviewCadWorkSequence),
                                async doc =>
                                {
                                    // The queued work does nothing and reports false when it is
                                    // handed no document, a different document, or a session that
                                    // is no longer current. This keeps the resolution from editing
                                    // a drawing other than the one the issue came from.
                                    if (doc == null ||
                                        doc != autofixSession.Document ||
                                        !CadCommandGate.IsSessionCurrent(autofixSession))
                                    {
                                        return false;
                                    }
                                    overlapResult = await InvokeOverlapResolution(
                                        issue,
                                        traceSessionId,
                                        autofixSession).ConfigureAwait(false);
                                    // Reports success to the gate only when
                                    // InvokeOverlapResolution produced a result object. The
                                    // outcome inside that result is judged separately, through the
                                    // trace values below.
                                    return overlapResult != null;
                                },
                                CancellationToken.None,
                                CadWorkPolicy.RequireQuiescence).ConfigureAwait(false);
                            // Any dispatch outcome other than Executed throws, so a skipped or
                            // cancelled overlap fix ends up in the catch block and is recorded as
                            // faulted.
                            if (overlapDispatch != CadWorkOutcome.Executed)
                            {
                                throw new InvalidOperationException(
                                    $"Overlap autofix CAD work was not executed: {overlapDispatch}.");
                            }
                            // Copies the overlap result into the trace values. A null result
                            // leaves the outcome, metadata and fault all null, and the finally
                            // block then completes the trace as "completed".
                            traceSessionOutcome = overlapResult?.Outcome;
                            traceSessionMetadata = overlapResult?.Metadata;
                            traceSessionFault = overlapResult?.Exception;
                        }
                        else if (issue.LotLineIssueType == "Node" || issue.LotLineIssueType == "Overhang")
                        {
                            // Node and Overhang issues share a single path: an AutoCAD command
                            // chosen by InvokeCommandForErrorType, run on the application thread
                            // under the captured session.
                            diagnosticOutcome = "TrimExtendCommandInvoked";
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem",
                                $"STEP 5A: Node issue detected - invoking AutoCAD command for geometric resolution", new Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["IssueType"] = issue.LotLineIssueType,
                                    ["Description"] = issue.Description,
                                    ["DescriptionLower"] = issue.Description?.ToLowerInvariant() ?? ""
                                });

                            var commandResult = await RunAsyncOperationOnApplicationThreadAsync(
                                () => InvokeCommandForErrorType(issue, traceSessionId),
                                "OnAutoFixItem.CommandResolution",
                                autofixSession).ConfigureAwait(false);

                            // Command return is evidence of AutoCAD command dispatch only. Keep
                            // command-loop labels out of fix truth; the next managed analysis and
                            // correlation pass decides whether the issue disappeared.
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "trim_extend_caller_resume",
                                "autofix_unwind",
                                commandResult: commandResult?.Outcome ?? "null_result",
                                exception: commandResult?.Exception,
                                metadata: new Dictionary<string, object>
                                {
                                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                                    ["issue_type"] = issue?.LotLineIssueType ?? string.Empty,
                                    ["command_result_null"] = commandResult == null,
                                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth),
                                    ["trim_extend_in_progress"] = _trimExtendAutofixInProgress
                                },
                                includeStackTrace: true);

                            // These copies are taken first so that the command's own outcome,
                            // metadata and exception reach the trace. The check that follows may
                            // replace the outcome and metadata.
                            traceSessionOutcome = commandResult?.Outcome;
                            traceSessionMetadata = commandResult?.Metadata;
                            traceSessionFault = commandResult?.Exception;
                            // A null result or a blank outcome counts as the command never being
                            // launched. The outcome and metadata are overwritten with
                            // trim_extend_not_launched and resolution_path=command_dispatch, while
                            // any fault copied above is kept.
                            if (commandResult == null || string.IsNullOrWhiteSpace(commandResult.Outcome))
                            {
                                diagnosticOutcome = "TrimExtendNotLaunched";
                                traceSessionOutcome = "trim_extend_not_launched";
                                traceSessionMetadata = new Dictionary<string, object>
                                {
                                    ["resolution_path"] = "command_dispatch"
                                };
                            }

                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", $"STEP 5A COMPLETE: Command invocation completed - returning early", new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId
                            });
                        }
                        else
                        {
                            // Issue types other than Overlap, Node and Overhang make no CAD change
                            // here. The trace is closed as no_specialized_handler with
                            // resolution_path=none.
                            diagnosticOutcome = "NoSpecializedHandler";
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", $"=== ISSUE RESOLUTION FLOW COMPLETED ===", new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["IssueType"] = issue.LotLineIssueType,
                                ["Description"] = issue.Description
                            });
                            traceSessionOutcome = "no_specialized_handler";
                            traceSessionMetadata = new Dictionary<string, object>
                            {
                                ["resolution_path"] = "none"
                            };
                        }
                    }
                    catch (Exception diagnosticEx)
                    {
                        // Records the fault for the finally block and logs it, then rethrows. The
                        // finally block still runs before the exception leaves the method, so it
                        // sees traceSessionFault and the "faulted" outcome.
                        diagnosticOutcome = "Faulted";
                        traceSessionFault = diagnosticEx;
                        traceSessionOutcome = "faulted";
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnAutoFixItem",
                            "Autofix diagnostic scope faulted",
                            diagnosticEx,
                            new Dictionary<string, object>
                            {
                                ["IssueId"] = issue?.IssueId ?? "null",
                                ["IssueType"] = issue?.LotLineIssueType ?? "null",
                                ["FlowId"] = flowId,
                                ["DiagnosticSequence"] = diagnosticSequence
                            });
                        throw;
                    }
                    finally
                    {
                        // Turns the trace outcome and fault into a session result. The Resolved,
                        // Faulted, Status, Outcome and NextIssue fields of that result drive the
                        // delta publish, the state updates and the follow-up below.
                        var sessionResult = CaptureAutofixSessionResult(issue, traceSessionOutcome, traceSessionFault);
                        if (sessionResult != null)
                        {
                            // The autofix_result delta is published only when the fix was
                            // resolved, faulted, or reported a status of "no_change" (compared
                            // case-insensitively). For any other status the delta is skipped, but
                            // the session state is still updated.
                            if (sessionResult.Resolved || sessionResult.Faulted || string.Equals(sessionResult.Status, "no_change", StringComparison.OrdinalIgnoreCase))
                            {
                                // The delta publish is queued as a background task rather than
                                // awaited, so the rest of the finalization does not wait for the
                                // web view to receive it.
                                QueueBackgroundTask(
                                    PublishReviewDeltaAsync(
                                        "autofix_result",
                                        new
                                        {
                                            status = sessionResult.Status,
                                            outcome = sessionResult.Outcome ?? string.Empty,
                                            reason = sessionResult.Reason ?? string.Empty,
                                            issueId = issue?.IssueId ?? string.Empty,
                                            lineId = issue?.LineId ?? string.Empty,
                                            flagId = issue?.FlagId ?? string.Empty,
                                            resolved = sessionResult.Resolved,
                                            nextIssueId = sessionResult.NextIssue?.IssueId ?? string.Empty,
                                            nextFlagId = sessionResult.NextIssue?.FlagId ?? string.Empty,
                                            nextLineId = sessionResult.NextIssue?.LineId ?? string.Empty,
                                            nextIssueType = sessionResult.NextIssue?.LotLineIssueType ?? string.Empty,
                                            error = traceSessionFault?.Message ?? string.Empty
                                        },
                                        traceSessionId),
                                    "AutofixResultDelta");
                            }

                            // Moves the session to "faulted" or "publishing" and records the next
                            // issue id, when one is known, for the UI.
                            UpdateAutofixSessionState(true, sessionResult.Faulted ? "faulted" : "publishing", issue?.IssueId, sessionResult.NextIssue?.IssueId, traceSessionId: traceSessionId, reason: sessionResult.Outcome);
                        }
                        // Commits the publish batch only if it was opened. The batch is awaited
                        // here, before the trace session is closed and before autofocus is
                        // scheduled.
                        if (autofixPublishBatchActive)
                        {
                            await EndAutofixPublishBatchAsync(nameof(OnAutoFixItem), traceSessionId).ConfigureAwait(false);
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "state_publish_batch_commit_returned",
                                "post_fix_ui",
                                commandResult: "returned",
                                metadata: new Dictionary<string, object>
                                {
                                    ["reason"] = nameof(OnAutoFixItem),
                                    ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                                },
                                includeStackTrace: true);
                        }

                        // Records the state going into the finalize tail: whether a fault is
                        // present, the trace outcome, and the next issue id.
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "autofix_finalize_tail_start",
                            "autofix",
                            commandResult: "finalizing",
                            metadata: new Dictionary<string, object>
                            {
                                ["has_trace_fault"] = traceSessionFault != null,
                                ["trace_outcome"] = traceSessionOutcome ?? string.Empty,
                                ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty
                            },
                            includeStackTrace: true);

                        // This int acts as a once-only flag for the completion action.
                        // Interlocked.Exchange sets it to 1 and returns the previous value. For
                        // example, the first call sees 0 and moves the session to idle, and any
                        // later call sees 1 and returns at once. This matters because the action
                        // can be reached both from the autofocus flush callback and from the fault
                        // path below.
                        var postFixCompletionInvoked = 0;
                        Action completePostFixFollowup = () =>
                        {
                            if (Interlocked.Exchange(ref postFixCompletionInvoked, 1) != 0)
                            {
                                return;
                            }

                            UpdateAutofixSessionState(false, "idle", null, sessionResult?.NextIssue?.IssueId, traceSessionId: traceSessionId, reason: sessionResult?.Outcome ?? traceSessionOutcome);
                        };

                        // The session is set to "focusing" here. It stays in that state until
                        // completePostFixFollowup moves it to "idle".
                        UpdateAutofixSessionState(true, "focusing", issue?.IssueId, sessionResult?.NextIssue?.IssueId, traceSessionId: traceSessionId, reason: sessionResult?.Outcome ?? traceSessionOutcome);

                        // Closes the trace session at most once, and only when a trace id exists.
                        // traceSessionCompleted is set right after the close.
                        if (!traceSessionCompleted && !string.IsNullOrWhiteSpace(traceSessionId))
                        {
                            // Runs ValidateAutofixPublishGateBoundary for this trace before the
                            // trace is closed. This happens after the publish batch has been ended
                            // above.
                            ValidateAutofixPublishGateBoundary(traceSessionId, nameof(OnAutoFixItem) + ".Finalize");
                            // A recorded fault closes the trace as faulted, with "faulted" as the
                            // default outcome. Otherwise the trace is completed, with "completed"
                            // as the default outcome when no branch set one.
                            if (traceSessionFault != null)
                            {
                                FaultAutofixTraceSession(
                                    traceSessionId,
                                    traceSessionFault,
                                    traceSessionOutcome ?? "faulted",
                                    traceSessionMetadata);
                            }
                            else
                            {
                                CompleteAutofixTraceSession(
                                    traceSessionId,
                                    traceSessionOutcome ?? "completed",
                                    traceSessionMetadata);
                            }
                            traceSessionCompleted = true;
                        }

                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "post_fix_followup_schedule_start",
                            "post_fix_ui",
                            commandResult: "scheduling",
                            metadata: new Dictionary<string, object>
                            {
                                ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                ["after_fix_end"] = true
                            },
                            includeStackTrace: true);

                        // Scheduling the follow-up is guarded so that a non-critical exception
                        // cannot leave the session stuck in "focusing". Critical exceptions, as
                        // judged by ExceptionHelper, are not caught and leave the finally block.
                        try
                        {
                            // When a trim/extend viewer refresh is still pending, the post-batch
                            // autofocus flush is handed to the refresh as a callback, so focusing
                            // waits for the refresh. Otherwise the autofocus flush is started
                            // directly.
                            if (HasPendingTrimExtendViewerRefresh())
                            {
                                FlushPendingTrimExtendViewerRefreshAfterBatchDeferred(
                                    traceSessionId,
                                    () => FlushPendingPostBatchAutofocus(
                                        nameof(OnAutoFixItem),
                                        traceSessionId,
                                        completePostFixFollowup));
                                RecordAutofixUiTraceEvent(
                                    traceSessionId,
                                    "post_fix_viewer_refresh_schedule_complete",
                                    "post_fix_ui",
                                    commandResult: "scheduled",
                                    metadata: new Dictionary<string, object>
                                    {
                                        ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                        ["after_fix_end"] = true,
                                        ["ownership"] = "viewer_refresh_fallback"
                                    },
                                    includeStackTrace: true);
                            }
                            else
                            {
                                // With no refresh pending, FlushPendingPostBatchAutofocus is
                                // called directly and is passed the same once-only completion
                                // action.
                                FlushPendingPostBatchAutofocus(
                                    nameof(OnAutoFixItem),
                                    traceSessionId,
                                    completePostFixFollowup);
                                RecordAutofixUiTraceEvent(
                                    traceSessionId,
                                    "post_fix_viewer_refresh_schedule_complete",
                                    "post_fix_ui",
                                    commandResult: "skipped",
                                    metadata: new Dictionary<string, object>
                                    {
                                        ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                        ["after_fix_end"] = true,
                                        ["reason"] = "no_managed_refresh_pending"
                                    },
                                    includeStackTrace: true);
                            }
                        }
                        catch (Exception postFixEx) when (!ExceptionHelper.IsCriticalException(postFixEx))
                        {
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "post_fix_viewer_refresh_schedule_fault",
                                "post_fix_ui",
                                commandResult: "faulted",
                                exception: postFixEx,
                                metadata: new Dictionary<string, object>
                                {
                                    ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                    ["after_fix_end"] = true
                                },
                                includeStackTrace: true);
                            // Calls the completion action directly so the session still returns to
                            // "idle" after a scheduling fault. If the action already ran, the
                            // once-only flag makes this call a no-op.
                            completePostFixFollowup();
                        }

                // Records that the post-fix follow-up has been scheduled. This happens after both
                // the normal path and the fault path above.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "post_fix_followup_schedule_complete",
                    "post_fix_ui",
                    commandResult: "scheduled",
                    metadata: new Dictionary<string, object>
                    {
                        ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                        ["after_fix_end"] = true
                    },
                    includeStackTrace: true);
                        // The diagnostic scope is disposed and then completed with the final
                        // diagnostic outcome. When the scope was never created, this step is
                        // skipped.
                        if (diagnosticScope != null)
                        {
                            diagnosticScope.Dispose();
                            CompleteAutofixDiagnosticScope(
                                nameof(OnAutoFixItem),
                                issue,
                                flowId,
                                diagnosticSequence,
                                diagnosticStopwatch,
                                diagnosticOutcome);
                        }
                    }

                }
                else
                {
                    // Queries the active issues twice for the count and the id list, so this log
                    // reflects the state at the moment of logging.
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnAutoFixItem", $"=== CANNOT FIND ISSUE TO RESOLVE ===", null, new Dictionary<string, object>
                    {
                        ["RequestedIssueId"] = desIssue?.IssueId ?? "null",
                        ["ActiveIssuesCount"] = _issueStateManager.GetActiveIssues().Count,
                        ["AllActiveIssueIds"] = string.Join(", ", _issueStateManager.GetActiveIssues().Select(i => i.IssueId))
                    });
                }
            }
            else
            {
                // Reached for any non-string input, including null. The error is only logged, and
                // no auto-fix state is changed.
                _logger.LogError("SimplifiedGradingReviewViewModel.OnAutoFixItem", $"=== INVALID ISSUE ID PROVIDED FOR RESOLUTION ===", null, new Dictionary<string, object>
                {
                    ["ProvidedObject"] = obj?.ToString() ?? "null",
                    ["ProvidedObjectType"] = obj?.GetType().Name ?? "null"
                });
            }
        }

        /// <summary>
        /// Updates the attribute status to valid for the specified issue and edge
        /// </summary>
        private void UpdateAttributeToValid(GradingElementPreparationStatus issue, EdgeWrapperBase edge)
        {
            // Marks the issue Valid on the given edge through UpdateAttributeStatus, passing a
            // fixed message and true as the last argument.
            UpdateAttributeStatus(issue, edge, ActionResultType.Valid, "Edge modification resolved issue", true);
        }

        /// <summary>
        /// Manually resolve an issue (called from Web UI checkbox)
        /// </summary>
        private void UpdateAttributeToNone(GradingElementPreparationStatus issue)
        {
            // A null issue is ignored, so nothing is looked up or updated.
            if (issue == null) return;

            // Find edge by LineId
            var outfall = _gradingLotLines
                .Cast<EdgeWrapperBase>()
                .FirstOrDefault(e => e.ObjectId.Handle.ToString() == issue.LineId);
            // The first search compares each grading lot line's handle string with the issue's
            // LineId. Only when that finds nothing is the broader FindGradingEdgeByIssueLineId
            // lookup used. Whatever edge results is passed on with ActionResultType.None and the
            // message "Manually resolved via web UI".
            if (outfall == null)
                outfall = FindGradingEdgeByIssueLineId(issue.LineId);

            // Update attribute and remove visual flag
            UpdateAttributeStatus(
                issue,
                outfall,
                ActionResultType.None,
                "Manually resolved via web UI",
                true);
        }
        #endregion
    }
}
