using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Handlers.Nodes;
using EVMENIX.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using Common = EVMENIX.Civil3D.Common;

namespace Dtos
{
    /// <summary>
    /// Hang checker for Right of Way segments.
    /// </summary>
    // ROW-specific hang checker: detects coincidence/overhang events involving ROW centerlines.
    // Includes endpoint heuristics to avoid misflagging segments that simply touch at a single endpoint.
    public class RightOfWayHangChecker : HangCheckerBase
    {
        /// <summary>
        /// Follows the same steps as the parcel-line checker; when edgeWrapperB is missing, B is
        /// reported as right of way rather than parcel line.
        /// </summary>
        public override PointDistanceError AnalyzeHang(Curve curveA, Curve curveB, double minGap, double maxGap, ISet<NodeWrapper> nodesA, ISet<NodeWrapper> nodesB, Intersect intersectionEnds, double tolerance, EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB)
        {
            var comparor = new CustomPoint3dComparer(tolerance: tolerance, is2d: false);
            string currentHandle = GetStableCurveHandleIdForDto(edgeWrapperA, curveA);
            string testingHandle = GetStableCurveHandleIdForDto(edgeWrapperB, curveB);
            var elementAType = edgeWrapperA != null ? GetElementTypeFromJsonLayerName(edgeWrapperA.JsonLayerName) : Common.Types.ElementType.LotLine;
            var elementBType = edgeWrapperB != null ? GetElementTypeFromJsonLayerName(edgeWrapperB.JsonLayerName) : Common.Types.ElementType.RightOfWay;
            PointDistanceError noErrorObj = CreateNoErrorObject(currentHandle, testingHandle, elementAType, elementBType);
            var intersectionPoint = FindIntersectionPoint(curveA, curveB, intersectionEnds, tolerance, minGap);
            if (intersectionPoint == null)
            {
                return noErrorObj;
            }

            var (ip, curveIntersection, isOnCurveA, pointOnCurveB, wrapperA, pointOnCurveA) = intersectionPoint.Value;

            // Segments touching end to end along the same direction are a continuation and are
            // never flagged.
            if (AreCurvesColinearAtEndpoint(curveA, curveB, ip))
            {
                return noErrorObj;
            }

            var foundNodeA = nodesA.FirstOrDefault(n => comparor.Equals(wrapperA, n.OriginalPosition));

            // fresh endpoints (geometry snapshot)
            var startNode = ResolveNodeAtCurveEndpoint(nodesA, curveA.StartPoint, edgeWrapperA?.StartNode);
            var endNode = ResolveNodeAtCurveEndpoint(nodesA, curveA.EndPoint, edgeWrapperA?.EndNode);

            // Without nodesB the not-found path is skipped and the later null check returns no
            // error.
            if (foundNodeA == null && nodesB != null)
            {
                var err = HandleNodeNotFoundCase(pointOnCurveA, curveA, ip, minGap, maxGap, nodesB, comparor, wrapperA, endNode, startNode, edgeWrapperA,
                    currentHandle, testingHandle, elementAType, elementBType);
                if (err != null) return err.Value;
                return noErrorObj;
            }

            // measured distance: point on B to IP
            var distance = pointOnCurveB.DistanceTo(ip);

            if (foundNodeA == null)
            {
                return noErrorObj;
            }

            // Uses the owner-node resolution from the base so IsNaked and IsMissed act on the node
            // object the owning edge holds.
            foundNodeA = HangCheckerBase.ResolveOwnerEndpointNode(edgeWrapperA?.Parent ?? edgeWrapperA, foundNodeA);

            bool isCurrentParcelLineDangling = foundNodeA.IsNaked;
            // The band excludes minGap and includes maxGap.
            bool isDistanceSufficientToFlagOverhang = distance > minGap && distance <= maxGap;

            // Current line is congested (both as on A and B at IP) but B end is missed
            // If the end node: foundNodeA is also at the endpoints of the curveA, and curveA is not staring at the same location as curveB
            // we can dismiss this as a false positive
            if ((curveIntersection & isOnCurveA) && distance <= minGap && !isCurrentParcelLineDangling)
            {
                // A null result falls through, but the dangling test below cannot pass for this
                // non-dangling node.
                var err = HandleOverhangWhenOnBothCurves(curveA, foundNodeA, ip, maxGap, endNode, startNode, edgeWrapperA, currentHandle, testingHandle, elementAType, elementBType);
                if (err != null) return err.Value;
            }

            // Current line is dangling but B end is missed
            if (isCurrentParcelLineDangling && isDistanceSufficientToFlagOverhang && !curveIntersection && isOnCurveA)
            {
                if (foundNodeA.IsOverlapping)
                    return noErrorObj;
                foundNodeA.IsMissed = true;
                return new PointDistanceError
                {
                    Point = foundNodeA.OriginalPosition,
                    Distance = distance,
                    ErrorType = Common.Types.NodeErrorType.Underhang,
                    CurrentCurveHandleId = currentHandle,
                    TestingCurveHandleId = testingHandle,
                    CurrentElement = elementAType,
                    TestingElement = elementBType,
                    NakedNode = foundNodeA
                };
            }

            return noErrorObj;
        }

