using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Dtos;
using Resolvers;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Simplified review view model for grading feature lines
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Pair rows are the same geometric overlap if both handle orders match (A,B) or swapped (B,A).
        /// Stored <see cref="OverlapSegmentDto"/> order is not guaranteed to match the other attribute's.
        /// </summary>
        private static bool OverlapSegmentIsSameGeometricPair(OverlapSegmentDto? a, OverlapSegmentDto? b)
        {
            // A null on either side never matches, so a missing DTO can never be taken as a
            // sibling.
            if (a == null || b == null)
            {
                return false;
            }

            // Both orders are tested because the two edges may store the same pair with Current
            // and Testing swapped: (A,B) matches (B,A).
            return (OverlapPairHandleIdEquals(a.CurrentCurveHandleId, b.CurrentCurveHandleId)
                    && OverlapPairHandleIdEquals(a.TestingCurveHandleId, b.TestingCurveHandleId))
                || (OverlapPairHandleIdEquals(a.CurrentCurveHandleId, b.TestingCurveHandleId)
                    && OverlapPairHandleIdEquals(a.TestingCurveHandleId, b.CurrentCurveHandleId));
        }

        /// <summary>
        /// Resolves an overlap issue by delegating to the OverlapIssueResolver
        /// </summary>
        private async Task<AutofixExecutionResult> InvokeOverlapResolution(GradingElementPreparationStatus issue, string traceSessionId, CadDocumentSession originSession)
        {
            _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                "=== STARTING OVERLAP RESOLUTION INVOCATION ===",
                new Dictionary<string, object>
                {
                    ["IssueId"] = issue?.IssueId ?? "null",
                    ["IssueType"] = issue?.LotLineIssueType ?? "null",
                    ["Description"] = issue?.Description ?? "null"
                });
            // These are assigned by the out parameters of BeginAutofixDiagnosticScope and read
            // again in the finally block.
            int diagnosticSequence = 0;
            Stopwatch? diagnosticStopwatch = null;
            var diagnosticScope = BeginAutofixDiagnosticScope("InvokeOverlapResolution", issue, 0, out diagnosticSequence, out diagnosticStopwatch);
            // Each exit path overwrites this label. The finally block reports it, so a path that
            // returns without setting it reports "Completed".
            var diagnosticOutcome = "Completed";

            try
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                    "STEP 1: Validating issue type",
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["IsOverlap"] = issue.LotLineIssueType == "Overlap"
                    });

                // A non-overlap issue is logged as an error but is still returned through
                // AutofixExecutionResult.Success, tagged "invalid_issue_type".
                if (issue.LotLineIssueType != "Overlap")
                {
                    diagnosticOutcome = "InvalidIssueType";
                    _logger.LogError("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                        "=== ISSUE TYPE IS NOT OVERLAP ===", null,
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = issue?.IssueId ?? "null",
                            ["IssueType"] = issue?.LotLineIssueType ?? "null"
                        });
                    return AutofixExecutionResult.Success("invalid_issue_type", new Dictionary<string, object>
                    {
                        ["cleanup_path"] = "overlap_resolution"
                    });
                }

                // Delegate to the OverlapIssueResolver for proper EVMENIX_Erase fallback
                _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                    "STEP 2: Delegating to OverlapIssueResolver",
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["FlagId"] = issue.FlagId,
                        ["LineId"] = issue.LineId
                    });

                // Capture the overlap pair BEFORE the resolver runs — if the primary edge is fully
                // enclosed the resolver erases it, and afterwards we could no longer look up which
                // edges belonged to the pair.
                TryCaptureOverlapPair(issue, out var preOverlapPairDto, out var preOtherEdgeInPair);

                // Clear tooltip/blink before resolving, covering the blink-only case too.
                bool wasCurrentlyFocusedBeforeResolve = IsFocusedOnIssue(issue);
                // With autofocus enabled, the unfocus call runs even when this issue is not the
                // focused one.
                if (wasCurrentlyFocusedBeforeResolve || _autoFocusEnabled)
                {
                    UnfocusElement("InvokeOverlapResolution.BeforeResolve", issue.IssueId);
                }

                var overlapCleanupStopwatch = Stopwatch.StartNew();
                RecordAutofixTraceEvent(traceSessionId, "flag_cleanup_start", "flag_cleanup", null, "started", null, new Dictionary<string, object>
                {
                    ["cleanup_path"] = "overlap_resolution"
                }, true);
                // RemoveEdgeFromCollection is handed to the resolver to run if the erase fails, so
                // the collection can drop the edge on that path.
                var overlapResult = await OverlapIssueResolver.TryResolveOverlapIssue(
                    issue, _gradingLotLines, _issueStateManager,
                    removeEdgeFromCollection: RemoveEdgeFromCollection,
                    originSession: originSession);
                overlapCleanupStopwatch.Stop();
                RecordAutofixTraceEvent(
                    traceSessionId,
                    "flag_cleanup_complete",
                    "flag_cleanup",
                    overlapCleanupStopwatch.ElapsedMilliseconds,
                    overlapResult.Success ? "success" : "failure",
                    null,
                    new Dictionary<string, object>
                    {
                        ["cleanup_path"] = "overlap_resolution",
                        ["edge_erased"] = overlapResult.EdgeErased,
                        ["operation_type"] = overlapResult.OperationType ?? string.Empty
                    },
                    false);

                _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                    "STEP 3: OverlapIssueResolver result received",
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["Success"] = overlapResult.Success,
                        ["EdgeErased"] = overlapResult.EdgeErased,
                        ["OperationType"] = overlapResult.OperationType,
                        ["ErrorMessage"] = overlapResult.ErrorMessage ?? "none",
                        ["EdgeEraseError"] = overlapResult.EdgeEraseError ?? "none"
                    });

                if (overlapResult.Success)
                {
                    diagnosticOutcome = "Resolved";
                    // Check if the issue was currently focused before processing
                    var wasCurrentlyFocused = wasCurrentlyFocusedBeforeResolve;

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                        "STEP 4A: Overlap resolution successful - handling focus and UI",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["WasCurrentlyFocused"] = wasCurrentlyFocused,
                            ["EdgeErased"] = overlapResult.EdgeErased
                        });

                    // Show success notification and handle auto-focus based on what was accomplished
                    if (overlapResult.EdgeErased)
                    {
                        // Edge was successfully erased - primary issue is resolved, and so is
                        // the sibling issue on the paired edge. Erasing one geometric feature line
                        // fixes the overlap for both sides, so the other edge's OverlapResult row
                        // is now stale and gets resolved as well.
                        var primaryResolved = _issueStateManager.ResolveIssue(
                            issue.LineId, issue.FlagId, issue.LotLineIssueType,
                            "Resolved by overlap auto-fix (edge removed)");

                        // This uses the pair captured before the resolver ran, because the primary
                        // edge may no longer be in _gradingLotLines.
                        var siblingRowsResolved = ResolveOverlapSiblingRows(preOverlapPairDto, preOtherEdgeInPair);
                        bool overlapFlagPresent = false;
                        CadCommandGate.RecordCrashBreadcrumb("review-overlap-flag-presence-requested", originSession, "InvokeOverlapResolution.FlagPresenceAfterErase", "queued", new Dictionary<string, object>
                        {
                            ["issueId"] = issue.IssueId ?? string.Empty,
                            ["flagId"] = issue.FlagId ?? string.Empty
                        });
                        // The database check is made on the application thread.
                        // ConfigureAwait(false) means the rest of this method may continue off the
                        // UI thread.
                        await ApplicationThreadExecutor.ExecuteAsync(() =>
                        {
                            overlapFlagPresent = IsIssueFlagPresentInDatabase(issue);
                        }).ConfigureAwait(false);

                        CadCommandGate.RecordCrashBreadcrumb("review-overlap-flag-presence-completed", originSession, "InvokeOverlapResolution.FlagPresenceAfterErase", "completed", new Dictionary<string, object>
                        {
                            ["issueId"] = issue.IssueId ?? string.Empty,
                            ["flagId"] = issue.FlagId ?? string.Empty,
                            ["flagPresent"] = overlapFlagPresent
                        });

                        // Deferred flag cleanup is queued only when this call actually resolved
                        // the state and the flag entity still exists. This avoids a second erase
                        // of a flag that is already gone.
                        if (primaryResolved && overlapFlagPresent)
                        {
                            QueueDeferredFlagCleanup(CreateDeferredFlagCleanupRequest(issue, "Resolved by overlap auto-fix (edge removed)", "InvokeOverlapResolution", traceSessionId, wasCurrentlyFocused));
                        }

                        _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                            "STEP 4B: Edge erased successfully - refreshing UI",
                            new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["OperationType"] = overlapResult.OperationType,
                                ["PrimaryStateResolved"] = primaryResolved,
                                ["SiblingRowsResolved"] = siblingRowsResolved
                            });

                        // Prepare notification message based on operation type
                        string? successMessage = string.Empty;
                        // The message depends only on OperationType. Any value other than the two
                        // named cases, including null, falls to the generic text.
                        switch (overlapResult.OperationType)
                        {
                            case "FullyEnclosed":
                                successMessage = $"Fully overlapped edge removed using EVMENIX_Erase";
                                break;
                            case "PartialOverlap":
                                successMessage = $"Partial overlap processed";
                                break;
                            default:
                                successMessage = $"Overlap issue resolved";
                                break;
                        }

                        // Autofocus to the next issue after edge deletion
                        if (_autoFocusEnabled)
                        {
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                                "Resolved issue - triggering autofocus to next issue",
                                new Dictionary<string, object>
                                {
                                    ["ResolvedIssueId"] = issue.IssueId,
                                    ["WasCurrentlyFocused"] = wasCurrentlyFocused,
                                    ["AutoFocusEnabled"] = _autoFocusEnabled
                                });

                            // The advance is requested whenever autofocus is on, whether or not
                            // the issue was focused beforehand.
                            RequestAutofixAutofocusAdvance(issue.IssueId, "InvokeOverlapResolution.ResolvedIssue", traceSessionId);
                        }

                        // Show notification to user
                        if (!string.IsNullOrEmpty(successMessage))
                        {
                            RefreshUI(successMessage);
                        }

                        _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                            "=== OVERLAP RESOLUTION COMPLETED SUCCESSFULLY ===",
                            new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId,
                                ["EdgeErased"] = overlapResult.EdgeErased,
                                ["OperationType"] = overlapResult.OperationType,
                                ["WasCurrentlyFocused"] = wasCurrentlyFocused,
                                ["AutoFocusTriggered"] = wasCurrentlyFocused && _autoFocusEnabled,
                                ["Note"] = "OnEdgeDeleted will handle flag and issue cleanup"
                            });
                    }
                    else
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                            "Overlap resolution successful but edge not erased (partial overlap)",
                            new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId,
                                ["EdgeErased"] = overlapResult.EdgeErased,
                                ["OperationType"] = overlapResult.OperationType
                            });
                    }

                    // "partial_success" covers a success without an erase. In that case no issue
                    // state is resolved in this method.
                    return AutofixExecutionResult.Success(overlapResult.EdgeErased ? "resolved" : "partial_success", new Dictionary<string, object>
                    {
                        ["cleanup_path"] = "overlap_resolution",
                        ["edge_erased"] = overlapResult.EdgeErased,
                        ["operation_type"] = overlapResult.OperationType ?? string.Empty,
                        ["issue_resolution_path"] = "post_command"
                    });
                }
                else
                {
                    diagnosticOutcome = "ResolverReturnedFailure";
                    // Update command status to failed
                    _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error", false);
                    return AutofixExecutionResult.Success("resolver_returned_failure", new Dictionary<string, object>
                    {
                        ["cleanup_path"] = "overlap_resolution",
                        ["edge_erased"] = overlapResult.EdgeErased,
                        ["operation_type"] = overlapResult.OperationType ?? string.Empty,
                        ["edge_erase_error"] = overlapResult.EdgeEraseError ?? string.Empty
                    });
                }
            }
            catch (Exception ex)
            {
                diagnosticOutcome = "Faulted";
                _logger.LogError("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                    "=== ERROR IN OVERLAP RESOLUTION INVOCATION ===", ex,
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = issue?.IssueId ?? "null",
                        ["ExceptionMessage"] = ex.Message,
                        ["ExceptionType"] = ex.GetType().Name
                    });

                // Only exceptions produce a Fault result. All handled outcomes above return
                // Success with a label.
                return AutofixExecutionResult.Fault(ex, "faulted", new Dictionary<string, object>
                {
                    ["cleanup_path"] = "overlap_resolution"
                });
            }
            finally
            {
                // The scope is disposed before completion is recorded, on every exit path
                // including exceptions.
                diagnosticScope.Dispose();
                CompleteAutofixDiagnosticScope("InvokeOverlapResolution", issue, 0, diagnosticSequence, diagnosticStopwatch, diagnosticOutcome);
            }
        }

        /// <summary>
        /// Looks up the primary edge wrapper and its OverlapResult row for the given issue, and extracts the
        /// OverlapSegmentDto (which carries both paired handles). Must be called BEFORE the overlap resolver
        /// runs, because if the primary edge was fully enclosed the resolver may erase it and the pair info
        /// would be unreachable afterwards.
        /// </summary>
        private bool TryCaptureOverlapPair(GradingElementPreparationStatus issue, out OverlapSegmentDto? pairDto, out EdgeWrapperBase? otherEdgeInPair)
        {
            pairDto = null;
            otherEdgeInPair = null;

            var primaryEdge = FindGradingEdgeByIssueLineId(issue?.LineId);
            if (primaryEdge == null)
            {
                return false;
            }

            if (primaryEdge.Attributes?.OverlapResult?.Value is not List<OperationResult> overlapResults)
            {
                return false;
            }

            // Rows are matched by FlagHandleId, so only the first row carrying the issue's flag is
            // used.
            var primaryRow = overlapResults.FirstOrDefault(o => o.FlagHandleId == issue.FlagId);
            if (primaryRow?.Value is not OverlapSegmentDto dto)
            {
                return false;
            }

            pairDto = dto;

            string? otherHandle = null;
            // The primary edge may sit in either slot of the DTO, so the other handle is whichever
            // slot does not match it. If neither slot matches, otherHandle stays null and no
            // partner edge is found.
            if (EdgeWrapperBase.DtoHandleMatchesEdge(dto.CurrentCurveHandleId, primaryEdge))
                otherHandle = dto.TestingCurveHandleId;
            else if (EdgeWrapperBase.DtoHandleMatchesEdge(dto.TestingCurveHandleId, primaryEdge))
                otherHandle = dto.CurrentCurveHandleId;

            if (!string.IsNullOrEmpty(otherHandle))
            {
                otherEdgeInPair = _gradingLotLines?
                    .OfType<EdgeWrapperBase>()
                    .FirstOrDefault(e => e != null && EdgeWrapperBase.DtoHandleMatchesEdge(otherHandle, e));
            }

            // This returns true once the DTO is captured, even if the partner edge was not found.
            // In that case ResolveOverlapSiblingRows exits with 0 because otherEdgeInPair is null.
            return true;
        }

        /// <summary>
        /// After the primary edge has been resolved/erased, finds the paired edge's matching OverlapResult row,
        /// resolves its issue state and marks the attribute valid. Flag cleanup is left to the caller via
        /// <paramref name="flagCleanupTargets"/>.
        /// </summary>
        private int ResolveOverlapSiblingRows(OverlapSegmentDto? pairDto, EdgeWrapperBase? otherEdgeInPair, List<(string LineId, string FlagId)>? flagCleanupTargets = null)
        {
            if (otherEdgeInPair == null || pairDto == null)
            {
                return 0;
            }

            // Resolve the CURRENT wrapper by HandleId rather than trusting the caller's object reference,
            // since the grading-lot collection may have been replaced with fresh wrapper instances.
            var liveOtherEdge = _gradingLotLines?
                .OfType<EdgeWrapperBase>()
                .FirstOrDefault(e => e != null && string.Equals(e.HandleId, otherEdgeInPair.HandleId, StringComparison.Ordinal));
            // From here on, the live instance is the one mutated, not the caller's reference. If
            // no live wrapper has that HandleId, the null check below returns 0.
            var edgeToMutate = liveOtherEdge;

            var overlapResults = edgeToMutate?.Attributes?.OverlapResult?.Value as List<OperationResult>;
            if (overlapResults == null)
            {
                return 0;
            }

            // The sibling row is found by handle pair, not by flag id, because the partner edge's
            // row has its own flag handle.
            var siblingRow = overlapResults.FirstOrDefault(o =>
                o?.Value is OverlapSegmentDto dto && OverlapSegmentIsSameGeometricPair(dto, pairDto));

            if (siblingRow == null)
            {
                return 0;
            }

            int siblingRowsResolved = 0;
            var siblingLineId = edgeToMutate.HandleId;
            // The state is read before ResolveIssue so that its IssueNumber is still available for
            // the cleanup target list.
            var siblingIssueState = _issueStateManager.GetIssue(siblingLineId, siblingRow.FlagHandleId, "Overlap");

            // The caller owns flag cleanup via flagCleanupTargets, so the rectangle is not erased here.
            if (_issueStateManager.ResolveIssue(siblingLineId, siblingRow.FlagHandleId, "Overlap", "Resolved: paired edge removed in overlap auto-fix"))
            {
                siblingRowsResolved++;
                // The tuple's first item is filled from IssueNumber, not LineId, and it may be
                // null when no state was found.
                flagCleanupTargets?.Add((siblingIssueState?.IssueNumber, siblingRow.FlagHandleId));
            }

            // Drive the attribute-level Status via the same path that the resolver uses on its own line.
            var siblingIssueToResolve = new GradingElementPreparationStatus
            {
                LineId = siblingLineId,
                FlagId = siblingRow.FlagHandleId,
                LotLineIssueType = "Overlap"
            };
            // This runs whether or not ResolveIssue returned true, so the attribute is marked
            // valid even when the issue state was already resolved or absent.
            UpdateAttributeToValid(siblingIssueToResolve, edgeToMutate);

            // The count is 0 or 1, since at most one sibling row is handled per call.
            return siblingRowsResolved;
        }

        /// <summary>
        /// Looks up the live EdgeWrapperBase matching the issue's LineId in the current grading set.
        /// Returns null if the line no longer exists in the current grading set (e.g. it was erased).
        /// </summary>
        private EdgeWrapperBase? FindGradingEdgeByIssueLineId(string? lineId)
        {
            // Null is returned for an empty id or a missing collection, the same result as for an
            // erased line, so callers treat all three the same.
            if (string.IsNullOrEmpty(lineId) || _gradingLotLines == null)
            {
                return null;
            }

            return _gradingLotLines
                .OfType<EdgeWrapperBase>()
                .FirstOrDefault(edge => edge != null && EdgeWrapperBase.DtoHandleMatchesEdge(lineId, edge));
        }

        /// <summary>
        /// Resolves string handles to session curve ObjectIds. Prefers live grading edges; when a handle is
        /// missing from the current grading set, falls back to <see cref="ObjectHelpers.TryGetObjectIdFromHandle"/>.
        /// </summary>
        private void AppendResolvedCurveIdsFromHandleStrings(List<ObjectId> curveIds, params string[] handleStrings)
        {
            if (curveIds == null || handleStrings == null)
            {
                return;
            }

            var lines = _gradingLotLines?.OfType<EdgeWrapperBase>();
            // Null or empty handles are skipped, so a DTO with one missing handle still yields the
            // other curve.
            foreach (var h in handleStrings.Where(static h => !string.IsNullOrEmpty(h)))
            {
                // A handle is matched against live grading edges first. A live edge whose ObjectId
                // is null or invalid falls through to the database lookup.
                EdgeWrapperBase? curve = lines == null
                    ? null
                    : lines.FirstOrDefault(e => EdgeWrapperBase.DtoHandleMatchesEdge(h, e));

                if (curve != null
                    && curve.ObjectId.IsValid
                    && !curve.ObjectId.IsNull)
                {
                    curveIds.Add(curve.ObjectId);
                    continue;
                }

                // The fallback accepts only ids that are valid and not erased, so a handle for an
                // erased object is dropped without notice.
                if (ObjectHelpers.TryGetObjectIdFromHandle(h, out var fid)
                    && fid.IsValid
                    && !fid.IsErased)
                {
                    curveIds.Add(fid);
                }
            }
        }

        /// <summary>
        /// Extracts relevant curve ObjectIds from an issue for isolation based on issue type
        /// </summary>
        /// <param name="issue">The grading issue</param>
        /// <returns>List of curve ObjectIds, or null if not applicable</returns>
        private List<ObjectId>? ExtractCurveIdsFromIssue(GradingElementPreparationStatus issue)
        {
            try
            {
                // Find the associated edge using the issue's LineId
                var associatedEdge = FindGradingEdgeByIssueLineId(issue?.LineId);

                if (associatedEdge == null)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.ExtractCurveIdsFromIssue",
                        "No associated edge found for issue",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["LineId"] = issue.LineId
                        });
                    return null;
                }

                var curveIds = new List<ObjectId>();

                // For Node and Overhang issue types, extract from PointDistanceError
                if (issue.LotLineIssueType == "Node" || issue.LotLineIssueType == "Overhang")
                {
                    if (associatedEdge.Attributes?.NodesResult?.Value is List<OperationResult> nodeResults)
                    {
                        var result = nodeResults.FirstOrDefault(op => op.FlagHandleId == issue.FlagId);
                        if (result?.Value is PointDistanceError pointDistanceError)
                        {
                            // Extract curve IDs from the error
                            var currentHandle = pointDistanceError.CurrentCurveHandleId;
                            var testingHandle = pointDistanceError.TestingCurveHandleId;

                            // Determine which is the current line (associatedEdge) and which is the testing line
                            var isCurrentLine = EdgeWrapperBase.DtoHandleMatchesEdge(currentHandle, associatedEdge);
                            var isTestingLine = EdgeWrapperBase.DtoHandleMatchesEdge(testingHandle, associatedEdge);

                            // For hanging nodes, prioritize the curve that actually has the hang, not just the closest line
                            // CurrentCurveHandleId is donor (non-flagged), TestingCurveHandleId is the line with the hang (flagged)
                            // We want to prioritize the line with the hang (testing line) if the flagged line is testing
                            if (isTestingLine && !isCurrentLine)
                            {
                                // Flagged line is the testing line - it has the hang, so prioritize it
                                // But still zoom to the current line (donor) as well so user can see what we're snapping to
                                AppendResolvedCurveIdsFromHandleStrings(curveIds, testingHandle, currentHandle);
                            }
                            else
                            {
                                // Flagged line is the current line or order doesn't matter - prioritize current line
                                AppendResolvedCurveIdsFromHandleStrings(curveIds, currentHandle, testingHandle);
                            }
                        }
                    }
                }

                // For Overlap issue type, extract from OverlapSegmentDto
                if (issue.LotLineIssueType == "Overlap")
                {
                    if (associatedEdge.Attributes?.OverlapResult?.Value is List<OperationResult> overlapResults)
                    {
                        var result = overlapResults.FirstOrDefault(op => op.FlagHandleId == issue.FlagId);
                        if (result?.Value is OverlapSegmentDto overlapSegment)
                        {
                            // Extract curve IDs from both segments
                            AppendResolvedCurveIdsFromHandleStrings(curveIds,
                                overlapSegment.CurrentCurveHandleId,
                                overlapSegment.TestingCurveHandleId);
                        }
                    }
                }

                // Remove duplicates
                curveIds = curveIds.Distinct().Where(id => id.IsValid && !id.IsErased).ToList();

                _logger.LogOperation("SimplifiedGradingReviewViewModel.ExtractCurveIdsFromIssue",
                    "Extracted curve IDs from issue",
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["FlagId"] = issue.FlagId,
                        ["CurveCount"] = curveIds.Count,
                        ["CurveHandles"] = string.Join(", ", curveIds.Select(id => id.Handle.ToString()))
                    });

                // Null is returned both for "nothing resolvable" and on exception, so callers
                // cannot tell the two apart.
                return curveIds.Count > 0 ? curveIds : null;
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.ExtractCurveIdsFromIssue",
                    "Error extracting curve IDs from issue", ex,
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = issue?.IssueId ?? "null",
                        ["IssueType"] = issue?.LotLineIssueType ?? "null",
                        ["FlagId"] = issue?.FlagId ?? "null"
                    });
                return null;
            }
        }

        /// <summary>
        /// Returns a pick point on the line at the hang reference (hanging end), not the geometric closest point.
        /// TrimExtend expects the point on the line where the extension occurs; using the closest point could be
        /// on the overhanging part if the picked point is 3–4 ft away, causing a 10,000 ft error.
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Point3d? TryResolveHangNodeReferenceWcs(
            GradingElementPreparationStatus? issue,
            EdgeWrapperBase? associatedEdge,
            out double originalHangDistance)
        {
            // This is set to 0 before any early return, so callers never read an unassigned
            // distance, even when the point is null.
            originalHangDistance = 0;
            if (issue == null || associatedEdge == null
                || (issue.LotLineIssueType != "Node" && issue.LotLineIssueType != "Overhang"))
            {
                return null;
            }

            if (associatedEdge.Attributes?.NodesResult?.Value is not List<OperationResult> nodeResults)
            {
                return null;
            }

            var result = nodeResults.FirstOrDefault(op => op.FlagHandleId == issue.FlagId);
            if (result?.Value is not PointDistanceError pointDistanceError)
            {
                return null;
            }

            // The absolute value is taken because only the magnitude of the hang matters: a stored
            // -3.5 is reported as 3.5.
            originalHangDistance = Math.Abs(pointDistanceError.Distance);

            // For Node (hanging): NakedNode.OriginalPosition is the hanging endpoint.
            if (pointDistanceError.NakedNode?.OriginalPosition != null)
            {
                return pointDistanceError.NakedNode.OriginalPosition.GetAutocadPoint3d();
            }

            // For Underhang: Point is where the other line touches this line - the point ON the closer endpoint.
            // Use Point so we find the closer endpoint (the one we flag) and avoid endpoint removal.
            if (pointDistanceError.ErrorType == NodeErrorType.Underhang && pointDistanceError.Point != null)
            {
                return pointDistanceError.Point.GetAutocadPoint3d();
            }

            return null;
        }

        /// <summary>
        /// Gets the flagged line's hang/overhang distance for validation.
        /// For Node/Overhang issues, PointDistanceError.Distance is the flagged line's distance.
        /// </summary>
        private double? TryGetFlaggedHangDistance(GradingElementPreparationStatus issue)
        {
            if (issue == null || (issue.LotLineIssueType != "Node" && issue.LotLineIssueType != "Overhang"))
            {
                return null;
            }

            var associatedEdge = FindGradingEdgeByIssueLineId(issue.LineId);
            if (associatedEdge?.Attributes?.NodesResult?.Value is not List<OperationResult> nodeResults)
            {
                return null;
            }

            var result = nodeResults.FirstOrDefault(op => op.FlagHandleId == issue.FlagId);
            if (result?.Value is not PointDistanceError pointDistanceError)
            {
                return null;
            }

            // This repeats the lookup from TryResolveHangNodeReferenceWcs but starts from the
            // issue's LineId. It returns null when the edge is no longer in the grading set.
            return Math.Abs(pointDistanceError.Distance);
        }

        private static long GetEnvironmentTickCount()
        {
            // Casting to uint maps Environment.TickCount's negative half onto
            // 2147483648..4294967295, so stored ticks are never negative; a raw value of -1
            // becomes 4294967295.
            return (uint)Environment.TickCount;
        }

        private void MarkAutofixActivity()
        {
            _lastAutofixActivityTicks = GetEnvironmentTickCount();
        }

        private long GetMsSinceLastAutofixActivity()
        {
            // Zero means no autofix activity has been marked yet. Returning long.MaxValue keeps
            // IsInAutofixChain false until MarkAutofixActivity runs.
            if (_lastAutofixActivityTicks == 0)
            {
                return long.MaxValue;
            }

            // For example, a mark at 1000 and a current tick of 1180 gives 180 ms.
            return GetEnvironmentTickCount() - _lastAutofixActivityTicks;
        }

        private bool IsInAutofixChain()
        {
            // An autofix counts as part of a chain only if the last one was marked less than 250
            // ms ago: 249 ms counts, 250 ms does not.
            return GetMsSinceLastAutofixActivity() < 250;
        }

        /// <param name="issue">Active issue</param>
        /// <returns>True if zoom should be skipped after dismiss (LineWork3D elevation issues).</returns>
        private bool ShouldSuppressPostDismissCadZoom(GradingElementPreparationStatus? issue)
        {
            if (_currentProcessType == ProcessType.LineWork3D)
            {
                // Suppression applies only in LineWork3D and only to issues of type "Elevation",
                // compared case-insensitively. Every other combination keeps the zoom.
                return string.Equals(issue?.LotLineIssueType, "Elevation", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
    }
}
