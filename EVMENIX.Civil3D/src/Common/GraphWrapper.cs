/*
 * Builds a planar graph from wrapped curve edges, merging endpoints that fall within the
 * document's endpoint-match tolerance into shared nodes, and maintains an adjacency list plus a
 * half-edge structure whose Next/Previous links follow the angular order of edges around each
 * node. BuildGraph resets node state and then feeds each edge to AddEdge, which resolves both ends
 * through GetOrCreateNode and then wires adjacency, twin half-edges and rotation order. Polyline
 * edges are wired one sub-edge per consecutive node pair, and zero-length sub-edges are left out
 * of the graph. Two clean-up passes look for polyline sub-edges with a naked end. One removes a
 * collapsed sub-edge, redraws the parent polyline inside a transaction and rebuilds the whole
 * graph. The other only moves a parent split point pair into its removed collection and re-flags
 * the split info.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.CurveUtils;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Utils;
using Autodesk.Civil.DatabaseServices;
using Curve = Autodesk.AutoCAD.DatabaseServices.Curve;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Loggers;
using static Autodesk.Civil.ApplicationServices.Application;

namespace EVMENIX.Civil3D.Common
{
    public class GraphWrapper : IDisposable
    {
        private bool _disposed = false;
        /// <summary>
        /// Filled with every newly created node, keyed by its position under a comparer built with
        /// the graph tolerance; lookups in GetOrCreateNode go through the plan index instead, so
        /// this map is written but not queried.
        /// </summary>
        Dictionary<Point3dWrapper, NodeWrapper> nodeDictionary;
        /// <summary>
        /// Caps how many tolerance-merge samples TrackNodeToleranceReuse writes to the log; merges
        /// beyond it are still counted but not logged.
        /// </summary>
        private const int ToleranceMergeSampleLimit = 25;
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Read once from DocumentManager.EndpointMatchTolerance in the constructor, so a later
        /// change to that setting does not affect an existing graph.
        /// </summary>
        private readonly double globalTolerance;
        /// <summary>
        /// Diagnostic counters reported at the end of BuildGraph; they are never reset, so after a
        /// rebuild they include the earlier runs.
        /// </summary>
        private int _nodeCreateCount;
        private int _nodeReuseCount;
        private int _nodeToleranceMergeCount;
        private int _nodeToleranceMergeSamplesLogged;
        /// <summary>
        /// Spatial lookup by X and Y only, used by GetOrCreateNode to find a node within tolerance
        /// of a new endpoint.
        /// </summary>
        private PlanNodeIndex<NodeWrapper> _planNodeIndex;
        public Dictionary<NodeWrapper, List<EdgeWrapperBase>> AdjacencyList { get; private set; }
        /// <summary>
        /// Recomputed from the adjacency list on every access, so each read walks the whole graph
        /// again; cache the result when it is needed more than once.
        /// </summary>
        public List<PathWrapper> Paths { get => PathUtils.GetAllPaths(AdjacencyList); }
        /// <summary>
        /// Reads Paths, so each access first recomputes all paths and then derives the continuous
        /// central lines from them.
        /// </summary>
        public List<List<EdgeWrapperBase>> Spines { get => new PathUtils().GetContinuousCentralLines(Paths); }
        public double GlobalTolerance => globalTolerance;
        public int NodeCreateCount => _nodeCreateCount;
        public int NodeReuseCount => _nodeReuseCount;
        public int NodeToleranceMergeCount => _nodeToleranceMergeCount;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its clean-up only once; later calls return at once because the flag is set even
        /// when an exception was caught and logged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                try
                {
                    // Clear collections that may contain references to document objects
                    if (AdjacencyList != null)
                    {
                        // Iterates over snapshots of the collections so that disposing a node or
                        // edge cannot break the enumeration; nodes that appear both here and in
                        // nodeDictionary have Dispose called from both loops.
                        foreach (var kvp in AdjacencyList.ToList())
                        {
                            kvp.Key?.Dispose();
                            
                            if (kvp.Value != null)
                            {
                                foreach (var edge in kvp.Value.ToList())
                                {
                                    edge?.Dispose();
                                }
                            }
                        }
                        AdjacencyList.Clear();
                    }

                    // Disposes both the position keys and the node values of the lookup map, then
                    // empties it.
                    if (nodeDictionary != null)
                    {
                        foreach (var kvp in nodeDictionary.ToList())
                        {
                            kvp.Key?.Dispose();
                            kvp.Value?.Dispose();
                        }
                        nodeDictionary.Clear();
                    }

                    if (_planNodeIndex != null)
                    {
                        _planNodeIndex.Clear();
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogOperation("Dispose", "Error during disposal", 
                        new Dictionary<string, object> { { "Error", ex.Message } });
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// The finalizer path passes false, which skips all collection clean-up and only marks the
        /// object as disposed.
        /// </summary>
        ~GraphWrapper()
        {
            Dispose(false);
        }

        public GraphWrapper()
        {
            // Node merging uses this endpoint-match tolerance, while degenerate-edge checks and
            // position sets use DocumentManager.GlobalEqualPointTolerance; keep the two apart when
            // changing either.
            globalTolerance = DocumentManager.EndpointMatchTolerance;
            AdjacencyList = new Dictionary<NodeWrapper, List<EdgeWrapperBase>>();
            // The second comparer argument is the one named useXY in the other constructor calls,
            // and here it is true.
            nodeDictionary = new Dictionary<Point3dWrapper, NodeWrapper>(new CustomPoint3dComparer(globalTolerance, true));
            // The index cell size is at least the graph tolerance, so a match for a point can be
            // found in its own cell or the neighbouring ones.
            _planNodeIndex = PlanNodeIndex<NodeWrapper>.CreateWithMinimumCellSize(globalTolerance);
        }
        /// <summary>
        /// edge is entity and start/end points are in WCS
        /// </summary>
        public void AddEdge(EdgeWrapperBase edge)
        {
            // Polyline-like edges carry one node per vertex and one sub-edge per segment; each
            // sub-edge becomes a graph edge, and the container edge itself is never placed in the
            // adjacency list.
            if (edge is IPolySubEdgeContainer poly)
            {
                // Process polyline edge
                _logger.LogOperation("AddPolyEdge", "Processing polyline edge",
                    new Dictionary<string, object> {
                { "EdgeId", edge.ObjectId.Handle.Value },
                { "NodeCount", edge.Nodes.Count }
                    });

                // Process nodes in the polyline
                var nodePoints = edge.Nodes
                    .Select(n => GetOrCreateNode(n))
                    .ToList();

                _logger.LogOperation("ProcessedNodes", "Processed nodes for polyline",
                    new Dictionary<string, object> {
                { "ProcessedCount", nodePoints.Count },
                { "UniqueNodes", nodePoints.Distinct().Count() }
                    });

                for (int i = 0; i < nodePoints.Count - 1; i++)
                {
                    // Sub-edge i is wired between node i and node i+1, so the code assumes
                    // SubEdgeWrappers lists segments in vertex order; the loop stops early when
                    // there are fewer sub-edges than node pairs.
                    var currentNode = nodePoints[i];
                    var nextNode = nodePoints[i + 1];

                    // Guard against index mismatch
                    if (i >= poly.SubEdgeWrappers.Count)
                        break;

                    var subEdge = poly.SubEdgeWrappers[i];
                    _logger.LogOperation($"ConnectNodes_{i}", "Connecting consecutive nodes",
                        new Dictionary<string, object> {
                            { "CurrentNode", currentNode.OriginalPosition.ToString() },
                            { "NextNode", nextNode.OriginalPosition.ToString() },
                            { "SubEdgeId", subEdge.ObjectId.Handle.Value }
                        });

                    // Endpoints are reassigned before the degenerate check, so even a skipped
                    // sub-edge ends up pointing at the merged graph nodes instead of its own node
                    // objects.
                    subEdge.StartNode = currentNode;
                    subEdge.EndNode = nextNode;

                    // Two vertices can resolve to the same node when they lie within the merge
                    // tolerance, for example vertices A, B, B' with B' merged into B make the pair
                    // (B, B) a zero-length loop.
                    var isSameNode = ReferenceEquals(currentNode, nextNode);
                    var length = subEdge.StartPoint.GetAutocadPoint3d()
                                .DistanceTo(subEdge.EndPoint.GetAutocadPoint3d());

                    // A sub-edge is treated as degenerate when both ends map to one node or its
                    // geometric length is at most the equal-point tolerance; such a sub-edge gets
                    // no adjacency entries and no half-edges.
                    if (isSameNode || length <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        _logger.LogOperation($"SkipDegenerate_{i}",
                            "Skipping degenerate subedge",
                            new Dictionary<string, object> {
                                { "EdgeId", subEdge.ObjectId.Handle.Value },
                                { "Length", length },
                                { "SameNode", isSameNode }
                            });
                        continue; // do not wire adjacency/halfedges
                    }

                    // Add bidirectional adjacency
                    AddAdjacency(currentNode, nextNode, subEdge);

                    // Initialize half edges
                    _logger.LogOperation($"InitHalfEdges_{i}", "Initializing half-edges", null);
                    // Half-edges must follow AddAdjacency so that both nodes already have their
                    // lists, and both nodes must be resolved first because the half-edge origins
                    // are the merged nodes.
                    InitializeHalfEdges(subEdge, currentNode, nextNode);

                    // Update node positions
                    _logger.LogOperation($"UpdatePositions_{i}", "Updating node positions", null);
                    // Called in both directions because the helper only records the connected
                    // node's position on the first node it is given.
                    UpdateOriginalPositions(currentNode, nextNode);
                    UpdateOriginalPositions(nextNode, currentNode);
                }
            }
            else
            {
                // Process non-polyline edge
                _logger.LogOperation("AddSimpleEdge", "Processing simple edge",
                    new Dictionary<string, object> {
                        { "EdgeId", edge.ObjectId.Handle.Value },
                        { "StartPoint", edge.StartNode.OriginalPosition.ToString() },
                        { "EndPoint", edge.EndNode.OriginalPosition.ToString() }
                    });

                // GetOrCreateNode may return an existing node in place of the edge's own node,
                // which is why the results are written back into the edge below.
                var startPoint = GetOrCreateNode(edge.StartNode);
                var endPoint = GetOrCreateNode(edge.EndNode);

                _logger.LogOperation("NodesProcessed", "Nodes processed for edge",
                    new Dictionary<string, object> {
                        { "StartNodeMerged", !ReferenceEquals(startPoint, edge.StartNode) },
                        { "EndNodeMerged", !ReferenceEquals(endPoint, edge.EndNode) }
                    });

                // From here on the edge refers only to shared graph nodes, so two edges meeting
                // within tolerance end up with the same node objects.
                edge.StartNode = startPoint;
                edge.EndNode = endPoint;

                // Add bidirectional adjacency
                AddAdjacency(startPoint, endPoint, edge);

                _logger.LogOperation("InitHalfEdges", "Initializing half-edges for simple edge", null);
                InitializeHalfEdges(edge, startPoint, endPoint);

                _logger.LogOperation("UpdatePositions", "Updating node positions for simple edge", null);
                UpdateOriginalPositions(startPoint, endPoint);
                UpdateOriginalPositions(endPoint, startPoint);
            }
        }

        /// <summary>
        /// Registers the edge in both the graph adjacency list and each node's own AdjacentEdges
        /// list, keeping the two in step.
        /// </summary>
        private void AddAdjacency(NodeWrapper fromNode, NodeWrapper toNode, EdgeWrapperBase edge)
        {
            // A node seen here for the first time also has its AdjacentEdges list replaced, so
            // both lists start empty together; nodes created by GetOrCreateNode already have
            // entries and skip this.
            if (!AdjacencyList.ContainsKey(fromNode))
            {
                AdjacencyList[fromNode] = new List<EdgeWrapperBase>();
                fromNode.AdjacentEdges = new List<EdgeWrapperBase>();
            }
            if (!AdjacencyList.ContainsKey(toNode))
            {
                AdjacencyList[toNode] = new List<EdgeWrapperBase>();
                toNode.AdjacentEdges = new List<EdgeWrapperBase>();
            }

            // The Contains checks stop duplicate entries when the same edge is added again, and
            // when fromNode and toNode are the same node the edge is listed once.
            if (!AdjacencyList[fromNode].Contains(edge))
            {
                AdjacencyList[fromNode].Add(edge);
                fromNode.AdjacentEdges.Add(edge);
            }
            if (!AdjacencyList[toNode].Contains(edge))
            {
                AdjacencyList[toNode].Add(edge);
                toNode.AdjacentEdges.Add(edge);
            }
        }

        /// <summary>
        /// Creates the twin half-edge pair only on the first call for an edge: HalfEdge1 starts at
        /// the start node and HalfEdge2 at the end node, and each names the other as its twin.
        /// </summary>
        private void InitializeHalfEdges(EdgeWrapperBase edge, NodeWrapper startNode, NodeWrapper endNode)
        {
            // Ensure half-edges are only initialized once per edge
            if (edge.HalfEdge1 == null && edge.HalfEdge2 == null)
            {
                edge.HalfEdge1 = new HalfEdgeWrapper(startNode, edge);
                edge.HalfEdge2 = new HalfEdgeWrapper(endNode, edge);

                edge.HalfEdge1.Twin = edge.HalfEdge2;
                edge.HalfEdge2.Twin = edge.HalfEdge1;
            }

            // Lists can be null on nodes that never went through ResetNodeReferences, so they are
            // created on demand.
            if (startNode.HalfEdges == null) startNode.HalfEdges = new List<HalfEdgeWrapper>();
            if (endNode.HalfEdges == null) endNode.HalfEdges = new List<HalfEdgeWrapper>();

            // The half-edges are appended on every call, even when the pair already existed from
            // an earlier call.
            startNode.HalfEdges.Add(edge.HalfEdge1);
            endNode.HalfEdges.Add(edge.HalfEdge2);
            // Compute Next and Previous for half-edges around both nodes
            ComputeNextPreviousHalfEdges(startNode);
            // Both endpoints get a new half-edge, so the rotation order is recomputed around both
            // of them.
            ComputeNextPreviousHalfEdges(endNode);
        }

        // A method to compute the Next and Previous half-edges for a node
        private void ComputeNextPreviousHalfEdges(NodeWrapper node)
        {
            // Orders the half-edges leaving a node by angle and links them into a cycle; the
            // ValidLinks count logged below reflects links from earlier runs, since it is taken
            // before this run relinks anything.
            _logger.LogOperation("ComputeHalfEdges", "Computing next/previous half-edges", 
                new Dictionary<string, object> {
                    { "NodePosition", node.OriginalPosition.ToString() },
                    { "HalfEdgeCount", node.HalfEdges.Count }
                });

            // Only process if there are multiple half edges
            if (node.HalfEdges.Count <= 1)
                return;

            // Sort half-edges in counter-clockwise order around the node
            var sortedHalfEdges = SortHalfEdgesCounterClockwise(node);

            _logger.LogOperation("SortedHalfEdges", "Half-edges sorted", 
                new Dictionary<string, object> {
                    { "SortedCount", sortedHalfEdges.Count },
                    { "ValidLinks", sortedHalfEdges.Count(he => 
                        he.Next != null && he.Previous != null) }
                });

            // Link each half-edge to its next and previous in a cyclic list
            for (int i = 0; i < sortedHalfEdges.Count; i++)
            {
                var currentHalfEdge = sortedHalfEdges[i];
                // The modulo arithmetic wraps around the ends: with three sorted half-edges a, b,
                // c, a gets Next b and Previous c, and c gets Next a and Previous b.
                var nextHalfEdge = sortedHalfEdges[(i + 1) % sortedHalfEdges.Count];
                var previousHalfEdge = sortedHalfEdges[(i - 1 + sortedHalfEdges.Count) % sortedHalfEdges.Count];

                // A neighbour equals the current entry when the same half-edge object sits twice
                // in a row in the list; that entry keeps whatever links it already had.
                if (ReferenceEquals(currentHalfEdge, nextHalfEdge) ||
                    ReferenceEquals(currentHalfEdge, previousHalfEdge))
                {
                    continue;
                }

                // With two half-edges both Next and Previous point to the other one, which still
                // satisfies the check below.
                currentHalfEdge.Next = nextHalfEdge;
                currentHalfEdge.Previous = previousHalfEdge;
            }

            // Remove unreciprocated navigation so enumeration loops indicate real contradictions.
            foreach (var halfEdge in sortedHalfEdges)
            {
                // A link is kept only when it is returned: Next.Previous must be this half-edge
                // and Previous.Next must be this half-edge.
                bool hasValidNext = halfEdge.Next != null && ReferenceEquals(halfEdge.Next.Previous, halfEdge);
                bool hasValidPrevious = halfEdge.Previous != null && ReferenceEquals(halfEdge.Previous.Next, halfEdge);

                if (hasValidNext && hasValidPrevious)
                    continue;

                // Both links are cleared together, so a half-edge either has a consistent pair of
                // neighbours or none.
                halfEdge.Next = null;
                halfEdge.Previous = null;
            }
        }

        /// <summary>
        /// The sort key is the direction from this node to the twin's origin (the far end of the
        /// edge), measured counter-clockwise from the positive X axis in plan; OrderBy is stable,
        /// so equal keys keep their insertion order.
        /// </summary>
        private List<HalfEdgeWrapper> SortHalfEdgesCounterClockwise(NodeWrapper node)
        {
            var refVector = new Vector3d(1, 0, 0); // X-axis as reference
            var nodePosition = node.OriginalPosition;

            return node.HalfEdges
                .OrderBy(halfEdge =>
                {
                    // A half-edge without a resolvable far end gets the largest key and goes last.
                    if (halfEdge.Twin?.Origin?.OriginalPosition == null)
                        return double.MaxValue; // Move invalid edges to the end

                    var otherNodePosition = halfEdge.Twin.Origin.OriginalPosition;

                    // Merged nodes can be joined by a very short edge whose far end lies within
                    // the graph tolerance of this node in all three axes.
                    bool isCoincident =
                        Math.Abs(otherNodePosition.X - nodePosition.X) <= globalTolerance &&
                        Math.Abs(otherNodePosition.Y - nodePosition.Y) <= globalTolerance &&
                        Math.Abs(otherNodePosition.Z - nodePosition.Z) <= globalTolerance;

                    if (isCoincident)
                    {
                        // For such near-coincident ends the raw Atan2 result is returned without
                        // normalising, so it can be negative and sort ahead of every normal edge,
                        // whose keys are at least zero.
                        return Math.Atan2(
                            otherNodePosition.Y - nodePosition.Y,
                            otherNodePosition.X - nodePosition.X);
                    }

                    // Normalising scales X and Y by the same positive factor, so Atan2 below gives
                    // the same plan angle as the raw deltas; Z affects only the length.
                    var directionVector = new Vector3d(
                        otherNodePosition.X - nodePosition.X,
                        otherNodePosition.Y - nodePosition.Y,
                        otherNodePosition.Z - nodePosition.Z).GetNormal();

                    // Calculate the angle between the reference vector and the direction vector
                    double angle = Math.Atan2(directionVector.Y, directionVector.X);
                    // For example, a direction of (0, -1) gives Atan2 = -π/2, which becomes 3π/2
                    // so that it sorts after edges pointing up or left.
                    if (angle < 0)
                        angle += 2 * Math.PI; // Normalize to [0, 2π)

                    // Include distance to refine sorting for collinear or near-collinear edges
                    double distance = Math.Sqrt(
                        Math.Pow(otherNodePosition.X - nodePosition.X, 2) +
                        Math.Pow(otherNodePosition.Y - nodePosition.Y, 2) +
                        Math.Pow(otherNodePosition.Z - nodePosition.Z, 2));

                    // The distance term separates edges that have the same angle, favouring the
                    // nearer end: a far end 10 units away adds about 0.0032 radians to the key.
                    return angle + distance / (1000 * Math.PI); // Small weight for distance
                })
                .ToList();
        }
        /// <summary>
        /// Before a build, returns every node reachable from the given edges to an empty state,
        /// with no adjacency or half-edges and a position set holding only its own position, while
        /// carrying over its overlapping and missed flags.
        /// </summary>
        private void ResetNodeReferences(List<EdgeWrapperBase> edges)
        {
            _logger.LogOperation("ResetNodeReferences", "Resetting node adjacency lists and half edge references", 
                new Dictionary<string, object> { { "EdgeCount", edges.Count } });

            foreach (var edge in edges)
            {
                if (edge.StartNode != null)
                {
                    // The flags are read before the lists are replaced and written back
                    // afterwards, so they come out unchanged whatever the assignments do to the
                    // node.
                    var startOverlap = edge.StartNode.IsOverlapping;
                    var startMissed = edge.StartNode.IsMissed;
                    edge.StartNode.AdjacentEdges = new List<EdgeWrapperBase>();
                    edge.StartNode.HalfEdges = new List<HalfEdgeWrapper>();
                    // The position set compares in full 3D using the equal-point tolerance, so
                    // later Add calls for a point matching one already stored within that
                    // tolerance leave the set unchanged.
                    edge.StartNode.OriginalPositions = new HashSet<Point3dWrapper>(
                        new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, useXY:false)
                    ) { edge.StartNode.OriginalPosition };
                    edge.StartNode.IsOverlapping = startOverlap;
                    edge.StartNode.IsMissed = startMissed;
                }
                if (edge.EndNode != null)
                {
                    var endOverlap = edge.EndNode.IsOverlapping;
                    var endMissed = edge.EndNode.IsMissed;
                    edge.EndNode.AdjacentEdges = new List<EdgeWrapperBase>();
                    edge.EndNode.HalfEdges = new List<HalfEdgeWrapper>();
                    edge.EndNode.OriginalPositions = new HashSet<Point3dWrapper>(
                        new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, useXY:false)
                    ) { edge.EndNode.OriginalPosition };
                    edge.EndNode.IsOverlapping = endOverlap;
                    edge.EndNode.IsMissed = endMissed;
                }
                // Reset half edge references for polylines
                edge.HalfEdge1 = null;
                // Clearing both half-edges lets InitializeHalfEdges create a fresh twin pair for
                // this edge during the next build.
                edge.HalfEdge2 = null;

                // Polyline vertex nodes are not the edge's start or end node, so they are reset
                // separately here.
                if (edge is IPolySubEdgeContainer)
                {
                    foreach (var node in edge.Nodes)
                    {
                        var overlapping = node.IsOverlapping;
                        var missed = node.IsMissed;
                        node.AdjacentEdges = new List<EdgeWrapperBase>();
                        node.HalfEdges = new List<HalfEdgeWrapper>();
                        node.OriginalPositions = new HashSet<Point3dWrapper>(
                            new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, useXY: false)
                        ) { node.OriginalPosition };
                        node.IsOverlapping = overlapping;
                        node.IsMissed = missed;
                    }
                }
            }

            _logger.LogOperation("ResetNodeReferences", "Node references reset completed", null);
        }
        /// <summary>
        /// The cancel flag is a value copied in at the call, so it is either true from the start,
        /// in which case onProcessingEnded runs and no edge is added, or false for the whole loop.
        /// </summary>
        public void BuildGraph(List<EdgeWrapperBase> edges, Action onProcessingEnded, Action<string> onProcessingProgressed, bool cancel)
        {
            _logger.LogOperation("BuildGraph", "Starting graph construction", 
                new Dictionary<string, object> { { "EdgeCount", edges.Count } });

            // Reset comes first so that half-edges and adjacency left over from an earlier build
            // are not appended to again.
            ResetNodeReferences(edges);

            for (int i = 0; i < edges.Count; i++)
            {
                if (cancel)
                {
                    onProcessingEnded();
                    return;
                }

                var edge = edges[i];
                // Progress is reported for the first edge, the last edge and every fiftieth index;
                // with 120 edges that is i = 0, 50, 100 and 119, the first message being "1 out of
                // 120. 119 remaining...".
                if (i == 0 || i == edges.Count - 1 || i % 50 == 0)
                {
                    onProcessingProgressed($"{i+1} out of {edges.Count}. {edges.Count - (i+1)} remaining...");
                }

                // Edges are added in list order, and that order decides which endpoint becomes the
                // surviving node when two endpoints merge.
                AddEdge(edge);
            }
            _logger.LogOperation("BuildGraph.Complete", "Graph construction completed", 
                new Dictionary<string, object> { 
                    { "EdgeCount", edges.Count },
                    { "GraphTolerance", globalTolerance },
                    { "NodeCount", AdjacencyList.Count },
                    { "CreatedNodeCount", _nodeCreateCount },
                    { "ReusedNodeCount", _nodeReuseCount },
                    { "ToleranceMergeCount", _nodeToleranceMergeCount }
                });
        }

        /// <summary>
        /// Returns the node already registered within tolerance of this node's plan position, or
        /// registers the given node and returns it; callers must use the returned node from then
        /// on.
        /// </summary>
        private NodeWrapper GetOrCreateNode(NodeWrapper node)
        {
            // The search uses only X and Y, so two endpoints at the same plan location but at
            // different elevations resolve to one node.
            var existing = _planNodeIndex.TryFindWithinTolerance(
                node.OriginalPosition.X,
                node.OriginalPosition.Y);
            // When a match is found the incoming node is not registered; its position and adjacent
            // edges are folded into the existing node.
            if (existing != null)
            {
                _nodeReuseCount++;
                TrackNodeToleranceReuse(existing, node);

                var xTolerance = Math.Abs(node.OriginalPosition.X - existing.OriginalPosition.X);
                var yTolerance = Math.Abs(node.OriginalPosition.Y - existing.OriginalPosition.Y);

                // The position is added under the existing node's equal-point comparer, so a
                // position that matches one already stored within that tolerance leaves the set
                // unchanged.
                if (node.OriginalPosition != null &&
                    xTolerance <= globalTolerance &&
                    yTolerance <= globalTolerance)
                {
                    if (existing.OriginalPositions == null)
                        existing.OriginalPositions = new HashSet<Point3dWrapper>(
                            new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, useXY:false)
                        ) { existing.OriginalPosition };

                    existing.OriginalPositions.Add(node.OriginalPosition);
                }

                // Edges already attached to the incoming node are carried over without duplicates,
                // so they stay reachable through the surviving node.
                if (node.AdjacentEdges != null && node.AdjacentEdges.Any())
                {
                    if (existing.AdjacentEdges == null)
                        existing.AdjacentEdges = new List<EdgeWrapperBase>();

                    foreach (var edge in node.AdjacentEdges)
                    {
                        if (!existing.AdjacentEdges.Contains(edge))
                        {
                            existing.AdjacentEdges.Add(edge);
                        }
                    }
                }

                // The incoming node's own lists are left as they were, which is why AddEdge
                // reassigns the edge's node references to the returned node.
                return existing;
            }

            // A new node gets its adjacency entry here, so AddAdjacency later finds the key and
            // does not replace its AdjacentEdges list.
            _nodeCreateCount++;
            nodeDictionary[node.OriginalPosition] = node;
            _planNodeIndex.Add(node.OriginalPosition.X, node.OriginalPosition.Y, node);
            AdjacencyList[node] = new List<EdgeWrapperBase>();
            node.AdjacentEdges = new List<EdgeWrapperBase>();
            node.OriginalPositions = new HashSet<Point3dWrapper>(
                new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, useXY:false)
            ) { node.OriginalPosition };
            return node;
        }

        /// <summary>
        /// Counts merges where the two endpoints are not merely equal, that is, the largest axis
        /// difference, including Z, exceeds the equal-point tolerance.
        /// </summary>
        private void TrackNodeToleranceReuse(NodeWrapper existingNode, NodeWrapper incomingNode)
        {
            if (existingNode?.OriginalPosition == null || incomingNode?.OriginalPosition == null)
                return;

            var deltaX = Math.Abs(existingNode.OriginalPosition.X - incomingNode.OriginalPosition.X);
            var deltaY = Math.Abs(existingNode.OriginalPosition.Y - incomingNode.OriginalPosition.Y);
            var deltaZ = Math.Abs(existingNode.OriginalPosition.Z - incomingNode.OriginalPosition.Z);
            var maxDelta = Math.Max(deltaX, Math.Max(deltaY, deltaZ));

            // For example, with an equal-point tolerance of 0.001, deltas of (0.0004, 0, 0) return
            // here uncounted, while (0.004, 0, 0) counts as a tolerance merge.
            if (maxDelta <= DocumentManager.GlobalEqualPointTolerance)
                return;

            _nodeToleranceMergeCount++;

            // The count keeps rising past the sample limit; only logging stops after the first 25
            // samples.
            if (_nodeToleranceMergeSamplesLogged >= ToleranceMergeSampleLimit)
                return;

            _nodeToleranceMergeSamplesLogged++;
            _logger.LogOperation("GraphWrapper.NodeToleranceReuse",
                "Reusing graph node for a distinct endpoint inside graph tolerance",
                new Dictionary<string, object>
                {
                    { "GraphTolerance", globalTolerance },
                    { "DocumentTolerance", DocumentManager.GlobalEqualPointTolerance },
                    { "DeltaX", deltaX },
                    { "DeltaY", deltaY },
                    { "DeltaZ", deltaZ },
                    { "MaxDelta", maxDelta },
                    { "ExistingPosition", $"X={existingNode.OriginalPosition.X}, Y={existingNode.OriginalPosition.Y}, Z={existingNode.OriginalPosition.Z}" },
                    { "IncomingPosition", $"X={incomingNode.OriginalPosition.X}, Y={incomingNode.OriginalPosition.Y}, Z={incomingNode.OriginalPosition.Z}" },
                    { "SampleNumber", _nodeToleranceMergeSamplesLogged },
                    { "SampleLimit", ToleranceMergeSampleLimit }
                });
        }

        /// <summary>
        /// Adds the connected node's position to this node's set when the two nodes lie within the
        /// graph tolerance of each other in plan, which happens when a non-degenerate but short
        /// edge joins two nodes that did not merge.
        /// </summary>
        private void UpdateOriginalPositions(NodeWrapper node, NodeWrapper connectedNode)
        {
            var xTolerance = Math.Abs(connectedNode.OriginalPosition.X - node.OriginalPosition.X);
            var yTolerance = Math.Abs(connectedNode.OriginalPosition.Y - node.OriginalPosition.Y);

            // The plan check uses only X and Y, while the duplicate test below also compares Z
            // against the same graph tolerance.
            if (xTolerance <= globalTolerance &&
                yTolerance <= globalTolerance)
            {
                // Record the connected node's position if no matching position is known yet
                if (!node.OriginalPositions.Any(pos => Math.Abs(pos.X - connectedNode.OriginalPosition.X) <= globalTolerance &&
                                                      Math.Abs(pos.Y - connectedNode.OriginalPosition.Y) <= globalTolerance &&
                                                      Math.Abs(pos.Z - connectedNode.OriginalPosition.Z) <= globalTolerance))
                {
                    // This check uses the wider graph tolerance, while the set's own comparer uses
                    // the equal-point tolerance, so the check here is the stricter filter.
                    node.OriginalPositions.Add(connectedNode.OriginalPosition);
                }
            }
        }

        /// <summary>
        /// Removes collapsed polyline sub-edges that end at a naked node, redrawing their parent
        /// polylines, and then clears and rebuilds the entire graph from the resulting edges.
        /// </summary>
        public void ProcessNakedSubedgesAndTrim()
        {
            _logger.LogOperation("ProcessNakedSubedges", "Starting to process subedges with naked nodes", null);
            
            // Candidates are collected first because RemoveSubedgeAndRedraw changes the sub-edge
            // lists and adjacency lists that this loop walks.
            var edgesToProcess = new List<(EdgeWrapperBase edge, EdgeWrapperBase parent)>();
            
            // Find all edges with naked nodes
            foreach (var kvp in AdjacencyList)
            {
                foreach (var edge in kvp.Value)
                {
                    // Only sub-edges of polyline parents are considered; once a parent is reached,
                    // all of its sub-edges are scanned, not just the one found in the adjacency
                    // list.
                    if (edge.Parent is IPolySubEdgeContainer poly)
                    {
                        var parent = edge.Parent;
                        foreach (var subEdge in poly.SubEdgeWrappers)
                        {
                            if (subEdge.StartNode.IsNaked || subEdge.EndNode.IsNaked)
                            {
                                // The tuple Contains stops a sub-edge from being queued again,
                                // since the same parent is reached once from every node that holds
                                // one of its sub-edges.
                                if (!edgesToProcess.Contains((subEdge, parent)))
                                    edgesToProcess.Add((subEdge, parent));
                            }
                        }
                    }
                }
            }

            // Process each edge with parent point splitting info
            foreach (var (edge, parent) in edgesToProcess)
            {
                try
                {
                    // Parents without split point pairs are skipped, so only split polylines are
                    // trimmed here.
                    if (parent.SplitInfo?.ParameterPointPairs == null || 
                        !parent.SplitInfo.ParameterPointPairs.Values.Any())
                        continue;

                    // Pairs are ordered by their Distance value, which makes index 0 the smallest
                    // distance and ^1 the largest.
                    var pointPairsOrdered = parent.SplitInfo.GetParameterPointPairsOrderedByDistance();
                    
                    // With one pair, a first distance within the equal-point tolerance sends the
                    // sub-edge for removal; the second test compares that pair with itself.
                    if (pointPairsOrdered.Count == 1)
                    {
                        var distance = pointPairsOrdered[0].Distance;
                        if (distance <= DocumentManager.GlobalEqualPointTolerance)
                        {
                            RemoveSubedgeAndRedraw(edge, parent);
                            continue;
                        }
                        var diff = Math.Abs(distance - pointPairsOrdered.Last().Distance);
                        if (diff <= DocumentManager.GlobalEqualPointTolerance && diff >= DocumentManager.GlobalEqualPointTolerance)
                        {
                            RemoveSubedgeAndRedraw(edge, parent);
                        }
                    }
                    else if (pointPairsOrdered.Count >= 2)
                    {
                        // Check the first point pair, then the last one
                        var dist1 = pointPairsOrdered[0].Distance;
                        // With two or more pairs, a smallest distance within tolerance marks a
                        // removal candidate, and otherwise the last two distances are compared;
                        // for example 0, 12.5 and 12.5 qualify on the first test, 3.0, 12.4999 and
                        // 12.5 on the second.
                        if (dist1 <= DocumentManager.GlobalEqualPointTolerance)
                        {
                            RemoveSubedgeAndRedraw(edge, parent);
                            continue;
                        }
                        // Distances such as 12.4999 and 12.5 differ by 0.0001, which counts as
                        // equal under a tolerance of 0.001.
                        var diff = Math.Abs(pointPairsOrdered[^2].Distance - pointPairsOrdered[^1].Distance);
                        if (diff <= DocumentManager.GlobalEqualPointTolerance)
                        {
                            RemoveSubedgeAndRedraw(edge, parent);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("ProcessNakedSubedges", "Error processing subedge", ex,
                        new Dictionary<string, object> {
                            { "EdgeId", edge.ObjectId.Handle.Value },
                            { "ParentId", parent.ObjectId.Handle.Value }
                        });
                }
            }

            // Clear current graph and rebuild with all original edges
            var allOriginalEdges = AdjacencyList.Values.SelectMany(edges => edges)
                .Select(e => e.Parent is IPolySubEdgeContainer ? e.Parent : e).Distinct().ToList();
            // The edge list above must be gathered before these clears, and sub-edges are mapped
            // back to their parent so that each polyline is rebuilt from its redrawn sub-edges.
            AdjacencyList.Clear();
            nodeDictionary.Clear();
            _planNodeIndex.Clear();

            // Rebuild graph with all non-removed edges
            BuildGraph(allOriginalEdges, () => {
                _logger.LogOperation("ProcessNakedSubedges", "Graph rebuild completed", null);
            }, msg => {
                _logger.LogOperation("ProcessNakedSubedges", msg, null);
            }, false);
        }

        /// <summary>
        /// Acts only on a sub-edge that has both nodes, at least one of them naked, and a length
        /// within the equal-point tolerance; any other sub-edge is logged and left as it is.
        /// </summary>
        private void RemoveSubedgeAndRedraw(EdgeWrapperBase edge, EdgeWrapperBase parent)
        {
            // The cast throws when the parent is not a polyline container; in the trim pass that
            // exception is caught and logged per sub-edge.
            var poly = (IPolySubEdgeContainer)parent;
            
            // Verify edge has naked nodes and is zero length
            if ((edge.StartNode == null || edge.EndNode == null) || 
                (!edge.StartNode.IsNaked && !edge.EndNode.IsNaked) ||
                edge.StartPoint.GetAutocadPoint3d().DistanceTo(edge.EndPoint.GetAutocadPoint3d()) > DocumentManager.GlobalEqualPointTolerance)
            {
                _logger.LogOperation("RemoveSubedgeAndRedraw", "Skipping edge removal - no naked nodes found",
                    new Dictionary<string, object> {
                        { "EdgeId", edge.ObjectId.Handle.Value },
                        { "ParentId", parent.ObjectId.Handle.Value },
                        { "StartNodeNaked", edge.StartNode?.IsNaked ?? false },
                        { "EndNodeNaked", edge.EndNode?.IsNaked ?? false }
                    });
                return;
            }

            _logger.LogOperation("RemoveSubedgeAndRedraw", "Removing subedge and redrawing polyline",
                new Dictionary<string, object> {
                    { "EdgeId", edge.ObjectId.Handle.Value },
                    { "ParentId", parent.ObjectId.Handle.Value }
                });

            // Remove edge adjacency
            if (edge.StartNode != null && AdjacencyList.ContainsKey(edge.StartNode))
            {
                // Adjacency is removed from both the graph list and the node's own list so that
                // the two stay consistent until the rebuild.
                AdjacencyList[edge.StartNode].Remove(edge);
                edge.StartNode.AdjacentEdges?.Remove(edge);
            }
            if (edge.EndNode != null && AdjacencyList.ContainsKey(edge.EndNode))
            {
                AdjacencyList[edge.EndNode].Remove(edge);
                edge.EndNode.AdjacentEdges?.Remove(edge);
            }

            // Remove edge from parent's subedges
            poly.SubEdgeWrappers.Remove(edge);

            // Get points from all remaining edges
            var pointList = poly.SubEdgeWrappers
                .SelectMany(e => new[] { e.StartNode.OriginalPosition })
                .ToList();

            // Add endpoint if there are edges remaining
            if(poly.SubEdgeWrappers.Any())
                pointList.Add(poly.SubEdgeWrappers.Last().EndNode.OriginalPosition);

            // Create new polyline
            using (var tr = TransactionContext.StartTransaction(
                DocumentManager.ActiveDocument, "RemoveSubedgeAndRedraw"))
            {
                // The parent curve is opened for write through the top transaction, so this relies
                // on StartTransaction having made its transaction the top one.
                var parentCurve = DocumentManager.ActiveDocument.Database.TransactionManager
                    .TopTransaction.GetObject(parent.ObjectId, OpenMode.ForWrite) as Curve;

                // The new polyline takes its vertices from the start of each remaining sub-edge
                // plus the end of the last one: removing the zero-length middle of A-B, B-B, B-C
                // leaves A-B and B-C, which gives the points A, B, C.
                using (var polyline = PolyEdgeWrapperUtils.CreatePolylineFromPoints(pointList, parentCurve))
                {
                    // Update parent curve
                    parent.Curve = polyline;
                    
                    // Explode to create new subedges
                    var newSubedges = global::Utils.CurveUtils.Exploder.ExplodePolyline(polyline, polyline, parent, "RemoveSubedgeAndRedraw");
                    
                    // Clear and repopulate subedges
                    poly.SubEdgeWrappers.Clear();
                    // The old sub-edge list is replaced entirely by the exploded segments, so
                    // references to earlier sub-edges go stale; the rebuild in the trim pass
                    // relies on this.
                    poly.AddSubSegments(newSubedges);
                }

                // Complete is reached only after the sub-edges are replaced, so an exception in
                // explode or creation skips it.
                tr.Complete();
            }
        }

        /// <summary>
        /// Like the trim pass it collects polyline sub-edges with a naked end, but instead of
        /// redrawing geometry it drops inner split point pairs from the parent's split info and
        /// does not rebuild the graph.
        /// </summary>
        internal void ProcessNakedSubEdgesAndClean()
        {
            _logger.LogOperation("ProcessNakedSubEdgesAndClean", "Starting to process subedges with naked nodes for cleaning", null);

            var edgesToProcess = new List<(EdgeWrapperBase edge, EdgeWrapperBase parent)>();

            // Find all edges with naked nodes
            foreach (var kvp in AdjacencyList)
            {
                foreach (var edge in kvp.Value)
                {
                    // A null parent cannot match the type pattern, so the null check below always
                    // passes here.
                    if (edge.Parent is IPolySubEdgeContainer poly)
                    {
                        var parent = edge.Parent;
                        if (parent != null)
                        {
                            foreach (var subEdge in poly.SubEdgeWrappers)
                            {
                                if (subEdge.StartNode.IsNaked || subEdge.EndNode.IsNaked)
                                {
                                    // Queued once per sub-edge and parent pair, even though the
                                    // parent is reached from several adjacency entries.
                                    if (!edgesToProcess.Contains((subEdge, parent)))
                                        edgesToProcess.Add((subEdge, parent));
                                }
                            }
                        }
                    }
                }
            }

            // Process each edge with parent point splitting info
            for (int i = 0; i < edgesToProcess.Count; ++i)
            {
                // Indexing the list keeps each iteration's edge and parent available to the catch
                // block for logging.
                var (edge, parent) = edgesToProcess[i];
                try
                {
                    if (parent.SplitInfo?.ParameterPointPairs == null ||
                        !parent.SplitInfo.ParameterPointPairs.Values.Any())
                        continue;

                    var pointPairsOrdered = parent.SplitInfo.GetParameterPointPairsOrderedByDistance();

                    // The smallest and largest pairs are never chosen here; with three pairs only
                    // the middle one is examined, and it is dropped when its distance is within
                    // tolerance or when it matches the largest.
                    if (pointPairsOrdered.Count == 3)
                    {
                        // For example distances 0, 0.0004 and 20 drop the middle pair on the first
                        // test, and 0, 19.9995 and 20 drop it on the second.
                        var mid = pointPairsOrdered[1];
                        var distance = mid.Distance;
                        if (distance <= DocumentManager.GlobalEqualPointTolerance)
                        {
                            UpdateSplittingPairs(edge, parent, mid);
                            continue;
                        }
                        var diff = Math.Abs(distance - pointPairsOrdered[^1].Distance);
                        if (diff <= DocumentManager.GlobalEqualPointTolerance)
                        {
                            UpdateSplittingPairs(edge, parent, mid);
                        }
                    }
                    else if (pointPairsOrdered.Count >= 4)
                    {
                        // Check the second point pair, then the second-to-last one
                        var one = pointPairsOrdered[1];
                        // With four or more pairs the second-smallest is tried first, and failing
                        // that the second-largest when its distance matches the largest within
                        // tolerance.
                        var dist1 = one.Distance;
                        if (dist1 <= DocumentManager.GlobalEqualPointTolerance)
                        {
                            UpdateSplittingPairs(edge, parent, one);
                            continue;
                        }
                        // Only one pair is moved per sub-edge, and a later sub-edge of the same
                        // parent sees the pairs that are left after earlier moves.
                        var beforeLast = pointPairsOrdered[^2];
                        var diff = Math.Abs(beforeLast.Distance - pointPairsOrdered[^1].Distance);
                        if (diff <= DocumentManager.GlobalEqualPointTolerance)
                        {
                            UpdateSplittingPairs(edge, parent, beforeLast);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("ProcessNakedSubEdgesAndClean", "Error processing subedge", ex,
                        new Dictionary<string, object> {
                            { "EdgeId", edge.ObjectId.Handle.Value },
                            { "ParentId", parent.ObjectId.Handle.Value }
                        });
                }
            }
        }

        /// <summary>
        /// Applies the same naked, zero-length guard as RemoveSubedgeAndRedraw, then moves the
        /// chosen pair, matched by its Distance, into the removed collection and re-flags the split
        /// info.
        /// </summary>
        private void UpdateSplittingPairs(EdgeWrapperBase edge, EdgeWrapperBase parent, Dtos.PointDistancePair splitPairToUpdate)
        {
            // Verify edge has naked nodes and is zero length
            if ((edge.StartNode == null || edge.EndNode == null) ||
                (!edge.StartNode.IsNaked && !edge.EndNode.IsNaked) ||
                edge.StartPoint.GetAutocadPoint3d().DistanceTo(edge.EndPoint.GetAutocadPoint3d()) > DocumentManager.GlobalEqualPointTolerance)
            {
                _logger.LogOperation("UpdateSplittingPairs", "Skipping edge update - no naked nodes found",
                    new Dictionary<string, object> {
                        { "EdgeId", edge.ObjectId.Handle.Value },
                        { "ParentId", parent.ObjectId.Handle.Value },
                        { "StartNodeNaked", edge.StartNode?.IsNaked ?? false },
                        { "EndNodeNaked", edge.EndNode?.IsNaked ?? false }
                    });
                return;
            }

            _logger.LogOperation("UpdateSplittingPairs", "Updating parameter point pairs for edge with naked nodes",
                new Dictionary<string, object> {
                    { "EdgeId", edge.ObjectId.Handle.Value },
                    { "ParentId", parent.ObjectId.Handle.Value },
                    { "SplitPairDistance", splitPairToUpdate.Distance },
                    { "SplitPairPoint", $"{splitPairToUpdate.Node.OriginalPosition.X},{splitPairToUpdate.Node.OriginalPosition.Y},{splitPairToUpdate.Node.OriginalPosition.Z}" }
                });
            // The move is looked up by distance, so a different pair with the same distance value
            // could be the one that is moved; the result only decides whether the success entry is
            // logged.
            if (parent.SplitInfo.MoveParameterPointPairToRemoved(splitPairToUpdate.Distance, parent))
            {
                _logger.LogOperation("UpdateSplittingPairs", "Moved parameter point pair to removed collection and removed corresponding node",
                    new Dictionary<string, object> {
                        { "EdgeId", edge.ObjectId.Handle.Value },
                        { "ParentId", parent.ObjectId.Handle.Value },
                        { "MovedDistance", splitPairToUpdate.Distance },
                        { "RemainingParameterPairsCount", parent.SplitInfo.ParameterPointPairs.Count },
                        { "RemovedParameterPairsCount", parent.SplitInfo.RemovedParameterPointPairs.Count },
                        { "NodesCount", parent.Nodes.Count }
                    });
            }

            // Update split info validity
            if (parent.SplitInfo.ParameterPointPairs.Values.Any() && parent.SplitInfo.ParameterPointPairs.Count >= 2)
            {
                // Validity depends only on how many pairs remain: three pairs minus one leave two
                // and give Valid, while two minus one leave one and give Invalid.
                parent.SplitInfo.ToggleIsValid(Types.ActionResultType.Valid);
            }
            else
            {
                parent.SplitInfo.ToggleIsValid(Types.ActionResultType.Invalid);
            }

            _logger.LogOperation("UpdateSplittingPairs", "Completed updating parameter point pairs",
                new Dictionary<string, object> {
                    { "EdgeId", edge.ObjectId.Handle.Value },
                    { "ParentId", parent.ObjectId.Handle.Value },
                    { "SplitInfoValid", parent.SplitInfo.IsValid },
                    { "FinalParameterPairsCount", parent.SplitInfo.ParameterPointPairs.Count },
                    { "RemovedParameterPairsCount", parent.SplitInfo.RemovedParameterPointPairs.Count }
                });
        }

    }
}
