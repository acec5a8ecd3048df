/*
 * Records how a reviewed grading issue was resolved, and moves the review workflow on by issuing
 * commands. When an issue is resolved, the status is written onto every attribute of the edge
 * whose FlagHandleId equals the issue's FlagId. The matching parent result's status is then
 * derived again from its children. If anything changed, the edge is put back into _gradingLotLines
 * and a state publish is queued in the background. The command helpers look up cached instances in
 * CommandInstances by upper-cased name and queue each instance's CommandParameter on the active
 * document with SendStringToExecute. The submit path flushes JSON handoff data first, then queues
 * the next command, and only then closes the window.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Changes only objects reachable from the edge's Attributes, in place. Nothing is
        /// returned, and every exception is logged and swallowed, so callers cannot tell whether a
        /// match was found. Matching is done only by FlagHandleId through IsMatchingAttribute.
        /// ProcessAttributes are always searched. Only the Nodes, Overlap and Elevation groups can
        /// be touched, according to issue.LotLineIssueType. refreshEdgeGeometryAfterUpdate only
        /// chooses how the edge is synced back, and a publish is queued either way.
        /// </summary>
        private void UpdateAttributeStatus(GradingElementPreparationStatus issue, EdgeWrapperBase? edge, ActionResultType newStatus, string reason, bool refreshEdgeGeometryAfterUpdate = true)
        {
            try
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                    $"Updating attribute to {newStatus} for resolved issue", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["LineId"] = issue.LineId,
                        ["FlagId"] = issue.FlagId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["NewStatus"] = newStatus.ToString(),
                        ["Reason"] = reason
                    });

                // Covers both a null edge and an edge without Attributes. The method returns
                // before any change, collection sync or publish happens, so the caller's issue
                // stays unreflected in the edge data.
                if (edge?.Attributes == null)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                        "Edge not found or has no attributes", new Dictionary<string, object>
                        {
                            ["LineId"] = issue.LineId,
                            ["EdgeFound"] = edge != null
                        });
                    return;
                }

                // Worked cases: Invalid with reason "" or "   " gives "Validation failed". Invalid
                // with reason "Slope too steep" keeps that text. Any other status gives
                // string.Empty, so marking a child Valid also clears any earlier error text on it.
                var errorMessage = newStatus == ActionResultType.Invalid
                 ? (string.IsNullOrWhiteSpace(reason) ? "Validation failed" : reason)
                 : string.Empty;

                // Set by every branch that changes a status or removes a child. It alone decides,
                // at the end, whether the edge is synced and a publish is queued.
                var updated = false;

                // Update ProcessAttributes (Corner, Iterior, Obtuse, Crossing)
                if (edge.Attributes.ProcessAttributes != null)
                {
                    // There is no break here, so every ProcessAttribute with the matching flag is
                    // updated. Both the attribute itself and its nested children are checked, and
                    // several hits on one edge are all changed. Nesting is searched one level deep
                    // only.
                    foreach (var attribute in edge.Attributes.ProcessAttributes)
                    {
                        // Match by FlagHandleId instead of position
                        if (IsMatchingAttribute(attribute, issue))
                        {
                            attribute.ActionResultType = newStatus;
                            attribute.Error = errorMessage;
                            updated = true;
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                $"Updated ProcessAttribute to {newStatus}", new Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["ProcessType"] = attribute.ProcessType.ToString(),
                                    ["FlagId"] = attribute.FlagHandleId
                                });
                        }

                        // Also check nested results
                        if (attribute.Value is List<OperationResult> results)
                        {
                            foreach (var nestedResult in results)
                            {
                                if (IsMatchingAttribute(nestedResult, issue))
                                {
                                    nestedResult.ActionResultType = newStatus;
                                    nestedResult.Error = errorMessage;
                                    updated = true;
                                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                        $"Updated nested ProcessAttribute to {newStatus}", new Dictionary<string, object>
                                        {
                                            ["IssueId"] = issue.IssueId,
                                            ["ProcessType"] = nestedResult.ProcessType.ToString(),
                                            ["FlagId"] = nestedResult.FlagHandleId
                                        });
                                }
                            }
                        }
                    }
                }

                // Update specific issue-type attributes (Node, Overlap, Elevation handled here)
                var attributesToUpdate = new[]
                {
                 ("NodesResult", edge.Attributes.NodesResult),
                 ("SplitResult", edge.Attributes.SplitResult),
                 ("ExtendResult", edge.Attributes.ExtendResult),
                 ("FeatureLineResult", edge.Attributes.FeatureLineResult),
                 ("ElevationResult", edge.Attributes.ElevationResult),
                 ("OverlapResult", edge.Attributes.OverlapResult),
                 ("PiPointsResult", edge.Attributes.PiPointsResult),
                 ("SiteResult", edge.Attributes.SiteResult)
                };

                // All eight groups are listed, but the shouldUpdate test lets through only
                // NodesResult, OverlapResult and ElevationResult. It does so only when the issue
                // type names that group, so at most one group is handled per call.
                foreach (var (resultName, result) in attributesToUpdate)
                {
                    // Plain case-sensitive string equality. An issue type of "node" or "Nodes"
                    // matches nothing here, and only ProcessAttributes can then be updated.
                    bool shouldUpdate =
                     (resultName == "NodesResult" && issue.LotLineIssueType == "Node") ||
                     (resultName == "OverlapResult" && issue.LotLineIssueType == "Overlap") ||
                     (resultName == "ElevationResult" && issue.LotLineIssueType == "Elevation");

                    // A null group is skipped silently, even when the issue type selects it.
                    if (result != null && shouldUpdate)
                    {
                        bool childUpdated = false;

                        // SPECIAL CASE: Elevation - update the matching child and derive parent status from all children
                        if (resultName == "ElevationResult")
                        {
                            // If the elevation Value is not a List<EdgeElevation>, this block is
                            // skipped. The result then falls through to the generic list or
                            // single-result handling below.
                            if (result.Value is List<EdgeElevation> elevations)
                            {
                                // Find the specific elevation node that was resolved
                                var targetNode = elevations.FirstOrDefault(n => n.FlagHandleId == issue.FlagId);
                                // FirstOrDefault means only the first elevation node carrying the
                                // flag is updated. Later duplicates with the same FlagHandleId
                                // keep their old status.
                                if (targetNode != null)
                                {
                                    targetNode.ActionResultType = newStatus;
                                    targetNode.Error = errorMessage;
                                    updated = true;
                                    childUpdated = true;
                                    
                                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                     $"Updated nested elevation node to {newStatus}", new Dictionary<string, object>
                                     {
                                      ["IssueId"] = issue.IssueId,
                                      ["FlagId"] = targetNode.FlagHandleId ?? "empty"
                                     });
                                }

                                // Check if ALL elevation nodes are valid, mark parent as Valid
                                if (elevations.Any())
                                {
                                    // The parent is derived from all elevation nodes, not only the
                                    // one just changed. Even when no node matched, the parent can
                                    // still be reset from the current child states.
                                    var hasAnyInvalid = elevations.Any(n => n.ActionResultType == ActionResultType.Invalid);
                                    var allValid = elevations.All(n => n.ActionResultType == ActionResultType.Valid);
                                    
                                    // Unlike CalculateParentStatus, no majority vote is used. Any
                                    // Invalid child gives Invalid, all Valid gives Valid, and any
                                    // other mix gives None. For example, Valid, Valid, None gives
                                    // None, not Valid.
                                    ActionResultType parentStatus = ActionResultType.None;
                                    
                                    if (hasAnyInvalid)
                                    {
                                        parentStatus = ActionResultType.Invalid;
                                    }
                                    else if (allValid)
                                    {
                                        // All nodes valid - mark parent as Valid
                                        parentStatus = ActionResultType.Valid;
                                    }
                                    
                                    // Only the parent's ActionResultType is written. Its Error
                                    // text is left as it was, and nothing is logged when the
                                    // status is already equal.
                                    if (result.ActionResultType != parentStatus)
                                    {
                                        result.ActionResultType = parentStatus;
                                        _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                         $"Updated parent ElevationResult from child states",
                                         new Dictionary<string, object>
                                         {
                                          ["IssueId"] = issue.IssueId,
                                          ["NewParentStatus"] = parentStatus.ToString(),
                                          ["ChildUpdated"] = childUpdated
                                         });
                                    }
                                }
                                
                                // Elevation handling ends here whenever the Value is a node list,
                                // even an empty one or one with no match. The generic
                                // OperationResult logic below is therefore never applied to
                                // elevations.
                                continue; // Skip further processing for Elevation
                            }
                        }
                     
                          // Existing logic for other result types (Node, Overlap)
                          if (result.Value is List<OperationResult> nestedResults)
                          {
                            // SPECIAL CASE: NodesResult - remove resolved node instead of updating status
                            if (resultName == "NodesResult" && newStatus == ActionResultType.Valid)
                            {
                                // Remove the resolved node from the tree
                                var removedCount = nestedResults.RemoveAll(nested => IsMatchingAttribute(nested, issue));
                                
                                // Every child with the matching flag is removed, not just the
                                // first. For example, three children with one match leave two, and
                                // the parent is derived again from those two.
                                if (removedCount > 0)
                                {
                                    updated = true;
                                    childUpdated = true;
                                    
                                    // Recalculate parent status based on remaining nodes
                                    if (nestedResults.Any())
                                    {
                                        // This gives the same answer as the recalculation after
                                        // the branch, so that later block normally sees no
                                        // difference and logs nothing further.
                                        result.ActionResultType = CalculateParentStatus(nestedResults);
                                    }
                                    else
                                    {
                                        // No more nodes - mark parent as Valid
                                        result.ActionResultType = ActionResultType.Valid;
                                        // Clear Value to prevent serialization of empty List<OperationResult>
                                        result.Value = null;
                                    }
                                    
                                    // RemainingChildren is read from the local list, which is
                                    // still valid after result.Value was set to null. An emptied
                                    // group therefore reports 0 here.
                                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                        "Removed resolved node result from NodesResult", new Dictionary<string, object>
                                        {
                                            ["IssueId"] = issue.IssueId,
                                            ["FlagId"] = issue.FlagId,
                                            ["RemovedCount"] = removedCount,
                                            ["RemainingChildren"] = nestedResults.Count,
                                            ["NewParentStatus"] = result.ActionResultType.ToString()
                                        });
                                }
                            }
                            else
                            {
                                // Standard child status update for all result types:
                                // - OverlapResult: child has FlagHandleId directly
                                // - NodesResult: each node is a nested List<OperationResult>
                                foreach (var nested in nestedResults)
                                {
                                    // The break means only the first matching child is changed in
                                    // this group, unlike the ProcessAttributes loop, which updates
                                    // every match.
                                    if (IsMatchingAttribute(nested, issue))
                                    {
                                        // The previous status is captured before the overwrite, so
                                        // the log can show the transition, e.g. Invalid to Valid.
                                        var oldStatus = nested.ActionResultType;
                                        nested.ActionResultType = newStatus;
                                        nested.Error = errorMessage;
                                        updated = true;
                                        childUpdated = true;

                                        _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                            $"Updated nested individual result to {newStatus}", new Dictionary<string, object>
                                            {
                                                ["IssueId"] = issue.IssueId,
                                                ["ResultName"] = resultName,
                                                ["FlagId"] = nested.FlagHandleId ?? "empty",
                                                ["OriginalStatus"] = oldStatus.ToString()
                                            });
                                        break; // Found and updated, no need to continue
                                    }
                                }
                            }

                            // Update parent status based on ALL nested results (including any remaining)
                            if (nestedResults.Any())
                            {
                                // This also runs when nothing matched or nothing was removed. A
                                // parent whose stored status disagrees with its children can be
                                // corrected even though `updated` stays false, in which case no
                                // sync or publish follows.
                                var parentStatus = CalculateParentStatus(nestedResults);
                                if (result.ActionResultType != parentStatus)
                                {
                                    // Kept only for the log entry, so the change from the old to
                                    // the new parent status can be traced.
                                    var previousParentStatus = result.ActionResultType;
                                    result.ActionResultType = parentStatus;
                                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                        $"Updated parent {resultName} status based on all children", new Dictionary<string, object>
                                        {
                                            ["IssueId"] = issue.IssueId,
                                            ["ResultName"] = resultName,
                                            ["NewParentStatus"] = parentStatus.ToString(),
                                            ["PreviousParentStatus"] = previousParentStatus.ToString(),
                                            ["ChildrenCount"] = nestedResults.Count,
                                            ["ChildUpdated"] = childUpdated
                                        });
                                }
                            }
                        }
                        else if (IsMatchingAttribute(result, issue))
                        {
                            // Reached when the group's Value is not an OperationResult list. The
                            // group object itself is then compared by its own FlagHandleId and
                            // updated directly.
                            result.ActionResultType = newStatus;
                            result.Error = errorMessage;
                            updated = true;
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                $"Updated individual result to {newStatus}", new Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["ResultName"] = resultName,
                                    ["FlagId"] = result.FlagHandleId
                                });
                        }
                    }
                }

                // When nothing matched, the edge is neither synced back nor published. Any parent
                // status corrected above stays only in memory on this edge object.
                if (!updated)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                        "No matching attribute found to update", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["LineId"] = issue.LineId,
                            ["FlagId"] = issue.FlagId,
                            ["IssueType"] = issue.LotLineIssueType
                        });
                }
                else
                {
                    // Keep _gradingLotLines aligned with the current working store without
                    // triggering the expensive single-edge geometry refresh/reconstruction path.
                    if (refreshEdgeGeometryAfterUpdate)
                    {
                        // The refresh flag is passed as true, so UpdateEdgeInCollection takes its
                        // geometry refresh path for this edge.
                        UpdateEdgeInCollection(edge, true);
                    }
                    else
                    {
                        // Matches by the handle value of the ObjectId, not by reference, so a
                        // different wrapper instance for the same entity is replaced. If no entry
                        // matches, the collection is left as it was, with no log.
                        var edgeIndex = _gradingLotLines.FindIndex(g => g is EdgeWrapperBase e &&
                             e.ObjectId.Handle.Value == edge.ObjectId.Handle.Value);
                        if (edgeIndex >= 0)
                        {
                            // The slot is overwritten with the updated wrapper, so readers of
                            // _gradingLotLines see the new statuses without a geometry rebuild.
                            _gradingLotLines[edgeIndex] = edge;
                        }
                    }
                    // The publish is queued, not awaited, so this method returns before the state
                    // has been published. It carries _activeAutofixTraceSessionId so the publish
                    // can be tied to the current autofix trace session.
                    QueueBackgroundTask(
                        PublishStateAsync(
                            "UpdateAttributeStatus",
                            true,
                            false,
                            null,
                            _activeAutofixTraceSessionId),
                        "UpdateAttributeStatus.PublishState");

                    // IsAutofixPublishBatchActive is only logged here. Its value does not change
                    // whether the publish above was queued.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                        "Successfully updated attribute status and queued JSON publish", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["NewStatus"] = newStatus.ToString(),
                            ["EdgeRefreshed"] = refreshEdgeGeometryAfterUpdate,
                            ["JsonPublishQueued"] = true,
                            ["AutofixPublishBatchActive"] = IsAutofixPublishBatchActive()
                        });
                }
            }
            catch (System.Exception ex)
            {
                // Uses null-conditional access because a null issue makes the very first log call
                // throw. That exception lands here, and it must not throw a second time while
                // being logged.
                _logger.LogError("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                    $"Error updating attribute to {newStatus}", ex, new Dictionary<string, object>
                    {
                        ["IssueId"] = issue?.IssueId ?? "null",
                        ["LineId"] = issue?.LineId ?? "null",
                        ["FlagId"] = issue?.FlagId ?? "null",
                        ["NewStatus"] = newStatus.ToString()
                    });
            }
        }

        /// <summary>
        /// Calculates parent status based on children.
        /// If ANY child is Invalid, parent is Invalid. Otherwise, majority rule.
        /// </summary>
        private ActionResultType CalculateParentStatus(List<OperationResult> children)
        {
            // A null or empty list gives None, so a group with no children never counts as Valid
            // or Invalid through this method.
            if (children == null || !children.Any())
                return ActionResultType.None;

            // Every child's status is counted once into a dictionary of status to count. Both the
            // Invalid veto and the majority vote read from it.
            try
            {
                // Count statuses of children
                var statusCounts = children.GroupBy(c => c.ActionResultType)
                              .ToDictionary(g => g.Key, g => g.Count());

                // If ANY child is Invalid, parent is Invalid
                if (statusCounts.ContainsKey(ActionResultType.Invalid) && statusCounts[ActionResultType.Invalid] > 0)
                {
                    // Any Invalid child makes the parent Invalid, whatever the other children say.
                    // For example, one Invalid among ten Valid still gives Invalid.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CalculateParentStatus",
                        "Parent status set to Invalid due to Invalid children", new Dictionary<string, object>
                        {
                            ["InvalidChildrenCount"] = statusCounts[ActionResultType.Invalid],
                            ["TotalChildren"] = children.Count
                        });

                    return ActionResultType.Invalid;
                }

                // Otherwise use majority rule (excluding Invalid status)
                var validStatuses = statusCounts.Where(kvp => kvp.Key != ActionResultType.Invalid).ToList();
                
                // The list is known to be non-empty and has no Invalid entries at this point, so
                // at least one other status exists. This guard only protects the First call below.
                if (!validStatuses.Any())
                {
                    // All children have Invalid status (shouldn't reach here)
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CalculateParentStatus",
                        "No non-Invalid statuses found - defaulting to None", new Dictionary<string, object>
                        {
                            ["TotalChildren"] = children.Count
                        });

                    return ActionResultType.None;
                }
                
                // Find simple majority among valid statuses
                var majorityStatus = validStatuses.OrderByDescending(kvp => kvp.Value).First();
                // Worked example: children None, Valid, Valid give counts None:1 and Valid:2, so
                // the parent is Valid. On a tie the ordering is stable, so the winner is whichever
                // tied status the dictionary enumerates first.
                var parentStatus = majorityStatus.Key;

                _logger.LogOperation("SimplifiedGradingReviewViewModel.CalculateParentStatus",
                    "Calculated parent status based on majority", new Dictionary<string, object>
                    {
                        ["ParentStatus"] = parentStatus.ToString(),
                        ["MajorityCount"] = majorityStatus.Value,
                        ["TotalChildren"] = children.Count,
                        ["StatusBreakdown"] = string.Join(", ", statusCounts.Select(kvp => $"{kvp.Key}:{kvp.Value}"))
                    });

                return parentStatus;
            }
            catch (System.Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.CalculateParentStatus",
                    "Error calculating parent status - defaulting to Invalid", ex, new Dictionary<string, object>
                    {
                        ["ChildrenCount"] = children?.Count ?? 0
                    });

                // Any failure while counting yields Invalid, so an error marks the parent as
                // failing rather than passing.
                return ActionResultType.Invalid;
            }
        }



        /// <summary>
        /// Match attributes by FlagHandleId instead of issue type + array position
        /// </summary>
        private bool IsMatchingAttribute(OperationResult attribute, GradingElementPreparationStatus issue)
        {
            // An attribute without a FlagHandleId never matches. An issue whose FlagId is null or
            // empty can therefore never match anything, and the caller finds no update.
            if (attribute == null || string.IsNullOrEmpty(attribute.FlagHandleId))
                return false;

            // First, try to determine issue type from ProcessType if not explicitly set
            var determinedIssueType = DetermineIssueTypeFromProcessType(attribute.ProcessType);

            // Match by FlagHandleId (primary matching)
            return attribute.FlagHandleId == issue.FlagId;
        }

        /// <summary>
        /// Queues a single escape character on the active document so AutoCAD aborts whatever
        /// command is running. Nothing is sent, and only a log entry is written, when there is no
        /// document or editor.
        /// </summary>
        private void CancelActiveCommand()
        {
            try
            {
                var document = DocumentManager.ActiveDocument;
                // Only the editor's presence is checked, but the string is sent through the
                // document object.
                if (document?.Editor != null)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CancelActiveCommand",
                        "Canceling active AutoCAD command", new Dictionary<string, object>
                        {
                            ["EditorAvailable"] = true
                        });
                    
                    // Use SendStringToExecute to send cancel command to AutoCAD
                    // The "\x1B" represents the ESC key which cancels active commands
                    document.SendStringToExecute("\x1B", true, false, false);
                    
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CancelActiveCommand",
                        "Successfully sent cancel command (ESC)", null);
                }
                else
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CancelActiveCommand",
                        "Editor not available for canceling command", null);
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.CancelActiveCommand",
                    "Error canceling active command", ex, null);
            }
        }

        /// <summary>
        /// Does nothing when shouldReprocess is false. Otherwise it queues the current step's
        /// command again, then queues a JSON update and refreshes the UI.
        /// </summary>
        private void OnReprocessErrors(bool shouldReprocess)
        {
            if (shouldReprocess)
            {
                try
                {
                    // Get current document
                    var document = DocumentManager.ActiveDocument;
                    // Returning here leaves the whole method, so with no document neither the JSON
                    // update nor the UI refresh below runs.
                    if (document == null)
                    {
                        _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                            "No active document available", null, null);
                        return;
                    }

                    // Determine which command to re-run based on current process type
                    string commandName = string.Empty;
                    
                    // The two linework phases have their own command names, and every other
                    // process type is treated as a check step.
                    if (_currentProcessType == ProcessType.LineWork2D || _currentProcessType == ProcessType.LineWork3D)
                    {
                        commandName = ProcessTypeHelper.GetLineWorkCommandName(_currentProcessType);
                    }
                    else
                    {
                        commandName = ProcessTypeHelper.GetCheckCommandName(_currentProcessType);
                    }

                    // On this path and the other failure paths below, only an error is logged. The
                    // JSON update and UI refresh after the try block still run.
                    if (!string.IsNullOrEmpty(commandName))
                    {
                        // Lookup command instance from cache and re-run via SendStringToExecute
                        if (CommandInstances.TryGetValue(commandName.ToUpper(), out var commandInstance))
                        {
                            // The command is run by sending the instance's CommandParameter text,
                            // not the looked-up name. An instance with an empty parameter cannot
                            // be run at all.
                            var commandParameter = commandInstance.CommandParameter;
                            if (!string.IsNullOrEmpty(commandParameter))
                            {
                                _logger.LogOperation("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                                    "Reprocessing current command via SendStringToExecute using Parameter property",
                                    new Dictionary<string, object>
                                    {
                                        ["CommandName"] = commandName,
                                        ["CommandType"] = commandInstance.GetType().Name,
                                        ["CommandParameter"] = commandParameter,
                                        ["ProcessType"] = _currentProcessType.ToString()
                                    });
                                
                                // Uses the same queueing call as ExecuteCheckCommand, so the
                                // command text goes to AutoCAD's command line instead of being
                                // invoked directly from this view model.
                                document.SendStringToExecute(commandParameter, true, false, false);
                            }
                            else
                            {
                                _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                                    $"Command instance {commandInstance.GetType().Name} has no Parameter property",
                                    null, null);
                            }
                        }
                        else
                        {
                            _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                                $"Unknown command name: {commandName}", null, null);
                        }
                    }
                    else
                    {
                        _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                            $"Could not get command name for ProcessType: {_currentProcessType}", null, null);
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                        "Error reprocessing current command", ex, null);
                }

                // Update the JSON + edge collection after reprocessing
                QueueBackgroundTask(UpdateJsonDataAsync("OnReprocessErrors"), "OnReprocessErrors.UpdateJsonData");

                // Refresh UI with updated data after reprocessing command completes
                if (!_disposed) 
                {
                    // The background JSON task was queued just before, so this refresh is not
                    // ordered after it. It is skipped only once the view model is disposed.
                    RefreshUI("OnReprocessErrors - Reprocessing completed", null);
                }
            }
        }

        /// <summary>
        /// The order matters. Handoff JSON is flushed first, then the next command is queued, then
        /// window cleanup waits for any pending state publish, and finally the window is closed on
        /// the owning UI dispatcher.
        /// </summary>
        private async System.Threading.Tasks.Task OnSubmitAsync(object eventDataObject)
        {
            try
            {
                // If this flush throws, the filter below catches it, and the next command, the
                // cleanup and the window close are all skipped, so the dialog stays open.
                await FlushJsonDataForHandoffAsync("OnSubmit");

                // Any string payload triggers the next command, and its contents are never read. A
                // null or non-string payload skips straight to closing the dialog.
                if (eventDataObject != null && eventDataObject is string eventType)
                {
                    // Execute next command based on process type
                    if (!string.IsNullOrEmpty(_nextCommandName))
                    {
                        // A missing document or an unknown command inside ExecuteCheckCommand is
                        // logged there and not rethrown, so closing still goes ahead after such a
                        // failure.
                        ExecuteCheckCommand(_nextCommandName);
                    }
                    else
                    {
                        _logger.LogError("GradingFeatureLinesReviewViewModel.OnSubmit",
                            $"No next command name available for ProcessType: {_currentProcessType}", null, null);
                    }
                }

                // Close the dialog after command execution
                await RunWindowCloseCleanupAsync(waitForPendingStatePublish: true, disposeIfWizard: false)
                    .ConfigureAwait(false);

                // The review has closed; its own view closes after it.
                await _owningUiDispatcher.InvokeAsync(() => (_webView?.DataContext as WebView2ViewModel)?.CloseWindow(false));
            }
            catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Exceptions that ExceptionHelper treats as critical are not caught here and
                // propagate to the caller.
                _logger.LogError("GradingFeatureLinesReviewViewModel.OnSubmit",
                    "Failed to persist JSON handoff data before submitting next command", ex, new Dictionary<string, object>
                    {
                        ["ProcessType"] = _currentProcessType.ToString(),
                        ["NextCommandName"] = _nextCommandName ?? string.Empty
                    });
            }
        }

        /// <summary>
        /// Compute the "next command" going forward only.
        /// LineWork2D -> LineWork3D, LineWork3D -> LOTZONEGRADING, others -> next check in execution order,
        /// then LOTZONEGRADING when no further check exists.
        /// </summary>
        private string ComputeNextCommandName()
        {
            // Linework phases - preserve existing behavior
            if (_currentProcessType == ProcessType.LineWork2D)
            {
                // 2D linework always hands over to the 3D linework command, whatever check steps
                // exist.
                return ProcessTypeHelper.GetLineWorkCommandName(ProcessType.LineWork3D);
            }
            // 3D linework skips every check step and goes straight to the grading command.
            if (_currentProcessType == ProcessType.LineWork3D)
            {
                // The trailing space is part of the returned text and is kept when the name is
                // later upper-cased for the CommandInstances lookup.
                return "LOTZONEGRADING ";
            }

            // Go to the next Check step
            {
                // The list of check process types whose order is searched for the next step after
                // the current one.
                var checkOrder = ProcessTypeHelper.GetCheckProcessTypesInOrder(
                    ProcessTypeHelper.GetCheckProcessTypesInExecutionOrder());

                // Worked example: if the current check has execution order 2 and checkOrder holds
                // checks with orders 1, 2 and 3, the lambda picks the one with order 3. The result
                // is the first later entry in checkOrder's sequence.
                int currentOrder = ProcessTypeHelper.GetCheckExecutionOrder(_currentProcessType);
                var nextCheck = checkOrder.FirstOrDefault(pt =>
                    ProcessTypeHelper.GetCheckExecutionOrder(pt) > currentOrder);

                // A next step of Grading falls through to the grading command string below instead
                // of asking for a check command name.
                if (nextCheck != ProcessType.Grading)
                {
                    return ProcessTypeHelper.GetCheckCommandName(nextCheck);
                }
            }
            // Default: grading command (treat this screen as the final-phase action)
            return "LOTZONEGRADING ";
        }

        /// <summary>
        /// A missing document, an unknown name or an empty CommandParameter is only logged, and
        /// nothing is sent. A null commandName throws on ToUpper and is logged by the catch, so
        /// callers never see an exception.
        /// </summary>
        private void ExecuteCheckCommand(string commandName)
        {
            try
            {
                var document = DocumentManager.ActiveDocument;
                if (document == null)
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand",
                        "No active document available", null, null);
                    return;
                }

                // Lookup command instance from cache and execute via SendStringToExecute
                if (CommandInstances.TryGetValue(commandName.ToUpper(), out var commandInstance))
                {
                    // The executed text is the cached instance's CommandParameter, so the
                    // instance's own parameter decides what AutoCAD actually runs.
                    var commandParameter = commandInstance.CommandParameter;
                    if (!string.IsNullOrEmpty(commandParameter))
                    {
                        _logger.LogOperation("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand",
                            "Executing command via SendStringToExecute using Parameter property",
                            new Dictionary<string, object>
                            {
                                ["CommandName"] = commandName,
                                ["CommandType"] = commandInstance.GetType().Name,
                                ["CommandParameter"] = commandParameter
                            });
                        
                        // No result is returned, so ExecuteCheckCommand's callers cannot tell
                        // whether the command was queued or skipped.
                        document.SendStringToExecute(commandParameter, true, false, false);
                    }
                    else
                    {
                        _logger.LogError("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand",
                            $"Command instance {commandInstance.GetType().Name} has no Parameter property",
                            null, null);
                    }
                }
                else
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand",
                        $"Unknown command name: {commandName}", null, null);
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand",
                    $"Error executing command {commandName}", ex, null);
            }
        }

        

        /// <summary>
        /// With a cached next command, the label reads "Proceed To " followed by that command's
        /// display name. Without one, it falls back to _buttonLabel, and to "Process" when that is
        /// null.
        /// </summary>
        private string GetNextCheckButtonLabel()
        {
            // Display friendly command name from cached instance
            if (!string.IsNullOrEmpty(_nextCommandName) && 
                CommandInstances.TryGetValue(_nextCommandName.ToUpper(), out var commandInstance))
            {
                // The display name comes from the cached instance, not from _nextCommandName, so
                // two names that differ only in case resolve to the same label.
                var displayName = GetDisplayNameForCommand(commandInstance);
                return $"Proceed To {displayName}";
            }

            return _buttonLabel ?? "Process";
        }
    }
}
