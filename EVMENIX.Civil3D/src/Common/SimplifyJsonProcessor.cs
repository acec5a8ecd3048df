/*
 * Converts the drawing's edge and node wrappers into simplified, serializable wrappers for a JSON
 * export. ConvertEdges walks a keyed collection of wrappers and passes each edge to
 * ConvertToSimplifiedEdge. It then files the results either into lot block groups under their
 * input key or into corridor groups under their code name. ConvertToSimplifiedEdge works in
 * stages, each in its own try block so that a failure in one stage keeps the output of the others:
 * it copies identity, layer, nodes, attributes and extension lists, then adds arc or circle
 * geometry or recursively converted sub-edges, then resolves the feature line reference. Nodes go
 * through ConvertToSimplifiedNode, which normalizes elevations on boundary layers, and first and
 * last nodes can take an elevation from a matching endpoint. The only shared state is the logger,
 * and problems are logged rather than thrown to the caller.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Models.Edges.Simplified;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Static utility class for converting edges to simplified edges
    /// </summary>
    public static class SimplifyJsonProcessor
    {
        /// <summary>
        /// Elevations within this tolerance of zero are treated as missing.
        /// </summary>
        private const double RingEndpointNoDataTolerance = 1e-06;

        /// <summary>
        /// Plan coincidence when matching a node to its ring endpoint.
        /// </summary>
        private const double RingEndpointPlanTolerance = 0.001;

        /// <summary>
        /// Singleton logger used by every method here; failures and diagnostics are reported
        /// through it instead of being thrown to the caller.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Convert an EdgeWrapperBase to SimplifiedEdgeWrapperBase
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        public static SimplifiedEdgeWrapperBase? ConvertToSimplifiedEdge(EdgeWrapperBase edge, bool computeLengths = true)
        {
            // The outer try turns any exception the inner stages do not handle into a logged error
            // and a null result, so callers only ever receive null or a converted edge.
            try
            {
                // Check if the wrapper and its object are still valid
                if (edge == null)
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Edge object is null");
                    return null;
                }

                // Starts from the wrapper's own id, which may be replaced by the parent's id
                // below; the final value becomes the exported CurveId and Handle.
                ObjectId wrapperObjectId = edge.ObjectId;

                // For child edges of a corridor region, the wrapper's own ObjectId is null
                // because the child FLs are not in the AutoCAD database. Fall back to
                // the parent's ObjectId so the exported segments are linked to the
                // parent feature line.
                if (wrapperObjectId.IsNull || wrapperObjectId.IsErased)
                {
                    // The parent id is used only when it is valid and not erased; otherwise the
                    // check below rejects the edge.
                    if (edge.Parent != null && edge.Parent.ObjectId.IsValid && !edge.Parent.ObjectId.IsErased)
                        wrapperObjectId = edge.Parent.ObjectId;
                }

                // An edge with neither a usable own id nor a usable parent id is dropped, so every
                // returned edge carries a live database id and handle.
                if (wrapperObjectId.IsNull || wrapperObjectId.IsErased)
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Edge object has been erased or has null ObjectId",
                        new Dictionary<string, object> { { "Handle", edge.ObjectId.Handle.ToString() } });
                    return null;
                }

                // Create new simplified edge with safe property access
                SimplifiedEdgeWrapperBase simplifiedEdge = new SimplifiedEdgeWrapperBase();

                // Errors in this block are logged; an erased-object error aborts with null, while
                // any other error continues with whatever fields were set before the throw.
                try
                {
                    simplifiedEdge.CurveId = wrapperObjectId.ToString();
                    simplifiedEdge.Handle = wrapperObjectId.Handle.ToString();
                    simplifiedEdge.LayerName = edge.LayerName;
                    simplifiedEdge.LayerColor = edge.LayerColor;

                    // Safe access to nodes with null checks
                    bool normalizeElevation = IsBoundaryLayer(edge.JsonLayerName);
                    // Normalization applies only to pond top of bank, limit of grade and limit of
                    // exclusion layers, and the same flag is used for the endpoints and the node
                    // list so their elevations agree.
                    if (edge.StartNode != null)
                    {
                        simplifiedEdge.StartNode = ConvertToSimplifiedNode(edge.StartNode, normalizeElevation);
                    }

                    if (edge.EndNode != null)
                    {
                        simplifiedEdge.EndNode = ConvertToSimplifiedNode(edge.EndNode, normalizeElevation);
                    }

                    // Safe node list access
                    simplifiedEdge.Nodes = edge.Nodes
                        .Where(node => node != null)
                        .Select(node => ConvertToSimplifiedNode(node, normalizeElevation))
                        .Where(node => node != null)
                        .ToList()!;
                    // Copy endpoint elevations onto matching first/last nodes that lack one.
                    BackfillRingEndpointElevation(simplifiedEdge.Nodes, simplifiedEdge.StartNode);
                    // Runs once per endpoint, start first; a node filled by the start is skipped
                    // on the end pass because it now has an elevation, so the end only fills a
                    // first or last node that is still empty.
                    BackfillRingEndpointElevation(simplifiedEdge.Nodes, simplifiedEdge.EndNode);

                    simplifiedEdge.CodeName = edge.CodeName;

                    // Compute edge length; arc lengths are set from the arc geometry below.
                    try
                    {
                        // Arc lengths are skipped here because PopulateArcExportMetadata sets
                        // Length from the arc geometry; a failure in GetLength is swallowed and
                        // leaves Length unassigned.
                        if (computeLengths && edge is not ArcEdgeWrapper)
                        {
                            simplifiedEdge.Length = edge.GetLength();
                        }
                    }
                    catch { }

                    // Safe access to basic properties
                    if (edge.FeatureLineObjectId.HasValue && !edge.FeatureLineObjectId.Value.IsNull)
                    {
                        // These values are provisional: when FeatureLineReference or a corridor
                        // feature line is present, the reference block further down overwrites
                        // both fields.
                        simplifiedEdge.FeatureLineReferenceObjectId = edge.FeatureLineObjectId.ToString();
                        simplifiedEdge.FeatureLineReferenceHandle = edge.FeatureLineObjectId.Value.Handle.ToString();
                    }

                    // Safe access to attributes
                    if (edge.Attributes != null)
                    {
                        // Attributes are copied only when present; otherwise the property is left
                        // unassigned.
                        simplifiedEdge.Attributes = new SimplifiedEdgeAttributes(edge.Attributes);
                    }

                    // Copy complete extension info lists
                    simplifiedEdge.EdgeOfPavementExtensionInfo = ToSimplifiedExtensionList(edge.EdgeOfPavementExtensionInfo);
                    // Each list is converted separately, but an exception other than an
                    // erased-object error escapes ToSimplifiedExtensionList and ends this block,
                    // so the lists after the failing one stay unassigned.
                    simplifiedEdge.RightOfWaysExtensionInfo = ToSimplifiedExtensionList(edge.RightOfWaysExtensionInfo);
                    simplifiedEdge.SidewalkExtensionInfo = ToSimplifiedExtensionList(edge.SidewalkExtensionInfo);
                    simplifiedEdge.CurbExtensionInfo = ToSimplifiedExtensionList(edge.CurbExtensionInfo);
                    simplifiedEdge.PropertyLineExtensionInfo = ToSimplifiedExtensionList(edge.PropertyLineExtensionInfo);
                    simplifiedEdge.PondTopOfBankExtensionInfo = ToSimplifiedExtensionList(edge.PondTopOfBankExtensionInfo);
                    simplifiedEdge.LimitOfGradeExtensionInfo = ToSimplifiedExtensionList(edge.LimitOfGradeExtensionInfo);
                    simplifiedEdge.LimitOfExclusionExtensionInfo = ToSimplifiedExtensionList(edge.LimitOfExclusionExtensionInfo);
                    simplifiedEdge.BasinExtensionInfo = ToSimplifiedExtensionList(edge.BasinExtensionInfo);
                    simplifiedEdge.CLExtensionInfo = ToSimplifiedExtensionList(edge.CLExtensionInfo);
                }
                catch (Exception ex) when (ex.Message.Contains("eWasErased"))
                {
                    // Returning null here drops the whole edge, unlike the general catch below,
                    // which keeps the partly filled edge.
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Edge object was erased during property access",
                        new Dictionary<string, object>
                        {
                            { "Exception", ex.Message },
                            { "Handle", edge.ObjectId.Handle.ToString() }
                        });
                    return null;
                }
                catch (Exception ex)
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Error while accessing edge properties",
                        new Dictionary<string, object>
                        {
                            { "Exception", ex.Message },
                            { "Handle", edge.ObjectId.Handle.ToString() }
                        });
                }

                // The first matching case wins, so an arc or circle wrapper never reaches the
                // sub-edge cases even if it also matched them.
                try
                {
                    // Handle special edge types
                    switch (edge)
                    {
                        case ArcEdgeWrapper arcEdge:
                            // Sets center, radius, angles, length, midpoint and direction, which
                            // is why the length step above skips arcs.
                            PopulateArcExportMetadata(simplifiedEdge, arcEdge, edge);
                            break;

                        case CircleEdgeWrapper circleEdge:
                            PopulateCircleExportMetadata(simplifiedEdge, circleEdge);
                            break;

                        case IPolySubEdgeContainer subEdges:
                            // For polyline containers, closedness comes from the wrapper type, not
                            // from the node geometry.
                            simplifiedEdge.IsClosed = edge is PolyEdgeWrapperClosed;

                            // Corridor region boundary/centerline: leave SubEdgeWrappers null so the
                            // exporter serializes the native corridor sub-edges, while parent
                            // Nodes/geometry + attributes stay intact.
                            if (edge.CorridorFeatureLine != null)
                            {
                                simplifiedEdge.SubEdgeWrappers = null;
                                break;
                            }

                            // Sub-edges are converted recursively with the same computeLengths
                            // flag; null wrappers and failed conversions are dropped, so the list
                            // can be shorter than the source.
                            var closedSubEdges = subEdges.SubEdgeWrappers
                                .Where(subEdge => subEdge != null)
                                .Select(subEdge => ConvertToSimplifiedEdge(subEdge, computeLengths))
                                .Where(subEdge => subEdge != null)
                                .ToList()!;
                            simplifiedEdge.SubEdgeWrappers = closedSubEdges;
                            // Diagnostic only; the sub-edge list is kept even when it is empty.
                            LogIfPropertyLineHasNoSubEdges(simplifiedEdge, edge, wrapperObjectId, closedSubEdges);
                            break;

                        case FeatureLineWrapper featureLine:
                            var subEdgeList = featureLine.SubEdgeWrappers
                                .Where(subEdge => subEdge != null)
                                .Select(subEdge => ConvertToSimplifiedEdge(subEdge, computeLengths))
                                .Where(subEdge => subEdge != null)
                                .ToList()!;
                            simplifiedEdge.SubEdgeWrappers = subEdgeList;
                            // Closedness is inferred from the first and last converted nodes
                            // meeting in plan; it must be set before LogIfDegenerate runs, because
                            // that check skips closed edges.
                            simplifiedEdge.IsClosed = IsPlanClosedRing(simplifiedEdge.Nodes);
                            LogIfPropertyLineHasNoSubEdges(simplifiedEdge, edge, wrapperObjectId, subEdgeList);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A failure here keeps the base fields already copied; only the type-specific
                    // data may be missing or partial.
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Error processing specialized edge type",
                        new Dictionary<string, object>
                        {
                            { "Exception", ex.Message },
                            { "EdgeType", edge.GetType().Name }
                        });
                }

                // Safe handling of glossary FL reference. Corridor child edges may have no
                // feature line reference, so fall back to the parent corridor's ObjectId.
                try
                {
                    // Runs after the earlier FeatureLineObjectId copy and overrides it: a glossary
                    // reference wins, then the corridor id; with neither, the earlier values stay.
                    if (edge.FeatureLineReference != null && !edge.FeatureLineReference.ObjectId.IsNull)
                    {
                        simplifiedEdge.FeatureLineReferenceObjectId = edge.FeatureLineReference.ObjectId.ToString();
                        simplifiedEdge.FeatureLineReferenceHandle = edge.FeatureLineReference.Handle.ToString();
                    }
                    else if (edge.CorridorFeatureLine != null && !edge.CorridorFeatureLine.CorridorId.IsNull)
                    {
                        simplifiedEdge.FeatureLineReferenceObjectId = edge.CorridorFeatureLine.CorridorId.ToString();
                        simplifiedEdge.FeatureLineReferenceHandle = edge.CorridorFeatureLine.CorridorId.Handle.ToString();
                    }
                }
                catch (Exception ex) when (ex.Message.Contains("eWasErased"))
                {
                    // Reference errors are only logged; the edge is still returned.
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Reference object was erased during property access",
                        new Dictionary<string, object>
                        {
                            { "Exception", ex.Message }
                        });
                }
                catch (Exception ex)
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Error accessing reference properties",
                        new Dictionary<string, object>
                        {
                            { "Exception", ex.Message }
                        });
                }

                // Runs last so that IsClosed and the endpoint positions are final when the check
                // is made.
                LogIfDegenerate(simplifiedEdge, wrapperObjectId);

                return simplifiedEdge;
            }
            catch (Exception ex)
            {
                _logger.LogError("ConvertToSimplifiedEdge", "Unexpected error occurred while converting edge", ex);
                return null;
            }
        }

        /// <summary>
        /// Elevation of a node for export, falling back to its position's Z when the elevation is missing.
        /// </summary>
        private static double NodeExportElevation(SimplifiedNodeWrapper? node)
        {
            // A null node yields 0, which every caller treats as missing elevation. Example:
            // Elevation 0 with Position.Z 8.2 gives 8.2; Elevation 5e-7 is inside the 1e-6
            // tolerance, so Z is used instead.
            if (node == null)
                return 0.0;

            if (Math.Abs(node.Elevation) > RingEndpointNoDataTolerance)
                return node.Elevation;

            return node.Position?.Z ?? 0.0;
        }

        private static void BackfillRingEndpointElevation(
            List<SimplifiedNodeWrapper> nodes,
            SimplifiedNodeWrapper? endpoint)
        {
            // Without nodes or an endpoint position there is nothing to match against.
            if (nodes == null || nodes.Count == 0 || endpoint?.Position == null)
                return;

            double elevation = NodeExportElevation(endpoint);
            // An endpoint that has no elevation itself cannot supply one.
            if (Math.Abs(elevation) <= RingEndpointNoDataTolerance)
                return;

            // Only the first and last nodes are candidates; with a single node both indices are 0,
            // and the second pass skips it because it was just filled.
            foreach (int idx in new[] { 0, nodes.Count - 1 })
            {
                var node = nodes[idx];
                if (node?.Position == null)
                    continue;
                // Nodes that already have an elevation, from either the field or the position Z,
                // are never overwritten.
                if (Math.Abs(NodeExportElevation(node)) > RingEndpointNoDataTolerance)
                    continue;
                // Matches in plan only, within 0.001 per axis. Example: an endpoint at (100, 200)
                // with elevation 12.5 and a first node at (100.0004, 200.0009) with no elevation
                // differ by less than 0.001 on both axes, so the node gets Elevation 12.5 and Z
                // 12.5.
                if (Math.Abs(node.Position.X - endpoint.Position.X) > RingEndpointPlanTolerance
                    || Math.Abs(node.Position.Y - endpoint.Position.Y) > RingEndpointPlanTolerance)
                    continue;

                // Both the Elevation field and the position Z are set, so NodeExportElevation
                // reads the same value from either.
                node.Elevation = elevation;
                node.Position = new Point3dWrapper(
                    node.Position.X,
                    node.Position.Y,
                    elevation);
            }
        }

        /// <summary>
        /// Convert a NodeWrapper to SimplifiedNodeWrapper
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private static SimplifiedNodeWrapper? ConvertToSimplifiedNode(NodeWrapper node, bool normalizeElevation)
        {
            // Failures are logged and return null, which the callers filter out of their lists.
            try
            {
                if (node == null)
                {
                    _logger.LogOperation("ConvertToSimplifiedNode", "Node object is null");
                    return null;
                }

                // Called before Elevation is read below, so any normalization it performs on the
                // source node is captured in the copy.
                if (normalizeElevation)
                    NodeElevationResolver.TryNormalizeNode(node);

                // Position is taken from OriginalPosition rather than from any adjusted position.
                SimplifiedNodeWrapper simplifiedNode = new SimplifiedNodeWrapper
                {
                    Position = node.OriginalPosition,
                    IsNaked = node.IsNaked,
                    Elevation = node.Elevation
                };

                // Safe access to adjacent edges with comprehensive null checks
                try
                {
                    if (node.AdjacentEdges != null)
                    {
                        // Only neighbours with a live id are listed, as id strings; erased or
                        // null-id neighbours are silently dropped.
                        simplifiedNode.AdjacentBoundaryIds = node.AdjacentEdges
                            .Where(edge => edge != null && !edge.ObjectId.IsNull && !edge.ObjectId.IsErased)
                            .Select(edge => edge.ObjectId.ToString())
                            .ToList();
                    }
                    else
                    {
                        // From here on, AdjacentBoundaryIds is always a list and never null, empty
                        // when data is missing or access fails.
                        simplifiedNode.AdjacentBoundaryIds = new List<string>();
                    }
                }
                catch (Exception ex) when (ex.Message.Contains("eWasErased"))
                {
                    _logger.LogOperation("ConvertToSimplifiedNode", "Adjacent edge was erased during collection access",
                        new Dictionary<string, object>
                        {
                            { "Exception", ex.Message }
                        });
                    simplifiedNode.AdjacentBoundaryIds = new List<string>();
                }
                catch (Exception ex)
                {
                    _logger.LogOperation("ConvertToSimplifiedNode", "Error accessing node's adjacent edges",
                        new Dictionary<string, object>
                        {
                            { "Exception", ex.Message }
                        });
                    simplifiedNode.AdjacentBoundaryIds = new List<string>();
                }

                return simplifiedNode;
            }
            catch (Exception ex)
            {
                _logger.LogError("ConvertToSimplifiedNode", "Unexpected error occurred while converting node", ex);
                return null;
            }
        }

        /// <summary>
        /// Convert dictionary of edges to simplified edges with cancellation support
        /// This is used for lot block elements
        /// </summary>
        /// <param name="edges"></param>
        /// <param name="lotBlockElements"></param>
        /// <param name="corridors"></param>
        /// <param name="isCancelled"></param>
        /// <returns></returns>
        public static bool ConvertEdges(
            Dictionary<string, List<GeometryWrapperBase>>? edges,
            out Dictionary<string, List<SimplifiedEdgeWrapperBase>> lotBlockElements,
            out Dictionary<string, List<SimplifiedEdgeWrapperBase>> corridors,
            Func<bool>? isCancelled = null,
            bool computeLengths = true)
        {
            // Initialize output dictionaries
            lotBlockElements = new Dictionary<string, List<SimplifiedEdgeWrapperBase>>();
            corridors = new Dictionary<string, List<SimplifiedEdgeWrapperBase>>();

            // Null input counts as success, with both outputs empty.
            if (edges == null) return true;
            // The lists are copied before iteration, so the caller can change its own lists
            // without invalidating this enumeration.
            var localEdges = new Dictionary<string, List<GeometryWrapperBase>>();
            foreach (var pair in edges)
            {
                localEdges[pair.Key] = new List<GeometryWrapperBase>(pair.Value);
            }

            foreach (var item in localEdges)
            {
                var simplifiedEdges = new List<SimplifiedEdgeWrapperBase>();

                foreach (var entity in item.Value)
                {
                    if (entity is EdgeWrapperBase edge)
                    {
                        // Erased wrappers are skipped; wrappers with a null id still go through
                        // conversion, which may fall back to the parent's id.
                        if (edge.ObjectId.IsErased) continue;

                        // Corridor region edges are grouped by code name.
                        bool isCorridorRegionChild = edge is IPolySubEdgeContainer && edge.CorridorFeatureLine != null;
                        // Example: a polyline container with a corridor feature line and code name
                        // "A" goes to corridors["A"]; with a null or empty code name it stays in
                        // the lot block list for its input key.
                        string corridorCodeName = isCorridorRegionChild
                            ? edge.CodeName ?? string.Empty
                            : string.Empty;
                        // A null result means the edge was dropped and is ignored.
                        var simplifiedEdge = ConvertToSimplifiedEdge(edge, computeLengths);
                        if (simplifiedEdge != null)
                        {
                            if (isCorridorRegionChild && !string.IsNullOrEmpty(corridorCodeName))
                            {
                                // Corridor groups span all input keys, so edges with the same code
                                // name from different keys share one list.
                                if (!corridors.TryGetValue(corridorCodeName, out var corridorEdges))
                                {
                                    corridorEdges = new List<SimplifiedEdgeWrapperBase>();
                                    corridors[corridorCodeName] = corridorEdges;
                                }

                                corridorEdges.Add(simplifiedEdge);
                            }
                            else
                            {
                                simplifiedEdges.Add(simplifiedEdge);
                            }
                        }
                    }

                    // Check for cancellation after each element
                    if (isCancelled != null && isCancelled())
                    {
                        // Cancellation is checked after every entity, including non-edge wrappers;
                        // on cancel the outputs keep what was filled so far and the method returns
                        // false.
                        return false;
                    }
                }

                // Add converted edges to the lot block elements dictionary
                if (simplifiedEdges.Any())
                {
                    // A key whose edges all went to corridors or failed gets no entry at all.
                    lotBlockElements[item.Key] = simplifiedEdges;
                }
            }

            return true;
        }

        /// <summary>
        /// Log export diagnostics when a rendered edge reduces to a single node in plan.
        /// </summary>
        private static void LogIfDegenerate(SimplifiedEdgeWrapperBase edge, ObjectId exportObjectId)
        {
            // A closed edge legitimately starts and ends at the same point, so only open edges are
            // checked.
            if (edge == null || edge.IsClosed)
                return;

            var start = edge.StartNode?.Position;
            var end = edge.EndNode?.Position;
            if (start == null || end == null)
                return;

            // Uses the same global point tolerance as IsPlanClosedRing, so an edge counted as a
            // ring there is never reported as degenerate here.
            if (!PlanClosureMath.ArePlanCoincident(
                    start.X,
                    start.Y,
                    end.X,
                    end.Y,
                    DocumentManager.GlobalEqualPointTolerance))
                return;

            // Logged as a warning only; the edge is still exported.
            _logger.LogMessage(
                $"Degenerate edge in export: handle={exportObjectId.Handle} layer={edge.LayerName} " +
                $"start≈end (plan) at ({start.X:F3}, {start.Y:F3}) — zero-length edge will not render in site-vis.",
                LogLevel.Warning);
        }

        private static bool IsPlanClosedRing(List<SimplifiedNodeWrapper>? nodes)
        {
            // Fewer than three nodes cannot form a ring; two coincident nodes would be a
            // zero-length segment.
            if (nodes == null || nodes.Count < 3)
                return false;

            var start = nodes.First()?.Position;
            var end = nodes.Last()?.Position;
            if (start == null || end == null)
                return false;

            // Example: nodes (0,0), (10,0), (10,10), (0,0) have coincident first and last points,
            // so the result is true.
            return PlanClosureMath.ArePlanCoincident(
                start.X,
                start.Y,
                end.X,
                end.Y,
                DocumentManager.GlobalEqualPointTolerance);
        }

        /// <summary>
        /// Alert when a property line feature line has vertices but no exported subedges.
        /// </summary>
        private static void LogIfPropertyLineHasNoSubEdges(
            SimplifiedEdgeWrapperBase simplifiedEdge,
            EdgeWrapperBase edge,
            ObjectId exportObjectId,
            List<SimplifiedEdgeWrapperBase>? subEdges)
        {
            // Applies only to the property-line JSON layer, compared without regard to case.
            if (!string.Equals(
                    edge.JsonLayerName,
                    LayerManager.PROPERTY_LINE_JSON_NAME,
                    StringComparison.OrdinalIgnoreCase))
                return;

            // With fewer than two nodes no sub-edge could exist, so the missing list is not worth
            // an alert.
            if (simplifiedEdge.Nodes == null || simplifiedEdge.Nodes.Count < 2)
                return;

            if (subEdges != null && subEdges.Count > 0)
                return;

            _logger.LogOperation(
                "ConvertToSimplifiedEdge.MissingPropertyLineSubEdges",
                "Property line edge has nodes but no subedges in JSON export",
                new Dictionary<string, object>
                {
                    { "Handle", exportObjectId.Handle.ToString() },
                    { "NodeCount", simplifiedEdge.Nodes.Count },
                    { "EdgeType", edge.GetType().Name }
                });
        }

        /// <summary>
        /// Boundary layers whose node elevations are normalized before export.
        /// </summary>
        private static bool IsBoundaryLayer(string jsonLayerName)
        {
            // Case-insensitive; a null layer name matches none of the three and gives false.
            return string.Equals(jsonLayerName, LayerManager.POND_TOP_OF_BANK_JSON_NAME, StringComparison.OrdinalIgnoreCase)
                || string.Equals(jsonLayerName, LayerManager.LIMIT_OF_GRADE_JSON_NAME, StringComparison.OrdinalIgnoreCase)
                || string.Equals(jsonLayerName, LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Convert List&lt;ExtensionInfo&gt; to List&lt;SimplifiedExtensionInfo&gt; with error handling
        /// </summary>
        /// <param name="extensionInfoList"></param>
        /// <returns></returns>
        private static List<SimplifiedExtensionInfo>? ToSimplifiedExtensionList(List<ExtensionInfo>? extensionInfoList)
        {
            // Null and empty input both map to null, so callers see null rather than an empty
            // list.
            if (extensionInfoList == null || extensionInfoList.Count == 0)
            {
                return null;
            }

            List<SimplifiedExtensionInfo> result = new List<SimplifiedExtensionInfo>(extensionInfoList.Count);
            foreach (var extensionInfo in extensionInfoList)
            {
                try
                {
                    // An item for which FromExtensionInfo returns null is skipped.
                    var simplified = SimplifiedExtensionInfo.FromExtensionInfo(extensionInfo);
                    if (simplified != null)
                    {
                        result.Add(simplified);
                    }
                }
                catch (Exception ex) when (ex.Message.Contains("eWasErased"))
                {
                    // Only erased-object errors are caught per item; any other exception leaves
                    // this method and reaches the caller's catch.
                    _logger.LogOperation("ToSimplifiedExtensionList", "ExtensionInfo reference was erased during conversion",
                        new Dictionary<string, object>
                        {
                            { "Exception", ex.Message }
                        });
                    // Skip this extension info and continue
                }
            }

            // If every item was skipped, the result is null again rather than an empty list.
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Populate arc geometry for export.
        /// </summary>
        private static void PopulateArcExportMetadata(
            SimplifiedEdgeWrapperBase simplifiedEdge,
            ArcEdgeWrapper arcEdge,
            EdgeWrapperBase edge)
        {
            var center = arcEdge.Center;
            double radius = arcEdge.Radius;
            simplifiedEdge.Center = center;
            simplifiedEdge.Radius = radius;

            // Prefer node positions for the endpoints, falling back to the arc's start/end points.
            double startX = 0.0;
            double startY = 0.0;
            double endX = 0.0;
            double endY = 0.0;

            // Node positions win over the arc's own points; if neither exists the coordinate stays
            // at 0.
            if (arcEdge.StartNode?.OriginalPosition != null)
            {
                startX = arcEdge.StartNode.OriginalPosition.X;
                startY = arcEdge.StartNode.OriginalPosition.Y;
            }
            else if (arcEdge.StartPoint != null)
            {
                startX = arcEdge.StartPoint.X;
                startY = arcEdge.StartPoint.Y;
            }

            if (arcEdge.EndNode?.OriginalPosition != null)
            {
                endX = arcEdge.EndNode.OriginalPosition.X;
                endY = arcEdge.EndNode.OriginalPosition.Y;
            }
            else if (arcEdge.EndPoint != null)
            {
                endX = arcEdge.EndPoint.X;
                endY = arcEdge.EndPoint.Y;
            }

            // Atan2 returns values in (-π, π]; the double modulo maps them into [0, 2π). Example:
            // -π/2 becomes (-π/2 + 2π) % 2π = 3π/2.
            double startAngle = Math.Atan2(startY - center.Y, startX - center.X);
            startAngle = (startAngle % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
            double endAngle = Math.Atan2(endY - center.Y, endX - center.X);
            endAngle = (endAngle % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
            simplifiedEdge.StartAngle = startAngle;
            simplifiedEdge.EndAngle = endAngle;
            // Taken from ArcLength; replaced below when ArcLength is not positive.
            simplifiedEdge.Length = arcEdge.ArcLength;

            simplifiedEdge.Midpoint = arcEdge.ArcMidpoint;

            // Starts from the wrapper's stored direction, which is kept only in the else branch.
            bool isClockwise = arcEdge.IsClockwise;
            // With a positive length, direction is inferred geometrically: the midpoints of the
            // counterclockwise and clockwise sweeps from start to end are compared with
            // ArcMidpoint.
            if (arcEdge.ArcLength > 0.0)
            {
                // positiveSpan is the counterclockwise sweep from start to end and negativeSpan
                // the clockwise one, both in [0, 2π). Example: start 0 and end π/2 give 0.5π and
                // 1.5π.
                double positiveSpan = ((endAngle - startAngle) % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
                double negativeSpan = ((startAngle - endAngle) % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
                // Equal start and end angles mean a full or nearly full sweep; both spans become
                // ArcLength / radius capped at 2π, e.g. radius 10 and length 31.4159 give π.
                if (Math.Abs(positiveSpan) <= 1e-12)
                {
                    double fullLength = radius > 0.0 ? Math.Min(arcEdge.ArcLength / radius, 2 * Math.PI) : 2 * Math.PI;
                    negativeSpan = fullLength;
                    positiveSpan = fullLength;
                }
                // Continuing the example: midAngleCcw = π/4 and midAngleCw = -3π/4.
                double midAngleCcw = startAngle + positiveSpan / 2.0;
                double midAngleCw = startAngle - negativeSpan / 2.0;

                double ccwPointX = center.X + (radius * Math.Cos(midAngleCcw));
                double ccwPointY = center.Y + (radius * Math.Sin(midAngleCcw));
                double cwPointX = center.X + (radius * Math.Cos(midAngleCw));
                double cwPointY = center.Y + (radius * Math.Sin(midAngleCw));

                double ccwDistanceSquared = Math.Pow(ccwPointX - arcEdge.ArcMidpoint.X, 2) +
                                            Math.Pow(ccwPointY - arcEdge.ArcMidpoint.Y, 2);
                double cwDistanceSquared = Math.Pow(cwPointX - arcEdge.ArcMidpoint.X, 2) +
                                           Math.Pow(cwPointY - arcEdge.ArcMidpoint.Y, 2);
                // If ArcMidpoint lies at angle π/4, the counterclockwise point is at distance 0
                // and the result is false; equal distances also give counterclockwise.
                isClockwise = cwDistanceSquared < ccwDistanceSquared;
            }
            else
            {
                // Without a positive length, the wrapper's IsClockwise picks the span, and both
                // Length and Midpoint are rebuilt from it.
                double positiveSpan = ((endAngle - startAngle) % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
                double negativeSpan = ((startAngle - endAngle) % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
                if (Math.Abs(positiveSpan) <= 1e-12)
                {
                    // Equal start and end angles are treated as a full circle.
                    positiveSpan = negativeSpan = 2 * Math.PI;
                }

                double chosenSpan = isClockwise ? negativeSpan : positiveSpan;
                // Example: radius 10, start 0, end π/2 and clockwise give a span of 1.5π, length
                // about 47.12 and a midAngle of -0.75π.
                simplifiedEdge.Length = radius * chosenSpan;
                double midAngle = isClockwise ? startAngle - (chosenSpan / 2.0) : startAngle + (chosenSpan / 2.0);
                // Z comes from the start node, then the end node, then the center.
                double midZ = arcEdge.StartNode?.OriginalPosition?.Z
                    ?? arcEdge.EndNode?.OriginalPosition?.Z
                    ?? center.Z;
                simplifiedEdge.Midpoint = new Point3d(
                    center.X + (radius * Math.Cos(midAngle)),
                    center.Y + (radius * Math.Sin(midAngle)),
                    midZ);
            }

            simplifiedEdge.IsClockwise = isClockwise;
        }

        /// <summary>
        /// Populate circle geometry for export.
        /// </summary>
        private static void PopulateCircleExportMetadata(
            SimplifiedEdgeWrapperBase simplifiedEdge,
            CircleEdgeWrapper circleEdge)
        {
            double radius = circleEdge.Radius;
            var center = circleEdge.Center;
            // The start point comes from the node, then from the wrapper's start point; with
            // neither, the start angle is 0.
            var startNode = circleEdge.StartNode?.OriginalPosition ?? circleEdge.StartPoint;

            double startAngle = startNode == null
                ? 0.0
                : Math.Atan2(startNode.Y - center.Y, startNode.X - center.X);

            simplifiedEdge.Center = center;
            simplifiedEdge.Radius = radius;
            simplifiedEdge.StartAngle = startAngle;
            // The end angle is the start plus one full counterclockwise turn; unlike the arc
            // angles, neither value is mapped into [0, 2π).
            simplifiedEdge.EndAngle = startAngle + (2 * Math.PI);
            simplifiedEdge.IsClockwise = false;
            simplifiedEdge.IsClosed = true;
            simplifiedEdge.Length = 2 * Math.PI * radius;
            // The midpoint is the point opposite the start, halfway around. Example: center (0,
            // 0), radius 5 and start angle 0 give a midpoint of (-5, 0).
            simplifiedEdge.Midpoint = new Point3d(
                center.X - (radius * Math.Cos(startAngle)),
                center.Y - (radius * Math.Sin(startAngle)),
                startNode?.Z ?? center.Z);
        }
    }
}