        // Detect near-miss using the intersection-derived point on curveA to avoid
        // misattributing the error to an adjacent (but not actually missed) endpoint.
        protected override PointDistanceError? HandleNodeNotFoundCase(
            (Point3d Point, double Distance)? pointOnCurveA,
            Curve curveA,
            Point3d ip,
            double minGap,
            double maxGap,
            ISet<NodeWrapper> nodesB,
            CustomPoint3dComparer comparor,
            Common.Wrappers.Point3dWrapper wrapperA, NodeWrapper endNode, NodeWrapper startNode, EdgeWrapperBase edgeWrapperA,
            string currentCurveHandleId, string testingCurveHandleId,
            Common.Types.ElementType currentElement, Common.Types.ElementType testingElement)
        {
            var distanceToIntersectionFromStartPoint = pointOnCurveA?.Distance;

            if (distanceToIntersectionFromStartPoint == null)
                return null;

            // Arc length from the intersection to A's end; on a 10-unit segment with the point at
            // 9.7 this is 0.3.
            var distanceFromIpToEndPoint = Math.Abs(distanceToIntersectionFromStartPoint.Value - curveA.GetDistanceAtParameter(curveA.EndParam));

            var isOverhangOnStartPoint = distanceToIntersectionFromStartPoint <= maxGap && distanceToIntersectionFromStartPoint > minGap;
            var isOverhangOnEndPoint = distanceFromIpToEndPoint <= maxGap && distanceFromIpToEndPoint > minGap;

            var isEndCandidate = isOverhangOnEndPoint && endNode.IsNaked && !endNode.IsOverlapping;
            var isStartCandidate = isOverhangOnStartPoint && startNode.IsNaked && !startNode.IsOverlapping;
            if (isEndCandidate || isStartCandidate)
            {
                bool closeToEnd = HangEndpointSelection.SelectEnd(isEndCandidate, isStartCandidate, distanceFromIpToEndPoint, distanceToIntersectionFromStartPoint.Value);
                var bestNode = closeToEnd ? endNode : startNode;

                if (bestNode.IsOverlapping)
                    return null;

                // Every result from this path is an overhang, because it only runs when a point on
                // A was measured.
                bestNode.IsMissed = true;
                return new PointDistanceError
                {
                    Point = Common.Wrappers.Point3dWrapper.ToPoint3dWrapper(ip),
                    Distance = closeToEnd ? distanceFromIpToEndPoint : distanceToIntersectionFromStartPoint.Value,
                    ErrorType = Common.Types.NodeErrorType.Overhang,
                    CurrentCurveHandleId = currentCurveHandleId,
                    TestingCurveHandleId = testingCurveHandleId,
                    CurrentElement = currentElement,
                    TestingElement = testingElement,
                    NakedNode = bestNode
                };
            }

            return null;
        }

        protected override PointDistanceError? HandleOverhangWhenOnBothCurves(
            Curve curveA,
            NodeWrapper foundNodeA,
            Point3d ip,
            double maxGap,
            NodeWrapper endNode,
            NodeWrapper startNode,
            EdgeWrapperBase edgeWrapperA,
            string currentCurveHandleId, string testingCurveHandleId,
            Common.Types.ElementType currentElement, Common.Types.ElementType testingElement)
        {
            // Continuity search: find ANY NODE that is geometrically adjacent to foundNodeA,
            // along ANY LINE GEOMETRY fragment, and is NAKED (single outgoing edge).
            // EXCLUDE the current edge (curveA / parcelId) entirely so we don't "find" our own duplicated geometry.
            var (nakedAdjacentNode, nakedEdge) =
                Utils.NodeUtils.Naked.FindNakedAdjacentNodesWithEdge(
                    curveA.Handle.ToString(),
                    foundNodeA,
                    maxGap);

            // distance from the measured endpoint to the relevant IP
            double distToStart = foundNodeA.OriginalPosition.GetAutocadPoint3d().DistanceTo(curveA.StartPoint);
            bool startIsNodeHang = distToStart > DocumentManager.GlobalEqualPointTolerance && distToStart <= DocumentManager.MaxIssueLengthToFlag;

            double distToEnd = foundNodeA.OriginalPosition.GetAutocadPoint3d().DistanceTo(curveA.EndPoint);
            bool endIsNodeHang = distToEnd > DocumentManager.GlobalEqualPointTolerance && distToEnd <= DocumentManager.MaxIssueLengthToFlag;

            // If there is a continued, NAKED node, use it (preferred)
            if (nakedAdjacentNode != null && nakedAdjacentNode.OriginalPosition != null)
            {
                // Here an overlapping adjacent node is still chosen, and it ends the search with
                // null, so A's own ends are not tried.
                return HandleOverhangWithNakedNode(nakedAdjacentNode, nakedEdge, ip, maxGap, edgeWrapperA, currentCurveHandleId, testingCurveHandleId, currentElement, testingElement);
            }

            // Else fall back to END NODES, but prefer the NEAREST end that is actually NAKED (valid)
            if ((endIsNodeHang && endNode.IsNaked && !endNode.IsOverlapping) ||
                (startIsNodeHang && startNode.IsNaked && !startNode.IsOverlapping))
            {
                // These repeat the outer test so SelectEnd knows which end qualified.
                bool endIsCandidate = endIsNodeHang && endNode.IsNaked && !endNode.IsOverlapping;
                bool startIsCandidate = startIsNodeHang && startNode.IsNaked && !startNode.IsOverlapping;

                bool closeToEnd = HangEndpointSelection.SelectEnd(endIsCandidate, startIsCandidate, distToEnd, distToStart);

                return HandleOverhangWithEndNodes(closeToEnd, endNode, startNode, distToEnd, distToStart, ip, maxGap, edgeWrapperA, currentCurveHandleId, testingCurveHandleId, currentElement, testingElement);
            }

            return null;
        }

