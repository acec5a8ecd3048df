/*
 * Handles undo-driven restoration of grading issues, reacts to issue-state changes, prunes
 * restoration timestamps on a timer, and rebuilds the issue report from the loaded edges. A
 * label-restored event passes a series of guards, is throttled per label handle, then looks up the
 * matching issue in the issue state manager. It restores that issue using several key variants in
 * turn, and on success hands it to ApplyRestoredIssueToEdgeAndTrack. That method registers the
 * flag if needed, marks the edge attribute Invalid, and stamps the flag id in
 * _recentFlagRestorations, which OnCleanupTimer later prunes under the same lock. The
 * _isUpdatingFromEvent flag keeps restore handling from re-entering itself; events that arrive
 * while it is set are retried later, not dropped.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        // Restore the issue state of a specific restored flag on the edge it was recreated on.
        // Only the specific issue being restored is expanded; other issues on the same edge are
        // left in whatever state they are currently in. Never scans edge history for a winner.
        private void ApplyRestoredIssueToEdgeAndTrack(IssueStateManager.IssueState specificIssue, string flagId, string edgeId, string issueType)
        {
            // A null issue ends the method right after logging. No flag is registered, no edge
            // attribute changes and no restoration timestamp is recorded, so the cleanup timer
            // never sees this flag id.
            if (specificIssue == null)
            {
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                    "specificIssue is null; skipping restored issue application.",
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = flagId,
                        ["EdgeId"] = edgeId,
                        ["IssueType"] = issueType,
                        ["SpecificIssueIsNull"] = true
                    });
                return;
            }
            // Ensure FlagManager has this issue
            if (_flagManager.GetFlag(specificIssue.IssueNumber) == null)
            {
                // The flag manager only gets a registration when it has no flag under this issue
                // number, so a repeated restore of the same issue does not register it twice. The
                // edge is found by comparing each loaded edge's handle string with edgeId.
                var associatedEdge = _gradingLotLines.Cast<EdgeWrapperBase>().FirstOrDefault(edge => edge.ObjectId.Handle.ToString() == edgeId);
                // When no edge matches, or it has no start point, the flag is placed at
                // Point3d.Origin. In that case edgeIdForFlag and endPoint stay null, so the flag
                // is registered with no edge and only the origin as its position.
                Point3d startPoint = associatedEdge?.StartPoint?.GetAutocadPoint3d() ?? Point3d.Origin;
                string edgeIdForFlag = associatedEdge?.ObjectId.Handle.ToString();
                Point3d? endPoint = associatedEdge?.EndPoint?.GetAutocadPoint3d();
                // The issue number is the key and the event's label handle is the flag id. This is
                // the same number the later lookup checks, so the flag is not registered again on
                // a later pass.
                _flagManager.RegisterExistingFlag(
                    specificIssue.IssueNumber,
                    flagId,
                    startPoint,
                    edgeIdForFlag,
                    endPoint);
            }

            // Update edge attribute
            try
            {
                // The edge is looked up again inside this try block. An exception while resolving
                // or updating the edge is then caught and logged here, and the tracking step below
                // still runs.
                var associatedEdge = _gradingLotLines.Cast<EdgeWrapperBase>()
                    .FirstOrDefault(edge => edge.ObjectId.Handle.ToString() == edgeId);
                if (associatedEdge != null)
                {
                    // An issue with a blank or whitespace description gets the fixed text
                    // "Restored via undo", so the edge attribute never receives an empty
                    // description.
                    string description = string.IsNullOrWhiteSpace(specificIssue.Description) ? "Restored via undo" : specificIssue.Description;
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                        "Updating edge attribute to Invalid for restored flag (undo)",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = specificIssue.IssueNumber,
                            ["FlagId"] = flagId,
                            ["EdgeId"] = edgeId,
                            ["AssociatedEdgeFound"] = true
                        });
                    // The status is built from the stored issue's number plus the event's edge,
                    // flag and issue type, not from the issue's stored key. It therefore describes
                    // the edge the label came back on.
                    var status = new GradingElementPreparationStatus
                    {
                        IssueId = specificIssue.IssueNumber,
                        LineId = edgeId,
                        FlagId = flagId,
                        LotLineIssueType = issueType
                    };
                    // ActionResultType.Invalid is written for the edge, together with the chosen
                    // description. The edge attribute then carries the issue again, matching the
                    // un-resolved state the undo brought back.
                    UpdateAttributeStatus(status, associatedEdge, ActionResultType.Invalid, description);
                }
                else
                {
                    // A missing edge only produces a log entry. Any flag registration done above
                    // stays in place, and the restoration is still tracked below.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                        "Associated edge not found for attribute update",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = specificIssue.IssueNumber,
                            ["FlagId"] = flagId,
                            ["EdgeId"] = edgeId,
                            ["AssociatedEdgeFound"] = false
                        });
                }
            }
            catch (Exception ex)
            {
                // Only this attribute step is abandoned on an exception. Flag and edge ids are
                // logged as "null" when absent, so building the log dictionary cannot itself
                // throw.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                    "Error updating edge attribute for restored flag",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = specificIssue.IssueNumber,
                        ["FlagId"] = flagId ?? "null",
                        ["EdgeId"] = edgeId ?? "null"
                    });
            }

            // Record restoration to prevent recursive label creation
            try
            {
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                    "Attempting to track flag restoration",
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = flagId ?? "null",
                        ["DictionaryIsNull"] = _recentFlagRestorations == null,
                        ["CurrentTime"] = DateTime.Now
                    });
                // Tracking is skipped, with an error log, if the dictionary does not exist.
                // Nothing is created here.
                if (_recentFlagRestorations != null)
                {
                    // OnCleanupTimer takes this same lock while it enumerates and removes entries.
                    // Taking it here means an insert cannot interleave with a prune.
                    lock (_recentFlagRestorations)
                    {
                        // An empty or null flag id cannot serve as a key, so nothing is stored and
                        // the case is logged as an error.
                        if (!string.IsNullOrEmpty(flagId))
                        {
                            // The indexer overwrites any earlier timestamp for the same flag. A
                            // flag restored twice keeps a single entry carrying the most recent
                            // time, which restarts its pruning window.
                            _recentFlagRestorations[flagId] = DateTime.Now;
                            _logger.LogOperation(
                                "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                                "Successfully tracked flag restoration",
                                new Dictionary<string, object>
                                {
                                    ["FlagId"] = flagId,
                                    ["TrackedEntries"] = _recentFlagRestorations.Count
                                });
                        }
                        else
                        {
                            _logger.LogError(
                                "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                                "CRITICAL: FlagId is null or empty for tracking",
                                null,
                                new Dictionary<string, object>
                                {
                                    ["FlagId"] = flagId ?? "null",
                                    ["IssueId"] = specificIssue.IssueNumber
                                });
                        }
                    }
                }
                else
                {
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                        "CRITICAL: _recentFlagRestorations dictionary is null",
                        null,
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagId ?? "null",
                            ["IssueId"] = specificIssue.IssueNumber
                        });
                }
            }
            catch (Exception ex)
            {
                // A failure while tracking is logged and swallowed, so it never reaches
                // OnLabelRestored. That caller's finally block still clears the re-entry guard.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                    "Error tracking flag restoration",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = flagId ?? "null",
                        ["IssueId"] = specificIssue.IssueNumber
                    });
            }
        }

        // Simple event handlers that trigger full refresh cycle
        private void OnLabelRestored(object sender, LabelRestoredEventArgs e)
        {
            // BRUTE FORCE: Check cleanup flag first to prevent ALL events during cleanup
            if (_isCleaningUp)
            {
                // The cleanup check runs before anything else, including the null check on e. That
                // is why e is read with ?. here and a null e simply logs "null".
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Event received during cleanup - ignoring (brute force flag)",
                    new Dictionary<string, object>
                    {
                        ["LabelId"] = e?.LabelId.Handle.ToString() ?? "null",
                        ["EdgeId"] = e?.EdgeId.Handle.ToString() ?? "null",
                        ["IsCleaningUp"] = _isCleaningUp
                    });
                return;
            }

            // Extra safety: Check disposed state immediately with volatile read
            if (_disposed)
            {
                // Events that arrive after disposal are dropped the same way. This also covers
                // deferred retries that the dispatcher runs after the view model was disposed.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Event received after disposal - ignoring",
                    new Dictionary<string, object>
                    {
                        ["LabelId"] = e?.LabelId.Handle.ToString() ?? "null",
                        ["EdgeId"] = e?.EdgeId.Handle.ToString() ?? "null",
                        ["Disposed"] = _disposed
                    });
                return;
            }

            // Extra safety: Check for null event args or invalid label
            if (e == null)
            {
                // Null args are rejected only after the cleanup and disposal checks. The deferred
                // retry paths always pass the original args back in, with sender null.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "CRITICAL: Event args are null - this should never happen",
                    null, null);
                return;
            }

            // A label id is rejected if it equals ObjectId.Null or IsValid is false. Its handle
            // string becomes the flag id used for every lookup below, so a bad id cannot be
            // allowed through.
            if (e.LabelId == ObjectId.Null || !e.LabelId.IsValid)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "CRITICAL: LabelId is null or invalid",
                    null,
                    new Dictionary<string, object>
                    {
                        ["LabelIdIsNull"] = e.LabelId == ObjectId.Null,
                        ["LabelIdIsValid"] = e.LabelId.IsValid,
                        ["EdgeId"] = e.EdgeId.IsNull ? "null" : e.EdgeId.Handle.ToString(),
                        ["AttributeType"] = e.AttributeType.ToString()
                    });
                return;
            }

            // The edge id is checked the same way, because its handle string is the line id in the
            // issue key and in the edge lookup.
            if (e.EdgeId == ObjectId.Null || !e.EdgeId.IsValid)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "CRITICAL: EdgeId is null or invalid",
                    null,
                    new Dictionary<string, object>
                    {
                        ["LabelId"] = e.LabelId.Handle.Value,
                        ["EdgeIdIsNull"] = e.EdgeId == ObjectId.Null,
                        ["EdgeIdIsValid"] = e.EdgeId.IsValid,
                        ["AttributeType"] = e.AttributeType.ToString()
                    });
                return;
            }
            // Guard against event→action→database→event feedback loop.
            // We must NOT just discard this event — during undo, the label-restored
            // event is the ONLY notification that an issue was un-resolved.  Instead
            // we schedule a deferred retry that fires after the current guard scope
            // has unwound, when _isUpdatingFromEvent is back to false.
            if (_isUpdatingFromEvent)
            {
                // The event is handed to the deferred path and this call returns at once. The
                // guard already set by the outer handler is left untouched.
                ScheduleDeferredLabelRestored(e);
                return;
            }

            // Handle strings act as identifiers from here on. The label handle is the flag id and
            // the edge handle is the line id in the issue state manager's keys.
            string flagIdForFlood = e.LabelId.Handle.ToString();
            string edgeIdForFlood = e.EdgeId.Handle.ToString();
            // Throttling is keyed by the label handle in _lastLabelRestoredEvents. It runs before
            // the guard is set, so a throttled event leaves _isUpdatingFromEvent unchanged.
            if (ShouldThrottleEvent(_lastLabelRestoredEvents, flagIdForFlood, "OnLabelRestored"))
            {
                return;
            }

            // The guard is set before any issue lookup or restore. Every return inside the try
            // block passes through the finally block, which clears it again.
            _isUpdatingFromEvent = true;
            try
            {
                // Determine issue type from attribute type
                string issueType = DetermineIssueTypeFromProcessType(e.AttributeType);

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Label restored - restoring specific associated issue",
                    new Dictionary<string, object>
                    {
                        ["LabelId"] = flagIdForFlood,
                        ["EdgeId"] = edgeIdForFlood,
                        ["AttributeType"] = e.AttributeType.ToString(),
                        ["IssueType"] = issueType
                    });

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Attempting to find existing issue",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeIdForFlood ?? "null",
                        ["FlagId"] = flagIdForFlood ?? "null",
                        ["IssueType"] = issueType ?? "null",
                        ["IssueStateManagerIsNull"] = _issueStateManager == null
                    });
                // If the manager is missing, the handler returns with only a log entry. The guard
                // is still reset in the finally block.
                if (_issueStateManager == null)
                {
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "CRITICAL: Issue state manager is null",
                        null,
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagIdForFlood ?? "null",
                            ["EdgeId"] = edgeIdForFlood ?? "null"
                        });
                    return;
                }

                // CRITICAL FIX: Find and restore the specific issue by edge and flag ID
                var specificIssue = _issueStateManager.GetIssue(edgeIdForFlood, flagIdForFlood, issueType);
                // The primary lookup uses the full key of edge, flag and the issue type derived
                // from the event's attribute type. A key that is mismatched in any part gives
                // null.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Primary issue lookup result",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeIdForFlood,
                        ["FlagId"] = flagIdForFlood,
                        ["IssueType"] = issueType,
                        ["FoundIssue"] = specificIssue != null,
                        ["IssueId"] = specificIssue?.IssueNumber ?? "null"
                    });
                
                // FALLBACK: If specific lookup fails, try to find by flag ID only
                if (specificIssue == null)
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "Primary lookup failed, trying fallback by flag ID only",
                        new Dictionary<string, object> { ["FlagId"] = flagIdForFlood });
                    
                    // The fallback matches on flag id alone. It finds the issue even when the
                    // event's edge or derived type differs from the stored key, for example when
                    // the label was recreated on another edge.
                    specificIssue = _issueStateManager.GetIssueByFlagId(flagIdForFlood);
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "Fallback issue lookup result",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagIdForFlood,
                            ["FoundIssue"] = specificIssue != null,
                            ["IssueId"] = specificIssue?.IssueNumber ?? "null"
                        });
                }
                
                // With no issue found by either lookup, no restore is tried at all; only the log
                // entry in the else branch below is written.
                if (specificIssue != null)
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "Found specific issue to restore",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = specificIssue.IssueNumber,
                            ["IssueStatus"] = specificIssue.Status.ToString(),
                            ["FlagId"] = flagIdForFlood,
                            ["IssueType"] = issueType
                        });
                    
                    // Attempt to restore the specific issue only if we have valid parameters
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "Attempting to restore specific issue",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeIdForFlood ?? "null",
                            ["FlagId"] = flagIdForFlood ?? "null",
                            ["IssueType"] = issueType ?? "null",
                            ["IssueNumber"] = specificIssue?.IssueNumber ?? "null",
                            ["IssueStatus"] = specificIssue?.Status.ToString() ?? "null"
                        });
                    
                    // Validate parameters before calling RestoreIssue
                    if (string.IsNullOrEmpty(edgeIdForFlood))
                    {
                        // Each of the three key parts must be non-empty before RestoreIssue is
                        // called. Any gap returns early, and the finally block clears the guard.
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "CRITICAL: EdgeId is null or empty for restore operation",
                            null,
                            new Dictionary<string, object>
                            {
                                ["FlagId"] = flagIdForFlood ?? "null",
                                ["IssueType"] = issueType ?? "null"
                            });
                        return;
                    }
                    
                    if (string.IsNullOrEmpty(flagIdForFlood))
                    {
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "CRITICAL: FlagId is null or empty for restore operation",
                            null,
                            new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeIdForFlood ?? "null",
                                ["IssueType"] = issueType ?? "null"
                            });
                        return;
                    }
                    
                    if (string.IsNullOrEmpty(issueType))
                    {
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "CRITICAL: IssueType is null or empty for restore operation",
                            null,
                            new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeIdForFlood ?? "null",
                                ["FlagId"] = flagIdForFlood ?? "null"
                            });
                        return;
                    }
                    
                    // The flag starts false, so an exception thrown before the first RestoreIssue
                    // call returns leaves it unset. The catch below returns in that case anyway.
                    bool restored = false;
                    try
                    {
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "Calling RestoreIssue with parameters",
                            new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeIdForFlood ?? "null",
                                ["FlagId"] = flagIdForFlood ?? "null",
                                ["IssueType"] = issueType ?? "null",
                                ["IssueStateManagerIsNull"] = _issueStateManager == null
                            });
                        // The first attempt uses exactly the key the event implies. The fallbacks
                        // below run only when this call returns false.
                        restored = _issueStateManager.RestoreIssue(edgeIdForFlood, flagIdForFlood, issueType);
                        
                        // CRITICAL FIX: If restore fails, try with different issue types
                        if (!restored)
                        {
                            _logger.LogOperation(
                                "SimplifiedGradingReviewViewModel.OnLabelRestored",
                                "Primary restore failed, trying alternative issue types",
                                new Dictionary<string, object>
                                {
                                    ["OriginalIssueType"] = issueType ?? "null",
                                    ["EdgeId"] = edgeIdForFlood ?? "null",
                                    ["FlagId"] = flagIdForFlood ?? "null"
                                });
                            
                            // Try with different common issue types
                            string[] alternativeIssueTypes = { "Overlap", "Node", "Extension", "Split", "Elevation", "Feature", "Site" };
                            
                            // The fallback types are tried in array order, and the loop stops at
                            // the first success. Say the derived type is "Node" and the issue is
                            // stored under "Split": Overlap fails, Node is skipped, Extension
                            // fails, then Split restores.
                            foreach (string alternativeIssueType in alternativeIssueTypes)
                            {
                                // The derived type is skipped because it already failed in the
                                // primary call above. For it to be skipped, the names must match
                                // by ordinal string comparison.
                                if (alternativeIssueType != issueType) // Don't retry the same type
                                {
                                    restored = _issueStateManager.RestoreIssue(edgeIdForFlood, flagIdForFlood, alternativeIssueType);
                                    if (restored)
                                    {
                                        _logger.LogOperation(
                                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                                            "Successfully restored with alternative issue type",
                                            new Dictionary<string, object>
                                            {
                                                ["OriginalIssueType"] = issueType ?? "null",
                                                ["AlternativeIssueType"] = alternativeIssueType,
                                                ["EdgeId"] = edgeIdForFlood ?? "null",
                                                ["FlagId"] = flagIdForFlood ?? "null"
                                            });
                                        break;
                                    }
                                }
                            }
                            
                            // If still not restored, try to find the issue by flagId only
                            if (!restored)
                            {
                                _logger.LogOperation(
                                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                                    "All issue type attempts failed, trying to find issue by flagId only",
                                    new Dictionary<string, object>
                                    {
                                        ["FlagId"] = flagIdForFlood ?? "null"
                                    });
                                
                                // The last attempt reads the stored issue by flag id and restores
                                // it using its own key of LineId, FlagId and IssueType. It can
                                // therefore succeed even when the event's edge and every listed
                                // type differ from what was stored.
                                var issueByFlagId = _issueStateManager.GetIssueByFlagId(flagIdForFlood);
                                if (issueByFlagId != null)
                                {
                                    restored = _issueStateManager.RestoreIssue(issueByFlagId.Key.LineId, issueByFlagId.Key.FlagId, issueByFlagId.Key.IssueType);
                                    if (restored)
                                    {
                                        _logger.LogOperation(
                                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                                            "Successfully restored using stored issue parameters",
                                            new Dictionary<string, object>
                                            {
                                                ["StoredLineId"] = issueByFlagId.Key.LineId,
                                                ["StoredFlagId"] = issueByFlagId.Key.FlagId,
                                                ["StoredIssueType"] = issueByFlagId.Key.IssueType,
                                                ["RequestedEdgeId"] = edgeIdForFlood ?? "null",
                                                ["RequestedFlagId"] = flagIdForFlood ?? "null",
                                                ["RequestedIssueType"] = issueType ?? "null"
                                            });
                                    }
                                }
                            }
                        }
                        
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "RestoreIssue final result",
                            new Dictionary<string, object>
                            {
                                ["Restored"] = restored,
                                ["EdgeId"] = edgeIdForFlood ?? "null",
                                ["FlagId"] = flagIdForFlood ?? "null",
                                ["IssueType"] = issueType ?? "null"
                            });
                    }
                    catch (Exception ex)
                    {
                        // An exception from any restore attempt ends the handler. No edge update
                        // or tracking happens, and the issue keeps whatever status the failed call
                        // left it in.
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "CRITICAL: Exception during RestoreIssue call",
                            ex,
                            new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeIdForFlood,
                                ["FlagId"] = flagIdForFlood,
                                ["IssueType"] = issueType,
                                ["ExceptionType"] = ex.GetType().Name,
                                ["ExceptionMessage"] = ex.Message
                            });
                        return;
                    }
                    
                    if (restored)
                    {
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "Successfully restored specific issue for flag",
                            new Dictionary<string, object>
                            {
                                ["IssueId"] = specificIssue.IssueNumber,
                                ["FlagId"] = flagIdForFlood,
                                ["IssueType"] = issueType
                            });
                        // The issue found by the lookup is applied along with the originally
                        // derived issueType. This holds even when the restore succeeded under an
                        // alternative type or the stored key.
                        ApplyRestoredIssueToEdgeAndTrack(specificIssue, flagIdForFlood, edgeIdForFlood, issueType);
                    }
                    else
                    {
                        // A failed restore leaves the edge attribute, the flag manager and the
                        // restoration tracking untouched.
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "Failed to restore specific issue for flag",
                            null,
                            new Dictionary<string, object>
                            {
                                ["FlagId"] = flagIdForFlood,
                                ["IssueType"] = issueType,
                                ["EdgeId"] = edgeIdForFlood
                            });
                    }
                }
                else
                {
                    // No issue exists under the full key or the flag id, so nothing is restored
                    // and only a log entry is written.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "No existing issue found for restored flag - may need to reprocess",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagIdForFlood,
                            ["IssueType"] = issueType,
                            ["EdgeId"] = edgeIdForFlood
                        });
                }
            }
            finally
            {
                // Clearing the guard here lets the next label-restored event, or a deferred retry,
                // be processed normally instead of being deferred again.
                _isUpdatingFromEvent = false;
            }
        }

        /// <summary>
        /// Defers a re-processing of a label-restored event that was skipped because an
        /// expand/resolve action was already in flight.  The retry fires on the WPF dispatcher
        /// at Background priority, so the current _isUpdatingFromEvent guard scope has already
        /// unwound by the time the retry executes.
        /// </summary>
        private void ScheduleDeferredLabelRestored(LabelRestoredEventArgs e)
        {
            // Nothing is scheduled for null args, so a null can never reach the retry closure.
            if (e == null) return;
            // The one-element array is a counter the closure below reads and increments. The check
            // against 5000 caps how often this scheduling re-posts.
            int[] idleRetries = new int[1];

            // Dispatch the retry to the WPF dispatcher at Background priority.
            // This ensures it runs AFTER DispatcherPriority.Normal callbacks
            // have already completed and released _isUpdatingFromEvent.
            if (Application.Current?.Dispatcher != null)
            {
                // Background priority runs below Normal, so the callback runs only after the
                // pending Normal-priority work, including the handler that set the guard, has been
                // processed.
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // If the guard is still set when the callback runs, the event is posted once
                    // more at Background priority instead of being processed now.
                    if (_isUpdatingFromEvent && idleRetries[0] < 5000)
                    {
                        // Still busy — push back to the back of the Background queue.
                        idleRetries[0]++;
                        // The re-posted action calls OnLabelRestored directly. If the guard is
                        // still set at that point, OnLabelRestored itself calls
                        // ScheduleDeferredLabelRestored again with a fresh counter.
                        Application.Current.Dispatcher.BeginInvoke(
                            (Action)(() => { OnLabelRestored(null, e); }),
                            DispatcherPriority.Background);
                    }
                    else
                    {
                        // With the guard clear, or the counter at its cap, the event is processed
                        // right away. Processing still goes through the cleanup, disposal,
                        // validity and throttle checks.
                        OnLabelRestored(null, e);
                    }
                }), DispatcherPriority.Background);
            }
            else
            {
                // Without an Application dispatcher nothing can be queued, so the event is
                // processed synchronously on the current thread instead.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.ScheduleDeferredLabelRestored",
                    "No WPF dispatcher available - processing label restore inline (may race)",
                    new Dictionary<string, object>
                    {
                        ["LabelId"] = e.LabelId.Handle.ToString()
                    });
                // The caller's guard value is saved so it can be put back once the nested call
                // finishes.
                bool wasUpdatingFromEvent = _isUpdatingFromEvent;
                // The guard is cleared so the nested OnLabelRestored passes its re-entry check
                // rather than deferring again without end.
                _isUpdatingFromEvent = false;
                try
                {
                    OnLabelRestored(null, e);
                }
                finally
                {
                    // The nested call's finally block has already set the guard to false.
                    // Restoring the saved value here returns the outer operation to the state it
                    // expects, normally true.
                    _isUpdatingFromEvent = wasUpdatingFromEvent;
                }
            }
        }

        private void OnFlagRestoredAfterUndo(object sender, FlagUndoRestoredEventArgs e)
        {
            void Handle()
            {
            }
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke((Action)Handle, DispatcherPriority.Normal);
            }
            else
            {
                Handle();
            }
        }

        /// <summary>
        /// Event handler for issue state changes - simplified to prevent WebView2 disposal issues
        /// Check disposal state first to prevent timer events after disposal
        /// </summary>
        private void OnIssueStateChanged(object sender, IssueStateManager.IssueStateChangedEventArgs e)
        {
            // CRITICAL: Check disposal state first to prevent timer events after disposal
            if (_disposed)
            {
                // A disposed view model ignores the event before touching anything else. e is read
                // with ?. because the null check comes later.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnIssueStateChanged",
                    "Event received after disposal - ignoring",
                    new Dictionary<string, object>
                    {
                        ["EventKey"] = e?.Key.ToString() ?? "null",
                        ["Disposed"] = _disposed
                    });
                return;
            }

            try
            {
                // Null args are logged and dropped. This check sits inside the try block, so the
                // catch-side UI refresh does not run for it.
                if (e == null)
                {
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.OnIssueStateChanged",
                        "Event args are null",
                        null, null);
                    return;
                }

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnIssueStateChanged",
                    "Issue state changed - forcing UI refresh",
                    new Dictionary<string, object>
                    {
                        ["IssueKey"] = e.Key.ToString() ?? "null",
                        ["OldStatus"] = e.OldStatus.ToString(),
                        ["NewStatus"] = e.NewStatus.ToString(),
                        ["Reason"] = e.ChangeReason ?? "No reason provided",
                        ["IsUpdatingFromEvent"] = _isUpdatingFromEvent
                    });

                // During a suppressed publish window, the UI refresh and autofocus are both
                // skipped. Only a deferred WebView publish is requested, labelled with the change
                // reason.
                if (IsWebViewPublishSuppressed())
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnIssueStateChanged",
                        "Issue state change observed during suppressed publish window - deferring UI work",
                        new Dictionary<string, object>
                        {
                            ["IssueKey"] = e.Key.ToString() ?? "null",
                            ["Reason"] = e.ChangeReason ?? "No reason provided",
                            ["SuppressionDepth"] = Volatile.Read(ref _webViewPublishSuppressionDepth),
                            ["TrimExtendInProgress"] = _trimExtendAutofixInProgress,
                            ["IsCleaningUp"] = _isCleaningUp
                        });
                    // The reason text falls back to "Issue state changed" when ChangeReason is
                    // null, so the deferred publish always carries a label.
                    TryDeferWebViewPublish($"Issue state changed: {e.ChangeReason ?? "Issue state changed"}");
                    return;
                }

                // While a trim or extend autofix is running, the change is ignored silently: no
                // refresh, no deferral and no autofocus.
                if (_trimExtendAutofixInProgress)
                {
                    return;
                }

                // Force complete UI refresh regardless of the event type.
                string refreshReason = e.ChangeReason ?? "Issue state changed";

                // Disposal is checked again just before refreshing, since the checks and logging
                // above take time and the view model may have been disposed meanwhile.
                if (!_disposed)
                {
                    RefreshUI($"Issue state changed: {refreshReason}");
                }

                // Trigger autofocus if enabled and issue was resolved/restored
                if (e.NewStatus == IssueStateManager.IssueStatus.Active)
                {
                    // Issue restored to active state (from undo/redo or resolve reversal)
                    // Autofocus to the specific RESTORED issue
                    if (e.OldStatus == IssueStateManager.IssueStatus.Resolved || 
                        e.OldStatus == IssueStateManager.IssueStatus.Deleted)
                    {
                        // Find the restored issue by flag ID to autofocus on it
                        // Must match both FlagId AND IssueType; matching by FlagId alone
                        // could ambiguously match the wrong issue across edges.
                        var restoredIssue = _issueStateManager.GetActiveIssues()
                            .FirstOrDefault(i => i.LineId == e.Key.LineId && i.FlagId == e.Key.FlagId && i.LotLineIssueType == e.Key.IssueType);
                        
                        // Autofocus is queued only for a change to Active from Resolved or
                        // Deleted. The match must agree on LineId, FlagId and IssueType. If none
                        // matches, a null IssueId is passed to TriggerAutoFocusIfEnabledAsync.
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.OnIssueStateChanged",
                            "Issue restored - triggering autofocus on specific restored issue",
                            new Dictionary<string, object>
                            {
                                ["IssueKey"] = e.Key.ToString(),
                                ["AutoFocusEnabled"] = _autoFocusEnabled,
                                ["RestoredIssueId"] = restoredIssue?.IssueId ?? "not found",
                                ["ChangeReason"] = e.ChangeReason ?? "no reason"
                            });
                        
                        // Try autofocus on the specific restored issue
                        QueueBackgroundTask(TriggerAutoFocusIfEnabledAsync(restoredIssue?.IssueId),
                            "RestoredIssueAutofocus");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is logged, then a plain UI refresh is tried
                // so the view does not keep stale issue state.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnIssueStateChanged",
                    "Error handling issue state change",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["HasEventArgs"] = e != null,
                        ["IsUpdatingFromEvent"] = _isUpdatingFromEvent
                    });

                // Fallback: still try to refresh UI
                try
                {
                    // The fallback refresh has its own try block. An error thrown by it is logged
                    // and never escapes the event handler.
                    if (!_disposed)
                    {
                        RefreshUI("Issue state changed (error in event handling)");
                    }
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.OnIssueStateChanged",
                        "Error refreshing UI after state change error",
                        fallbackEx,
                        null);
                }
            }
        }

        /// <summary>
        /// Periodic cleanup of old flag restoration tracking entries
        /// This prevents memory leaks and ensures old entries don't interfere with new restorations
        /// </summary>
        private void OnCleanupTimer(object sender, ElapsedEventArgs e)
        {
            // CRITICAL: Check if disposed first
            if (_disposed)
            {
                // The timer may still fire after disposal. In that case the handler stops the
                // timer that raised the event and does no pruning.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnCleanupTimer",
                    "Timer event received after disposal - stopping timer and ignoring",
                    new Dictionary<string, object> { ["Disposed"] = _disposed });
                
                // Try to stop the timer if we still have access to it
                try
                {
                    ((System.Timers.Timer)sender)?.Stop();
                }
                catch (Exception ex)
                {
                    // A failure to stop the timer is only logged, and the handler then returns as
                    // it would have anyway.
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnCleanupTimer",
                        "Error stopping timer after disposal", ex, null);
                }
                return;
            }

            try
            {
                // The log records how many entries exist before pruning, or 0 when the dictionary
                // is missing, plus the window length in seconds.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnCleanupTimer",
                    "Starting flag restoration cleanup",
                    new Dictionary<string, object>
                    {
                        ["CurrentEntries"] = _recentFlagRestorations?.Count ?? 0,
                        ["WindowSeconds"] = FLAG_RESTORATION_WINDOW.TotalSeconds
                    });
                
                // Pruning needs the dictionary to exist. A missing one is logged as an error and
                // skipped.
                if (_recentFlagRestorations != null)
                {
                    // This lock is the same one ApplyRestoredIssueToEdgeAndTrack takes, so new
                    // timestamps cannot be written while entries are enumerated and removed.
                    lock (_recentFlagRestorations)
                    {
                        try
                        {
                            // Entries older than now minus FLAG_RESTORATION_WINDOW are pruned.
                            // With a 30-second window, an entry stamped 45 seconds ago is removed
                            // and one stamped 10 seconds ago stays.
                            var cutoffTime = DateTime.Now.Subtract(FLAG_RESTORATION_WINDOW);
                            // Keys are collected first and removed in a second loop, so the
                            // dictionary is never changed while it is being enumerated.
                            var keysToRemove = new List<string>();
                            
                            foreach (var entry in _recentFlagRestorations)
                            {
                                // Only entries strictly before the cutoff go. An entry stamped
                                // exactly at the cutoff survives until the next tick.
                                if (entry.Value < cutoffTime)
                                {
                                    keysToRemove.Add(entry.Key);
                                }
                            }
                            
                            foreach (var key in keysToRemove)
                            {
                                _recentFlagRestorations.Remove(key);
                            }
                            
                            _logger.LogOperation(
                                "SimplifiedGradingReviewViewModel.OnCleanupTimer",
                                "Flag restoration cleanup completed",
                                new Dictionary<string, object>
                                {
                                    ["RemovedEntries"] = keysToRemove.Count,
                                    ["RemainingEntries"] = _recentFlagRestorations.Count
                                });
                        }
                        catch (Exception ex)
                        {
                            // A failure inside the locked section is logged here. The lock is
                            // still released when the lock statement exits.
                            _logger.LogError(
                                "SimplifiedGradingReviewViewModel.OnCleanupTimer",
                                "Error during flag restoration cleanup",
                                ex,
                                null);
                        }
                    }
                }
                else
                {
                    // A missing dictionary is only logged. The timer keeps running and checks
                    // again on each later tick.
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.OnCleanupTimer",
                        "CRITICAL: _recentFlagRestorations is null during cleanup",
                        null,
                        null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnCleanupTimer",
                    "Error during periodic cleanup",
                    ex,
                    null);
            }
        }

        /// <summary>
        /// Build the grading feature lines report
        /// </summary>
        public void BuildGradingFeatureLinesReport()
        {
            // With no loaded edges the method returns before ClearAllIssues. Any issues already
            // held by the manager are kept, and no UI refresh happens.
            if (!_gradingLotLines.Any())
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.BuildGradingFeatureLinesReport", "No grading lot lines to process", null);
                return;
            }

            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.BuildGradingFeatureLinesReport",
                "Starting issue processing",
                new Dictionary<string, object> { ["LotLineCount"] = _gradingLotLines.Count });

            // All issues are cleared before reprocessing, so the report is rebuilt from the
            // current edges and is never merged with earlier results.
            _issueStateManager.ClearAllIssues();

            // Process each grading lot line for issues
            foreach (var element in _gradingLotLines)
            {
                // Only elements that are EdgeWrapperBase and not IsNull are processed. Any other
                // element in the collection is passed over without a log entry.
                if (element is EdgeWrapperBase edge && !edge.IsNull)
                {
                    ProcessEdgeForIssues(edge);
                }
            }

            // Flags are rehydrated only once every edge has been processed, so the flag manager is
            // matched against the full set of active issues from this build.
            RehydrateActiveIssueFlagsWithManager("BuildGradingFeatureLinesReport");

            // The completion log reads the active issue count and the manager's diagnostics after
            // rehydration, so it shows the final state of this build.
            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.BuildGradingFeatureLinesReport",
                "Completed issue processing",
                new Dictionary<string, object>
                {
                    ["TotalIssues"] = _issueStateManager.GetActiveIssues().Count,
                    ["Diagnostics"] = _issueStateManager.GetDiagnostics()
                });

            // Refresh the UI to show processed issues
            RefreshUI("BuildGradingFeatureLinesReport completed");
        }

        /// <summary>
        /// Each edge goes to exactly one processor. The choice depends only on whether its JSON
        /// layer name equals the right-of-way name.
        /// </summary>
        private void ProcessEdgeForIssues(EdgeWrapperBase edge)
        {
            string lineId = edge.ObjectId.Handle.ToString();
            // CRITICAL FIX: Only process ROW edges for features/elevation issues
            // Lot lines should only show ROW overlap checks and node issues
            if (edge.JsonLayerName.Equals(LayerManager.RIGHT_OF_WAY_JSON_NAME))
            {
                // This is an ordinal, case-sensitive comparison, so an edge whose layer name
                // differs only in case goes to ProcessLotLineAttributes instead.
                ProcessRightOfWayOverlaps(edge);
            }
            else
            {
                // Every edge that is not on the right-of-way layer takes this branch.
                ProcessLotLineAttributes(edge);
            }
        }

    }
}
