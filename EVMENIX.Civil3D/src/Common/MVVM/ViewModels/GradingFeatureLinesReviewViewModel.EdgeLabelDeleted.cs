/*
 * Keeps the grading review's edge collection, issue list, flag focus and UI in step with three
 * drawing events: an edge being modified, an edge being deleted and a flag label being deleted.
 * Each handler returns early once the view model is disposed, and each uses the shared
 * _isUpdatingFromEvent field as a re-entrancy guard, setting it while it works and clearing it
 * when done. The edge-deletion handler leaves that clear to its unawaited completion task.
 * Deletions resolve matching active issues through the issue state manager, may queue deferred
 * flag cleanup and can move autofocus on when the focused issue disappears. Helpers at the end
 * decide whether the focused flag belongs to an issue, and they treat any exception as "not
 * focused".
 */
#pragma warning disable CS1998
#pragma warning disable 1998
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Handles manual lot edits
        /// </summary>
        private void OnEdgeModified(object sender, EdgeModifiedEventArgs e)
        {
            // EMERGENCY STOP: Prevent event processing after disposal
            if (_disposed)
            {
                // e may be null at this point, so the log uses null-conditional access and cannot
                // throw while reporting the ignored event.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "Event received after disposal - ignoring", 
                    new Dictionary<string, object> { { "EdgeId", e?.Edge?.ObjectId.Handle.ToString() ?? "null" }, { "Disposed", _disposed } });
                return;
            }

            // FIXED: Allow events to process even during data loading for undo operations
            if (_isUpdatingFromEvent)
            {
                // All three handlers set this field while they run, so an event that arrives in
                // that window is dropped, not queued or retried later.
                return;
            }

            // Set before the try so the finally below always clears it, whether processing
            // finishes, returns early or throws.
            _isUpdatingFromEvent = true;
            
            try
            {
                // CRITICAL FIX: Store event args in the wrapper so our PropertyChanged methods can use them
                if (e.Edge != null)
                {
                    // The args are attached to the wrapper before any collection update, so
                    // anything that later reads the edge's ModifiedEventArgs sees this event's
                    // points and modification type.
                    e.Edge.ModifiedEventArgs = e;
                }

                // Points are formatted to six decimals, and a missing point logs as "null".
                // HasGeometryData is true only when all four points are present, the same
                // condition that gates the distance analysis below.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "=== EDGE MODIFIED EVENT RECEIVED IN REVIEW VIEW MODEL ===", 
                    new Dictionary<string, object> 
                    { 
                        { "EdgeId", e.Edge.ObjectId.Handle.Value },
                        { "EdgeType", e.Edge.GetType().Name },
                        { "ModificationType", e.ModificationType },
                        { "IsUpdatingFromEvent", _isUpdatingFromEvent },
                        { "OriginalStartPoint", e.OriginalStartPoint != null ? $"({e.OriginalStartPoint.X:F6}, {e.OriginalStartPoint.Y:F6}, {e.OriginalStartPoint.Z:F6})" : "null" },
                        { "OriginalEndPoint", e.OriginalEndPoint != null ? $"({e.OriginalEndPoint.X:F6}, {e.OriginalEndPoint.Y:F6}, {e.OriginalEndPoint.Z:F6})" : "null" },
                        { "NewStartPoint", e.NewStartPoint != null ? $"({e.NewStartPoint.X:F6}, {e.NewStartPoint.Y:F6}, {e.NewStartPoint.Z:F6})" : "null" },
                        { "NewEndPoint", e.NewEndPoint != null ? $"({e.NewEndPoint.X:F6}, {e.NewEndPoint.Y:F6}, {e.NewEndPoint.Z:F6})" : "null" },
                        { "HasGeometryData", e.OriginalStartPoint != null && e.OriginalEndPoint != null && e.NewStartPoint != null && e.NewEndPoint != null }
                    });

                // Log geometry change analysis only if we have valid geometry data
                if (e.OriginalStartPoint != null && e.OriginalEndPoint != null && e.NewStartPoint != null && e.NewEndPoint != null)
                {
                    double startPointDistance = Math.Sqrt(Math.Pow(e.NewStartPoint.X - e.OriginalStartPoint.X, 2) +
                                                         Math.Pow(e.NewStartPoint.Y - e.OriginalStartPoint.Y, 2) +
                                                         Math.Pow(e.NewStartPoint.Z - e.OriginalStartPoint.Z, 2));
                    
                    // The "Significantly" entries use a strict greater-than against
                    // DocumentManager.GlobalEqualPointTolerance, so a move exactly equal to the
                    // tolerance counts as not significant. TotalGeometricChange is the plain sum
                    // of the two distances.
                    double endPointDistance = Math.Sqrt(Math.Pow(e.NewEndPoint.X - e.OriginalEndPoint.X, 2) +
                                                       Math.Pow(e.NewEndPoint.Y - e.OriginalEndPoint.Y, 2) +
                                                       Math.Pow(e.NewEndPoint.Z - e.OriginalEndPoint.Z, 2));

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "=== GEOMETRY CHANGE ANALYSIS IN VIEW MODEL ===", 
                        new Dictionary<string, object> 
                        { 
                            { "EdgeId", e.Edge.ObjectId.Handle.Value },
                            { "StartPointChangeDistance", startPointDistance },
                            { "EndPointChangeDistance", endPointDistance },
                            { "StartPointChangedSignificantly", startPointDistance > DocumentManager.GlobalEqualPointTolerance },
                            { "EndPointChangedSignificantly", endPointDistance > DocumentManager.GlobalEqualPointTolerance },
                            { "GlobalTolerance", DocumentManager.GlobalEqualPointTolerance },
                            { "TotalGeometricChange", startPointDistance + endPointDistance }
                        });
                }

                // BULLETPROOF APPROACH: Use modification type from event instead of guessing
                switch (e.ModificationType)
                {
                    // Matching is an exact, case-sensitive string comparison; "undo" in lower case
                    // would take the default branch.
                    case "Undo":
                        // Undo skips flag cleanup and the viewer refresh, and updates the
                        // collection entry without refreshing geometry.
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "Undo detected - updating edge collection only, individual flags will restore via label events",
                            new Dictionary<string, object> { { "EdgeId", e.Edge.ObjectId.Handle.Value } });

                        // For undo: just update collection, individual flags will restore via label events
                        UpdateEdgeInCollection(e.Edge, refreshGeometry: false);
                        break;
                        
                    // Flags are cleaned before the collection entry is rebuilt with fresh
                    // geometry, and only then is the viewer refresh scheduled, carrying the same
                    // modification type.
                    case "Modified":
                        CleanupFlagsForEdgeModification(e.Edge, e.ModificationType);
                        UpdateEdgeInCollection(e.Edge, refreshGeometry: true);
                        ScheduleManualEdgeModifiedViewerRefresh(e.Edge, e.ModificationType);
                        break;
                        
                    // This return exits inside the try, so the finally still clears the guard, but
                    // RefreshUI below is skipped.
                    case "NoChange":
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "No change detected - skipping all processing",
                            new Dictionary<string, object> { { "EdgeId", e.Edge.ObjectId.Handle.Value } });
                        
                        // No changes = no actions needed
                        return; // Exit without UI updates
                        
                    // Any other value, including a known name in different casing, runs the same
                    // three steps in the same order as "Modified".
                    default:
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "Unknown modification type - applying conservative cleanup",
                            new Dictionary<string, object> { { "EdgeId", e.Edge.ObjectId.Handle.Value }, { "ModificationType", e.ModificationType } });

                        // Fallback for unknown types - conservative approach
                        CleanupFlagsForEdgeModification(e.Edge, e.ModificationType);
                        UpdateEdgeInCollection(e.Edge, refreshGeometry: true);
                        ScheduleManualEdgeModifiedViewerRefresh(e.Edge, e.ModificationType);
                        break;
                }

                // The UI refresh is held back while a trim/extend autofix runs. The reason text is
                // built from the lower-cased type, so "Undo" gives "Edge undo".
                if (!_disposed && !_trimExtendAutofixInProgress)
                {
                    // Update UI (this will handle counts and button states)
                    RefreshUI($"Edge {e.ModificationType.ToLower()}");
                }
                
            }
            finally
            {
                // Clearing the guard here keeps a throw in any step from locking all three
                // handlers out of later events.
                _isUpdatingFromEvent = false;
            }
        }

        /// <summary>
        /// Resolves every active issue on the deleted edge, unfocuses and advances autofocus if one
        /// of them was focused, removes the edge from the collection, then starts
        /// CompleteEdgeDeletedAsync without awaiting it. On success the guard stays set until that
        /// task finishes, so edge and label events arriving while JSON is persisted are dropped.
        /// </summary>
        private void OnEdgeDeleted(object? sender, EdgeEventArgs e)
        {
            // FIXED: Don't completely block deletion events during loading - they may be legitimate web-initiated deletions

            if (_disposed)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Event received after disposal - ignoring", 
                    new Dictionary<string, object> { { "EdgeId", e?.Edge?.ObjectId.Handle.ToString() ?? "null" }, { "Disposed", _disposed } });
                return;
            }

            // Prevent recursive updates but allow legitimate deletion events
            if (_isUpdatingFromEvent)
            {
                // Dropped rather than deferred, like the other handlers; a deletion arriving while
                // the guard is held is not processed by this handler.
                return;
            }

            // No finally clears this here. The success path relies on CompleteEdgeDeletedAsync to
            // clear it, and the catch below covers synchronous throws.
            _isUpdatingFromEvent = true;
            
            try
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Edge manually deleted - resolving all associated issues",
                    new Dictionary<string, object> { { "EdgeId", e.Edge.ObjectId.Handle.Value } });

                // Hex handle text used only for logging and for the completion task. Issues are
                // matched below through EdgeWrapperBase.DtoHandleMatchesEdge on each issue's
                // LineId, and ToList snapshots the matches before the loop resolves them.
                string edgeId = e.Edge.ObjectId.Handle.ToString();
                
                // Get all active issues for this deleted line
                var activeIssues = _issueStateManager.GetActiveIssues()
                    .Where(i => e.Edge != null && EdgeWrapperBase.DtoHandleMatchesEdge(i.LineId, e.Edge))
                    .ToList();

                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Found active issues for deleted edge",
                    new Dictionary<string, object> 
                    { 
                        { "EdgeId", edgeId },
                        { "ActiveIssuesCount", activeIssues.Count },
                        { "IssueIds", string.Join(", ", activeIssues.Select(i => i.IssueId)) }
                    });

                // The focus check runs only when a valid focused flag exists, and the first
                // matching issue whose FlagId maps to that flag wins.
                bool wasAnyIssueFocused = false;
                string? deletedEdgeFocusedIssueId = null;
                if (_focusedFlagObjectId != ObjectId.Null && _focusedFlagObjectId.IsValid)
                {
                    foreach (var i in activeIssues)
                    {
                        if (IsFocusedOnIssueFlag(i.FlagId))
                        {
                            wasAnyIssueFocused = true;
                            deletedEdgeFocusedIssueId = i.IssueId;
                            break;
                        }
                    }
                }

                // The id is set together with wasAnyIssueFocused, so this fallback to
                // _currentFocusedIssueId only matters when the focused issue's own IssueId is null
                // or empty.
                if (wasAnyIssueFocused && string.IsNullOrEmpty(deletedEdgeFocusedIssueId))
                {
                    deletedEdgeFocusedIssueId = _currentFocusedIssueId;
                }

                // Resolve all associated issues
                foreach (var issue in activeIssues)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "STEP 1: Processing issue for deleted edge",
                        new Dictionary<string, object>
                        {
                            { "EdgeId", edgeId },
                            { "IssueId", issue.IssueId },
                            { "IssueType", issue.LotLineIssueType },
                            { "FlagId", issue.FlagId }
                        });

                    // Resolution is keyed on line, flag and issue type. The returned bool alone
                    // decides whether a deferred flag cleanup request is queued, to run after this
                    // synchronous work, and the logged IssueResolved mirrors that same value.
                    var deferredCleanupQueued = _issueStateManager.ResolveIssue(
                        issue.LineId, 
                        issue.FlagId,
                        issue.LotLineIssueType, 
                        "Edge manually deleted");

                    if (deferredCleanupQueued)
                    {
                        // Queued batch flag cleanup after synchronous work in OnEdgeDeleted.
                        QueueDeferredFlagCleanup(CreateDeferredFlagCleanupRequest(
                            issue,
                            "Edge manually deleted",
                            nameof(OnEdgeDeleted),
                            _activeAutofixTraceSessionId,
                            wasAnyIssueFocused));
                    }

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Issue resolution result",
                        new Dictionary<string, object>
                        {
                            { "EdgeId", edgeId },
                            { "IssueId", issue.IssueId },
                            { "IssueType", issue.LotLineIssueType },
                            { "FlagId", issue.FlagId },
                            { "DeferredCleanupQueued", deferredCleanupQueued },
                            { "IssueResolved", deferredCleanupQueued }
                        });
                }

                // If any focused issue belonged to the deleted edge, unfocus and move on to the next issue.
                if (wasAnyIssueFocused)
                {
                    // Unfocusing happens whether or not autofocus is enabled; only the advance to
                    // the next issue depends on _autoFocusEnabled.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "A focused issue was on the deleted edge - unfocusing and jumping to next issue",
                        new Dictionary<string, object>
                        {
                            { "EdgeId", edgeId },
                            { "AutoFocusEnabled", _autoFocusEnabled }
                        });
                    
                    // Unfocus all elements (synchronous UI operation)
                    UnfocusElement(nameof(OnEdgeDeleted));
                    
                    if (_autoFocusEnabled)
                    {
                        // The deleted edge's focused issue id serves as the chain anchor and can
                        // be null when neither the issue nor the current focus had an id.
                        TriggerAutofixChainAutofocus(deletedEdgeFocusedIssueId);
                    }
                }

                // Remove the deleted edge from our collection
                RemoveEdgeFromCollection(e.Edge);

                // PERFORMANCE OPTIMIZATION: Fire-and-forget background completion
                CompleteEdgeDeletedAsync(edgeId, activeIssues.Count, wasAnyIssueFocused);
            }
            catch
            {
                // CRITICAL: Reset flag on immediate exception (completion task won't run)
                _isUpdatingFromEvent = false;
                // Rethrowing with a bare throw keeps the original stack trace. The guard was reset
                // just above because the completion task never started.
                throw;
            }
        }
        
        /// <summary>
        /// Fire-and-forget completion for edge deletion - runs after immediate cleanup
        /// </summary>
        private async System.Threading.Tasks.Task CompleteEdgeDeletedAsync(string edgeId, int resolvedIssuesCount, bool wasAnyIssueFocused)
        {
            // The caller does not await this task, so non-critical exceptions are caught and
            // logged here. Exceptions that ExceptionHelper.IsCriticalException accepts skip the
            // catch and fault the returned task, and the finally still releases the guard held
            // since OnEdgeDeleted set it.
            try
            {
                // BACKGROUND: Update JSON (persist changes)
                await UpdateJsonDataAsync(nameof(OnEdgeDeleted));

                // BACKGROUND: Final UI update
                if (!_disposed)
                {
                    // Disposal is checked again after the await because the view model can be
                    // disposed while the JSON update runs.
                    RefreshUI("Edge manually deleted - issues resolved");
                }

                // Both count entries carry the number of matching active issues passed in by
                // OnEdgeDeleted.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Completed processing manual edge deletion",
                    new Dictionary<string, object> 
                    { 
                        { "EdgeId", edgeId },
                        { "ResolvedIssuesCount", resolvedIssuesCount },
                        { "DeferredCleanupRequests", resolvedIssuesCount },
                        { "WasAnyIssueFocused", wasAnyIssueFocused }
                    });
            }
            catch (Exception ex) when (!Helpers.ExceptionHelper.IsCriticalException(ex))
            {
                // The message only reports failure; the edge has already been removed from the
                // collection and its issues resolved in memory.
                _logger.LogError("SimplifiedGradingReviewViewModel.CompleteEdgeDeletedAsync", "Could not persist the managed edge-deletion update", ex,
                    new Dictionary<string, object> { { "EdgeId", edgeId } });
            }
            finally
            {
                // Clear updating flag (OnEdgeDeleted synchronous section already done)
                _isUpdatingFromEvent = false;
            }
        }

        /// <summary>
        /// The guards run in a fixed order: cleanup in progress, disposal, trim/extend autofix,
        /// re-entrancy. Then come argument checks and per-flag throttling, and only after that is
        /// the guard set and the flag's issue resolved, with focus updated.
        /// </summary>
        private void OnLabelDeleted(object sender, Handlers.LabelDeletedEventArgs e)
        {
            // BRUTE FORCE: Ignore all events if cleanup is in progress
            if (_isCleaningUp)
            {
                // During cleanup every label deletion is ignored, including ones that would
                // resolve an issue.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Event received during cleanup - ignoring (brute force flag)",
                    new Dictionary<string, object> { { "LabelId", e?.LabelId.Handle.ToString() ?? "null" }, { "EdgeId", e?.EdgeId.Handle.ToString() ?? "null" }, { "IsCleaningUp", _isCleaningUp } });
                return;
            }

            // EMERGENCY STOP: Prevent event processing after disposal
            if (_disposed)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Event received after disposal - ignoring", 
                    new Dictionary<string, object> { { "LabelId", e?.LabelId.Handle.ToString() ?? "null" }, { "EdgeId", e?.EdgeId.Handle.ToString() ?? "null" }, { "Disposed", _disposed } });
                return;
            }

            // Trim/extend autofix: suppress flag-delete feedback loop (autofix does post-run work).
            // Guard must be BEFORE _isUpdatingFromEvent: async trim can leave that true when a label delete arrives.
            if (_trimExtendAutofixInProgress)
            {
                // This check comes before the re-entrancy check so these events are logged as
                // autofix skips instead of silently falling into the guard return.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Skipping OnLabelDeleted during trim/extend autofix",
                    new Dictionary<string, object> 
                    { 
                        { "LabelId", e?.LabelId.Handle.ToString() ?? "null" }, 
                        { "EdgeId", e?.EdgeId.Handle.ToString() ?? "null" } 
                    });
                return;
            }

            // Prevent recursive updates
            if (_isUpdatingFromEvent)
            {
                // Returning here still runs the finally, which writes false to a field that was
                // already true; the guard is cleared even though this call did not set it.
                return;
            }
            
            try
            {
                // The earlier guards used null-conditional access, so a null e reaches this point
                // and is rejected here before any member access without it.
                if (e == null)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnLabelDeleted", "CRITICAL: Event args are null - this should never happen", null, null);
                    return;
                }

                // Both the label id and the edge id must be non-null and valid. A failure is
                // logged and the event is dropped before the guard is set.
                if (e.LabelId == ObjectId.Null || !e.LabelId.IsValid)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnLabelDeleted", "CRITICAL: LabelId is null or invalid", null,
                        new Dictionary<string, object> { { "LabelIdIsNull", e.LabelId == ObjectId.Null }, { "LabelIdIsValid", e.LabelId.IsValid }, { "EdgeId", e.EdgeId.IsNull ? "null" : e.EdgeId.Handle.ToString() }, { "AttributeType", e.AttributeType.ToString() } });
                    return;
                }
                
                if (e.EdgeId == ObjectId.Null || !e.EdgeId.IsValid)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnLabelDeleted", "CRITICAL: EdgeId is null or invalid", null,
                        new Dictionary<string, object> { { "LabelId", e.LabelId.Handle.Value }, { "EdgeIdIsNull", e.EdgeId == ObjectId.Null }, { "EdgeIdIsValid", e.EdgeId.IsValid }, { "AttributeType", e.AttributeType.ToString() } });
                    return;
                }

                // Hex handle of the deleted label. Issue rows store FlagId in this form, and the
                // lookup below matches it with ordinal string equality.
                string flagId = e.LabelId.Handle.ToString();
                string edgeIdString = e.EdgeId.Handle.ToString();

                // Find the edge by ObjectId, not by Hex handle comparison.
                var edge = _gradingLotLines?.OfType<EdgeWrapperBase>().FirstOrDefault(ew => ew != null && ew.ObjectId == e.EdgeId);

                // BULLETPROOF: Check throttling BEFORE setting the flag to avoid leaking _isUpdatingFromEvent
                // when we return early on throttle.
                if (ShouldThrottleEvent(_lastLabelDeletedEvents, flagId, "OnLabelDeleted"))
                {
                    // The throttle check is keyed by flagId in _lastLabelDeletedEvents, so a
                    // repeat deletion for the same flag inside its window returns here before the
                    // guard is set.
                    return;
                }

                // From here on the finally clears the guard on every exit, including the early
                // paths below.
                _isUpdatingFromEvent = true;

                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Flag manually deleted - resolving associated issue",
                    new Dictionary<string, object> 
                    { 
                        { "LabelId", e.LabelId.Handle.Value },
                        { "EdgeId", e.EdgeId.Handle.Value },
                        { "AttributeType", e.AttributeType.ToString() },
                        { "FlagId", flagId },
                        { "EdgeIdString", edgeIdString }
                    });

                // CRITICAL FIX: Only handle label deletion if it's actually an issue flag
                var issueType = DetermineIssueTypeFromProcessType(e.AttributeType);
                // Both values are read before any resolution, so later branches decide on the
                // state as it was when the event arrived. The focus test compares handle values
                // through SafeFocusedFlagEquals.
                var deferredCleanupInProgress = IsDeferredFlagCleanupActive(flagId);
                var wasCurrentlyFocused = SafeFocusedFlagEquals(e.LabelId);

                // Check if this flag exists in our issue tracking system using stored FlagId
                var existingIssue = _issueStateManager.GetActiveIssues().FirstOrDefault(i => i.FlagId == flagId);
                
                // With no tracked row, resolution by flag id is still attempted. The else branch
                // below then handles focus without an issue row.
                if (existingIssue == null)
                {
                    // If the flag itself was deleted but issue wasn't tracked, fall back to flag-based resolution
                    _issueStateManager.ResolveActiveIssueByFlagId(flagId, "Flag manually deleted");
                }
                
                if (existingIssue != null)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Found issue for deleted flag",
                        new Dictionary<string, object>
                        {
                            { "IssueId", existingIssue.IssueId },
                            { "FlagId", flagId },
                            { "IssueType", existingIssue.LotLineIssueType },
                            { "WasCurrentlyFocused", wasCurrentlyFocused },
                            { "DeferredCleanupInProgress", deferredCleanupInProgress }
                        });
                    
                    // BULLETPROOF FIX: Use both LineId and FlagId for precise matching
                    if (_issueStateManager.ResolveIssue(existingIssue.LineId, existingIssue.FlagId, existingIssue.LotLineIssueType, "Flag manually deleted"))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Successfully resolved issue for manually deleted flag",
                            new Dictionary<string, object>
                            {
                                { "IssueId", existingIssue.IssueId },
                                { "FlagId", flagId },
                                { "IssueType", existingIssue.LotLineIssueType }
                            });

                        // The pending anchor match is case-insensitive on IssueId.
                        var wasPendingTrimExtendAutofixResolve =
                            !string.IsNullOrEmpty(_pendingAutofixAutofocusAnchor)
                            && string.Equals(
                                existingIssue.IssueId,
                                _pendingAutofixAutofocusAnchor,
                                StringComparison.OrdinalIgnoreCase);

                        // For example, with autofocus on, no deferred cleanup, the flag not
                        // focused but its IssueId equal to the pending anchor, the advance still
                        // happens. If deferred cleanup is active for this flag, there is never an
                        // advance.
                        var shouldAdvanceAutofocus = _autoFocusEnabled && !deferredCleanupInProgress && (wasCurrentlyFocused || wasPendingTrimExtendAutofixResolve);

                        // Unfocusing depends only on prior focus, not on the autofocus setting,
                        // and happens before any advance so the next issue is focused from a
                        // cleared state.
                        if (wasCurrentlyFocused)
                        {
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Deleted flag was focused - unfocusing before autofocus advance",
                                new Dictionary<string, object>
                                {
                                    { "FlagId", flagId },
                                    { "IssueId", existingIssue.IssueId },
                                    { "AutoFocusEnabled", _autoFocusEnabled }
                                });
                            UnfocusElement(nameof(OnLabelDeleted));
                        }

                        // When a deferred cleanup of this flag is running, a suppressed trace
                        // event is recorded in place of advancing.
                        if (deferredCleanupInProgress)
                        {
                            RecordAutofixUiTraceEvent(
                                _activeAutofixTraceSessionId,
                                "autofocus_cleanup_bounce_suppressed",
                                lane: "post_fix_autofocus",
                                detail: new Dictionary<string, object?>
                                {
                                    { "flag_id", flagId },
                                    { "issue_id", existingIssue.IssueId ?? string.Empty },
                                    { "source", nameof(OnLabelDeleted) + ".ResolvedIssue" }
                                },
                                isSuppressed: true);
                        }

                        if (shouldAdvanceAutofocus)
                        {
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Advancing autofocus after issue resolved",
                                new Dictionary<string, object>
                                {
                                    { "FlagId", flagId },
                                    { "IssueId", existingIssue.IssueId },
                                    { "WasCurrentlyFocused", wasCurrentlyFocused },
                                    { "PendingAutofixAnchor", wasPendingTrimExtendAutofixResolve }
                                });
                            // The resolved issue's id is the anchor the advance moves on from.
                            RequestAutofixAutofocusAdvance(existingIssue.IssueId, nameof(OnLabelDeleted) + ".ResolvedIssue");
                        }
                        
                        // PERFORMANCE OPTIMIZATION: Immediate UI update
                        if (!_disposed)
                        {
                            // On this path the UI is refreshed straight away; the unresolved
                            // branch and the no-issue branch do not call RefreshUI.
                            RefreshUI("Flag manually deleted - issue resolved");
                        }
                    }
                    else
                    {
                        // When resolution fails there is no unfocus, no autofocus advance and no
                        // UI refresh.
                        _logger.LogError("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Failed to resolve issue for manually deleted flag", null,
                            new Dictionary<string, object> 
                            { 
                                { "FlagId", flagId },
                                { "IssueType", existingIssue.LotLineIssueType },
                                { "EdgeId", edgeIdString }
                            });
                    }
                }
                else
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "No active issue found for deleted flag - not resolving other issues on same lot line", 
                        new Dictionary<string, object> 
                        { 
                            { "FlagId", flagId },
                            { "IssueType", issueType },
                            { "EdgeId", edgeIdString },
                            { "DeferredCleanupInProgress", deferredCleanupInProgress }
                        });

                    // Focus moves here when the deleted flag was focused, or when autofocus is on,
                    // no deferred cleanup is active for this flag and a pending autofix anchor
                    // exists.
                    var hasPendingAutofixAnchor = !deferredCleanupInProgress && !string.IsNullOrEmpty(_pendingAutofixAutofocusAnchor);
                    if (wasCurrentlyFocused || (_autoFocusEnabled && !deferredCleanupInProgress && hasPendingAutofixAnchor))
                    {
                        // The current focused issue is preferred over the pending anchor. If both
                        // are null the flag is still unfocused, but no advance is requested.
                        var anchorIssueId = _currentFocusedIssueId ?? _pendingAutofixAutofocusAnchor;
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Deleted flag resolved without active issue row - advancing autofocus",
                            new Dictionary<string, object>
                            {
                                { "FlagId", flagId },
                                { "AnchorIssueId", anchorIssueId ?? "none" },
                                { "WasCurrentlyFocused", wasCurrentlyFocused },
                                { "AutoFocusEnabled", _autoFocusEnabled }
                            });

                        if (wasCurrentlyFocused)
                        {
                            UnfocusElement(nameof(OnLabelDeleted) + ".Fallback");
                        }

                        // Even when the deleted flag was focused, the advance needs autofocus
                        // enabled and a non-empty anchor.
                        if (_autoFocusEnabled && !string.IsNullOrEmpty(anchorIssueId))
                        {
                            RequestAutofixAutofocusAdvance(anchorIssueId, nameof(OnLabelDeleted) + ".ResolvedWithoutActiveIssue");
                        }
                    }
                    else if (deferredCleanupInProgress)
                    {
                        // Reached only when the flag was not focused and deferred cleanup is
                        // active; issue_id is empty because no issue row was found.
                        RecordAutofixUiTraceEvent(
                            _activeAutofixTraceSessionId,
                            "autofocus_cleanup_bounce_suppressed",
                            lane: "post_fix_autofocus",
                            detail: new Dictionary<string, object?>
                            {
                                { "flag_id", flagId },
                                { "issue_id", string.Empty },
                                { "source", nameof(OnLabelDeleted) + ".ResolvedWithoutActiveIssue" }
                            },
                            isSuppressed: true);
                    }
                }
                
            }
            finally
            {
                // CRITICAL: Always reset flag to prevent misleading error messages
                _isUpdatingFromEvent = false;
            }
        }


        // ─────────────────────────────────────────────────────────────────────
        // Issue/flag focus tracking helpers
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Returns true if the flag currently focused (zoomed to) in AutoCAD corresponds to the given issue's flag.
        /// </summary>
        private bool IsFocusedOnIssue(GradingElementPreparationStatus? issue)
        {
            // A matching focused issue id, compared case-insensitively, decides first. Otherwise
            // the issue's flag handle is compared with the focused flag's ObjectId.
            if (issue == null) return false;
            if (!string.IsNullOrEmpty(_currentFocusedIssueId)
                && string.Equals(_currentFocusedIssueId, issue.IssueId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsFocusedOnIssueFlag(issue.FlagId);
        }

        /// <summary>
        /// Checks if the currently focused flag corresponds to the specified flag hex ID.
        /// </summary>
        private bool IsFocusedOnIssueFlag(string flagIdHex)
        {
            try
            {
                // An unset, invalid or erased focused flag counts as no focus.
                if (_focusedFlagObjectId == ObjectId.Null || !_focusedFlagObjectId.IsValid || _focusedFlagObjectId.IsErased)
                    return false;

                // The hex handle is converted to an ObjectId through ObjectHelpers. A handle that
                // cannot be converted returns false, as does any exception, and the match is plain
                // ObjectId equality.
                if (ObjectHelpers.TryGetObjectIdFromHandle(flagIdHex, out ObjectId targetId))
                {
                    return _focusedFlagObjectId == targetId;
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Unfocuses the element only if the currently focused AutoCAD entity is the flag for the resolved issue.
        /// </summary>
        private void UnfocusIfFocusedOnIssue(GradingElementPreparationStatus? issue, string caller)
        {
            if (issue == null) return;
            // Uses both the issue-id match and the flag-handle match, so an issue counts as
            // focused when either one holds.
            var focused = IsFocusedOnIssue(issue);
            if (!focused)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.UnfocusIfFocusedOnIssue", "Skipping unfocus - no focus on resolved issue", 
                    new Dictionary<string, object> { { "Caller", caller }, { "IssueId", issue.IssueId }, { "FlagId", issue.FlagId }, { "CurrentFocusedIssueId", _currentFocusedIssueId ?? "none" } });
                return;
            }
            _logger.LogOperation("SimplifiedGradingReviewViewModel.UnfocusIfFocusedOnIssue", "Unfocusing resolved issue", 
                new Dictionary<string, object> { { "Caller", caller }, { "IssueId", issue.IssueId }, { "FlagId", issue.FlagId }, { "FocusedOnIssue", focused } });
            // The issue id is passed so UnfocusElement knows which resolved issue triggered the
            // unfocus.
            UnfocusElement(caller, issue.IssueId);
        }

        /// <summary>
        /// Both ids must be non-null, valid and not erased, and any exception yields false. Equal
        /// handle values count as a match whichever database each id comes from.
        /// </summary>
        private bool SafeFocusedFlagEquals(ObjectId targetId)
        {
            try
            {
                if (_focusedFlagObjectId == ObjectId.Null || !_focusedFlagObjectId.IsValid || _focusedFlagObjectId.IsErased) return false;
                if (targetId == ObjectId.Null || !targetId.IsValid || targetId.IsErased) return false;
                // Compare by handle value to avoid cross-database ObjectId comparison exceptions
                return _focusedFlagObjectId.Handle.Value == targetId.Handle.Value;
            }
            catch (Exception) { return false; }
        }
    }
}
