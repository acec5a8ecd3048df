/*
 * Adds the dismiss command to the grading review view model. It reads a JSON-serialized grading
 * issue, finds the matching entry among the issue state manager's active issues, and unfocuses it.
 * It then removes its flag from the CAD drawing and resolves it in the state manager. Only when
 * resolution succeeds does it reset the issue's attribute, start autofocus on the next issue if
 * that is enabled, and refresh the UI now or once the dispatcher is idle. Each stage writes both a
 * log entry and a forced trace event, so an interrupted dismiss can be located by the last event
 * that was recorded.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        #region command handlers

        /// <summary>
        /// Handles the dismiss command. Only a string payload is acted on; null or any other type
        /// ends in the invalid-payload branch without touching issue state. The method is async
        /// only because of the awaited CleanupFlag call, and every step before and after that call
        /// runs synchronously on the caller's context.
        /// </summary>
        private async Task OnDismissItem(object obj)
        {
            // The active session is captured only for the crash breadcrumb below; nothing later in
            // the method reads it.
            CadDocumentSession activeSession = CadCommandGate.GetActiveSession();
            // Pending autofocus work is cancelled before anything else, so that previously
            // scheduled focus work cannot move the focus while this dismiss is unfocusing and
            // removing the issue.
            CancelPendingAutofocusWork("OnDismissItem.Start", _activeAutofixTraceSessionId, true);
            // The breadcrumb snapshots the focus and message counters at the moment of the
            // request. Volatile.Read makes the snapshot take the latest written values rather than
            // a cached read.
            CadCommandGate.RecordCrashBreadcrumb(
                "review-dismiss-requested",
                activeSession,
                "review-dismiss",
                "requested",
                new Dictionary<string, object>
                {
                    ["payloadType"] = obj?.GetType().FullName ?? string.Empty,
                    ["focusedIssueId"] = _currentFocusedIssueId ?? string.Empty,
                    ["processType"] = _currentProcessType.ToString(),
                    ["autoFocusEnabled"] = _autoFocusEnabled,
                    ["reviewMessageSequence"] = Volatile.Read(ref _reviewMessageSequence),
                    ["reviewDispatchCount"] = Volatile.Read(ref _reviewEventDispatchCounter)
                });
            // The focus flow id ties together the focus-flow log lines and the operation log entry
            // below, so one dismiss can be followed across both logs.
            int focusFlowId = BeginFocusFlow("OnDismissItem");
            // The snapshot is built with no issue because the payload has not been parsed yet at
            // this point.
            LogFocusFlow(focusFlowId, "Dismiss.Start", "=== STARTING DISMISS ITEM OPERATION ===", BuildFocusFlowSnapshot(null, "Dismiss"));
            // Every trace event in this method passes a null first argument and force: true, and
            // uses the review_interaction category with a review_dismiss_ name prefix.
            RecordAutofixUiTraceEvent(
                null,
                "review_dismiss_requested",
                "review_interaction",
                details: new Dictionary<string, object>
                {
                    ["payload_type"] = obj?.GetType().FullName ?? "null"
                },
                outcome: "started",
                force: true);
            // The raw payload text is logged here as InputObjectValue, so the full JSON of the
            // requested issue appears in the log before any parsing happens.
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "=== STARTING RESOLVE ITEM OPERATION ===", new Dictionary<string, object>
            {
                ["FocusFlowId"] = focusFlowId,
                ["InputObjectType"] = obj?.GetType().Name ?? "null",
                ["InputObjectValue"] = obj?.ToString() ?? "null",
                ["CurrentFocusedIssueId"] = _currentFocusedIssueId ?? "none"
            });

            // The pattern match rejects null as well as non-string objects, so a null payload is
            // reported as invalid rather than as a missing issue.
            if (obj is string jsonString)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 1: Deserializing issue from JSON string", new Dictionary<string, object>
                {
                    ["JsonString"] = jsonString
                });

                // JsonConvert returns null for the JSON literal null, which the null-conditional
                // accesses below tolerate. Malformed JSON throws, and because nothing here catches
                // it, the exception faults the returned task and no later step runs.
                var desIssue = JsonConvert.DeserializeObject<GradingElementPreparationStatus>(jsonString);
                // The outcome is null_issue when deserialization yields no object; the lookup
                // below then finds nothing and the method ends in the not-found branch.
                RecordAutofixUiTraceEvent(
                    null,
                    "review_dismiss_issue_deserialized",
                    "review_interaction",
                    details: new Dictionary<string, object>
                    {
                        ["issue_id"] = desIssue?.IssueId ?? string.Empty,
                        ["line_id"] = desIssue?.LineId ?? string.Empty,
                        ["flag_id"] = desIssue?.FlagId ?? string.Empty,
                        ["issue_type"] = desIssue?.LotLineIssueType ?? string.Empty
                    },
                    outcome: desIssue != null ? "deserialized" : "null_issue",
                    force: true);
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 2: Deserialized issue details", new Dictionary<string, object>
                {
                    ["DeserializedIssueId"] = desIssue?.IssueId ?? "null",
                    ["DeserializedLineId"] = desIssue?.LineId ?? "null",
                    ["DeserializedFlagId"] = desIssue?.FlagId ?? "null",
                    ["DeserializedIssueType"] = desIssue?.LotLineIssueType ?? "null",
                    ["DeserializedDescription"] = desIssue?.Description ?? "null"
                });

                // The active issue list is read once and used for both lookups and the counts
                // logged next. The not-found branch later reads it again for its error entry.
                var activeIssues = _issueStateManager.GetActiveIssues();
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 3: Searching for issue in active issues", new Dictionary<string, object>
                {
                    ["SearchingForIssueId"] = desIssue?.IssueId ?? "null",
                    ["SearchingForLineId"] = desIssue?.LineId ?? "null",
                    ["SearchingForFlagId"] = desIssue?.FlagId ?? "null",
                    ["TotalActiveIssues"] = activeIssues.Count
                });

                // Find the issue by matching line & flag (and type) first, falling back to issue ID when metadata is missing.
                var issue = desIssue == null ? null : activeIssues.FirstOrDefault(i =>
                    i.LineId == desIssue.LineId &&
                        i.FlagId == desIssue.FlagId &&
                        i.LotLineIssueType == desIssue.LotLineIssueType);

                // The IssueId fallback covers a payload whose line, flag or type does not match
                // any active issue. For example, a payload with the right IssueId but a null
                // FlagId fails the composite match against an issue that has a FlagId, and is then
                // found here.
                if (issue == null && desIssue != null)
                {
                    // FirstOrDefault returns the earliest match in list order. If the payload's
                    // IssueId is null, this matches the first active issue whose IssueId is also
                    // null.
                    issue = activeIssues.FirstOrDefault(i => i.IssueId == desIssue.IssueId);
                }

                // Here the outcome resolved means only that a matching issue was found; state
                // resolution happens later and is traced separately.
                RecordAutofixUiTraceEvent(
                    null,
                    "review_dismiss_issue_lookup",
                    "review_interaction",
                    details: new Dictionary<string, object>
                    {
                        ["requested_issue_id"] = desIssue?.IssueId ?? string.Empty,
                        ["requested_line_id"] = desIssue?.LineId ?? string.Empty,
                        ["requested_flag_id"] = desIssue?.FlagId ?? string.Empty,
                        ["requested_issue_type"] = desIssue?.LotLineIssueType ?? string.Empty,
                        ["active_issue_count"] = activeIssues.Count
                    },
                    outcome: issue != null ? "resolved" : "issue_not_found",
                    force: true);

                if (issue != null)
                {
                    // The code does not branch on issue type. Every matched issue follows this one
                    // path of unfocus, flag cleanup and state resolution, whatever its
                    // LotLineIssueType is.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 5C: Non-node/non-overlap issue detected - clearing flag and removing from UI", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["Description"] = issue.Description
                    });

                    // Step 6: Check if this issue is currently focused before cleanup
                    bool wasCurrentlyFocused = IsFocusedOnIssue(issue);

                    // wasCurrentlyFocused is read before the unfocus and cleanup steps change the
                    // focus state. Within this method it feeds only log entries and trace details.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 6: Checking if issue was currently focused before cleanup", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["FlagId"] = issue.FlagId,
                        ["WasCurrentlyFocused"] = wasCurrentlyFocused
                    });

                    // Step 6.5: UNFOCUS THE ISSUE FIRST (while flag still exists)
                    if (_autoFocusEnabled || IsFocusedOnIssue(issue))
                    {
                        // Unfocus runs whenever autofocus is enabled, even if this issue is not
                        // the one focused, and otherwise only when IsFocusedOnIssue is true when
                        // re-checked here.
                        UnfocusElement("OnDismissItem.BeforeFlagCleanup", issue.IssueId);
                    }

                    // The outcome is completed whether or not UnfocusElement was actually called
                    // above.
                    RecordAutofixUiTraceEvent(
                        null,
                        "review_dismiss_unfocus_complete",
                        "review_interaction",
                        details: new Dictionary<string, object>
                        {
                            ["issue_id"] = issue.IssueId ?? string.Empty,
                            ["flag_id"] = issue.FlagId ?? string.Empty,
                            ["was_currently_focused"] = wasCurrentlyFocused
                        },
                        outcome: "completed",
                        force: true);

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 7: Cleaning up flag from AutoCAD viewer", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["FlagId"] = issue.FlagId
                    });

                    RecordAutofixUiTraceEvent(
                        null,
                        "review_dismiss_cleanup_start",
                        "review_interaction",
                        details: new Dictionary<string, object>
                        {
                            ["issue_id"] = issue.IssueId ?? string.Empty,
                            ["flag_id"] = issue.FlagId ?? string.Empty
                        },
                        outcome: "started",
                        force: true);
                    // The flag is removed using the stored issue's FlagId and the current trace
                    // session id. A false result does not stop the method: state resolution below
                    // still runs, so an issue can be resolved while its flag remains in the
                    // drawing.
                    bool flagCleanedUp = await CleanupFlag(issue.FlagId, _activeAutofixTraceSessionId, issue, false);
                    RecordAutofixUiTraceEvent(
                        null,
                        "review_dismiss_cleanup_complete",
                        "review_interaction",
                        details: new Dictionary<string, object>
                        {
                            ["issue_id"] = issue.IssueId ?? string.Empty,
                            ["flag_id"] = issue.FlagId ?? string.Empty
                        },
                        outcome: flagCleanedUp ? "completed" : "not_removed",
                        force: true);
                    // The cleanup result is recorded here and again in the final success summary.
                    // It is not used to decide anything.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 8: Flag cleanup result", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["FlagId"] = issue.FlagId,
                        ["FlagCleanedUp"] = flagCleanedUp
                    });

                    // Step 9: Resolve in state manager
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 9: Resolving issue in state manager", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["LineId"] = issue.LineId,
                        ["FlagId"] = issue.FlagId,
                        ["IssueType"] = issue.LotLineIssueType
                    });

                    // The start and complete trace events around ResolveIssue bracket the state
                    // change, so a missing complete event shows that ResolveIssue itself threw.
                    RecordAutofixUiTraceEvent(
                        null,
                        "review_dismiss_state_resolve_start",
                        "review_interaction",
                        details: new Dictionary<string, object>
                        {
                            ["issue_id"] = issue.IssueId ?? string.Empty,
                            ["line_id"] = issue.LineId ?? string.Empty,
                            ["flag_id"] = issue.FlagId ?? string.Empty,
                            ["issue_type"] = issue.LotLineIssueType ?? string.Empty
                        },
                        outcome: "started",
                        force: true);
                    // Resolution is keyed by line, flag and issue type, not by IssueId. An issue
                    // found through the IssueId fallback is therefore resolved using its own
                    // stored line, flag and type, not the payload's. The reason text is passed
                    // along with the request.
                    bool resolved = _issueStateManager.ResolveIssue(
                        issue.LineId,
                        issue.FlagId,
                        issue.LotLineIssueType,
                        "Manually resolved - flag cleared and issue removed");
                    // The outcome is not_resolved when the state manager reports false.
                    RecordAutofixUiTraceEvent(
                        null,
                        "review_dismiss_state_resolve_complete",
                        "review_interaction",
                        details: new Dictionary<string, object>
                        {
                            ["issue_id"] = issue.IssueId ?? string.Empty,
                            ["line_id"] = issue.LineId ?? string.Empty,
                            ["flag_id"] = issue.FlagId ?? string.Empty,
                            ["issue_type"] = issue.LotLineIssueType ?? string.Empty
                        },
                        outcome: resolved ? "resolved" : "not_resolved",
                        force: true);

                    // This resolved flag decides the rest of the flow: the attribute update,
                    // autofocus and UI refresh happen only when it is true.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 10: State manager resolution result", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["Resolved"] = resolved
                    });

                    // When resolution fails, none of the follow-up steps run. The flag may already
                    // be gone from the drawing while the issue list stays unrefreshed.
                    if (resolved)
                    {
                        // Step 11: Update attribute status to "None" for this remediated issue
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 11: Updating attribute status to None for dismissed issue", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["LineId"] = issue.LineId
                        });

                        // The attribute reset comes after a successful resolve, so a failed
                        // resolve leaves the issue's attribute as it was.
                        UpdateAttributeToNone(issue);
                        // The outcome is always completed once UpdateAttributeToNone returns; any
                        // exception it throws ends the method before this event is recorded.
                        RecordAutofixUiTraceEvent(
                            null,
                            "review_dismiss_attribute_update_complete",
                            "review_interaction",
                            details: new Dictionary<string, object>
                            {
                                ["issue_id"] = issue.IssueId ?? string.Empty,
                                ["line_id"] = issue.LineId ?? string.Empty,
                                ["flag_id"] = issue.FlagId ?? string.Empty
                            },
                            outcome: "completed",
                            force: true);

                        // Step 13: Refresh UI
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 13: Refreshing UI", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["Disposed"] = _disposed
                        });

                        // Step 14: Trigger autofocus to next issue if autofocus is enabled
                        if (_autoFocusEnabled)
                        {
                            // The autofocus trigger depends only on _autoFocusEnabled.
                            // wasCurrentlyFocused is included here for the log only.
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "STEP 14: Triggering autofocus to next issue after dismiss", new Dictionary<string, object>
                            {
                                ["ResolvedIssueId"] = issue.IssueId,
                                ["WasCurrentlyFocused"] = wasCurrentlyFocused,
                                ["AutoFocusEnabled"] = _autoFocusEnabled
                            });

                            // The dismissed issue decides whether the follow-up autofocus may also
                            // schedule a CAD zoom; the negated value is passed as scheduleCadZoom.
                            bool suppressCadZoom = ShouldSuppressPostDismissCadZoom(issue);
                            // Autofocus is triggered with the dismissed issue's id. It runs before
                            // the disposed check below, so it is requested even when the UI
                            // refresh is then skipped.
                            TriggerAutofixChainAutofocus(issue.IssueId, scheduleCadZoom: !suppressCadZoom);
                            RecordAutofixUiTraceEvent(
                                null,
                                "review_dismiss_autofocus_triggered",
                                "review_interaction",
                                details: new Dictionary<string, object>
                                {
                                    ["issue_id"] = issue.IssueId ?? string.Empty,
                                    ["was_currently_focused"] = wasCurrentlyFocused,
                                    ["cad_zoom_suppressed"] = suppressCadZoom
                                },
                                outcome: "triggered",
                                force: true);
                        }

                        // The refresh is skipped once the view model is disposed. The attribute
                        // update and autofocus trigger above have already run by then.
                        if (!_disposed)
                        {
                            // The choice between a deferred and an immediate refresh is made per
                            // dismiss. Both paths record the same trace event name, with the
                            // outcome telling them apart.
                            if (ShouldDeferDismissRefreshToDispatcherIdle())
                            {
                                // The deferred outcome is recorded before the refresh is queued,
                                // so the trace shows the request even if the idle callback never
                                // runs.
                                RecordAutofixUiTraceEvent(
                                    null,
                                    "review_dismiss_refresh_requested",
                                    "review_interaction",
                                    details: new Dictionary<string, object>
                                    {
                                        ["issue_id"] = issue.IssueId ?? string.Empty,
                                        ["process_type"] = _currentProcessType.ToString()
                                    },
                                    outcome: "deferred_to_dispatcher_idle",
                                    force: true);
                                // Defer dismiss-driven refresh until
                                // dispatcher input priority has drained.
                                RefreshUIWhenDispatcherIdle(
                                    "Issue resolved - flag cleared and removed from UI",
                                    "OnDismissItem");
                            }
                            else
                            {
                                // The immediate outcome is recorded just before the synchronous
                                // refresh call.
                                RecordAutofixUiTraceEvent(
                                    null,
                                    "review_dismiss_refresh_requested",
                                    "review_interaction",
                                    details: new Dictionary<string, object>
                                    {
                                        ["issue_id"] = issue.IssueId ?? string.Empty,
                                        ["process_type"] = _currentProcessType.ToString()
                                    },
                                    outcome: "immediate",
                                    force: true);
                                // The refresh runs inline on the current call, using the same
                                // reason text as the deferred path.
                                RefreshUI("Issue resolved - flag cleared and removed from UI");
                            }
                        }

                        // The summary entry collects in one place the cleanup and focus values
                        // gathered in the earlier steps.
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "=== NON-NODE/NON-OVERLAP ISSUE RESOLUTION COMPLETED SUCCESSFULLY ===", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["FlagCleanedUp"] = flagCleanedUp,
                            ["WasCurrentlyFocused"] = wasCurrentlyFocused,
                            ["AutoFocusTriggered"] = wasCurrentlyFocused && _autoFocusEnabled
                        });
                        // review_dismiss_complete is the final trace event of every path through
                        // this method. Its outcome (completed, state_resolution_failed,
                        // issue_not_found or invalid_payload) tells the paths apart.
                        RecordAutofixUiTraceEvent(
                            null,
                            "review_dismiss_complete",
                            "review_interaction",
                            details: new Dictionary<string, object>
                            {
                                ["issue_id"] = issue.IssueId ?? string.Empty,
                                ["flag_id"] = issue.FlagId ?? string.Empty,
                                ["issue_type"] = issue.LotLineIssueType ?? string.Empty,
                                ["autofocus_enabled"] = _autoFocusEnabled
                            },
                            outcome: "completed",
                            force: true);
                    }
                    else
                    {
                        // On failed resolution the flag cleanup and unfocus above have already
                        // run, and this event reports only the state outcome.
                        RecordAutofixUiTraceEvent(
                            null,
                            "review_dismiss_complete",
                            "review_interaction",
                            details: new Dictionary<string, object>
                            {
                                ["issue_id"] = issue.IssueId ?? string.Empty,
                                ["flag_id"] = issue.FlagId ?? string.Empty,
                                ["issue_type"] = issue.LotLineIssueType ?? string.Empty
                            },
                            outcome: "state_resolution_failed",
                            force: true);
                        // The error is logged with a null exception argument, because this path
                        // handles a false return from ResolveIssue rather than a thrown exception.
                        _logger.LogError("SimplifiedGradingReviewViewModel.OnDismissItem", "=== FAILED TO RESOLVE NON-NODE/NON-OVERLAP ISSUE IN STATE MANAGER ===", null, new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["LineId"] = issue.LineId,
                            ["IssueType"] = issue.LotLineIssueType
                        });
                    }

                    // This closing entry is written for both resolved and unresolved issues, after
                    // either branch above.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem", "=== ISSUE RESOLUTION FLOW COMPLETED ===", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["Description"] = issue.Description
                    });
                }
                else
                {
                    // This branch is also reached when deserialization produced null, in which
                    // case all the requested fields are empty strings.
                    RecordAutofixUiTraceEvent(
                        null,
                        "review_dismiss_complete",
                        "review_interaction",
                        details: new Dictionary<string, object>
                        {
                            ["requested_issue_id"] = desIssue?.IssueId ?? string.Empty,
                            ["requested_flag_id"] = desIssue?.FlagId ?? string.Empty,
                            ["requested_issue_type"] = desIssue?.LotLineIssueType ?? string.Empty
                        },
                        outcome: "issue_not_found",
                        force: true);
                    // Issue not found in state storage - may have already been processed
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnDismissItem", "=== CANNOT FIND ISSUE TO RESOLVE ===", null, new Dictionary<string, object>
                    {
                        ["RequestedIssueId"] = desIssue?.IssueId ?? "null",
                        ["ActiveIssuesCount"] = _issueStateManager.GetActiveIssues().Count,
                        ["AllActiveIssueIds"] = string.Join(", ", _issueStateManager.GetActiveIssues().Select(i => i.IssueId))
                    });
                }
            }
            else
            {
                // Non-string payloads, including null, end here with only a trace event and an
                // error log; no issue state, focus or flag is changed.
                RecordAutofixUiTraceEvent(
                    null,
                    "review_dismiss_complete",
                    "review_interaction",
                    details: new Dictionary<string, object>
                    {
                        ["payload_type"] = obj?.GetType().FullName ?? "null"
                    },
                    outcome: "invalid_payload",
                    force: true);
                // The provided object's text and type are logged so that the rejected payload can
                // be seen in the log.
                _logger.LogError("SimplifiedGradingReviewViewModel.OnDismissItem", "=== INVALID ISSUE ID PROVIDED FOR RESOLUTION ===", null, new Dictionary<string, object>
                {
                    ["ProvidedObject"] = obj?.ToString() ?? "null",
                    ["ProvidedObjectType"] = obj?.GetType().Name ?? "null"
                });
            }
        }

        #endregion command handlers
    }
}
