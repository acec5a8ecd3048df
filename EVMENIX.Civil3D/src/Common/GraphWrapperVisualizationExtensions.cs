/*
 * Builds a viewer-ready snapshot of an in-memory graph. ToVisualizationData assigns node ids in
 * adjacency-key order, then builds edges keyed by handle and unordered node pair. It then
 * recomputes overlap flags using that same key format and records close-hang node pairs. The order
 * matters: edge ids must exist before overlap flags can match them. AppendContextEdges and
 * CollectOverlapHighlightsFromEdges are public helpers that add to an existing snapshot. Context
 * edges get "ctx" ids that continue from the current edge count. Highlights are sampled from
 * AutoCAD curves and deduplicated by a symmetric text key.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Produces the JSON snapshot the graph HTML visualizer consumes — the graph as it
    /// currently exists in memory, mid-pipeline.
    ///
    /// Edges carry live overlap attribution and ObjectIds are stable for the whole run,
    /// so any mid-pipeline call site can visualize directly.
    /// </summary>
    public static class GraphWrapperVisualizationExtensions
    {
        /// <summary>
        /// Distance factor, relative to the point tolerance, within which two nodes are
        /// reported as a close hang.
        /// </summary>
        public const double CloseHangFactor = 2.0;

        /// <summary>
        /// Arc subdivision cadence: one sample every 10 degrees.
        /// </summary>
        private const double ArcSampleSweep = Math.PI / 18.0;
        /// <summary>
        /// Step count for curves that are neither lines, polylines nor arcs. On an empty point list
        /// AppendSampledSpan turns 32 steps into 33 points: the start, 31 interior points and the
        /// end.
        /// </summary>
        private const int GenericCurveSamples = 32;

        /// <summary>
        /// Builds the viewer snapshot from the given graph as it currently stands.
        /// </summary>
        public static GraphVisualizationData ToVisualizationData(
            this GraphWrapper graph,
            string stage,
            string lineWorkType,
            IEnumerable<string> previousSteps)
        {
            // Read once, stored on the snapshot and passed to close-hang detection. BuildEdges
            // reads the global tolerance again for its degenerate threshold.
            double tolerance = DocumentManager.GlobalEqualPointTolerance;

            // A null previousSteps becomes an empty list; otherwise the sequence is copied with
            // ToList.
            var data = new GraphVisualizationData
            {
                Stage = stage,
                LineWorkType = lineWorkType,
                PreviousSteps = previousSteps?.ToList() ?? new List<string>(),
                Tolerance = tolerance
            };

            // With no graph the caller still gets the stage metadata and tolerance, with no nodes,
            // edges or close hangs added.
            if (graph?.AdjacencyList == null) return data;

            // One logical node per distinct NodeWrapper. The graph's "node key" normally
            // addresses a whole cluster of coincident nodes (OriginalPositions), so
            // iterating Keys yields each cluster once, at its representative position.
            var nodeIds = new Dictionary<NodeWrapper, string>();
            // Keeps first-seen order so DetectCloseHangs visits nodes in the same order their ids
            // were assigned.
            var nodeList = new List<NodeWrapper>();
            foreach (var node in graph.AdjacencyList.Keys)
            {
                // Null keys are skipped, and a wrapper that already has an id is never given a
                // second one.
                if (node == null || nodeIds.ContainsKey(node)) continue;

                // The id comes from the count before adding, so ids run densely: the third
                // distinct node gets "n2". These strings are the join keys later used in edge
                // keys, overlap keys and close-hang pairs.
                string id = "n" + nodeList.Count;
                nodeIds[node] = id;
                nodeList.Add(node);

                // Counts every entry in the node's edge list. A count of 1 marks the node as naked
                // and 0 as isolated.
                int adjacency = graph.AdjacencyList.TryGetValue(node, out var edges)
                    ? edges?.Count ?? 0
                    : 0;
                // A null position is written as 0,0,0 for the node; DetectCloseHangs makes the
                // same fallback in XY.
                var pos = node.OriginalPosition;

                data.Nodes.Add(new GraphNodeDto
                {
                    Id = id,
                    X = pos?.X ?? 0.0,
                    Y = pos?.Y ?? 0.0,
                    Z = pos?.Z ?? 0.0,
                    Adjacency = adjacency,
                    IsNaked = adjacency == 1,
                    IsIsolated = adjacency == 0,
                    MergedCount = node.OriginalPositions?.Count ?? 1,
                    IsOverlapping = node.IsOverlapping
                });
            }

            // Must run before EnrichOverlaps, which sets flags on edge DTOs found by id and so
            // needs them to exist.
            BuildEdges(graph, nodeIds, data);

            // Live overlap attribution replaces the nodes' own IsOverlapping flags.
            EnrichOverlaps(graph, nodeIds, data);

            // Uses the tolerance captured above, so the snapshot's Tolerance and the close-hang
            // test always agree.
            DetectCloseHangs(nodeList, nodeIds, tolerance, data);

            return data;
        }

        /// <summary>
        /// One edge per GRAPH edge, deduplicated by object id and unordered endpoint pair.
        /// The graph's adjacency list is symmetric, so the same wrapper is reachable from
        /// both endpoints; the key folds those echoes into one entry.
        /// </summary>
        private static void BuildEdges(
            GraphWrapper graph,
            IReadOnlyDictionary<NodeWrapper, string> nodeIds,
            GraphVisualizationData data)
        {
            // Holds keys of edges already emitted, so the same wrapper reached from both endpoints
            // is added once.
            var seenEdges = new HashSet<string>();
            int droppedEdges = 0;

            // Map cataloged sub-edge wrappers to their position in the parent's
            // SubEdgeWrappers list, so the viewer gets the absolute span index.
            var ordinalByEdge = new Dictionary<EdgeWrapperBase, int>();
            // Shared with ResolveSubIndex across the whole loop, so each container's catalog is
            // indexed into ordinalByEdge only once.
            var processedContainers = new HashSet<IPolySubEdgeContainer>();
            foreach (var edgeList in graph.AdjacencyList.Values)
            {
                if (edgeList == null) continue;
                foreach (var edge in edgeList)
                {
                    // Edges with an endpoint that received no node id are skipped, because the
                    // viewer could not attach them.
                    if (edge?.StartNode == null || edge.EndNode == null) continue;
                    if (!nodeIds.TryGetValue(edge.StartNode, out var fromId)) continue;
                    if (!nodeIds.TryGetValue(edge.EndNode, out var toId)) continue;

                    // Every edge with an invalid ObjectId gets the same "na" handle. Two such
                    // edges between n1 and n4 both key as "na|n1|n4", and only the first is kept.
                    string handle = edge.ObjectId.IsValid
                        ? edge.ObjectId.Handle.ToString()
                        : "na";

                    // Unordered pair: ordering the two node ids is what lets both
                    // directions of the same edge fold together.
                    string lo = string.CompareOrdinal(fromId, toId) <= 0 ? fromId : toId;
                    // Ordering is ordinal, not numeric. For nodes n5 and n12, "n12" sorts first
                    // because '1' precedes '5', so the key is handle|n12|n5 from either direction.
                    string hi = string.CompareOrdinal(fromId, toId) <= 0 ? toId : fromId;
                    string edgeKey = handle + "|" + lo + "|" + hi;
                    if (!seenEdges.Add(edgeKey)) continue;

                    // Missing or non-finite positions would be serialized at the origin;
                    // such edges are dropped and counted instead. Checked before
                    // computing anything from them.
                    var p1 = edge.StartNode?.OriginalPosition;
                    // XY comes from the node positions and Z from the edge's own points. The check
                    // covers exactly those six components.
                    var p2 = edge.EndNode?.OriginalPosition;
                    var s = edge.StartPoint;
                    var e = edge.EndPoint;
                    // The check runs before the key is used for anything else, but after
                    // seenEdges.Add. A dropped edge therefore still claims its key, so a later
                    // echo of it is skipped too.
                    if (p1 == null || p2 == null
                        || s == null || e == null
                        || !IsFinite(p1.X) || !IsFinite(p1.Y) || !IsFinite(s.Z)
                        || !IsFinite(p2.X) || !IsFinite(p2.Y) || !IsFinite(e.Z))
                    {
                        droppedEdges++;
                        continue;
                    }

                    // Using the nodes' representative XY makes edges meet exactly at merged
                    // cluster positions, while each edge keeps its own start and end elevations.
                    double x1 = p1.X, y1 = p1.Y, z1 = s.Z;
                    double x2 = p2.X, y2 = p2.Y, z2 = e.Z;

                    double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
                    double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                    // The floor of 0.0001 keeps zero-length edges flagged as degenerate even when
                    // the global tolerance is zero.
                    double degenerateThreshold = Math.Max(
                        DocumentManager.GlobalEqualPointTolerance,
                        0.0001);

                    // Id is the unordered key that EnrichOverlaps rebuilds. FromId and ToId keep
                    // the traversal direction of whichever echo was seen first.
                    var edgeDto = new GraphEdgeDto
                    {
                        Id = edgeKey,
                        HandleId = handle,
                        FromId = fromId,
                        ToId = toId,
                        EdgeType = edge.GetType().Name,
                        LayerName = edge.JsonLayerName,
                        SubIndex = ResolveSubIndex(edge, ordinalByEdge, processedContainers),
                        StartX = x1, StartY = y1, StartZ = z1,
                        EndX = x2, EndY = y2, EndZ = z2,
                        SegmentLength = length,
                        IsDegenerate = length < degenerateThreshold
                    };

                    // Arc and circle edges get curve fields here; a circle also replaces
                    // SegmentLength and IsDegenerate, since its start and end coincide.
                    PopulateCurveGeometry(edgeDto, edge);

                    data.Edges.Add(edgeDto);
                }
            }

            if (droppedEdges > 0)
            {
                // One summary warning per snapshot, reporting the total number of dropped edges
                // rather than logging each one.
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"Warning: GraphVisualization | dropped {droppedEdges} edge(s) with a "
                    + "null or non-finite endpoint position — these would have been "
                    + "serialized at the origin and culled at every viewport while still "
                    + "counting toward their layer total.",
                    LogLevel.Warning);
            }
        }


        /// <summary>
        /// Resolves the absolute cataloged index of an edge within its parent's
        /// SubEdgeWrappers list, falling back to the edge's own SubEdgeOrdinal.
        /// </summary>
        private static int? ResolveSubIndex(
            EdgeWrapperBase edge,
            Dictionary<EdgeWrapperBase, int> ordinalByEdge,
            HashSet<IPolySubEdgeContainer> processedContainers)
        {
            // The first time a parent container is seen, its whole SubEdgeWrappers list is
            // indexed. For a catalog [a, null, b], a maps to 0 and b to 2; the null slot still
            // consumes index 1, so indices stay absolute. Lookup is by the edge instance. If the
            // edge is not in its parent's catalog, the result falls back to its own
            // SubEdgeOrdinal.
            if (edge?.Parent is IPolySubEdgeContainer container
                && container.SubEdgeWrappers is { Count: > 0 })
            {
                if (processedContainers.Add(container))
                {
                    for (int i = 0; i < container.SubEdgeWrappers.Count; i++)
                    {
                        var catalog = container.SubEdgeWrappers[i];
                        if (catalog != null) ordinalByEdge[catalog] = i;
                    }
                }

                if (ordinalByEdge.TryGetValue(edge, out int ordinal))
                    return ordinal;
            }

            // Also reached when the parent is not a container or its catalog is empty; a null edge
            // yields null.
            return edge?.SubEdgeOrdinal;
        }

        private static bool IsFinite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Adds the source geometry behind the graph as context edges on the given layer.
        /// Source edges are expanded per span: dense feature lines per node pair,
        /// sub-edge containers per cataloged sub-edge, anything else as one segment.
        ///
        /// The source list is deliberately NOT deduplicated against existing edges.
        ///
        /// Ids are prefixed "ctx" and carry no node ids, so they never pair with graph
        /// edges. SubIndex carries the span position.
        /// </summary>
        public static void AppendContextEdges(
            GraphVisualizationData data,
            string layerJsonName,
            IEnumerable<GeometryWrapperBase> elements)
        {
            // Nothing is appended when the snapshot, the layer name or the element sequence is
            // missing.
            if (data == null || string.IsNullOrEmpty(layerJsonName) || elements == null) return;

            // Context ids continue from the current edge count: with 40 edges already present the
            // first context edge is "ctx40". The counter advances only when a segment is actually
            // appended.
            int syntheticIndex = data.Edges.Count;
            // Only edge wrappers are expanded; any other geometry in the sequence is ignored.
            foreach (var element in elements.OfType<EdgeWrapperBase>())
            {
                string handle = element.ObjectId.IsValid
                    ? element.ObjectId.Handle.ToString()
                    : "na";

                // Dense feature lines: emit one span per consecutive node pair.
                if (element is IPolySubEdgeContainer denseContainer
                    && denseContainer.HasDenseFeatureLineNodes
                    && element.Nodes != null && element.Nodes.Count > 1)
                {
                    // N dense nodes give N-1 straight spans, each carrying the element's handle
                    // and its span index n. A null node yields a null position, and AppendSegment
                    // then skips that span.
                    for (int n = 0; n < element.Nodes.Count - 1; n++)
                    {
                        AppendSegment(data, layerJsonName, handle, "DenseFeatureLineSpan",
                            element.Nodes[n]?.OriginalPosition,
                            element.Nodes[n + 1]?.OriginalPosition,
                            n, ref syntheticIndex, null);
                    }
                    // Stops dense containers from also emitting their cataloged sub-edges, which
                    // would draw the same line twice.
                    continue;
                }

                // A container with a non-empty catalog expands to one segment per cataloged
                // sub-edge. Anything else becomes a single segment with SubIndex 0.
                IReadOnlyList<EdgeWrapperBase> descriptors = element is IPolySubEdgeContainer container
                    && container.SubEdgeWrappers is { Count: > 0 }
                    ? container.SubEdgeWrappers
                    : new[] { element };

                for (int i = 0; i < descriptors.Count; i++)
                {
                    var descriptor = descriptors[i];
                    // Null slots are skipped but i still advances, so SubIndex keeps the absolute
                    // catalog position, as ResolveSubIndex does for graph edges.
                    if (descriptor is null) continue;

                    // A sub-edge without a valid ObjectId inherits its parent element's handle.
                    string descriptorHandle = descriptor.ObjectId.IsValid
                        ? descriptor.ObjectId.Handle.ToString()
                        : handle;

                    AppendSegment(data, layerJsonName, descriptorHandle,
                        descriptor.GetType().Name,
                        descriptor.StartPoint, descriptor.EndPoint, i,
                        ref syntheticIndex, descriptor);
                }
            }
        }

        /// <summary>
        /// Appends one context edge DTO, consuming one synthetic id through the ref counter only
        /// when the segment is kept.
        /// </summary>
        private static void AppendSegment(
            GraphVisualizationData data,
            string layerJsonName,
            string handleId,
            string edgeTypeName,
            Point3dWrapper start,
            Point3dWrapper end,
            int subIndex,
            ref int syntheticIndex,
            EdgeWrapperBase curveSource)
        {
            // Unlike BuildEdges, invalid segments are skipped silently, with no count and no log,
            // and syntheticIndex is not advanced.
            if (start == null || end == null
                || !IsFinite(start.X) || !IsFinite(start.Y) || !IsFinite(start.Z)
                || !IsFinite(end.X) || !IsFinite(end.Y) || !IsFinite(end.Z))
            {
                return;
            }

            // No endpoint tolerance-welds here, deliberately.
            double dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
            // Empty FromId and ToId keep context edges detached from every node. Z comes straight
            // from the supplied points, and IsDegenerate is left at its default.
            var edgeDto = new GraphEdgeDto
            {
                Id = "ctx" + syntheticIndex++,
                HandleId = handleId,
                FromId = string.Empty,
                ToId = string.Empty,
                EdgeType = edgeTypeName,
                LayerName = layerJsonName,
                SubIndex = subIndex,
                StartX = start.X, StartY = start.Y, StartZ = start.Z,
                EndX = end.X, EndY = end.Y, EndZ = end.Z,
                SegmentLength = Math.Sqrt(dx * dx + dy * dy + dz * dz)
            };
            // Dense feature-line spans pass a null source, so they stay straight.
            PopulateCurveGeometry(edgeDto, curveSource);
            data.Edges.Add(edgeDto);
        }


        /// <summary>
        /// Copies arc/circle geometry into the edge snapshot. Other edge types leave the
        /// arc fields untouched (null = straight).
        /// </summary>
        private static void PopulateCurveGeometry(GraphEdgeDto edgeDto, EdgeWrapperBase curveSource)
        {
            if (edgeDto == null || curveSource == null) return;

            // Arc fields are copied as the wrapper stores them, and the segment's chord length and
            // degenerate flag are kept. A radius of zero or less leaves the DTO straight.
            if (curveSource is ArcEdgeWrapper arc && arc.Radius > 0)
            {
                edgeDto.Radius = arc.Radius;
                edgeDto.CenterX = arc.Center.X;
                edgeDto.CenterY = arc.Center.Y;
                edgeDto.StartAngle = arc.StartAngle;
                edgeDto.EndAngle = arc.EndAngle;
                edgeDto.IsClockwise = arc.IsClockwise;
                edgeDto.MidX = arc.ArcMidpoint.X;
                edgeDto.MidY = arc.ArcMidpoint.Y;
                return;
            }

            // Circles are drawn as one full counterclockwise turn from the start node's position,
            // or else from StartPoint, or else from angle 0. For center (0,0), radius 5 and start
            // (5,0), StartAngle is 0, EndAngle is 2π, the midpoint is (-5,0) opposite the start,
            // and the length is 10π, about 31.42.
            CircleEdgeWrapper circle = curveSource as CircleEdgeWrapper;
            if (circle != null && circle.Radius > 0)
            {
                var radialStart = circle.StartNode?.OriginalPosition ?? circle.StartPoint;
                double startAngle = radialStart is null
                    ? 0.0
                    : Math.Atan2(radialStart.Y - circle.Center.Y,
                        radialStart.X - circle.Center.X);
                edgeDto.Radius = circle.Radius;
                edgeDto.CenterX = circle.Center.X;
                edgeDto.CenterY = circle.Center.Y;
                edgeDto.StartAngle = startAngle;
                edgeDto.EndAngle = startAngle + 2.0 * Math.PI;
                edgeDto.IsClockwise = false;
                edgeDto.MidX = circle.Center.X - circle.Radius * Math.Cos(startAngle);
                edgeDto.MidY = circle.Center.Y - circle.Radius * Math.Sin(startAngle);
                edgeDto.SegmentLength = 2.0 * Math.PI * circle.Radius;
                edgeDto.IsDegenerate = false;
            }
        }

        /// <summary>
        /// Marks nodes and edges that carry a registered overlap issue, then gathers the
        /// overlap highlights for those edges.
        /// </summary>
        private static void EnrichOverlaps(
            GraphWrapper graph,
            IReadOnlyDictionary<NodeWrapper, string> nodeIds,
            GraphVisualizationData data)
        {
            // Flags are rebuilt from each edge's overlap result, not from the nodes' stored flags.
            if (graph?.AdjacencyList == null) return;

            // Clears every flag first, including node values copied in ToVisualizationData, so
            // only edges with a live registered issue set them.
            foreach (var node in data.Nodes) node.IsOverlapping = false;
            foreach (var edge in data.Edges) edge.IsOverlapping = false;

            var overlappedNodeIds = new HashSet<string>();
            var overlappedEdgeIds = new HashSet<string>();
            // Rebuilds the same handle|lo|hi key as BuildEdges, so matches land on existing edge
            // DTO ids. If the two formats ever differ, edge flags silently stop matching.
            var counted = new HashSet<string>();

            foreach (var edgeList in graph.AdjacencyList.Values)
            {
                if (edgeList == null) continue;
                foreach (var edge in edgeList)
                {
                    // Both endpoint nodes are flagged even when BuildEdges dropped the edge for a
                    // bad position and no edge DTO exists to mark.
                    if (!HasRegisteredOverlapIssue(edge)
                        || edge.StartNode == null || edge.EndNode == null) continue;
                    if (!nodeIds.TryGetValue(edge.StartNode, out var fromId)) continue;
                    if (!nodeIds.TryGetValue(edge.EndNode, out var toId)) continue;

                    string handle = edge.ObjectId.IsValid ? edge.ObjectId.Handle.ToString() : "na";
                    string lo = string.CompareOrdinal(fromId, toId) <= 0 ? fromId : toId;
                    string hi = string.CompareOrdinal(fromId, toId) <= 0 ? toId : fromId;
                    string edgeKey = handle + "|" + lo + "|" + hi;
                    if (!counted.Add(edgeKey)) continue;

                    overlappedEdgeIds.Add(edgeKey);
                    overlappedNodeIds.Add(fromId);
                    overlappedNodeIds.Add(toId);
                }
            }

            // Matching is by the n-style ids, so a node can be marked by several overlapping edges
            // without effect beyond the first.
            foreach (var node in data.Nodes)
            {
                if (overlappedNodeIds.Contains(node.Id)) node.IsOverlapping = true;
            }

            foreach (var edge in data.Edges)
            {
                if (overlappedEdgeIds.Contains(edge.Id)) edge.IsOverlapping = true;
            }

            // Runs after flagging. Highlights come from the edges' stored overlap segments and do
            // not depend on the DTO flags.
            CollectOverlapHighlights(graph, data);
        }

        private static void CollectOverlapHighlights(
            GraphWrapper graph,
            GraphVisualizationData data)
        {
            // The flattened sequence contains each edge once per endpoint list. The segment dedupe
            // key in CollectOverlapHighlightsFromEdges absorbs those repeats.
            if (graph?.AdjacencyList == null) return;
            // Only edges with a registered overlap issue contribute highlights.
            CollectOverlapHighlightsFromEdges(graph.AdjacencyList.Values
                .Where(list => list != null)
                .SelectMany(list => list)
                .Where(HasRegisteredOverlapIssue), data);
        }

        /// <summary>
        /// A registered issue needs an Invalid overlap result that either carries a flag handle
        /// itself, or holds a List&lt;OperationResult&gt;. In that list at least one Invalid
        /// operation must have a flag handle or an OverlapSegmentDto value.
        /// </summary>
        private static bool HasRegisteredOverlapIssue(EdgeWrapperBase edge)
        {
            var result = edge?.Attributes?.OverlapResult;
            if (result == null || result.ActionResultType != Types.ActionResultType.Invalid)
                return false;

            if (!string.IsNullOrEmpty(result.FlagHandleId))
                return true;

            return result.Value is List<OperationResult> operations
                && operations.Any(op => op != null
                    && op.ActionResultType == Types.ActionResultType.Invalid
                    && (!string.IsNullOrEmpty(op.FlagHandleId)
                        || op.Value is OverlapSegmentDto));
        }

        /// <summary>
        /// Gathers OverlapCurve highlights for an already-scoped edge set.
        /// </summary>
        public static void CollectOverlapHighlightsFromEdges(
            IEnumerable<EdgeWrapperBase> edges,
            GraphVisualizationData data)
        {
            // Nothing happens on a null edge sequence or snapshot, so OverlapCount is not updated
            // either.
            if (edges == null || data == null) return;

            // Nulls are dropped and the sequence materialized, since it is walked twice: once for
            // layers and once for segments.
            var edgeList = edges.Where(e => e != null).ToList();
            var layerByHandle = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var edge in edgeList)
            {
                string layerName = edge.JsonLayerName ?? string.Empty;
                // Both the wrapper's HandleId and its ObjectId handle text map to the layer. When
                // two edges share a handle, the later one wins.
                if (!string.IsNullOrEmpty(edge.HandleId)) layerByHandle[edge.HandleId] = layerName;
                if (edge.ObjectId.IsValid && !edge.ObjectId.IsNull)
                    layerByHandle[edge.ObjectId.Handle.ToString()] = layerName;
            }

            // Keep existing highlights coherent with the reportable-overlap predicate below.
            data.OverlapHighlights.RemoveAll(h => h == null
                || h.Points == null
                || h.Points.Count < 2
                || !IsReportableOverlapLength(h.OverlapLength));

            // The pruning just above guarantees every remaining highlight has at least two points,
            // so the First and Last calls inside the key builder cannot fail. Seeding from
            // existing highlights stops a repeated call from adding the same overlap again.
            var seen = new HashSet<string>(
                data.OverlapHighlights.Select(BuildOverlapDedupeKey),
                StringComparer.Ordinal);
            // New ids continue from the pruned count: with three surviving highlights the next is
            // "oh3".
            int nextId = data.OverlapHighlights.Count;
            foreach (var edge in edgeList)
            {
                // Edge-local in-memory results are the only source.
                if (edge.OverlappingSegments == null || edge.OverlappingSegments.Count == 0)
                    continue;

                foreach (var segment in edge.OverlappingSegments)
                {
                    // Lengths at or below the larger of the point tolerance and the minimum issue
                    // length, or non-finite lengths, are never highlighted.
                    if (segment == null || !IsReportableOverlapLength(segment.OverlapLength)) continue;
                    string key = BuildOverlapDedupeKey(segment);
                    // Deduplication happens before sampling, so repeated segments seen from both
                    // endpoints or both curves cost no geometry work.
                    if (!seen.Add(key)) continue;

                    var curvePoints = ExtractOverlapCurvePoints(segment);
                    // Holds the same two-point minimum that the pruning enforces, so later calls
                    // can key every stored highlight.
                    if (curvePoints.Count < 2) continue;

                    var highlightDto = new GraphOverlapHighlightDto
                    {
                        Id = "oh" + nextId++,
                        CurrentHandleId = segment.CurrentCurveHandleId,
                        TestingHandleId = segment.TestingCurveHandleId,
                        CurrentLayerName = ResolveLayer(layerByHandle, segment.CurrentCurveHandleId),
                        TestingLayerName = ResolveLayer(layerByHandle, segment.TestingCurveHandleId),
                        OverlapLength = segment.OverlapLength,
                        Points = curvePoints
                    };
                    // Adds arc or circle parameters on top of the sampled points; lines and
                    // polylines keep only the points.
                    PopulateOverlapCurveGeometry(highlightDto, segment.OverlapCurve);
                    data.OverlapHighlights.Add(highlightDto);
                }
            }

            // Counts every highlight in the snapshot, including ones from earlier calls that
            // survived pruning.
            data.OverlapCount = data.OverlapHighlights.Count;
        }



        private static void PopulateOverlapCurveGeometry(
            GraphOverlapHighlightDto dto, Curve curve)
        {
            if (dto == null || curve == null) return;

            // A circle is a full turn from its StartPoint's angle. IsClockwise is true when its
            // normal points down (negative Z).
            if (curve is Circle circle && circle.Radius > 0)
            {
                double startAngle = Math.Atan2(
                    circle.StartPoint.Y - circle.Center.Y,
                    circle.StartPoint.X - circle.Center.X);
                dto.Radius = circle.Radius;
                dto.CenterX = circle.Center.X;
                dto.CenterY = circle.Center.Y;
                dto.StartAngle = startAngle;
                dto.EndAngle = startAngle + 2.0 * Math.PI;
                dto.IsClockwise = circle.Normal.Z < 0;
            }
            else if (curve is Arc arc && arc.Radius > 0)
            {
                // Arc angles are copied as AutoCAD stores them. Direction is again taken from the
                // sign of the normal's Z.
                dto.Radius = arc.Radius;
                dto.CenterX = arc.Center.X;
                dto.CenterY = arc.Center.Y;
                dto.StartAngle = arc.StartAngle;
                dto.EndAngle = arc.EndAngle;
                dto.IsClockwise = arc.Normal.Z < 0;
            }
            // Line/Polyline stays on the sampled path (null = straight).
        }

        private static string ResolveLayer(
            IReadOnlyDictionary<string, string> layerByHandle, string handle)
        {
            // Empty and null handles map to an empty layer without touching the dictionary.
            if (string.IsNullOrEmpty(handle)) return string.Empty;
            return layerByHandle.TryGetValue(handle, out string layer) ? layer : string.Empty;
        }

        internal static string BuildOverlapDedupeKey(OverlapSegmentDto segment)
        {
            // Missing start or end points key as 0,0,0, so two pointless segments with the same
            // handles share a key.
            var start = segment.Start.Point;
            var end = segment.End.Point;
            return BuildOverlapDedupeKey(
                segment.CurrentCurveHandleId,
                segment.TestingCurveHandleId,
                start?.X ?? 0.0, start?.Y ?? 0.0, start?.Z ?? 0.0,
                end?.X ?? 0.0, end?.Y ?? 0.0, end?.Z ?? 0.0);
        }

        /// <summary>
        /// Uses only the first and last sampled points, which for a fresh highlight are the curve's
        /// start and end rather than the segment's stored endpoints.
        /// </summary>
        private static string BuildOverlapDedupeKey(GraphOverlapHighlightDto highlight)
        {
            var start = highlight.Points.First();
            var end = highlight.Points.Last();
            return BuildOverlapDedupeKey(
                highlight.CurrentHandleId,
                highlight.TestingHandleId,
                start.X, start.Y, start.Z,
                end.X, end.Y, end.Z);
        }

        /// <summary>
        /// The key is symmetric: swapping the two handles or the two endpoints gives the same text,
        /// so A-against-B and B-against-A fold together.
        /// </summary>
        private static string BuildOverlapDedupeKey(
            string currentHandle,
            string testingHandle,
            double startX,
            double startY,
            double startZ,
            double endX,
            double endY,
            double endZ)
        {
            string currentId = currentHandle ?? string.Empty;
            string testingId = testingHandle ?? string.Empty;
            // Null handles become empty strings before the ordinal ordering, so a null and an
            // empty handle are treated alike.
            if (string.CompareOrdinal(currentId, testingId) > 0)
            {
                (currentId, testingId) = (testingId, currentId);
            }

            // Rounding to three decimals lets endpoints that differ only by noise share a key. For
            // example, 1.23449,2,0 becomes "1.234,2.000,0.000".
            string startText = FormatOverlapPoint(startX, startY, startZ);
            string endText = FormatOverlapPoint(endX, endY, endZ);
            // Ordering the endpoint texts folds a reversed segment into the same key, such as
            // A|B|0.000,0.000,0.000|10.000,0.000,0.000.
            if (string.CompareOrdinal(startText, endText) > 0)
            {
                (startText, endText) = (endText, startText);
            }

            return currentId + "|" + testingId + "|" + startText + "|" + endText;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark, so the commas stay unambiguous
        /// separators under any locale.
        /// </summary>
        private static string FormatOverlapPoint(double x, double y, double z) =>
            x.ToString("F3", CultureInfo.InvariantCulture) + ","
            + y.ToString("F3", CultureInfo.InvariantCulture) + ","
            + z.ToString("F3", CultureInfo.InvariantCulture);

        /// <summary>
        /// The reportable threshold is the larger of the point tolerance and the minimum
        /// issue length; anything at/below it is endpoint touching or numeric noise.
        /// </summary>
        internal static bool IsReportableOverlapLength(double overlapLength) =>
            !double.IsNaN(overlapLength)
            && !double.IsInfinity(overlapLength)
            && overlapLength >
               Math.Max(DocumentManager.GlobalEqualPointTolerance,
                   DocumentManager.MinIssueLengthToFlag);

        private static List<GraphPointDto> ExtractOverlapCurvePoints(OverlapSegmentDto segment)
        {
            // Returns an empty list when the segment has neither a curve nor both endpoints; the
            // caller then skips it.
            var curvePoints = new List<GraphPointDto>();

            // Real curve geometry takes precedence over the stored endpoints.
            if (segment?.OverlapCurve != null)
            {
                AppendCurvePoints(curvePoints, segment.OverlapCurve);
            }
            else if (segment?.Start.Point != null && segment?.End.Point != null)
            {
                // Without the geometry the endpoints are the real segment
                // endpoints, so a straight line is used.
                curvePoints.Add(ToGraphPoint(segment.Start.Point));
                // Two points only, so this highlight renders as a straight line.
                curvePoints.Add(ToGraphPoint(segment.End.Point));
            }

            return curvePoints;
        }

        /// <summary>
        /// Samples the Curve's geometry into GraphPointDto polylines. Arcs are sampled
        /// every 10 degrees, so short bulged runs may render slightly chorded.
        /// </summary>
        private static void AppendCurvePoints(List<GraphPointDto> points, Curve curve)
        {
            // Any exception from the geometry queries is swallowed. Points added before a failure
            // are kept as they are.
            try
            {
                // Lines use their endpoints, polylines their vertices plus sampled
                // bulged spans; other curves are sampled along their length.
                if (curve is Line)
                {
                    // A line needs only its two endpoints.
                    points.Add(ToGraphPoint(curve.StartPoint));
                    points.Add(ToGraphPoint(curve.EndPoint));
                }
                else if (curve is Polyline polyline)
                {
                    AppendPolylinePoints(points, polyline);
                }
                else
                {
                    // Arc steps come from the swept angle. A 95° arc gives 9.5 steps, rounded up
                    // to 10, which yields 11 points including both ends.
                    int steps = curve is Arc arc
                        ? SampleCountForSweep(arc.TotalAngle)
                        // Non-arc curves use a fixed sample count.
                        : GenericCurveSamples;

                    // The span runs from distance 0 to the distance at the end parameter, which is
                    // the whole curve length.
                    AppendSampledSpan(points, curve,
                        0.0, curve.GetDistanceAtParameter(curve.EndParam),
                        steps);
                }
            }
            catch (Exception)
            {
                // Fallback: if sampling fails and nothing was added, use the endpoints.
                if (points.Count == 0)
                {
                    // Used only when the failure came before any point was added, so a partly
                    // sampled curve is not given extra endpoints.
                    points.Add(ToGraphPoint(curve.StartPoint));
                    points.Add(ToGraphPoint(curve.EndPoint));
                }
            }
        }

        private static void AppendPolylinePoints(List<GraphPointDto> points, Polyline polyline)
        {
            // A polyline with no vertices adds nothing, leaving the caller's list empty.
            if (polyline.NumberOfVertices == 0) return;

            // A closed polyline has an extra span back to vertex 0: four vertices give 4 spans
            // when closed and 3 when open.
            int spanCount = polyline.Closed
                ? polyline.NumberOfVertices
                : polyline.NumberOfVertices - 1;

            // The first vertex starts the path; each span then appends only its interior samples
            // and its end vertex.
            points.Add(ToGraphPoint(polyline.GetPoint3dAt(0)));
            for (int i = 0; i < spanCount; i++)
            {
                double bulge = polyline.GetBulgeAt(i);
                // Bulges this small are treated as straight, so only the end vertex is added.
                if (Math.Abs(bulge) > 1e-12)
                {
                    // Sweep is four times the arctangent of the bulge. A bulge of 1 gives π, a
                    // semicircle, which takes 18 steps and so 17 interior points.
                    double sweep = 4.0 * Math.Atan(Math.Abs(bulge));
                    // includeEnd is false because the start vertex is already in the list and the
                    // end vertex is added right after. This relies on vertex i lying at parameter
                    // i.
                    AppendSampledSpan(points, polyline,
                        polyline.GetDistanceAtParameter(i),
                        polyline.GetDistanceAtParameter(i + 1),
                        SampleCountForSweep(sweep),
                        includeEnd: false);
                }

                // The modulo wraps the closing span's end back to vertex 0.
                int endpointIndex = (i + 1) % polyline.NumberOfVertices;
                points.Add(ToGraphPoint(polyline.GetPoint3dAt(endpointIndex)));
            }
        }

        private static void AppendSampledSpan(
            List<GraphPointDto> points,
            Curve curve,
            double startDistance,
            double endDistance,
            int sampleCount,
            bool includeEnd = true)
        {
            // The span length is measured along the curve between the two distances.
            double length = endDistance - startDistance;
            // When the span is empty or has fewer than two samples, the whole curve's start and
            // end points are added (not the span's), and only when includeEnd is set.
            if (length <= 0.0 || sampleCount < 2)
            {
                if (includeEnd)
                {
                    points.Add(ToGraphPoint(curve.StartPoint));
                    points.Add(ToGraphPoint(curve.EndPoint));
                }
                return;
            }

            // The start point is added only to an empty list, so a span that follows earlier
            // points does not repeat a shared vertex.
            if (includeEnd && points.Count == 0)
            {
                points.Add(ToGraphPoint(curve.GetPointAtDist(startDistance)));
            }

            // Interior points sit at i/sampleCount of the span: four samples over distances 0 to 8
            // place points at 2, 4 and 6.
            for (int i = 1; i < sampleCount; i++)
            {
                double distance = startDistance + length * i / sampleCount;
                points.Add(ToGraphPoint(curve.GetPointAtDist(distance)));
            }
            if (includeEnd)
            {
                points.Add(ToGraphPoint(curve.GetPointAtDist(endDistance)));
            }
        }

        private static int SampleCountForSweep(double sweep)
        {
            double absoluteSweep = Math.Abs(sweep);
            // A NaN, zero or otherwise empty sweep still yields the two-sample minimum.
            if (double.IsNaN(absoluteSweep) || absoluteSweep <= 0.0)
                return 2;

            // One step per 10 degrees, rounded up, and never fewer than 2.
            return Math.Max(2,
                (int)Math.Ceiling(absoluteSweep / ArcSampleSweep));
        }

        private static GraphPointDto ToGraphPoint(Point3d point) =>
            new GraphPointDto
            {
                X = point.X,
                Y = point.Y,
                Z = point.Z
            };

        /// <summary>
        /// No null check here; every caller tests the wrapper for null first.
        /// </summary>
        private static GraphPointDto ToGraphPoint(Point3dWrapper point) =>
            new GraphPointDto
            {
                X = point.X,
                Y = point.Y,
                Z = point.Z
            };

        /// <summary>
        /// Finds pairs of nodes that lie close to each other (see CloseHangMath) and
        /// records them as close hangs.
        /// </summary>
        private static void DetectCloseHangs(
            List<NodeWrapper> nodeList,
            IReadOnlyDictionary<NodeWrapper, string> nodeIds,
            double tolerance,
            GraphVisualizationData data)
        {
            // Only X and Y are passed, so close hangs ignore elevation. A node with no position is
            // placed at the origin.
            var cmNodes = new List<CloseHangMath.Node>(nodeList.Count);
            foreach (var node in nodeList)
            {
                var pos = node.OriginalPosition;
                cmNodes.Add(new CloseHangMath.Node(
                    nodeIds[node], pos?.X ?? 0.0, pos?.Y ?? 0.0));
            }

            // CloseHangFactor is passed along with the snapshot tolerance. Each returned pair is
            // copied field for field, using the node ids assigned in ToVisualizationData.
            foreach (var pair in CloseHangMath.FindCloseHangs(cmNodes, tolerance, CloseHangFactor))
            {
                data.CloseHangs.Add(new CloseHangDto
                {
                    NodeAId = pair.A,
                    NodeBId = pair.B,
                    Distance = pair.Distance,
                    WithinTolerance = pair.WithinTolerance
                });
            }
        }
    }
}
