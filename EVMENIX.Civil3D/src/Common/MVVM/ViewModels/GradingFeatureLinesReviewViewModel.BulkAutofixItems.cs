/*
 * Runs the review panel's bulk actions and per-item auto-fix bookkeeping. Dismiss-all clears every
 * managed CAD flag through the serialized flag-cleanup path before it empties the issue state and
 * refreshes the UI. The bulk auto-fix helpers build a candidate or a trim/extend request per
 * issue, apply trim/extend results, and run the overlap resolver. They write each outcome into
 * `_issueStateManager` and add `(IssueId, FlagId)` pairs to a caller-owned flag-cleanup list.
 * Every per-item result then goes through `RecordBulkAutofixItem`, which updates the shared
 * progress tracker, emits a trace event and may publish a throttled progress delta.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services.Autofix;
using EVMENIX.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Exceptions are caught and logged, not rethrown, so an awaiting caller always sees normal
        /// completion. If flag cleanup fails, the issue state and UI are left as they were.
        /// </summary>
        private async Task OnDismissAllItems(object obj)
        {
            // The session is captured before any await, so both breadcrumbs and the flag cleanup
            // use this one session.
            CadDocumentSession dismissSession = CadCommandGate.GetActiveSession();
            CancelPendingAutofocusWork("OnDismissAllItems.Start", null, true);
            // `Volatile.Read` gives a fresh read of counters that other threads may update while
            // this snapshot is taken.
            CadCommandGate.RecordCrashBreadcrumb(
                "review-dismiss-all-requested",
                dismissSession,
                "review-dismiss-all",
                "requested",
                new Dictionary<string, object>
                {
                    ["payloadType"] = obj?.GetType().FullName ?? string.Empty,
                    ["activeIssueCount"] = _issueStateManager.GetActiveIssues().Count,
                    ["processType"] = _currentProcessType.ToString(),
                    ["autoFocusEnabled"] = _autoFocusEnabled,
                    ["reviewMessageSequence"] = Volatile.Read(ref _reviewMessageSequence),
                    ["reviewDispatchCount"] = Volatile.Read(ref _reviewEventDispatchCounter)
                });
            RecordAutofixUiTraceEvent(
                null,
                "review_dismiss_all_requested",
                "review_interaction",
                status: "started",
                includeResourceSnapshot: true);
            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.OnDismissAllItems",
                "=== STARTING DISMISS ALL ISSUES OPERATION ===",
                new Dictionary<string, object>
                {
                    ["InputObjectType"] = obj?.GetType().Name ?? "null",
                    ["InputObjectValue"] = obj?.ToString() ?? "null"
                });

            try
            {
                // This count is taken once and is what every later log, breadcrumb and trace
                // reports, even if state changes during the await.
                var activeIssues = _issueStateManager.GetActiveIssues();
                var issueCount = activeIssues.Count;

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "STEP 1: Found active issues to dismiss",
                    new Dictionary<string, object>
                    {
                        ["ActiveIssuesCount"] = issueCount,
                        ["IssueIds"] = string.Join(", ", activeIssues.Select(i => i.IssueId))
                    });

                // The early return skips unfocus, flag cleanup and the completion trace event, so
                // the started trace event has no matching completed or faulted event.
                if (issueCount == 0)
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnDismissAllItems",
                        "No active issues to dismiss",
                        new Dictionary<string, object> { ["ActiveIssuesCount"] = 0 });
                    return;
                }

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "STEP 2: Clearing review focus before flag cleanup",
                    new Dictionary<string, object>
                    {
                        ["FlagCount"] = issueCount,
                        ["WasCurrentlyFocused"] = _isHighlighted || !string.IsNullOrEmpty(_currentFocusedIssueId)
                    });

                // Focus is cleared synchronously before the flag cleanup starts, so unfocus never
                // runs after the flags are erased.
                UnfocusElement("OnDismissAllItems.BeforeFlagCleanup");

                // The lambda runs inside the serialized cleanup. Its exception is how an
                // incomplete erase is reported: if it surfaces here, control jumps to the catch
                // and `ClearAllIssues` is never reached. Because of `ConfigureAwait(false)`, the
                // code after this await may resume on a thread-pool thread rather than the calling
                // one.
                var cleanedFlagCount = await RunSerializedFlagCleanupAsync(
                    () =>
                    {
                        // The returned count comes from the document's flags, so it can differ
                        // from `issueCount`. The breadcrumb below records both numbers.
                        if (!_flagManager.TryClearAllFlagsInline(out var clearedDocumentFlagCount))
                        {
                            throw new InvalidOperationException("Bulk flag cleanup did not erase all managed CAD flags.");
                        }

                        return clearedDocumentFlagCount;
                    },
                    "ClearAllFlags",
                    null,
                    new Dictionary<string, object>
                    {
                        ["flag_count"] = issueCount,
                        ["cleanup_path"] = "dismiss_all_cad_gate"
                    },
                    dismissSession).ConfigureAwait(false);
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-dismiss-all-cad-cleanup-completed",
                    dismissSession,
                    "review-dismiss-all",
                    "completed",
                    new Dictionary<string, object>
                    {
                        ["clearedFlagCount"] = cleanedFlagCount,
                        ["activeIssueCount"] = issueCount
                    });

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "STEP 3: Clearing all issues from state manager",
                    new Dictionary<string, object> { ["IssueCount"] = issueCount });

                // Issue state is cleared only after the CAD flags are confirmed gone. Doing this
                // first would drop issues whose flags might still remain in the drawing.
                _issueStateManager.ClearAllIssues();

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "STEP 4: Refreshing UI",
                    new Dictionary<string, object> { ["Disposed"] = _disposed });

                // The view model may have been disposed while the cleanup was awaited. In that
                // case the refresh is skipped, but the state clear above has already happened.
                if (!_disposed)
                {
                    RefreshUI("All issues dismissed - flags cleared and removed from UI");
                }

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "=== DISMISS ALL ISSUES OPERATION COMPLETED SUCCESSFULLY ===",
                    new Dictionary<string, object>
                    {
                        ["DismissedIssuesCount"] = issueCount,
                        ["FlagsCleared"] = true,
                        ["IssuesCleared"] = true
                    });

                RecordAutofixUiTraceEvent(
                    null,
                    "review_dismiss_all_complete",
                    "review_interaction",
                    status: "completed",
                    customProperties: new Dictionary<string, object>
                    {
                        ["dismissed_issue_count"] = issueCount
                    },
                    includeResourceSnapshot: true);
            }
            catch (Exception ex)
            {
                // The fault event is recorded before the error log and mirrors the started and
                // completed events, so every run that reaches the try ends in exactly one of
                // completed or faulted.
                RecordAutofixUiTraceEvent(
                    null,
                    "review_dismiss_all_fault",
                    "review_interaction",
                    null,
                    "faulted",
                    ex,
                    null,
                    true);
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "=== FAILED TO DISMISS ALL ISSUES ===",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["InputObject"] = obj?.ToString() ?? "null"
                    });
            }
        }

        /// <summary>
        /// Builds a normalised candidate from a review-panel issue for the bulk auto-fix path.
        /// </summary>
        private BulkAutofixCandidate BuildBulkAutofixCandidate(GradingElementPreparationStatus issue, CadDocumentSession session)
        {
            var edge = FindGradingEdgeByIssueLineId(issue?.LineId);
            // Block/xref status starts false, and stays false when no grading edge matches the
            // issue's line id.
            bool isBlockOrXref = false;
            if (edge != null)
            {
                isBlockOrXref = edge.IsGeometryFromBlockInsert;
                // Live working surface links can present as native Polyline rather than
                // BlockReference, so the edge's source ObjectId is also checked for
                // Xref definition membership.
                try
                {
                    Database db = session?.Document?.Database;
                    // The xref lookup runs only when the edge flag did not already decide the
                    // question, a database is reachable, and the source `ObjectId` is valid and
                    // not erased.
                    if (!isBlockOrXref && db is not null &&
                        edge.ObjectId.IsValid &&
                        !edge.ObjectId.IsErased)
                    {
                        isBlockOrXref = BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(
                            edge.ObjectId,
                            db);
                    }
                }
                catch (Exception xrefEx) when (!ExceptionHelper.IsCriticalException(xrefEx))
                {
                }
            }

            return new BulkAutofixCandidate
            {
                IssueId = issue.IssueId,
                LineId = issue.LineId,
                FlagId = issue.FlagId,
                LotLineIssueType = issue.LotLineIssueType,
                Description = issue.Description,
                GradingErrorType = issue.GradingErrorType ?? GradingErrorType.Unknown,
                FlaggedHangDistance = TryGetFlaggedHangDistance(issue),
                IsBlockOrXrefGeometry = isBlockOrXref
            };
        }

        /// <summary>
        /// The issue is looked up by line id, flag id and issue type, not by `IssueId`. A null
        /// issue, a missing state, or any non-Active status returns false.
        /// </summary>
        private bool IsIssueStillActive(GradingElementPreparationStatus issue)
        {
            if (issue == null) return false;
            var state = _issueStateManager.GetIssue(issue.LineId, issue.FlagId, issue.LotLineIssueType);
            return state != null && state.Status == IssueStateManager.IssueStatus.Active;
        }

        /// <summary>
        /// Builds the trim/extend request for an issue, or records why it must be skipped.
        /// Does NOT touch issue state, flags, or the UI.
        /// </summary>
        private BulkTrimExtendRequest BuildBulkTrimExtendRequest(GradingElementPreparationStatus issue, string command)
        {
            var edge = FindGradingEdgeByIssueLineId(issue?.LineId);
            // The request is returned even when it cannot be run; callers must check `SkipReason`
            // before using `CurveIds`. `DescriptionLower` is precomputed once per request.
            var request = new BulkTrimExtendRequest
            {
                Issue = issue,
                Command = command,
                AssociatedEdge = edge,
                DescriptionLower = (issue?.Description ?? string.Empty).ToLowerInvariant()
            };

            var curveIds = ExtractCurveIdsFromIssue(issue);
            if (curveIds == null)
            {
                request.SkipReason = "curve_extraction_failed";
                return request;
            }
            // Exactly two curves are required. For example, an issue yielding three ids returns
            // with `invalid_curve_count`, leaving `CurveIds` and the hang reference unset.
            if (curveIds.Count != 2)
            {
                request.SkipReason = "invalid_curve_count";
                return request;
            }

            // The hang reference and the original hang distance are resolved only after the curve
            // count passes. Skipped requests never pay for that lookup.
            request.HangNodeReferenceWcs =
                TryResolveHangNodeReferenceWcs(issue, edge, out var originalHangDistance);
            request.OriginalHangDistance = originalHangDistance;
            request.CurveIds = curveIds;
            return request;
        }

        /// <summary>
        /// Applies a bulk trim/extend result to issue state, queues flag cleanup on
        /// success and records the item outcome.
        /// </summary>
        private void ApplyBulkTrimExtendResult(
            BulkTrimExtendItemResult result,
            string traceSessionId,
            BulkAutofixProgressTracker tracker,
            List<(string IssueId, string FlagId)> flagCleanupTargets)
        {
            // There are three branches: resolved, skipped, and anything else, which is treated as
            // failed. Every branch ends in exactly one `RecordBulkAutofixItem` call, so the
            // tracker counts each item once.
            var issue = result.Issue;
            BulkAutofixItemOutcome bulkOutcome;
            if (result.Resolved)
            {
                _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Success", true);
                if (result.AssociatedEdge != null)
                {
                    UpdateAttributeToValid(issue, result.AssociatedEdge);
                }

                // The label is chosen by a case-insensitive search for "overhang" in the
                // description. For example, "Overhang at node" gives "Curve shortening"; any
                // description without that word, or a null one, gives "Curve extension".
                var resolveMsg = (issue.Description ?? string.Empty).ToLowerInvariant().Contains("overhang")
                    ? "Curve shortening"
                    : "Curve extension";
                // The flag is queued for removal only if the state actually moved to resolved. If
                // the issue was already resolved elsewhere, its flag is not queued twice.
                if (TryResolveIssueInState(issue, resolveMsg))
                {
                    flagCleanupTargets.Add((issue.IssueId, issue.FlagId));
                }

                bulkOutcome = BulkAutofixItemOutcome.Resolved;
            }
            else if (string.Equals(result.Outcome, "skipped", StringComparison.Ordinal))
            {
                // An `already_resolved` skip leaves the command status untouched, so an earlier
                // success is not overwritten with an Error. Every other skip reason is written as
                // an Error with a readable message.
                if (!string.Equals(result.Reason, "already_resolved", StringComparison.Ordinal))
                {
                    _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error", false,
                        BulkAutofixSkipMessage(result.Reason, null));
                }

                bulkOutcome = BulkAutofixItemOutcome.Skipped;
            }
            else
            {
                _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error", false,
                    BulkAutofixFailureMessage(result));
                bulkOutcome = BulkAutofixItemOutcome.Failed;
            }

            RecordBulkAutofixItem(tracker, traceSessionId, issue, BulkAutofixKind.TrimExtend, bulkOutcome,
                $"{result.Outcome}:{result.Reason ?? string.Empty}",
                result.Exception,
                new Dictionary<string, object>
                {
                    ["command"] = result.Command ?? string.Empty,
                    ["command_succeeded"] = result.CommandSucceeded,
                    ["ends_matched"] = result.EndsMatched,
                    ["duration_ms"] = result.DurationMs
                });
        }

        private async Task ResolveOverlapForBulkAsync(
            GradingElementPreparationStatus issue,
            CadDocumentSession session,
            string traceSessionId,
            BulkAutofixProgressTracker tracker,
            List<(string IssueId, string FlagId)> flagCleanupTargets)
        {
            // The issue is re-checked because an earlier item in the same batch may already have
            // resolved it, for example through the sibling-row resolution below.
            if (!IsIssueStillActive(issue))
            {
                RecordBulkAutofixItem(tracker, traceSessionId, issue, BulkAutofixKind.Overlap,
                    BulkAutofixItemOutcome.Skipped, "already_resolved");
                return;
            }

            global::Dtos.OverlapSegmentDto pairDto;
            EdgeWrapperBase otherEdgeInPair;
            // The pair and its other edge are captured before the resolver runs, because a
            // successful fix erases an edge. The bool result is ignored; whatever the outputs hold
            // is passed on to `ResolveOverlapSiblingRows`.
            TryCaptureOverlapPair(issue, out pairDto, out otherEdgeInPair);

            global::Resolvers.OverlapIssueResolver.OverlapResolutionResult result;
            try
            {
                result = await global::Resolvers.OverlapIssueResolver.TryResolveOverlapIssue(
                    issue,
                    _gradingLotLines,
                    _issueStateManager,
                    RemoveEdgeFromCollection,
                    session);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                var exMsg = $"Auto-fix error: {ex.Message}";
                _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType,
                    "Error", false, exMsg);
                RecordBulkAutofixItem(tracker, traceSessionId, issue, BulkAutofixKind.Overlap,
                    BulkAutofixItemOutcome.Failed, "faulted", ex);
                return;
            }

            // Success alone is not enough: the edge must also have been erased. A successful
            // result without an erased edge falls into the failure branch.
            if (result?.Success == true && result.EdgeErased)
            {
                var stateResolved = _issueStateManager.ResolveIssue(
                    issue.LineId, issue.FlagId, issue.LotLineIssueType, "Resolved by overlap auto-fix (edge removed)");
                if (stateResolved)
                {
                    flagCleanupTargets.Add((issue.IssueId, issue.FlagId));
                }

                // Sibling rows are resolved even when this row's state update failed, and their
                // flags go into the same cleanup list.
                var siblingResolved = ResolveOverlapSiblingRows(pairDto, otherEdgeInPair, flagCleanupTargets);

                RecordBulkAutofixItem(tracker, traceSessionId, issue, BulkAutofixKind.Overlap,
                    stateResolved ? BulkAutofixItemOutcome.Resolved : BulkAutofixItemOutcome.Failed,
                    stateResolved ? "resolved" : "state_not_resolved",
                    extra: new Dictionary<string, object>
                    {
                        ["operation_type"] = result.OperationType ?? string.Empty,
                        ["sibling_rows_resolved"] = siblingResolved
                    });
            }
            else
            {
                // The message is chosen in order: erase error, then resolver error, then fixed
                // text. A null result falls through to the fixed text.
                var msg = result?.EdgeEraseError ?? result?.ErrorMessage ?? "Overlap resolution failed";
                _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error", false, msg);
                RecordBulkAutofixItem(tracker, traceSessionId, issue, BulkAutofixKind.Overlap,
                    BulkAutofixItemOutcome.Failed, "resolver_returned_failure",
                    extra: new Dictionary<string, object>
                    {
                        ["operation_type"] = result?.OperationType ?? string.Empty,
                        ["error"] = msg
                    });
            }
        }

        /// <summary>Emits the per-item trace event and folds the outcome into the tracker.</summary>
        private void RecordBulkAutofixItem(
            BulkAutofixProgressTracker tracker,
            string traceSessionId,
            GradingElementPreparationStatus issue,
            BulkAutofixKind kind,
            BulkAutofixItemOutcome outcome,
            string reason,
            Exception exception = null,
            Dictionary<string, object> extra = null)
        {
            // The tracker is updated first, so the `completed` and `total` values in this item's
            // trace event already include it.
            tracker.Record(outcome);

            var data = new Dictionary<string, object>
            {
                ["issue_id"] = issue?.IssueId ?? string.Empty,
                ["line_id"] = issue?.LineId ?? string.Empty,
                ["flag_id"] = issue?.FlagId ?? string.Empty,
                ["issue_type"] = issue?.LotLineIssueType ?? string.Empty,
                ["kind"] = kind.ToString(),
                ["reason"] = reason ?? string.Empty,
                ["completed"] = tracker.Completed,
                ["total"] = tracker.Total
            };
            if (extra != null)
            {
                // Extra entries overwrite base keys of the same name, so callers can replace
                // fields such as `reason`.
                foreach (var kvp in extra) data[kvp.Key] = kvp.Value;
            }

            RecordAutofixTraceEvent(
                traceSessionId,
                "bulk_item_complete",
                "bulk_autofix",
                status: outcome.ToString().ToLowerInvariant(),
                exception: exception,
                customProperties: data);
            // This is a non-forced publish, so the tracker's throttle may drop it. The final state
            // relies on a forced publish elsewhere.
            PublishBulkAutofixProgress(tracker, "running", force: false, traceSessionId: traceSessionId);
        }

        /// <summary>Publishes a throttled in-process progress delta for the UI.</summary>
        private void PublishBulkAutofixProgress(
            BulkAutofixProgressTracker tracker,
            string phase,
            bool force,
            string traceSessionId)
        {
            // The tracker decides whether this call produces a snapshot; a throttled call
            // publishes nothing.
            if (!tracker.TryTakeSnapshot(phase, force, out var snapshot))
            {
                return;
            }
            // The delta is queued as a background task rather than awaited, so per-item processing
            // is never blocked by UI publishing.
            QueueBackgroundTask(PublishReviewDeltaAsync(
                "autofix_batch_progress",
                new
                {
                    snapshot.Total,
                    snapshot.Completed,
                    snapshot.Resolved,
                    snapshot.Failed,
                    snapshot.Skipped,
                    snapshot.Dismissed,
                    snapshot.Phase
                },
                traceSessionId), "AutofixBatchProgressDelta");
        }

        private static string BulkAutofixSkipMessage(string skipReason, BulkAutofixCandidate candidate)
        {
            // Unrecognized reasons fall to the default arm, e.g. "curve_locked" gives "Skipped:
            // curve_locked", and a null reason gives "Skipped: unknown". The hang case prints the
            // distance with six decimals and the range bounds with four.
            return skipReason switch
            {
                "hang_length_out_of_range" =>
                    $"Hang length {candidate?.FlaggedHangDistance ?? 0:F6} is outside the fixable range " +
                    $"[{DocumentManager.MinIssueLengthToFlag:F4}, {DocumentManager.MaxIssueLengthToFlag:F4}] — " +
                    "not auto-fixable by trim/extend.",
                "unsupported_command" =>
                    "Issue description does not identify a trim or extend fix — cannot auto-fix this issue",
                "curve_extraction_failed" =>
                    "No valid curve IDs extracted for trim/extend",
                "invalid_curve_count" =>
                    $"Expected 2 curves for trim/extend",
                "curve_erased" =>
                    "A curve involved in this issue no longer exists",
                _ => $"Skipped: {skipReason ?? "unknown"}"
            };
        }

        private static string BulkAutofixFailureMessage(BulkTrimExtendItemResult result)
        {
            // A blank reason becomes "unknown". For example, outcome `not_resolved` with a failed
            // command and empty reason gives "Trim/extend command failed: unknown".
            var reason = string.IsNullOrWhiteSpace(result.Reason) ? "unknown" : result.Reason;
            if (string.Equals(result.Outcome, "not_resolved", StringComparison.Ordinal))
            {
                return result.CommandSucceeded
                    ? $"Trim/extend ran but did not resolve the hang ({reason})"
                    : $"Trim/extend command failed: {reason}";
            }

            // Any outcome other than `not_resolved`, such as a fault, gets the generic auto-fix
            // error text.
            return $"Auto-fix error: {reason}";
        }
    }
}
