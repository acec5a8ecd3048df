/*
 * Turns a GraphWrapper into a GraphVisualizationData snapshot and then adjusts it with lot-line
 * validation findings: naked flags from open ends, overlap flags copied onto graph nodes, overhang
 * and underhang records, pre-check defects as issues, and edges from surrounding linework layers.
 * Each method changes the snapshot or graph it is given and returns early when its inputs are null
 * or empty. Naked flags match on exact coordinate text, while overlaps and hangs match within a
 * tolerance that never drops below 0.0001.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Builds graph visualization snapshots and enriches them with validation findings.
    /// </summary>
    public static class GraphVisualizationSnapshotService
    {
        /// <summary>
        /// Converts a graph into a GraphVisualizationData snapshot.
        /// </summary>
        public static GraphVisualizationData BuildSnapshot(
            GraphWrapper graph,
            string stage,
            string lineWorkType,
            IEnumerable<string> previousSteps)
        {
            // Stage, lineWorkType and previousSteps are passed through unchanged.
            return GraphWrapperVisualizationExtensions.ToVisualizationData(graph, stage, lineWorkType, previousSteps);
        }

        /// <summary>
        /// Marks single-adjacency graph nodes as naked when their position matches an open end.
        /// </summary>
        public static void AlignNakedFlagsToOpenEnds(GraphVisualizationData data, IReadOnlyList<NodeWrapper> openEnds)
        {
            if (data?.Nodes == null || openEnds == null) return;
            // Keys are exact round-trip strings, so only bit-identical coordinates match. For
            // example, 10.5 and 10.5000000001 give different keys.
            var nakedKeys = new HashSet<string>();
            foreach (NodeWrapper node in openEnds)
            {
                var p = node?.OriginalPosition;
                if (p != null)
                    nakedKeys.Add(PositionKey(p.X, p.Y));
            }
            foreach (GraphNodeDto gn in data.Nodes)
            {
                // Only nodes with exactly one neighbour are touched, and their flag is overwritten
                // either way. A dead end with no matching open end becomes not naked, and other
                // nodes keep their flag.
                if (gn != null && gn.Adjacency == 1)
                    gn.IsNaked = nakedKeys.Contains(PositionKey(gn.X, gn.Y));
            }
        }

        /// <summary>
        /// "R" with the invariant culture gives a round-trip string whatever the locale's decimal
        /// separator. For example, (1.5, 2) becomes "1.5|2".
        /// </summary>
        private static string PositionKey(double x, double y)
        {
            return x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                   y.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Mirrors overlap flags from lot-line nodes onto the matching graph nodes,
        /// matched by reference or by position within tolerance.
        /// </summary>
        public static void SyncGraphOverlapFlagsFromLotLines(
            GraphWrapper graph,
            IList<GeometryWrapperBase> lotLineGeometries)
        {
            if (graph?.AdjacencyList == null || lotLineGeometries == null || lotLineGeometries.Count == 0)
                return;

            // The floor of 0.0001 keeps near matches possible even when the global tolerance is
            // zero or negative.
            double tol = Math.Max(DocumentManager.GlobalEqualPointTolerance, 0.0001);
            // Null keys are dropped once here, so the lookups below need no null check.
            List<NodeWrapper> graphNodes = graph.AdjacencyList.Keys.Where(n => n != null).ToList();

            foreach (EdgeWrapperBase lotEdge in lotLineGeometries.OfType<EdgeWrapperBase>().Where(e => e?.Nodes != null))
            {
                foreach (NodeWrapper lotNode in lotEdge.Nodes.Where(n => n != null && n.IsOverlapping))
                {
                    // An identical object is preferred. The position search runs only when the
                    // lot-line node is not itself one of the graph nodes.
                    NodeWrapper graphNode = graphNodes.FirstOrDefault(n => ReferenceEquals(n, lotNode));
                    if (graphNode == null && lotNode.OriginalPosition != null)
                    {
                        // Takes the first node within tol on both X and Y, which is a square box.
                        // For example, with tol 0.001, offsets of 0.0008 and 0.0009 match. Key
                        // order decides which node wins when several qualify.
                        graphNode = graphNodes.FirstOrDefault(n =>
                            n?.OriginalPosition != null &&
                            Math.Abs(n.OriginalPosition.X - lotNode.OriginalPosition.X) <= tol &&
                            Math.Abs(n.OriginalPosition.Y - lotNode.OriginalPosition.Y) <= tol);
                    }

                    // Flags are only set here, never cleared.
                    if (graphNode != null)
                        graphNode.IsOverlapping = true;
                }
            }
        }

        /// <summary>
        /// Adds overhang and underhang errors found on open lot-line edges to the snapshot
        /// and flags the matching graph nodes.
        /// </summary>
        public static void EnrichWithValidatedNodeHangs(GraphVisualizationData data, IList<GeometryWrapperBase> lotLineGeometries)
        {
            if (data == null || lotLineGeometries == null || lotLineGeometries.Count == 0)
                return;

            // Only edges that are not fully enclosed can carry hang findings here.
            var edges = lotLineGeometries
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge != null && !edge.FullyEnclosed)
                .ToList();
            if (edges.Count == 0)
                return;

            double tol = Math.Max(DocumentManager.GlobalEqualPointTolerance, 0.0001);
            var seen = new HashSet<string>();
            // Incremented only when a hang is added, so Ids run nh0, nh1, and so on without gaps.
            // Numbering restarts at nh0 on each call.
            int hangIndex = 0;

            foreach (EdgeWrapperBase edge in edges)
            {
                // Edges whose NodesResult value is not a List<OperationResult> are skipped.
                if (edge.Attributes?.NodesResult?.Value is not List<OperationResult> ops)
                    continue;

                foreach (OperationResult op in ops.Where(op =>
                             op != null &&
                             op.ActionResultType == ActionResultType.Invalid &&
                             !string.IsNullOrEmpty(op.FlagHandleId)))
                {
                    if (op.Value is not PointDistanceError err ||
                        (err.ErrorType != NodeErrorType.Overhang && err.ErrorType != NodeErrorType.Underhang))
                        continue;

                    // Uses the naked node's original position when there is one, and otherwise the
                    // error point.
                    var anchor = err.NakedNode?.OriginalPosition ?? err.Point;
                    if (anchor == null)
                        continue;

                    string hangType = err.ErrorType == NodeErrorType.Overhang ? "overhang" : "underhang";
                    // Each HandleId and FlagHandleId pair is recorded once; a null HandleId counts
                    // as empty.
                    string dedupKey = (op.HandleId ?? string.Empty) + "|" + op.FlagHandleId;
                    if (!seen.Add(dedupKey))
                        continue;

                    // May return null. The hang is still recorded, just without a NodeId.
                    string nodeId = FindGraphNodeId(data.Nodes, anchor.X, anchor.Y, tol);
                    var hang = new GraphNodeHangDto
                    {
                        Id = "nh" + hangIndex++,
                        HangType = hangType,
                        NodeId = nodeId,
                        X = anchor.X,
                        Y = anchor.Y,
                        Z = anchor.Z,
                        Distance = err.Distance,
                        CurrentHandleId = err.CurrentCurveHandleId,
                        TestingHandleId = err.TestingCurveHandleId
                    };
                    data.NodeHangs.Add(hang);

                    if (!string.IsNullOrEmpty(nodeId))
                    {
                        GraphNodeDto graphNode = data.Nodes.FirstOrDefault(n => n.Id == nodeId);
                        if (graphNode != null)
                        {
                            if (hangType == "overhang")
                                graphNode.IsOverhang = true;
                            else
                                graphNode.IsUnderhang = true;
                        }
                    }
                }
            }

            // Counts are rebuilt from the whole NodeHangs list, including entries added before
            // this call, and replace any earlier values.
            data.OverhangCount = data.NodeHangs.Count(h => h.HangType == "overhang");
            data.UnderhangCount = data.NodeHangs.Count(h => h.HangType == "underhang");
            data.NodeErrorCount = data.OverhangCount + data.UnderhangCount;
        }

        /// <summary>
        /// Adds pre-check defects to the snapshot's issue list.
        /// </summary>
        public static void EnrichWithPreFileCheckIssues(
            GraphVisualizationData data,
            IReadOnlyList<PreFileCheckDefect> defects)
        {
            if (data == null || defects == null || defects.Count == 0)
                return;

            // The loop index forms the Id, so skipped null defects leave gaps. For example, [a,
            // null, b] gives i0 and i2.
            for (int i = 0; i < defects.Count; i++)
            {
                var defect = defects[i];
                if (defect == null) continue;
                data.Issues.Add(new GraphIssueDto
                {
                    Id = $"i{i}",
                    RuleId = defect.RuleId,
                    Severity = defect.Severity.ToString(),
                    ErrorType = defect.ErrorType.ToString(),
                    Handle = defect.Handle,
                    X = defect.X,
                    Y = defect.Y,
                    Message = defect.Message,
                    LayerName = defect.LayerName,
                    Key = defect.Key,
                    Dismissed = defect.Dismissed
                });
            }
        }

        /// <summary>
        /// Adds context edges for each of the surrounding linework layers.
        /// </summary>
        public static void AppendContextLayerEdges(GraphVisualizationData data, BlockLotElements blockLotElements)
        {
            if (data == null || blockLotElements == null)
                return;

            // Each layer is skipped on its own when it is absent.
            AppendLayer(data, LayerManager.RIGHT_OF_WAY_JSON_NAME, blockLotElements.RightOfWays);
            AppendLayer(data, LayerManager.CURB_JSON_NAME, blockLotElements.Curbs);
            AppendLayer(data, LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, blockLotElements.EdgeOfPavements);
            AppendLayer(data, LayerManager.SIDEWALK_JSON_NAME, blockLotElements.Sidewalks);
            AppendLayer(data, LayerManager.PROPERTY_LINE_JSON_NAME, blockLotElements.PropertyLines);
            AppendLayer(data, LayerManager.POND_TOP_OF_BANK_JSON_NAME, blockLotElements.PondTopOfBanks);
            AppendLayer(data, LayerManager.LIMIT_OF_GRADE_JSON_NAME, blockLotElements.LimitOfGrades);
            AppendLayer(data, LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, blockLotElements.LimitOfExclusions);
        }

        private static void AppendLayer(
            GraphVisualizationData data,
            string layerJsonName,
            global::Dtos.BlockLotElementsStructure? structure)
        {
            // Both a missing value and one marked IsNull are skipped. Only Item1 is passed on.
            if (structure == null || structure.Value.IsNull)
                return;

            GraphWrapperVisualizationExtensions.AppendContextEdges(data, layerJsonName, structure.Value.Item1);
        }

        /// <summary>
        /// Finds the nearest node by straight-line distance within tolerance. For example, with
        /// tolerance 0.01 and nodes at 0.006 and 0.004, the second one wins. Returns null when none
        /// is close enough.
        /// </summary>
        private static string FindGraphNodeId(IList<GraphNodeDto> nodes, double x, double y, double tolerance)
        {
            if (nodes == null || nodes.Count == 0)
                return null;

            GraphNodeDto best = null;
            double bestDist = double.MaxValue;

            foreach (GraphNodeDto node in nodes)
            {
                double dx = node.X - x;
                double dy = node.Y - y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                // The strict < keeps the earlier node when two are the same distance away.
                if (dist <= tolerance && dist < bestDist)
                {
                    best = node;
                    bestDist = dist;
                }
            }

            return best?.Id;
        }
    }
}
