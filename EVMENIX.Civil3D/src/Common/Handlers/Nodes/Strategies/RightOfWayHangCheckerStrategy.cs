/*
 * Finds boundary hangs for an edge by walking five extension-info lists in a fixed order:
 * right-of-way, property line, pond top of bank, limit of grade, limit of exclusion. For each
 * valid extension whose closest intersected edge exists and does not overlap the current edge,
 * HangingDetector runs with isBetweenRW true, and reportable, non-duplicate errors are kept.
 * CheckHangs reduces this list to its first entry, so family order decides which hang wins.
 */
namespace EVMENIX.Civil3D.Common.Handlers.Nodes.Strategies;

using System.Collections.Generic;
using System.Linq;

using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

using global::Dtos;
using global::Utils.CurveUtils;

public class RightOfWayHangCheckerStrategy : IHangCheckerStrategy
{
    public PointDistanceError? CheckHangs(EdgeWrapperBase currentEdge, EdgeWrapperBase otherEdge, double minExtension, double maxExtension, HangingDetectorProjectionCache projectionCache = null)
    {
        List<PointDistanceError> allBoundaryHangs = this.CollectAllBoundaryHangs(currentEdge, minExtension, maxExtension, projectionCache);
        if (allBoundaryHangs.Count > 0)
        {
            return allBoundaryHangs[0];
        }

        return null;
    }

    /// <summary>
    /// Collects every qualifying boundary hang from the five boundary-edge extension families, in order.
    /// </summary>
    public List<PointDistanceError> CollectAllBoundaryHangs(EdgeWrapperBase currentEdge, double minExtension, double maxExtension, HangingDetectorProjectionCache projectionCache = null)
    {
        // One list is shared across all families, so duplicate suppression also applies between
        // families.
        List<PointDistanceError> results = new();
        CollectExtensionInfoHangs(currentEdge.RightOfWaysExtensionInfo, currentEdge, minExtension, maxExtension, results, projectionCache);
        CollectExtensionInfoHangs(currentEdge.PropertyLineExtensionInfo, currentEdge, minExtension, maxExtension, results, projectionCache);
        CollectExtensionInfoHangs(currentEdge.PondTopOfBankExtensionInfo, currentEdge, minExtension, maxExtension, results, projectionCache);
        CollectExtensionInfoHangs(currentEdge.LimitOfGradeExtensionInfo, currentEdge, minExtension, maxExtension, results, projectionCache);
        CollectExtensionInfoHangs(currentEdge.LimitOfExclusionExtensionInfo, currentEdge, minExtension, maxExtension, results, projectionCache);
        return results;
    }

    private static void CollectExtensionInfoHangs(
        List<ExtensionInfo> extensionInfoList,
        EdgeWrapperBase currentEdge,
        double minExtension,
        double maxExtension,
        List<PointDistanceError> results,
        HangingDetectorProjectionCache projectionCache)
    {
        // Null or empty lists, and a null results list, are skipped without error.
        if (extensionInfoList == null || !extensionInfoList.Any() || results == null)
        {
            return;
        }

        foreach (ExtensionInfo extensionInfo in extensionInfoList)
        {
            if (!extensionInfo.IsValid)
            {
                continue;
            }

            // Requires a valid intersected object id and a wrapped edge; edges overlapping the
            // current edge are never tested for a hang.
            if (extensionInfo.ClosestIntersectionObjectId.IsValid &&
                extensionInfo.ClosestIntersectionEdgeWrapper is not null &&
                !currentEdge.HasOverlapWith(extensionInfo.ClosestIntersectionEdgeWrapper))
            {
                PointDistanceError? error = HangingDetector.GetInvalidIntersectionNodesOptimized(
                    currentEdge, extensionInfo.ClosestIntersectionEdgeWrapper, minExtension, maxExtension, isBetweenRW: true, projectionCache);

                if (error != null && error.Value.ErrorType != EVMENIX.Civil3D.Common.Types.NodeErrorType.None)
                {
                    // Kept only when the distance passes the policy and no hang of the same type
                    // already sits at the same naked node.
                    if (HangDistancePolicy.IsReportable(
                            error.Value.Distance, maxExtension, DocumentManager.GlobalEqualPointTolerance,
                            DocumentManager.MinIssueLengthToFlag, DocumentManager.VerySmallNodeIssueLengthToFlag)
                        && !IsDuplicateBoundaryHang(results, error.Value))
                    {
                        results.Add(error.Value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A candidate without a naked-node position is never a duplicate, so such errors are always
    /// added.
    /// </summary>
    private static bool IsDuplicateBoundaryHang(List<PointDistanceError> results, PointDistanceError candidate)
    {
        Point3dWrapper candidateNode = candidate.NakedNode?.OriginalPosition;
        if (candidateNode is null)
        {
            return false;
        }

        // Two hangs of the same ErrorType whose naked nodes lie within the global tolerance count
        // as one; different types at one node are both kept.
        CustomPoint3dComparer comparor = new(DocumentManager.GlobalEqualPointTolerance, false);
        return results.Any(existing =>
            existing.ErrorType == candidate.ErrorType &&
            existing.NakedNode?.OriginalPosition is not null &&
            comparor.Equals(existing.NakedNode.OriginalPosition, candidateNode));
    }
}
