/*
 * Checks that the road centre line sub-edges form one connected network. When none exist it emits
 * a single warning. Otherwise it builds a GraphWrapper from those sub-edges and gives each graph
 * node a string id such as "n0" or "n1". It turns each distinct edge into an id pair and groups
 * the pairs into connected components. The component with the most edges is taken as the main
 * spine, and every other component gets a hard defect pinned at its representative node. The graph
 * is disposed on every path out.
 */
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck.Rules;

public sealed class RoadSpineRule : IPreFileCheckRule
{
    public string RuleId => "road-spine-connectivity";

    public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

    public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
    {
        var defects = new List<PreFileCheckDefect>();
        // Only sub-edges are examined; a null list yields no defects.
        if (context?.SubEdges == null)
        {
            return defects;
        }

        // The layer name match is case-insensitive.
        var centers = context.SubEdges.OfType<EdgeWrapperBase>()
            .Where(e => string.Equals(e.JsonLayerName, LayerManager.ROAD_CENTER_LINE_JSON_NAME,
                System.StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (centers.Count == 0)
        {
            // A missing centre line is a warning even though the rule's Severity is Hard.
            defects.Add(new PreFileCheckDefect
            {
                RuleId = RuleId,
                Severity = PreFileCheckSeverity.Warning,
                Handle = null,
                X = 0.0,
                Y = 0.0,
                Message = PreFileCheckDefectMessages.MissingRoadCenterLine(),
                ErrorType = GradingErrorType.MissingBoundaryLayer,
                LayerName = LayerManager.ROAD_CENTER_LINE_JSON_NAME,
            });
            return defects;
        }

        GraphWrapper graph = null;
        try
        {
            graph = new GraphWrapper();
            // The graph is built only from centre-line edges, with no-op callbacks.
            graph.BuildGraph(centers, () => { }, _ => { }, false);

            // Node ids follow dictionary order and are not expected to be stable across runs.
            var ordinalByNode = new Dictionary<NodeWrapper, string>();
            var nodeById = new Dictionary<string, NodeWrapper>(System.StringComparer.Ordinal);
            // Null keys and repeated keys get no id. Ids count up from "n0" in the order the keys
            // are enumerated.
            foreach (var key in graph.AdjacencyList.Keys)
            {
                if (key == null || ordinalByNode.ContainsKey(key))
                {
                    continue;
                }

                var id = "n" + ordinalByNode.Count;
                ordinalByNode[key] = id;
                nodeById[id] = key;
            }

            var edgePairs = new List<KeyValuePair<string, string>>();
            var adjacentEdges = new Dictionary<string, List<EdgeWrapperBase>>(System.StringComparer.Ordinal);
            // An edge reached through more than one node's list is counted once.
            var seenEdges = new HashSet<EdgeWrapperBase>();
            foreach (var kvp in graph.AdjacencyList)
            {
                foreach (var edge in kvp.Value ?? new List<EdgeWrapperBase>())
                {
                    if (edge?.StartNode == null || edge.EndNode == null || !seenEdges.Add(edge))
                    {
                        continue;
                    }

                    // Edges whose endpoints have no id are dropped and take no part in any
                    // component.
                    if (!ordinalByNode.TryGetValue(edge.StartNode, out var from)
                        || !ordinalByNode.TryGetValue(edge.EndNode, out var to))
                    {
                        continue;
                    }

                    edgePairs.Add(new KeyValuePair<string, string>(from, to));
                    // Edges are filed under their start node only, so the handle lookup below
                    // finds edges only where the representative node is a start.
                    if (!adjacentEdges.TryGetValue(from, out var list))
                    {
                        list = new List<EdgeWrapperBase>();
                        adjacentEdges[from] = list;
                    }

                    list.Add(edge);
                }
            }

            var components = BuildComponents(edgePairs);
            // Zero components (no edge pairs) or a single component means there is nothing to
            // report.
            if (components.Count <= 1)
            {
                return defects;
            }

            // Largest first, and ties go to the ordinally smaller representative id, where "n10"
            // sorts before "n2". Index 0 is treated as the main spine and is never reported.
            var ranked = components.OrderByDescending(c => c.EdgeCount)
                .ThenBy(c => c.RepresentativeNodeId, System.StringComparer.Ordinal)
                .ToList();
            for (var i = 1; i < ranked.Count; i++)
            {
                var child = ranked[i];
                // A failed lookup leaves node or edgesAtNode null, which gives a (0,0) pin and a
                // null handle.
                nodeById.TryGetValue(child.RepresentativeNodeId, out var node);
                var point = node?.OriginalPosition;
                adjacentEdges.TryGetValue(child.RepresentativeNodeId, out var edgesAtNode);
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = Severity,
                    Handle = edgesAtNode?.FirstOrDefault()?.HandleId,
                    X = point?.X ?? 0.0,
                    Y = point?.Y ?? 0.0,
                    Message = PreFileCheckDefectMessages.DisconnectedSpine(ranked.Count, child.EdgeCount),
                    ErrorType = GradingErrorType.DisconnectedRoadSpine,
                    LayerName = LayerManager.ROAD_CENTER_LINE_JSON_NAME,
                });
            }

            return defects;
        }
        finally
        {
            // Runs on the early returns and on exceptions, so the graph is always released.
            graph?.Dispose();
        }
    }

    /// <summary>
    /// Builds an undirected adjacency list and counts each pair once by raising the degree of its
    /// first id only. The per-component sums of those degrees are therefore edge counts. A
    /// self-loop adds no neighbour but still counts as an edge. Example: (n0,n1), (n1,n2), (n3,n4)
    /// give one component with 2 edges and another with 1.
    /// </summary>
    private static List<ComponentInfo> BuildComponents(List<KeyValuePair<string, string>> edgePairs)
    {
        var adjacency = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
        var degreeByNode = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (var pair in edgePairs)
        {
            if (!adjacency.ContainsKey(pair.Key))
            {
                adjacency[pair.Key] = new List<string>();
            }

            if (!adjacency.ContainsKey(pair.Value))
            {
                adjacency[pair.Value] = new List<string>();
            }

            if (pair.Key != pair.Value)
            {
                adjacency[pair.Key].Add(pair.Value);
                adjacency[pair.Value].Add(pair.Key);
            }

            degreeByNode.TryGetValue(pair.Key, out var deg);
            degreeByNode[pair.Key] = deg + 1;
        }

        var visited = new HashSet<string>(System.StringComparer.Ordinal);
        var components = new List<ComponentInfo>();
        foreach (var start in adjacency.Keys)
        {
            if (!visited.Add(start))
            {
                continue;
            }

            var edgeCount = 0;
            var representative = start;
            // The traversal is breadth-first; the order does not change which component a node
            // belongs to.
            var queue = new Queue<string>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                degreeByNode.TryGetValue(id, out var deg);
                // The representative starts as the traversal's first node. Any node that begins at
                // least one edge and has an ordinally smaller id then replaces it.
                if (deg > 0 && System.String.CompareOrdinal(id, representative) < 0)
                {
                    representative = id;
                }

                edgeCount += deg;

                foreach (var neighbour in adjacency[id])
                {
                    if (visited.Add(neighbour))
                    {
                        queue.Enqueue(neighbour);
                    }
                }
            }

            // Components whose degree sum is zero are not kept.
            if (edgeCount > 0)
            {
                components.Add(new ComponentInfo
                {
                    RepresentativeNodeId = representative,
                    EdgeCount = edgeCount,
                });
            }
        }

        return components;
    }

    private struct ComponentInfo
    {
        public string RepresentativeNodeId;
        public int EdgeCount;
    }
}