        private PointDistanceError? HandleOverhangWithNakedNode(
            NodeWrapper nakedNode,
            EdgeWrapperBase nakedEdge,
            Point3d ip,
            double maxGap,
            EdgeWrapperBase edgeWrapperA,
            string currentCurveHandleId, string testingCurveHandleId,
            Common.Types.ElementType currentElement, Common.Types.ElementType testingElement)
        {
            // recalc from node original position to IP
            var distanceFromIpToNode = nakedNode.OriginalPosition.GetAutocadPoint3d().DistanceTo(ip);
            // The distance is measured again from the node's stored position, since the search
            // radius alone does not bound its distance to this intersection.
            if (distanceFromIpToNode > maxGap)
            {
                // beyond limit; treat as no error
                return null;
            }

            // We are reporting a gap at nakedNode. If nakedNode belongs to a DIFFERENT edge than
            // currentCurveHandleId, display that other edge as CurrentCurveHandleId so the selector can pick it.
            string reportedCurrentHandle =
                (nakedEdge?.HandleId != null && nakedEdge.HandleId != currentCurveHandleId)
                ? nakedEdge.HandleId
                : currentCurveHandleId;
            // If the naked node belongs to a different edge, the two handles are swapped so that
            // edge is reported as current.
            string reportedTestingHandle =
                (nakedEdge?.HandleId != null && nakedEdge.HandleId != currentCurveHandleId)
                ? currentCurveHandleId
                : testingCurveHandleId;

            // SPECIAL CASE: naked node is already overlapping another node (eg. it has IsOverlapping = true)
            // In this case no error is reported here since the overlap already "belongs" to another relationship.
            if (nakedNode.IsOverlapping)
                return null;

            // mark node as missed
            nakedNode.IsMissed = true;
            return new PointDistanceError
            {
                Point = Common.Wrappers.Point3dWrapper.ToPoint3dWrapper(ip),
                Distance = distanceFromIpToNode,
                ErrorType = Common.Types.NodeErrorType.Overhang,
                CurrentCurveHandleId = reportedCurrentHandle,
                TestingCurveHandleId = reportedTestingHandle,
                CurrentElement = currentElement,
                TestingElement = testingElement,
                NakedNode = nakedNode
            };
        }

        private PointDistanceError? HandleOverhangWithEndNodes(
            bool closeToEnd,
            NodeWrapper endNode,
            NodeWrapper startNode,
            double endDistance,
            double startDistance,
            Point3d ip,
            double maxGap,
            EdgeWrapperBase edgeWrapperA,
            string currentCurveHandleId, string testingCurveHandleId,
            Common.Types.ElementType currentElement, Common.Types.ElementType testingElement)
        {
            var bestNode = closeToEnd ? endNode : startNode;
            var bestDistance = closeToEnd ? endDistance : startDistance;

            // An end chosen by SelectEnd is checked again for null and against maxGap, which can
            // be tighter than the issue-length limit used by the caller.
            if (bestNode == null || bestDistance > maxGap)
            {
                return null;
            }

            if (bestNode.IsOverlapping)
                return null; // Overlap is valid; do not flag it

            bestNode.IsMissed = true;
            return new PointDistanceError
            {
                Point = Common.Wrappers.Point3dWrapper.ToPoint3dWrapper(ip),
                Distance = bestDistance,
                ErrorType = Common.Types.NodeErrorType.Overhang,
                CurrentCurveHandleId = currentCurveHandleId,
                TestingCurveHandleId = testingCurveHandleId,
                CurrentElement = currentElement,
                TestingElement = testingElement,
                NakedNode = bestNode
            };
        }
    }
}
