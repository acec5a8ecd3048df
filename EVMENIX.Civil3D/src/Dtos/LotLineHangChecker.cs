/*
 * Flags overhang and underhang errors where a parcel line ends near, but not on, another curve.
 * AnalyzeHang takes the intersection point of the two curves, looks for a node of curve A there,
 * and then takes one of three paths. If no node is found, it measures curve A's endpoints against
 * the point. If the node lies on both curves within minGap, it looks for a naked adjacent node, or
 * else an endpoint of curve A. If the node is dangling, it reports when its gap to curve B falls
 * in (minGap, maxGap]. Every reported error first sets IsMissed on the reported node, so these
 * calls change node state shared with the callers' node sets.
 */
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
    /// Hang checker for parcel lines.
    /// </summary>
    public class LotLineHangChecker : HangCheckerBase
    {
        /// <summary>
        /// Never returns null: every dismissal path returns noErrorObj. The two error branches
        /// below cannot both run, because one requires foundNodeA to be naked and the other
        /// requires it not to be.
        /// </summary>
        public override PointDistanceError AnalyzeHang(Curve curveA, Curve curveB, double minGap, double maxGap, ISet<NodeWrapper> nodesA, ISet<NodeWrapper> nodesB, Intersect intersectionEnds, double tolerance, EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB)
        {
            // Built with is2d: false, while the owner-endpoint resolution below compares only X
            // and Y.
            var comparor = new CustomPoint3dComparer(tolerance: tolerance, is2d: false);
            string currentHandle = GetStableCurveHandleIdForDto(edgeWrapperA, curveA);
            string testingHandle = GetStableCurveHandleIdForDto(edgeWrapperB, curveB);
            // A missing wrapper makes the element type LotLine, here and for curve B on the next
            // line.
            var elementAType = edgeWrapperA != null ? GetElementTypeFromJsonLayerName(edgeWrapperA.JsonLayerName) : Common.Types.ElementType.LotLine;
            var elementBType = edgeWrapperB != null ? GetElementTypeFromJsonLayerName(edgeWrapperB.JsonLayerName) : Common.Types.ElementType.LotLine;
            PointDistanceError noErrorObj = CreateNoErrorObject(currentHandle, testingHandle, elementAType, elementBType);
            // A null result ends the check with no error.
            var intersectionPoint = FindIntersectionPoint(curveA, curveB, intersectionEnds, tolerance, minGap);
            if (intersectionPoint == null)
            {
                return noErrorObj;
            }

            var (ip, curveIntersection, isOnCurveA, pointOnCurveB, wrapperA, pointOnCurveA) = intersectionPoint.Value;

            // Colinear curves meeting at the intersection endpoint are dismissed before any node
            // lookup or flag change.
            if (AreCurvesColinearAtEndpoint(curveA, curveB, ip))
            {
                return noErrorObj;
            }

            // Takes the first node of curve A whose original position matches the
            // intersection-derived point; with several matches, the set's enumeration order
            // decides.
            var foundNodeA = nodesA.FirstOrDefault(n => comparor.Equals(wrapperA, n.OriginalPosition));

            // fresh endpoints (geometry snapshot)
            var startNode = ResolveNodeAtCurveEndpoint(nodesA, curveA.StartPoint, edgeWrapperA?.StartNode);
            // Endpoint nodes are looked up in nodesA at the current curve geometry, with the
            // wrapper's stored start and end nodes also passed in; both helper paths below use
            // them.
            var endNode = ResolveNodeAtCurveEndpoint(nodesA, curveA.EndPoint, edgeWrapperA?.EndNode);

            // With no node at the intersection point, curve A's endpoints decide the error, and a
            // null from the helper becomes noErrorObj.
            if (foundNodeA == null && nodesB != null)
            {
                var err = HandleNodeNotFoundCase(pointOnCurveA, curveA, ip, minGap, maxGap, nodesB, comparor, wrapperA, endNode, startNode, edgeWrapperA,
                    currentHandle, testingHandle, elementAType, elementBType);
                if (err != null) return err.Value;
                return noErrorObj;
            }

            // measured distance: point on B to IP
            var distance = pointOnCurveB.DistanceTo(ip);

            // Reached only when nodesB is null, since a null foundNodeA with nodesB present has
            // already returned above.
            if (foundNodeA == null)
            {
                return noErrorObj;
            }

            // Swaps in the owner edge's own node object, so the naked and overlap flags read below
            // and any IsMissed set later belong to the parent edge, not to a duplicate held by an
            // overlap partner.
            foundNodeA = ResolveOwnerEndpointNode(edgeWrapperA?.Parent ?? edgeWrapperA, foundNodeA);

            bool isCurrentParcelLineDangling = foundNodeA.IsNaked;
            // The window is open at minGap and closed at maxGap: with minGap 0.01 and maxGap 1.0,
            // a distance of 0.01 is not flagged and 1.0 is.
            bool isDistanceSufficientToFlagOverhang = distance > minGap && distance <= maxGap;

            // Current line is congested (both as on A and B at IP) but B end is missed
            // If the end node: foundNodeA is also at the endpoints of the curveA, and curveA is not staring at the same location as curveB
            // we can dismiss this as a false positive
            if ((curveIntersection & isOnCurveA) && distance <= minGap && !isCurrentParcelLineDangling)
            {
                // A null result falls through, and the dangling branch cannot match because this
                // branch required a non-naked node, so the method ends with noErrorObj.
                var err = HandleOverhangWhenOnBothCurves(curveA, foundNodeA, ip, maxGap, endNode, startNode, edgeWrapperA, currentHandle, testingHandle, elementAType, elementBType);
                if (err != null) return err.Value;
            }

            // Current line is dangling but B end is missed
            if (isCurrentParcelLineDangling && isDistanceSufficientToFlagOverhang && !curveIntersection && isOnCurveA)
            {
                // An overlapping node is dismissed before it can be marked.
                if (foundNodeA.IsOverlapping)
                    return noErrorObj;
                // The node is marked before reporting; this Underhang error sits at the node's own
                // position rather than at the intersection point.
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

        /// <summary>
        /// Checks both endpoints of curve A by their distance to the intersection point and reports
        /// the qualifying endpoint that SelectEnd picks, or null.
        /// </summary>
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
            double? distanceToIntersectionFromStartPoint = pointOnCurveA?.Distance;
            bool hasDistanceOnCurveToIntersectionPoint = distanceToIntersectionFromStartPoint != null;
            // With a curve distance, the start distance is that arc length and the end distance is
            // its gap to the total length: on a 100-unit curve with the point at 97, start is 97
            // and end is 3. Without a curve distance, straight-line distances from each endpoint
            // to ip are used.
            var distanceFromIpToStartPoint = hasDistanceOnCurveToIntersectionPoint ? distanceToIntersectionFromStartPoint.Value : curveA.StartPoint.DistanceTo(ip);
            var distanceFromIpToEndPoint = hasDistanceOnCurveToIntersectionPoint ? Math.Abs(distanceToIntersectionFromStartPoint.Value - curveA.GetDistanceAtParameter(curveA.EndParam)) : curveA.EndPoint.DistanceTo(ip);

            // Each endpoint qualifies only when its distance lies in (minGap, maxGap].
            var isOverhangOnStartPoint = distanceFromIpToStartPoint <= maxGap && distanceFromIpToStartPoint > minGap;
            var isOverhangOnEndPoint = distanceFromIpToEndPoint <= maxGap && distanceFromIpToEndPoint > minGap;
            var edge = edgeWrapperA?.Parent ?? edgeWrapperA;
            // Endpoint nodes are replaced with the owner edge's objects before their flags are
            // read.
            startNode = ResolveOwnerEndpointNode(edge, startNode);
            endNode = ResolveOwnerEndpointNode(edge, endNode);
            // A candidate must also be naked and not overlapping; with maxGap 5 and distances 97
            // and 3, only the end can qualify.
            var isEndCandidate = isOverhangOnEndPoint && endNode.IsNaked && !endNode.IsOverlapping;
            var isStartCandidate = isOverhangOnStartPoint && startNode.IsNaked && !startNode.IsOverlapping;
            if (isEndCandidate || isStartCandidate)
            {
                // A true result chooses the end node; SelectEnd receives both candidate flags and
                // both distances.
                bool closeToEnd = HangEndpointSelection.SelectEnd(isEndCandidate, isStartCandidate, distanceFromIpToEndPoint, distanceFromIpToStartPoint);
                var bestNode = closeToEnd ? endNode : startNode;

                if (bestNode.IsOverlapping)
                    return null;

                // The error is dropped when CheckElementsIntersections reports element
                // intersections at the chosen node on the owner edge.
                if (edge != null && CheckElementsIntersections(bestNode, edge))
                    return null;

                bestNode.IsMissed = true;
                // The error sits at the intersection point. Its type is Overhang when a distance
                // along the curve was available and Underhang when straight-line distances were
                // used.
                return new PointDistanceError
                {
                    Point = Common.Wrappers.Point3dWrapper.ToPoint3dWrapper(ip),
                    Distance = closeToEnd ? distanceFromIpToEndPoint : distanceFromIpToStartPoint,
                    ErrorType = hasDistanceOnCurveToIntersectionPoint ? Common.Types.NodeErrorType.Overhang : Common.Types.NodeErrorType.Underhang,
                    CurrentCurveHandleId = currentCurveHandleId,
                    TestingCurveHandleId = testingCurveHandleId,
                    CurrentElement = currentElement,
                    TestingElement = testingElement,
                    NakedNode = bestNode
                };
            }

            return null;
        }

        /// <summary>
        /// Tries a naked node adjacent to foundNodeA first and turns to curve A's own endpoints
        /// only when no usable one is found; a null from the naked-node path is returned as is,
        /// without trying the endpoints.
        /// </summary>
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
            // Endpoint hangs use the global tolerance and MaxIssueLengthToFlag rather than minGap
            // and maxGap; when foundNodeA sits on the start within tolerance, the start cannot
            // count as a hang.
            bool startIsNodeHang = distToStart > DocumentManager.GlobalEqualPointTolerance && distToStart <= DocumentManager.MaxIssueLengthToFlag;

            double distToEnd = foundNodeA.OriginalPosition.GetAutocadPoint3d().DistanceTo(curveA.EndPoint);
            bool endIsNodeHang = distToEnd > DocumentManager.GlobalEqualPointTolerance && distToEnd <= DocumentManager.MaxIssueLengthToFlag;

            // If there is a continued, NAKED node that is not overlapping, use it (preferred)
            if (nakedAdjacentNode != null && nakedAdjacentNode.OriginalPosition != null && !nakedAdjacentNode.IsOverlapping)
            {
                // Adjacent nodes that are overlapping fail the condition above, so the endpoint
                // fallback still runs for them.
                return HandleOverhangWithNakedNode(nakedAdjacentNode, nakedEdge, ip, maxGap, edgeWrapperA, currentCurveHandleId, testingCurveHandleId, currentElement, testingElement);
            }

            // Else fall back to END NODES, but prefer the NEAREST end that is actually NAKED (valid)
            if ((endIsNodeHang && endNode.IsNaked && !endNode.IsOverlapping) ||
                (startIsNodeHang && startNode.IsNaked && !startNode.IsOverlapping))
            {
                // Repeats the tests from the condition so that SelectEnd knows which ends qualify.
                bool endIsCandidate = endIsNodeHang && endNode.IsNaked && !endNode.IsOverlapping;
                bool startIsCandidate = startIsNodeHang && startNode.IsNaked && !startNode.IsOverlapping;

                bool closeToEnd = HangEndpointSelection.SelectEnd(endIsCandidate, startIsCandidate, distToEnd, distToStart);

                // maxGap is checked again inside, so an endpoint within MaxIssueLengthToFlag but
                // beyond maxGap is not reported.
                return HandleOverhangWithEndNodes(closeToEnd, endNode, startNode, distToEnd, distToStart, ip, maxGap, edgeWrapperA, currentCurveHandleId, testingCurveHandleId, currentElement, testingElement);
            }

            return null;
        }

        /// <summary>
        /// Resolves the owner-edge endpoint when an overlap partner holds a second node object
        /// at the same plan position as this parcel's start/end node.
        /// </summary>
        private static NodeWrapper ResolveOwnerEndpointNode(EdgeWrapperBase ownerEdge, NodeWrapper candidate)
        {
            // Without an owner edge or a positioned candidate, the candidate is returned
            // unchanged.
            if (ownerEdge == null || candidate?.OriginalPosition == null)
                return candidate;

            double tolerance = DocumentManager.GlobalEqualPointTolerance;

            // The start node is tested first, so on an edge whose two ends coincide within
            // tolerance the start node is returned.
            if (IsSamePlanPosition(ownerEdge.StartNode, candidate, tolerance))
                return ownerEdge.StartNode;

            if (IsSamePlanPosition(ownerEdge.EndNode, candidate, tolerance))
                return ownerEdge.EndNode;

            return candidate;
        }

        private static bool IsSamePlanPosition(NodeWrapper node, NodeWrapper other, double tolerance)
        {
            var a = node?.OriginalPosition;
            var b = other?.OriginalPosition;
            if (a == null || b == null)
                return false;

            // Each axis is checked on its own, so this is a square test and Z is ignored: with
            // tolerance 0.01, offsets of 0.01 in both X and Y match even though the true distance
            // is about 0.014.
            return Math.Abs(a.X - b.X) <= tolerance
                && Math.Abs(a.Y - b.Y) <= tolerance;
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
            // The distance is measured from the adjacent node itself to ip, and anything beyond
            // maxGap gives no error.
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
            // When the adjacent node belongs to another edge, that edge is reported as current,
            // curve A becomes testing, and the original testing handle is not reported. For
            // example, current A, testing B and naked edge C give current C and testing A.
            string reportedTestingHandle =
                (nakedEdge?.HandleId != null && nakedEdge.HandleId != currentCurveHandleId)
                ? currentCurveHandleId
                : testingCurveHandleId;
            // The intersection check below follows the same choice, so it runs against the edge
            // that owns the reported node.
            var edgeToCheckForHang =
                (nakedEdge?.HandleId != null && nakedEdge.HandleId != currentCurveHandleId)
                ? nakedEdge
                : edgeWrapperA;

            // SPECIAL CASE: naked node is already overlapping another node (eg. it has IsOverlapping = true)
            // In this case no error is reported here since the overlap already "belongs" to another relationship.
            if (nakedNode.IsOverlapping)
                return null;

            // Skip if element intersections already pass through this naked node
            if (CheckElementsIntersections(nakedNode, edgeToCheckForHang?.Parent ?? edgeToCheckForHang))
                return null;

            // mark node as missed
            nakedNode.IsMissed = true;
            // The error is placed at the intersection point rather than at the naked node, while
            // Distance measures the span between them.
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

        /// <summary>
        /// Takes the end already chosen by the caller and applies the final maxGap, overlap and
        /// element-intersection filters before marking it.
        /// </summary>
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

            // A null chosen node or a distance over maxGap gives no error.
            if (bestNode == null || bestDistance > maxGap)
                return null;

            if (bestNode.IsOverlapping)
                return null; // Overlap is valid; do not flag it

            // Without edgeWrapperA this check is skipped, and the node can still be flagged.
            if (edgeWrapperA != null && CheckElementsIntersections(bestNode, edgeWrapperA.Parent ?? edgeWrapperA))
                return null; // Do not flag if this node is valid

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

        /// <summary>
        /// Checks whether element intersections pass through the node on the given edge (or its parent).
        /// </summary>
        public static bool CheckElementsIntersectionsAtNode(NodeWrapper nakedNode, EdgeWrapperBase edgeWrapper)
        {
            // Uses the parent edge when there is one, matching what the instance paths pass to
            // CheckElementsIntersections.
            var edge = edgeWrapper?.Parent ?? edgeWrapper;
            if (edge == null || nakedNode == null)
                return false;

            // A new instance is created only because CheckElementsIntersections is called as an
            // instance method.
            return new LotLineHangChecker().CheckElementsIntersections(nakedNode, edge);
        }
    }
}
