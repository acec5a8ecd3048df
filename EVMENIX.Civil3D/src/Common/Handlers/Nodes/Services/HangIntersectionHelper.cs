/*
 * Decides whether a hanging edge meets valid intersections at its ends, and reads the intersection
 * distance stored in the edge's extension data for one hanging end. The both-ends check runs the
 * single-node check once per end, and both must pass. The single-node check hands the work to
 * LotLineHangChecker. The distance lookup reads extension lists from the edge's Parent when one is
 * set. It walks nine list types in a fixed priority and uses twice
 * DocumentManager.GlobalEqualPointTolerance both for matching distances and for a plan-coincidence
 * test that compares X and Y only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dtos;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Helper class for intersection validation logic
    /// </summary>
    public class HangIntersectionHelper
    {
        /// <summary>
        /// Check if edge has valid intersection at specified node
        /// </summary>
        public bool HasValidIntersectionAtNode(
            EdgeWrapperBase edgeWrapper,
            NodeWrapper nakedNode,
            CustomPoint3dComparer comparor)
        {
            // Use LotLineHangChecker for validation
            return LotLineHangChecker.CheckElementsIntersectionsAtNode(nakedNode, edgeWrapper);
        }
        
        /// <summary>
        /// Check if both ends of the edge have valid intersections
        /// </summary>
        public bool HasValidIntersectionAtBothEnds(
            EdgeWrapperBase edgeWrapper,
            CustomPoint3dComparer comparor)
        {
            // A missing edge or comparer counts as invalid rather than throwing.
            if (edgeWrapper == null || comparor == null)
            {
                return false;
            }
            
            var startNode = edgeWrapper.StartNode;
            var endNode = edgeWrapper.EndNode;
            
            // Both end nodes need a position; if either is missing, the edge is invalid and the
            // checker is never called.
            if (startNode?.OriginalPosition == null || endNode?.OriginalPosition == null)
            {
                return false;
            }
            
            // Both ends are always checked, even when the start fails.
            bool startValid = HasValidIntersectionAtNode(edgeWrapper, startNode, comparor);
            bool endValid = HasValidIntersectionAtNode(edgeWrapper, endNode, comparor);
            
            return startValid && endValid;
        }

        /// <summary>
        /// 取当前悬挂端(nakedNode, 可能是起点也可能是终点)上各类型
        /// (RightOfWay / Sidewalk / Curb / EOP / PropertyLine / PondTopOfBank /
        /// LimitOfGrade / LimitOfExclusion / Basin)ExtensionInfo 的交点距离,
        /// 按类型优先级返回第一个有效值。
        /// </summary>
        /// <param name="edgeWrapper">已通过验证的悬挂边</param>
        /// <param name="nakedNode">当前悬挂端节点</param>
        /// <param name="comparor">坐标比较器</param>
        /// <returns>交点距离，无可用数据返回 null</returns>
        public double? GetRwIntersectionDistanceAtNode(
            EdgeWrapperBase edgeWrapper,
            NodeWrapper nakedNode,
            CustomPoint3dComparer comparor)
        {
            // Without a node position there is nothing to compare against, so no distance is
            // reported.
            if (edgeWrapper == null || nakedNode?.OriginalPosition == null)
            {
                return null;
            }

            // 优先使用 Parent 持有的 ExtensionInfo,没有 Parent 时使用自身
            var source = edgeWrapper.Parent ?? edgeWrapper;
            // Only null lists short-circuit here; empty lists continue and yield null inside
            // ExtractFrom.
            if (source.RightOfWaysExtensionInfo == null
                && source.SidewalkExtensionInfo == null
                && source.CurbExtensionInfo == null
                && source.EdgeOfPavementExtensionInfo == null
                && source.PropertyLineExtensionInfo == null
                && source.PondTopOfBankExtensionInfo == null
                && source.LimitOfGradeExtensionInfo == null
                && source.LimitOfExclusionExtensionInfo == null
                && source.BasinExtensionInfo == null)
            {
                return null;
            }

            // 判断 nakedNode 是起点还是终点
            bool isOnStartNode = (source.StartNode?.OriginalPosition != null
                && comparor.Equals(source.StartNode.OriginalPosition, nakedNode.OriginalPosition));
            // The comparer matches the node against the source edge's ends, which may belong to
            // the Parent. If start and end share a position, both flags are true and the start
            // index is used below.
            bool isOnEndNode = (source.EndNode?.OriginalPosition != null
                && comparor.Equals(source.EndNode.OriginalPosition, nakedNode.OriginalPosition));

            // 端点位置容差放宽到 GlobalEqualPointTolerance 的 2 倍
            double positionTolerance = DocumentManager.GlobalEqualPointTolerance * 2.0;

            // Local helper: 从 ExtensionInfo 列表中取交点距离
            double? ExtractFrom(List<ExtensionInfo> extensionInfoList, int? specificIndex = null)
            {
                // A null list yields null, so the caller's ?? chain moves on to the next type.
                if (extensionInfoList == null)
                {
                    return null;
                }

                ExtensionInfo target;
                if (specificIndex.HasValue)
                {
                    // An index past the end yields null, including any index on an empty list;
                    // index 1 needs at least two entries.
                    if (extensionInfoList.Count <= specificIndex.Value)
                    {
                        return null;
                    }
                    target = extensionInfoList[specificIndex.Value];
                    if (target?.IsValid != true || target.ClosestIntersection == null)
                    {
                        return null;
                    }

                    // 交点与 nakedNode 在平面上重合时直接返回距离 0。
                    if (IsPlanCoincidentWithNode(target, nakedNode, positionTolerance))
                    {
                        // A coincident hit returns 0 rather than ClosestDistance, even if the
                        // stored distance is larger.
                        return 0.0;
                    }
                    // 非 BeginIntersection 类型且距离超出 positionTolerance 的 Info 直接丢弃,
                    // 让调用方继续按优先级往下找。
                    if (target.PointType != IntersectionPointType.BeginIntersection
                        && target.ClosestDistance > positionTolerance)
                    {
                        // Together with the next test, every type returns a distance only within
                        // tolerance; BeginIntersection merely skips this early exit. With a
                        // positionTolerance of 0.02, a distance of 0.015 returns 0.015, and 0.03
                        // returns null for any type.
                        return null;
                    }

                    // 距离必须在 positionTolerance 内才作为结果返回。
                    if (target.ClosestDistance <= positionTolerance)
                    {
                        return target.ClosestDistance;
                    }
                    return null;
                }

                // 跨索引搜索：取第一个在容差内的有效 Info
                var nearestInfo = extensionInfoList
                    .Where(extInfo =>
                    {
                        // Entries that are not valid or have no closest intersection are never
                        // candidates.
                        if (extInfo?.IsValid != true || extInfo.ClosestIntersection == null)
                        {
                            return false;
                        }

                        // This reduces to "coincident in plan, or ClosestDistance within
                        // tolerance"; the point type does not change the outcome.
                        bool isInsideTol = IsPlanCoincidentWithNode(extInfo, nakedNode, positionTolerance)
                            || ((extInfo.PointType == IntersectionPointType.BeginIntersection
                                 || extInfo.ClosestDistance <= positionTolerance)
                                && extInfo.ClosestDistance <= positionTolerance);
                        return isInsideTol;
                    })
                    .FirstOrDefault();

                // FirstOrDefault takes the first match in list order, not the smallest distance.
                if (nearestInfo == null)
                {
                    return null;
                }

                // The coincidence test is repeated so that a coincident entry reports 0 instead of
                // its stored distance.
                return IsPlanCoincidentWithNode(nearestInfo, nakedNode, positionTolerance)
                    ? 0.0
                    : nearestInfo.ClosestDistance;
            }

            if (!isOnStartNode && !isOnEndNode)
            {
                // 非端点悬挂：按类型优先级取任一有效 Info
                var extOnAny = ExtractFrom(source.RightOfWaysExtensionInfo)
                    ?? ExtractFrom(source.SidewalkExtensionInfo)
                    ?? ExtractFrom(source.CurbExtensionInfo)
                    ?? ExtractFrom(source.EdgeOfPavementExtensionInfo)
                    ?? ExtractFrom(source.PropertyLineExtensionInfo)
                    ?? ExtractFrom(source.PondTopOfBankExtensionInfo)
                    ?? ExtractFrom(source.LimitOfGradeExtensionInfo)
                    ?? ExtractFrom(source.LimitOfExclusionExtensionInfo)
                    ?? ExtractFrom(source.BasinExtensionInfo);
                return extOnAny;
            }

            // 端点悬挂：取 nakedNode 所在端 index 匹配的 Info
            int startIndex = isOnStartNode ? 0 : 1;

            // Index 0 is read for the start end and index 1 for the end end. The first type that
            // returns a value wins, in order from RightOfWay down to Basin.
            var ext = ExtractFrom(source.RightOfWaysExtensionInfo, startIndex)
                ?? ExtractFrom(source.SidewalkExtensionInfo, startIndex)
                ?? ExtractFrom(source.CurbExtensionInfo, startIndex)
                ?? ExtractFrom(source.EdgeOfPavementExtensionInfo, startIndex)
                ?? ExtractFrom(source.PropertyLineExtensionInfo, startIndex)
                ?? ExtractFrom(source.PondTopOfBankExtensionInfo, startIndex)
                ?? ExtractFrom(source.LimitOfGradeExtensionInfo, startIndex)
                ?? ExtractFrom(source.LimitOfExclusionExtensionInfo, startIndex)
                ?? ExtractFrom(source.BasinExtensionInfo, startIndex);

            return ext;
        }

        /// <summary>
        /// 判断候选交点是否在平面(XY)上与悬挂端点重合。
        /// </summary>
        private static bool IsPlanCoincidentWithNode(ExtensionInfo extensionInfo, NodeWrapper nakedNode, double tolerance)
        {
            // Missing positions on either side count as not coincident.
            if (extensionInfo?.ClosestIntersection?.OriginalPosition == null
                || nakedNode?.OriginalPosition == null)
            {
                return false;
            }

            var intersectPt = extensionInfo.ClosestIntersection.OriginalPosition;
            var nodePt = nakedNode.OriginalPosition;
            // Each axis is tested on its own, so the accepted area is a square and Z is ignored.
            // With a tolerance of 0.02, offsets of 0.015 in both X and Y pass, although the plan
            // distance is about 0.021.
            return Math.Abs(intersectPt.X - nodePt.X) <= tolerance
                && Math.Abs(intersectPt.Y - nodePt.Y) <= tolerance;
        }
    }
}
