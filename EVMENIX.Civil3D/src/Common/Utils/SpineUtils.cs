/*
 * Builds spines, which are ordered chains of edges drawn from a path, and merges or rebuilds them
 * for the central-line output. TraceSpineWithoutAngles walks both ways from one edge, taking the
 * first unvisited continuation whose far end is not naked. ExtendSpineWithNakedEdges then grows
 * each end with naked-ended edges picked by angle and length through ExtendAtNode.
 * TraceSpineUsingHalfEdges instead scores candidates at each node with
 * FindContinuationUsingHalfEdges. TraceSpineWithoutAngles and ExtendAtNode add to the caller's
 * visited set, so call order decides which spine claims an edge.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Externals;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;

namespace EVMENIX.Civil3D.Common.Utils
{

    public class SpineUtils
    {

        /// <summary>
        /// Recursively grows the spine from node with naked-ended path edges, inserting at the
        /// front when isStart is true and appending otherwise. It keeps the candidate whose vector
        /// makes the largest angle with referenceEdge's vector at node, then rejects it if the
        /// curve is too short or the angle strays too far from averageAngle. Each accepted edge
        /// becomes the next reference and its far node the next node. Recursion stops at the first
        /// rejection or when no candidate remains.
        /// </summary>
        public static void ExtendAtNode(List<EdgeWrapperBase> spine, EdgeWrapperBase referenceEdge,
                         NodeWrapper node, List<EdgeWrapperBase> path,
                         HashSet<EdgeWrapperBase> visited, double averageAngle,
                         bool isStart)
        {
            if (node == null) return;

            // First check if connection is valid (not too orthogonal)
            var candidateEdges = node.AdjacentEdges.Where(edge =>
                     !visited.Any(e => e.ObjectId.Equals(edge.ObjectId)) &&
                     path.Any(e => e.ObjectId.Equals(edge.ObjectId)) &&
                     (edge.StartNode.IsNaked || edge.EndNode.IsNaked)).ToList();

            if (!candidateEdges.Any()) return;

            var referenceVector = VectorUtils.GetEdgeVector(referenceEdge, node);
            if (!referenceVector.HasValue) return;

            EdgeWrapperBase bestEdge = null;
            double bestAngle = double.MinValue;

            // First pass: find best geometric match
            foreach (var edge in candidateEdges)
            {
                var edgeVector = VectorUtils.GetEdgeVector(edge, node);
                if (edgeVector.HasValue)
                {
                    double angleDegrees = VectorUtils.GetAngleBetweenVectors(referenceVector.Value, edgeVector.Value);
                    if (angleDegrees > bestAngle)
                    {
                        bestAngle = angleDegrees;
                        bestEdge = edge;
                    }
                }
            }

            if (bestEdge == null) return;

            // Check if this would create a too-orthogonal connection
            var bestEdgeVector = VectorUtils.GetEdgeVector(bestEdge, node);
            if (!bestEdgeVector.HasValue) return;

            // Get the curve and check if it's too short
            var curve = EVMENIX.Civil3D.Common.Managers.DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction.GetObject(bestEdge.ObjectId, OpenMode.ForRead) as Curve;
            var curveLength = curve.GetDistanceAtParameter(curve.EndParam);
            // Both angles are measured between two vectors taken from a shared node, as in
            // CalculateAverageSpineAngle. An edge is rejected when it differs from the average by
            // more than 20 and is under 100. With an average of 170, a best angle of 140 passes,
            // since it is not under 100, while 95 is rejected. Curves shorter than 5 are rejected
            // as well.
            var angleDiff = System.Math.Abs(bestAngle - averageAngle);

            // Check if connection is geometrically valid
            if (angleDiff > 20 && bestAngle < 100) return;

            // Additional check for minimum curve length
            if (curveLength < 5) return;

            // Add the edge if it passed all checks
            if (isStart)
                spine.Insert(0, bestEdge);
            else
                spine.Add(bestEdge);

            // Marked visited before recursing so the next step cannot pick this edge again at the
            // far node.
            visited.Add(bestEdge);

            // Continue extension
            var nextNode = bestEdge.GetOppositeNode(node);
            ExtendAtNode(spine, bestEdge, nextNode, path, visited, averageAngle, isStart);
        }

        /// <summary>
        /// Grows a spine from startEdge, first forward from its EndNode, then backward from its
        /// StartNode. Each step takes the first unvisited path edge at the current node whose other
        /// end is not naked, so at a branch the order of path decides. Returns the ordered spine
        /// plus the nodes where the backward and forward traces stopped; a stop caused by a null
        /// node leaves that node null.
        /// </summary>
        public static (List<EdgeWrapperBase>, NodeWrapper, NodeWrapper) TraceSpineWithoutAngles(
             EdgeWrapperBase startEdge, List<EdgeWrapperBase> path, HashSet<EdgeWrapperBase> visited)
        {
            var spine = new List<EdgeWrapperBase>();
            NodeWrapper startNode = null;
            NodeWrapper endNode = null;

            // Forward trace
            var current = startEdge;
            var currentNode = startEdge.EndNode;

            while (current != null && currentNode != null)
            {
                if (!spine.Contains(current)) spine.Add(current);
                // Adding to the caller's set here keeps the backward pass from retracing forward
                // edges and makes later calls skip them.
                visited.Add(current);

                var next = path.FirstOrDefault(e =>
                     !visited.Contains(e) &&
                     ((e.StartNode == currentNode && !e.EndNode.IsNaked) ||
                      (e.EndNode == currentNode && !e.StartNode.IsNaked)));

                if (next == null)
                {
                    endNode = currentNode;
                    break;
                }

                current = next;
                currentNode = current.GetOppositeNode(currentNode);
            }

            // Backward trace
            current = startEdge;
            currentNode = startEdge.StartNode;

            while (current != null && currentNode != null)
            {
                // The backward pass starts on startEdge, already placed by the forward pass; this
                // check keeps it from being inserted twice.
                if (!spine.Contains(current)) spine.Insert(0, current);
                visited.Add(current);

                var next = path.FirstOrDefault(e =>
                     !visited.Contains(e) &&
                     ((e.StartNode == currentNode && !e.EndNode.IsNaked) ||
                      (e.EndNode == currentNode && !e.StartNode.IsNaked)));

                if (next == null)
                {
                    startNode = currentNode;
                    break;
                }

                current = next;
                currentNode = current.GetOppositeNode(currentNode);
            }

            return (spine, startNode, endNode);
        }

        /// <summary>
        /// Returns the best unvisited path edge at currentNode to continue from the half-edge's
        /// edge, or null. The score is 180 - |180 - angle|, which equals the angle for values from
        /// 0 to 180. It gains 20 when both ends of the candidate have an adjacent edge outside
        /// visited and loses 10 when the candidate has a naked end. Candidates within 5 of 90 are
        /// skipped. For example, angle 160 with the bonus and a naked end scores 160 + 20 - 10 =
        /// 170. Ties keep the earlier candidate.
        /// </summary>
        private static EdgeWrapperBase FindContinuationUsingHalfEdges(
            HalfEdgeWrapper currentHalfEdge,
            NodeWrapper currentNode,
            List<EdgeWrapperBase> path,
            HashSet<EdgeWrapperBase> visited)
        {
            if (currentHalfEdge == null) return null;

            var candidateEdges = currentNode.AdjacentEdges
                .Where(e => !visited.Contains(e) && path.Contains(e))
                .ToList();

            if (!candidateEdges.Any()) return null;

            var currentEdgeVector = VectorUtils.GetEdgeVector(currentHalfEdge.Edge, currentNode);
            if (!currentEdgeVector.HasValue) return null;

            EdgeWrapperBase bestEdge = null;
            double bestScore = double.MinValue;

            foreach (var edge in candidateEdges)
            {
                if (visited.Contains(edge)) continue;

                var candidateVector = VectorUtils.GetEdgeVector(edge, currentNode);
                if (!candidateVector.HasValue) continue;

                double angleDegrees = VectorUtils.GetAngleBetweenVectors(currentEdgeVector.Value, candidateVector.Value);
                // Penalize more orthogonal connections
                double score = 180 - System.Math.Abs(180 - angleDegrees); // This gives higher scores to angles closer to 180

                // Penalize connections that would be too orthogonal (around 90 degrees)
                if (System.Math.Abs(90 - angleDegrees) < 5) continue;

                var lookForwardDoesNotHaveANakedConnect = edge.EndNode?.AdjacentEdges.Any(e => !visited.Contains(e)) == true &&
                                                      edge.StartNode?.AdjacentEdges.Any(e => !visited.Contains(e)) == true;

                var forwardPreference = lookForwardDoesNotHaveANakedConnect ? 20.0 : 0.0;
                var backwardPreference = edge.StartNode.IsNaked || edge.EndNode.IsNaked ? -10.0 : 0.0;

                var fScore = score + forwardPreference + backwardPreference;
                if (fScore > bestScore)
                {
                    bestScore = fScore;
                    bestEdge = edge;
                }
            }

            return bestEdge;
        }

        /// <summary>
        /// Expects a non-empty spine, since First() throws on an empty list. The average is taken
        /// once before extending, so edges added at the start do not change the angle the end
        /// extension is compared with.
        /// </summary>
        public static void ExtendSpineWithNakedEdges(
            (List<EdgeWrapperBase>, NodeWrapper, NodeWrapper) spineNodes,
            List<EdgeWrapperBase> path,
            HashSet<EdgeWrapperBase> visited)
        {
            var averageSpineAngle = CalculateAverageSpineAngle(spineNodes.Item1);

            ExtendAtNode(spineNodes.Item1, spineNodes.Item1.First(),
                           spineNodes.Item2, path, visited, averageSpineAngle, true);

            ExtendAtNode(spineNodes.Item1, spineNodes.Item1.Last(),
              spineNodes.Item3, path, visited, averageSpineAngle, false);
        }

        /// <summary>
        /// Averages, over each pair of consecutive edges, the angle between their vectors from the
        /// node they share; pair angles of 170 and 150 give 160. With fewer than two edges, or no
        /// measurable pair, it returns 90.
        /// </summary>
        public static double CalculateAverageSpineAngle(List<EdgeWrapperBase> spine)
        {
            if (spine.Count < 2) return 90; // Default to perpendicular if not enough edges

            double totalAngle = 0;
            int count = 0;

            for (int i = 0; i < spine.Count - 1; i++)
            {
                // The shared node is currentEdge.StartNode if that touches nextEdge, otherwise
                // currentEdge.EndNode, taken without checking that it touches nextEdge.
                var currentEdge = spine[i];
                var nextEdge = spine[i + 1];

                // Find shared node
                var sharedNode = currentEdge.StartNode == nextEdge.StartNode || currentEdge.StartNode == nextEdge.EndNode
                    ? currentEdge.StartNode
                    : currentEdge.EndNode;

                if (sharedNode != null)
                {
                    var vector1 = VectorUtils.GetEdgeVector(currentEdge, sharedNode);
                    var vector2 = VectorUtils.GetEdgeVector(nextEdge, sharedNode);

                    if (vector1.HasValue && vector2.HasValue)
                    {
                        double angle = VectorUtils.GetAngleBetweenVectors(vector1.Value, vector2.Value);
                        totalAngle += angle;
                        count++;
                    }
                }
            }

            return count > 0 ? totalAngle / count : 90; // Return 90 if no valid angles found
        }

        /// <summary>
        /// Traces forward from startEdge's EndNode and backward from its StartNode using
        /// FindContinuationUsingHalfEdges. Each pass stops at a missing half-edge, no continuation,
        /// or a null node. Each pass judges candidates against a local set holding startEdge and
        /// the edges that pass has taken.
        /// </summary>
        public static List<EdgeWrapperBase> TraceSpineUsingHalfEdges(
             EdgeWrapperBase startEdge,
             List<EdgeWrapperBase> path,
             HashSet<EdgeWrapperBase> visited)
        {
            if (startEdge == null)
            {
                GradingFeatureLinesLogger.Debug("Start edge is null");
                return new List<EdgeWrapperBase>();
            }

            var localVisited = new HashSet<EdgeWrapperBase>();
            var spine = new List<EdgeWrapperBase>();
            var forwardSpine = new List<EdgeWrapperBase>();
            var backwardSpine = new List<EdgeWrapperBase>();

            // Forward trace
            var current = startEdge;
            var currentNode = startEdge.EndNode;
            if (currentNode == null)
            {
                GradingFeatureLinesLogger.Debug($"Start edge {startEdge.ObjectId} has null EndNode");
                // With no EndNode there is nothing to trace forward from, so the spine is the
                // start edge alone.
                return new List<EdgeWrapperBase> { startEdge };
            }

            localVisited.Add(startEdge);
            GradingFeatureLinesLogger.Debug($"Starting forward trace from edge: {startEdge.ObjectId}");

            while (current != null && currentNode != null)
            {
                forwardSpine.Add(current);
                var currentHalfEdge = HalfEdgeWrapper.GetHalfEdgeAtNode(current, currentNode);
                GradingFeatureLinesLogger.Debug($"Forward trace - Current edge: {current.ObjectId} at node: {currentNode.OriginalPosition}");
                if (currentHalfEdge == null)
                {
                    GradingFeatureLinesLogger.Debug("Half edge is null - breaking forward trace");
                    break;
                }

                var next = FindContinuationUsingHalfEdges(currentHalfEdge, currentNode, path, localVisited);
                if (next == null || localVisited.Contains(next))
                {
                    GradingFeatureLinesLogger.Debug("No valid next edge found - breaking forward trace");
                    break;
                }

                // Move to next edge and node
                current = next;
                currentNode = current.GetOppositeNode(currentNode);
                if (currentNode == null)
                {
                    GradingFeatureLinesLogger.Debug($"Next node is null for edge {current.ObjectId} - breaking forward trace");
                    break;
                }

                localVisited.Add(current);
            }

            // Backward trace
            localVisited.Clear();
            localVisited.Add(startEdge);
            current = startEdge;
            currentNode = startEdge.StartNode;
            if (currentNode == null)
            {
                GradingFeatureLinesLogger.Debug($"Start edge {startEdge.ObjectId} has null StartNode");
                // Without a StartNode the forward spine, which begins with startEdge, is the whole
                // result.
                return forwardSpine;
            }

            GradingFeatureLinesLogger.Debug($"Starting backward trace from edge: {startEdge.ObjectId}");

            while (current != null && currentNode != null)
            {
                backwardSpine.Add(current);
                var currentHalfEdge = HalfEdgeWrapper.GetHalfEdgeAtNode(current, currentNode);
                GradingFeatureLinesLogger.Debug($"Backward trace - Current edge: {current.ObjectId} at node: {currentNode.OriginalPosition}");
                if (currentHalfEdge == null)
                {
                    GradingFeatureLinesLogger.Debug("Half edge is null - breaking backward trace");
                    break;
                }

                var next = FindContinuationUsingHalfEdges(currentHalfEdge, currentNode, path, localVisited);
                if (next == null || localVisited.Contains(next))
                {
                    GradingFeatureLinesLogger.Debug("No valid next edge found - breaking backward trace");
                    break;
                }

                // Move to next edge and node
                current = next;
                currentNode = current.GetOppositeNode(currentNode);
                if (currentNode == null)
                {
                    GradingFeatureLinesLogger.Debug($"Next node is null for edge {current.ObjectId} - breaking backward trace");
                    break;
                }

                localVisited.Add(current);
            }

            // Combine spines
            backwardSpine.Reverse();
            if (backwardSpine.Count > 0)
            {
                backwardSpine.RemoveAt(backwardSpine.Count - 1);
            }

            spine.AddRange(backwardSpine);
            spine.AddRange(forwardSpine);

            GradingFeatureLinesLogger.Debug($"Final spine length: {spine.Count} edges (backward: {backwardSpine.Count}, forward: {forwardSpine.Count})");

            return spine;
        }


        /// <summary>
        /// When firstPolyline is not null, rebuilds the edge for it as a plain poly edge or, when
        /// first has a feature line id, from that feature line. It fills the edge with the exploded
        /// sub-segments and wraps attributes for it. It then puts the edge in LotLines.Item1 at the
        /// position of the entry whose handle matches first.
        /// </summary>
        public static void UpdateCentralLinesList(BlockLotElements blockLotElementsProcessed, Polyline firstPolyline, EdgeWrapperBase first, EdgeAttributes attributes)
        {
            if (firstPolyline != null)
            {
                var index =
                    blockLotElementsProcessed.LotLines?.Item1.FindIndex(el => el.ObjectId.Handle.Equals(first.ObjectId.Handle)) ?? null;

                var newEdge = first.FeatureLineObjectId == null ? PolyEdgeWrapperUtils.CreatePolyEdgeWrapper(firstPolyline, first.SplitInfo, firstPolyline.ObjectId, attributes, first.JsonLayerName) : PolyEdgeWrapperUtils.CreatePolyEdgeWrapperFromFeatureline(firstPolyline, first.FeatureLineObjectId.Value, first.FeatureLineReference, first.SplitInfo, firstPolyline.ObjectId, attributes, first.JsonLayerName);
                var ee = newEdge as IPolySubEdgeContainer;
                List<EdgeWrapperBase> newClippedPolyLines = global::Utils.CurveUtils.Exploder.ExplodePolyline(firstPolyline, firstPolyline, first, $"UpdateCentralLinesList");
                ee.AddSubSegments(newClippedPolyLines);

                // Check the attributes
                newEdge.Attributes = new EdgeAttributes(attributes, newEdge);
                // Only logs when attributes are missing; the edge is still stored.
                if (newEdge.Attributes == null || ee.SubEdgeWrappers.Any(ed => ed.Attributes == null))
                {
                    var id = newEdge.Attributes != null ? newEdge.ObjectId.Handle : ee.SubEdgeWrappers.FirstOrDefault(ed => ed.Attributes == null).ObjectId.Handle;

                    GradingFeatureLinesLogger.Debug($"Attributes are null {id} - {newEdge.Attributes != null}\n");
                }

                // index is null when LotLines is null and -1 when no handle matches; both fail
                // this test, so the list is left unchanged.
                if (index >= 0)
                {
                    blockLotElementsProcessed.LotLines?.Item1.RemoveAt(index.Value);
                    blockLotElementsProcessed.LotLines?.Item1.Insert(index.Value, newEdge);
                }
            }
        }

        /// <summary>
        /// Two spines can merge when they share at least one node, taken from both ends of each
        /// edge with null ends ignored.
        /// </summary>
        public static bool CanMergeSpines(List<EdgeWrapperBase> spine1, List<EdgeWrapperBase> spine2)
        {
            var nodes1 = GetSpineNodes(spine1);
            var nodes2 = GetSpineNodes(spine2);

            return nodes1.Intersect(nodes2).Any();
        }
        private static HashSet<NodeWrapper> GetSpineNodes(List<EdgeWrapperBase> spine)
        {
            var nodes = new HashSet<NodeWrapper>();
            foreach (var edge in spine)
            {
                if (edge.StartNode != null) nodes.Add(edge.StartNode);
                if (edge.EndNode != null) nodes.Add(edge.EndNode);
            }
            return nodes;
        }
        /// <summary>
        /// Keeps spine1's edges in order, then appends spine2's edges not already present; the
        /// result is not reordered along the geometry.
        /// </summary>
        public static List<EdgeWrapperBase> MergeSpines(List<EdgeWrapperBase> spine1, List<EdgeWrapperBase> spine2)
        {
            var merged = new List<EdgeWrapperBase>();
            var seenEdges = new HashSet<EdgeWrapperBase>();

            // Add edges from first spine
            foreach (var edge in spine1)
            {
                if (!seenEdges.Contains(edge))
                {
                    merged.Add(edge);
                    seenEdges.Add(edge);
                }
            }

            // Add edges from second spine
            foreach (var edge in spine2)
            {
                if (!seenEdges.Contains(edge))
                {
                    merged.Add(edge);
                    seenEdges.Add(edge);
                }
            }

            GradingFeatureLinesLogger.Debug($"Merged spine lengths: {spine1.Count} + {spine2.Count} => {merged.Count}");

            return merged;
        }
    }
}
