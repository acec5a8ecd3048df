/*
 * Resolves overlap flags raised on grading lot lines: it finds the flagged edge and its overlap
 * record, then either erases the edge or leaves the issue open, depending on the overlap type.
 * TryResolveOverlapIssue finds the edge by the issue's LineId and the overlap record by FlagId.
 * For the two erasing overlap types it calls EraseOverlapEdgeWithBlockExtractFallbackAsync and
 * then runs collection and label updates through RunPostEraseCadWorkAsync on the application
 * thread. Both helpers check that originSession is still the current document session and throw
 * InvalidOperationException if not, so no work lands in a document other than the one the command
 * started in. Each returned outcome is also written to the issue state manager as "Success",
 * "Error" or "Not Implemented".
 */
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Resolvers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Resolvers
{
    /// <summary>
    /// Service class for resolving OverlapError type issues using existing Resolver capabilities.
    /// </summary>
    public static class OverlapIssueResolver
    {
        /// <summary>
        /// Erases the edge by handle and returns a tuple: whether it counts as erased, the erase
        /// error, and whether the block-insert fallback was used. If the erase fails and the edge's
        /// geometry came from a block insert, the result is reported as erased with no error and
        /// removedInFallback set. For example, a failed erase on a block-insert edge yields (true,
        /// null, true), while a failed erase on an ordinary edge yields (false, message, false).
        /// </summary>
        private static async Task<(bool edgeErased, string edgeEraseError, bool removedInFallback)> EraseOverlapEdgeWithBlockExtractFallbackAsync(
            string edgeHandle,
            bool isGeometryFromBlockInsert,
            CadDocumentSession originSession)
        {
            // Throws instead of returning a failure tuple, so the exception leaves
            // TryResolveOverlapIssue before any command status is written for the issue.
            if (!CadCommandGate.IsSessionCurrent(originSession))
                throw new InvalidOperationException("Overlap autofix document session changed before edge erase.");

            var eraseResult = await ObjectEraser.EraseFlagAsync(edgeHandle);
            var edgeErased = eraseResult.Success;
            var edgeEraseError = eraseResult.ErrorMessage;

            // Block-insert geometry that could not be erased is treated as handled; the caller
            // removes it from the in-memory collection instead.
            if (!edgeErased && isGeometryFromBlockInsert)
                return (true, null, true);

            return (edgeErased, edgeEraseError, false);
        }

        /// <summary>
        /// Wraps post-erase work so it runs through ApplicationThreadExecutor. The session is
        /// rechecked inside the marshalled call because the active document may have changed while
        /// the erase was being awaited.
        /// </summary>
        private static Task RunPostEraseCadWorkAsync(CadDocumentSession originSession, Action operation)
        {
            return ApplicationThreadExecutor.ExecuteAsync(() =>
            {
                // If the session changed, operation is never invoked, so neither the collection
                // removal nor the label refresh happens.
                if (!CadCommandGate.IsSessionCurrent(originSession))
                    throw new InvalidOperationException("Overlap autofix document session changed after edge erase.");
                operation();
            });
        }

        /// <summary>
        /// Appends one line per partner check to erase-trace.log under the local application data
        /// folder. It records the edge, both curve handles, the result and the overlap length to
        /// four decimals. Any exception is swallowed, including one from a missing Logs folder, so
        /// tracing never changes the resolver's outcome.
        /// </summary>
        private static void TraceOverlapPartner(EdgeWrapperBase edge, Dtos.OverlapSegmentDto overlapDto, bool partnerExists)
        {
            try
            {
                var tlog = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D", "Logs", "erase-trace.log");
                System.IO.File.AppendAllText(tlog,
                    $"[{DateTime.Now:HH:mm:ss.fff}] OVERLAP " +
                    $"edge={edge?.HandleId}:{edge?.JsonLayerName} " +
                    $"current={overlapDto?.CurrentCurveHandleId} " +
                    $"partner={overlapDto?.TestingCurveHandleId} " +
                    $"partnerExists={partnerExists} " +
                    $"overlapLen={overlapDto?.OverlapLength:F4}{Environment.NewLine}");
            }
            catch { /* trace is best-effort */ }
        }

        /// <summary>
        /// Same answer as OverlapPartnerStillExistsCore, with the result traced before it is
        /// returned.
        /// </summary>
        private static bool OverlapPartnerStillExists(Dtos.OverlapSegmentDto overlapDto, EdgeWrapperBase edge)
        {
            var exists = OverlapPartnerStillExistsCore(overlapDto, edge);
            TraceOverlapPartner(edge, overlapDto, exists);
            return exists;
        }

        /// <summary>
        /// Answers whether the curve this edge overlaps is still in the drawing, leaning toward
        /// true whenever the answer is unclear. It returns true when there is no partner handle,
        /// when the partner handle is the edge's own handle, or when the lookup throws. It returns
        /// false only when the handle cannot be turned into an object id, or when the id is invalid
        /// or erased.
        /// </summary>
        private static bool OverlapPartnerStillExistsCore(Dtos.OverlapSegmentDto overlapDto, EdgeWrapperBase edge)
        {
            var partnerHandle = overlapDto?.TestingCurveHandleId;
            if (string.IsNullOrWhiteSpace(partnerHandle)) return true;
            // The comparison ignores case, so a partner "1A2F" and an edge "1a2f" count as the
            // same object and return true without a database lookup.
            if (!string.IsNullOrEmpty(edge?.HandleId) &&
                string.Equals(partnerHandle, edge.HandleId, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                if (!ObjectHelpers.TryGetObjectIdFromHandle(partnerHandle, out var partnerId)) return false;
                return partnerId.IsValid && !partnerId.IsErased;
            }
            catch { return true; }
        }

        /// <summary>
        /// Attempts to resolve an OverlapError by finding the matching overlap operation and applying appropriate resolution
        /// </summary>
        /// <param name="issue">The issue to resolve</param>
        /// <param name="gradingLotLines">Collection of grading lot lines to search for associated edges</param>
        /// <param name="issueStateManager">Issue state manager for updating command status</param>
        /// <returns>Result indicating success and operation type</returns>
        public static async Task<OverlapResolutionResult> TryResolveOverlapIssue(
            GradingElementPreparationStatus issue, 
            List<GeometryWrapperBase> gradingLotLines, 
            dynamic issueStateManager,
            Action<EdgeWrapperBase> removeEdgeFromCollection,
            CadDocumentSession originSession)
        {
            // Find the associated edge from GradingLotLines using LineId
            var associatedEdge = gradingLotLines?.OfType<EdgeWrapperBase>()
                .FirstOrDefault(edge => edge != null && 
                       EdgeWrapperBase.DtoHandleMatchesEdge(issue.LineId, edge));
            
            // Find OverlapSegmentDto using FlagId from the associated edge
            var overlapDto = (associatedEdge?.Attributes?.OverlapResult?.Value as List<OperationResult>)?.FirstOrDefault(op => op.FlagHandleId == issue.FlagId)?.Value as Dtos.OverlapSegmentDto;
          
            // Apply appropriate resolution based on overlap error type with extra detailed logging
            
            if (overlapDto != null)
            {
                // associatedEdge is non-null throughout this block, because overlapDto could only
                // be found through it. OverlapType values other than the three handled here fall
                // through to the Unknown result at the end.
                if (overlapDto.OverlapType == OverlapErrorType.FullyEnclosed)
                {
                    // Resolve FullyEnclosed overlap by erasing the edge
                    var edgeHandle = associatedEdge.ObjectId.Handle.ToString();
                    
                    
                    // Log operation start (clear, close logging per command flow)
                    var isGeometryFromBlockInsert = associatedEdge.IsGeometryFromBlockInsert;

                    GradingFeatureLinesLogger.Instance.LogOperation(
                        operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                        details: "Fully overlapped edge detected - starting edge erasure with EVMENIX_Erase",
                        data: new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeHandle,
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId
                        });

                    // A real fully-enclosed overlap keeps its copy, so erasing this
                    // segment never removes geometry entirely. If the copy it duplicates is already
                    // gone, erasing here would delete the *only* copy, so the edge is preserved.
                    if (!OverlapPartnerStillExists(overlapDto, associatedEdge))
                    {
                        // The partner is gone, so the edge is kept. The status becomes "Error" and
                        // the method returns before any erase or session check.
                        GradingFeatureLinesLogger.Instance.LogOperation(
                            operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                            details: "Preserving fully-enclosed edge: the copy it duplicates is already gone, so this is the last one carrying this geometry",
                            data: new Dictionary<string, object>
                            {
                                ["EdgeId"] = associatedEdge.ObjectId.Handle.ToString(),
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId,
                                ["PartnerHandleId"] = overlapDto.TestingCurveHandleId ?? "none"
                            });
                        
                        // Update command status to Error and keep the issue present
                        issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error");
                        // The reason is placed in EdgeEraseError, not ErrorMessage, matching the
                        // other erase-path results.
                        return new OverlapResolutionResult
                        {
                            Success = false,
                            EdgeErased = false,
                            OperationType = "FullyEnclosed",
                            EdgeEraseError = "Edge preserved: the overlapping copy it duplicates no longer exists, so erasing this one would delete the geometry entirely."
                        };
                    }

                    // edgeErased is also true when the block-insert fallback was taken, so every
                    // later "erased" branch covers both a real erase and the fallback.
                    var (edgeErased, edgeEraseError, removedInFallback) =
                        await EraseOverlapEdgeWithBlockExtractFallbackAsync(
                            edgeHandle, isGeometryFromBlockInsert, originSession);

                    // All collection and label changes happen in this single application-thread
                    // call, after the erase has completed. If the session changed meanwhile, the
                    // exception skips the logging, the status update and the result below.
                    await RunPostEraseCadWorkAsync(originSession, () =>
                    {
                        // A fallback edge is removed before the label refresh, whereas a really
                        // erased edge is removed after it.
                        if (removedInFallback)
                            removeEdgeFromCollection(associatedEdge);

                        // A failed label refresh is logged and swallowed, so the collection
                        // removal that follows still runs.
                        try
                        {
                            // The refresh runs even when the erase failed, since this call is not
                            // conditioned on edgeErased.
                            LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                            
                            GradingFeatureLinesLogger.Instance.LogOperation(
                                operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                                details: "Label event handlers refreshed after edge erase command",
                                data: new Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["EdgeId"] = edgeHandle
                                });
                            
                        }
                        catch (Exception refreshEx)
                        {
                            GradingFeatureLinesLogger.Instance.LogError(
                                operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                                message: "Error refreshing label event handlers after edge erase",
                                ex: refreshEx);
                        }

                        // removedInFallback is excluded because that edge was already removed at
                        // the top of this callback, so each edge is removed at most once.
                        if (edgeErased && !removedInFallback)
                            removeEdgeFromCollection(associatedEdge);
                    });
                    
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                        details: "Edge erase result using EVMENIX_Erase",
                        data: new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeHandle,
                            ["EdgeErased"] = edgeErased,
                            ["EdgeEraseError"] = edgeEraseError ?? "none"
                        });
                    
                    // If successfully erased, update command status to Success
                    if (edgeErased)
                    {
                        // "Success" is also recorded when the edge was only removed through the
                        // block-insert fallback.
                        issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Success");
                        
                        GradingFeatureLinesLogger.Instance.LogOperation(
                            operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                            details: "Updated command status to Success for fully enclosed overlap",
                            data: new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId,
                            });
                    }
                    else
                    {
                        issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error");
                        
                        GradingFeatureLinesLogger.Instance.LogOperation(
                            operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                            details: "Updated command status to Error for failed edge erasure",
                            data: new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId,
                                ["EdgeEraseError"] = edgeEraseError
                            });
                    }
                    
                    // Log edge removal from the collection after a real erase.
                    if (edgeErased && !removedInFallback)
                    {
                        // Logged only for a real erase. A fallback removal happened as well, but
                        // it gets no entry here.
                        GradingFeatureLinesLogger.Instance.LogOperation(
                            operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                            details: "Edge removed from collection after successful erase",
                            data: new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeHandle
                            });
                    }
                    
                    // Success simply mirrors edgeErased, so a fallback removal reports Success and
                    // EdgeErased as true with a null EdgeEraseError.
                    var result = new OverlapResolutionResult 
                    { 
                        Success = edgeErased,
                        EdgeErased = edgeErased, 
                        OperationType = "FullyEnclosed",
                        EdgeEraseError = edgeEraseError
                    };
                    
                    
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                        details: "Fully enclosed overlap resolution completed",
                        data: new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["Success"] = result.Success,
                            ["EdgeErased"] = result.EdgeErased,
                            ["OperationType"] = result.OperationType
                        });
                    
                    return result;
                }
                
                // On Partial Overlap (less priority), return not implement method - keep issue open
                else if (overlapDto.OverlapType == OverlapErrorType.PartialOverlap)
                {
                    // For partial overlap, set command status to "Not Implemented" so the issue state persists
                    
                    
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                        details: "Partial overlap detected - keeping issue open for further implementation",
                        data: new Dictionary<string, object>
                        {
                            ["EdgeId"] = associatedEdge.ObjectId.Handle.ToString(),
                            ["IssueId"] = issue.IssueId,
                        });
                    
                    
                    // Update command status for the issue without applying the partial overlap resolution
                    issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Not Implemented");
                    
                    
                    // Success is true even though nothing changed. Callers tell this case apart by
                    // EdgeErased being false and OperationType being "PartialOverlap", with the
                    // status left as "Not Implemented".
                    return new OverlapResolutionResult 
                    { 
                        Success = true,
                        EdgeErased = false, 
                        OperationType = "PartialOverlap",
                        ErrorMessage = "Partial overlap - not yet implemented"
                    };
                }
                
                // Geometrical error: erase the problematic edge
                else if (overlapDto.OverlapType == OverlapErrorType.GeomtricalError)
                {
                    // Unlike the fully enclosed branch, no check is made here that an overlapping
                    // partner still exists before erasing.
                    var edgeHandle = associatedEdge.ObjectId.Handle.ToString();
                    var isGeometryFromBlockInsert = associatedEdge.IsGeometryFromBlockInsert;
                    
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                        details: "Geometrical error detected - attempting to fix by erasing problematic edge",
                        data: new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeHandle,
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId
                        });

                    var (edgeErased, edgeEraseError, removedInFallback) =
                        await EraseOverlapEdgeWithBlockExtractFallbackAsync(
                            edgeHandle, isGeometryFromBlockInsert, originSession);

                    await RunPostEraseCadWorkAsync(originSession, () =>
                    {
                        // edgeErased already includes the fallback case, so the edge is removed
                        // once either way. This branch also skips the label handler refresh done
                        // in the fully enclosed branch.
                        if (edgeErased)
                            removeEdgeFromCollection(associatedEdge);
                    });
                    
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                        details: "Geometrical error edge erase result using EVMENIX_Erase",
                        data: new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeHandle,
                            ["EdgeErased"] = edgeErased,
                            ["EdgeEraseError"] = edgeEraseError ?? "none"
                        });
                    
                    // Update command status based on erase result
                    if (edgeErased)
                    {
                        issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Success");
                        
                        GradingFeatureLinesLogger.Instance.LogOperation(
                            operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                            details: "Geometrical error resolved - edge erased and removed from collection",
                            data: new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeHandle
                            });
                    }
                    else
                    {
                        issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error");
                        
                        GradingFeatureLinesLogger.Instance.LogOperation(
                            operation: "OverlapIssueResolver.TryResolveOverlapIssue",
                            details: "Geometrical error resolution failed",
                            data: new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId,
                                ["EdgeEraseError"] = edgeEraseError
                            });
                    }
                    
                    // OperationType is the string "GeometricalError", while the enum member is
                    // spelled GeomtricalError; callers that match on the string must use the
                    // spelling given here.
                    return new OverlapResolutionResult 
                    { 
                        Success = edgeErased,
                        EdgeErased = edgeErased, 
                        OperationType = "GeometricalError",
                        EdgeEraseError = edgeEraseError
                    };
                }
            }
            
            // No matching overlap found - update status to error
            issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error");
            // Reached when gradingLotLines is null, when no edge matches LineId, when no
            // OperationResult has the issue's FlagId, when the value is not an OverlapSegmentDto,
            // or when OverlapType is none of the three handled types.
            return new OverlapResolutionResult 
            { 
                Success = false,
                EdgeErased = false, 
                OperationType = "Unknown",
                ErrorMessage = "No matching overlap operation found" 
            };
        }
        
        /// <summary>
        /// Outcome returned to the caller. ErrorMessage is filled only on the partial-overlap and
        /// no-match paths, and EdgeEraseError only on the fully enclosed and geometrical-error
        /// paths.
        /// </summary>
        public class OverlapResolutionResult
        {
            /// <summary>
            /// True for a real erase, for a fallback removal, and for a partial overlap that was
            /// left open.
            /// </summary>
            public bool Success { get; set; }
            /// <summary>
            /// Set to the same value as Success on the erase paths, and false on every other path.
            /// </summary>
            public bool EdgeErased { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// One of "FullyEnclosed", "PartialOverlap", "GeometricalError" or "Unknown".
            /// </summary>
            public string OperationType { get; set; }
            public string EdgeEraseError { get; set; }
        }
    }
}
