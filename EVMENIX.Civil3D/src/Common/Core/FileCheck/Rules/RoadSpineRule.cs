/*
 * Checks that the road centre line sub-edges form one connected network. It filters the context's
 * sub-edges to that layer, builds a GraphWrapper from them, gives each graph node a short string
 * id and reduces each distinct edge to a start/end id pair. BuildComponents groups those pairs
 * into components, each with an edge count and a representative node id. The largest component is
 * treated as the main spine, and every other component becomes a hard defect placed at its
 * representative node. The graph is disposed in a finally block on every path out of detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Core.FileCheck.Rules
{
  /// <summary>
  /// Reports the Road Centre Line as a hard defect when it is split into disconnected
  /// sections: every section other than the largest one is a separate defect, anchored at
  /// the section's representative (headline) node.
  /// </summary>
  public sealed class RoadSpineRule : IFileCheckRule
  {
    public string RuleId => "road-spine-connectivity";

    public FileCheckSeverity Severity => FileCheckSeverity.Hard;

    public IEnumerable<FileCheckDefect> Detect(FileCheckContext context)
    {
      List<FileCheckDefect> defects = new List<FileCheckDefect>();
      // This rule reads SubEdges, not Elements; null means there is nothing to check.
      if (context?.SubEdges == null)
      {
        return defects;
      }

      // The layer match ignores case.
      List<EdgeWrapperBase> roadEdges = context.SubEdges
        .OfType<EdgeWrapperBase>()
        .Where(e => string.Equals(
          e.JsonLayerName,
          LayerManager.ROAD_CENTER_LINE_JSON_NAME,
          StringComparison.OrdinalIgnoreCase))
        .ToList();

      // A missing centre line is only a warning; it reuses the missing-boundary error type and has
      // no location.
      if (roadEdges.Count == 0)
      {
        defects.Add(new FileCheckDefect
        {
          RuleId = RuleId,
          Severity = FileCheckSeverity.Warning,
          Handle = null,
          X = 0.0,
          Y = 0.0,
          Message = FileCheckDefectMessages.MissingRoadCenterLine(),
          ErrorType = GradingErrorType.MissingBoundaryLayer,
          LayerName = LayerManager.ROAD_CENTER_LINE_JSON_NAME,
        });
        return defects;
      }

      GraphWrapper graph = null;
      try
      {
        graph = new GraphWrapper();
        // Both callbacks do nothing and the flag is false; only the resulting AdjacencyList is
        // used afterwards.
        graph.BuildGraph(roadEdges, () => { }, _ => { }, false);

        Dictionary<NodeWrapper, string> nodeIds = new Dictionary<NodeWrapper, string>();
        Dictionary<string, NodeWrapper> nodesById =
          new Dictionary<string, NodeWrapper>(StringComparer.Ordinal);
        foreach (NodeWrapper node in graph.AdjacencyList.Keys)
        {
          if (node == null || nodeIds.ContainsKey(node))
          {
            continue;
          }

          // Ids follow insertion order: n0, n1, …, n10. Later ordinal comparisons sort "n10"
          // before "n2", so the representative is the smallest id by string, not by number.
          string id = "n" + nodeIds.Count;
          nodeIds[node] = id;
          nodesById[id] = node;
        }

        List<KeyValuePair<string, string>> edgePairs =
          new List<KeyValuePair<string, string>>();
        Dictionary<string, List<EdgeWrapperBase>> edgesByStartId =
          new Dictionary<string, List<EdgeWrapperBase>>(StringComparer.Ordinal);
        // An edge may appear under more than one node in the adjacency lists; the set keeps it to
        // one pair.
        HashSet<EdgeWrapperBase> countedEdges = new HashSet<EdgeWrapperBase>();

        foreach (KeyValuePair<NodeWrapper, List<EdgeWrapperBase>> entry in graph.AdjacencyList)
        {
          foreach (EdgeWrapperBase edge in entry.Value ?? new List<EdgeWrapperBase>())
          {
            if (edge?.StartNode == null || edge.EndNode == null || !countedEdges.Add(edge))
            {
              continue;
            }

            // An edge whose end node is not a key in the adjacency list has no id, so it is left
            // out of the components.
            if (!nodeIds.TryGetValue(edge.StartNode, out string startId)
              || !nodeIds.TryGetValue(edge.EndNode, out string endId))
            {
              continue;
            }

            edgePairs.Add(new KeyValuePair<string, string>(startId, endId));
            // Edges are grouped by start id so a defect can give the handle of an edge that starts
            // at its representative node.
            List<EdgeWrapperBase> atStart;
            if (!edgesByStartId.TryGetValue(startId, out atStart))
            {
              atStart = new List<EdgeWrapperBase>();
              edgesByStartId[startId] = atStart;
            }

            atStart.Add(edge);
          }
        }

        List<ComponentInfo> components = BuildComponents(edgePairs);
        // With zero or one component there is no disconnection to report.
        if (components.Count <= 1)
        {
          return defects;
        }

        // Ties on edge count fall back to the representative id, so the choice of main spine is
        // stable; e.g. two 3-edge components with representatives n0 and n4 make the n0 one the
        // main spine.
        List<ComponentInfo> ordered = components
          .OrderByDescending(c => c.EdgeCount)
          .ThenBy(c => c.RepresentativeNodeId, StringComparer.Ordinal)
          .ToList();

        // Each component other than the main spine gets its own defect.
        foreach (ComponentInfo component in ordered.Skip(1))
        {
          // The handle is the first edge that starts at the representative, or null if none does;
          // the position falls back to the origin when the node has none.
          nodesById.TryGetValue(component.RepresentativeNodeId, out NodeWrapper node);
          Point3dWrapper position = node?.OriginalPosition;

          List<EdgeWrapperBase> atNode;
          edgesByStartId.TryGetValue(component.RepresentativeNodeId, out atNode);

          defects.Add(new FileCheckDefect
          {
            RuleId = RuleId,
            Severity = Severity,
            Handle = atNode?.FirstOrDefault()?.HandleId,
            X = position?.X ?? 0.0,
            Y = position?.Y ?? 0.0,
            Message = FileCheckDefectMessages.DisconnectedSpine(ordered.Count, component.EdgeCount),
            ErrorType = GradingErrorType.DisconnectedRoadSpine,
            LayerName = LayerManager.ROAD_CENTER_LINE_JSON_NAME,
          });
        }

        return defects;
      }
      finally
      {
        // Disposal also runs on the early return and when an exception is thrown.
        if (graph != null)
        {
          graph.Dispose();
        }
      }
    }

    /// <summary>
    /// Counts edges the same way as FileCheckSpineMath, crediting each edge to its start node, and
    /// also tracks a representative id for each component.
    /// </summary>
    private static List<ComponentInfo> BuildComponents(List<KeyValuePair<string, string>> edgePairs)
    {
      Dictionary<string, List<string>> adjacency =
        new Dictionary<string, List<string>>(StringComparer.Ordinal);
      Dictionary<string, int> edgeCountByNode =
        new Dictionary<string, int>(StringComparer.Ordinal);

      foreach (KeyValuePair<string, string> edge in edgePairs)
      {
        if (!adjacency.ContainsKey(edge.Key))
        {
          adjacency[edge.Key] = new List<string>();
        }

        if (!adjacency.ContainsKey(edge.Value))
        {
          adjacency[edge.Value] = new List<string>();
        }

        if (edge.Key != edge.Value)
        {
          adjacency[edge.Key].Add(edge.Value);
          adjacency[edge.Value].Add(edge.Key);
        }

        int startCount;
        edgeCountByNode.TryGetValue(edge.Key, out startCount);
        edgeCountByNode[edge.Key] = startCount + 1;
      }

      HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
      List<ComponentInfo> components = new List<ComponentInfo>();

      foreach (string start in adjacency.Keys)
      {
        if (!visited.Add(start))
        {
          continue;
        }

        int edgeCount = 0;
        // The representative starts as the search's first node and moves to any ordinally smaller
        // id that starts at least one edge; e.g. a search begun at n5 that reaches n2, which
        // starts an edge, picks n2.
        string representative = start;
        Queue<string> queue = new Queue<string>();
        queue.Enqueue(start);

        while (queue.Count > 0)
        {
          string current = queue.Dequeue();
          int count;
          edgeCountByNode.TryGetValue(current, out count);
          if (count > 0 && string.CompareOrdinal(current, representative) < 0)
          {
            representative = current;
          }

          edgeCount += count;
          foreach (string neighbour in adjacency[current])
          {
            if (visited.Add(neighbour))
            {
              queue.Enqueue(neighbour);
            }
          }
        }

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

    /// <summary>
    /// EdgeCount is the sum of the start counts of the component's nodes.
    /// </summary>
    private struct ComponentInfo
    {
      public string RepresentativeNodeId;
      public int EdgeCount;
    }
  }
}
