/*
 * Splits an undirected edge list, given as start/end id pairs, into connected components and
 * returns each component's edge count, largest first. It builds an adjacency list plus a count of
 * the edges that start at each node. A breadth-first search from each unvisited node then sums
 * those start counts, so each edge is counted exactly once within its component.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Core.FileCheck.Rules
{
  public static class FileCheckSpineMath
  {
    public static IReadOnlyList<int> ComponentEdgeCounts(IEnumerable<KeyValuePair<string, string>> edges)
    {
      Dictionary<string, List<string>> adjacency =
        new Dictionary<string, List<string>>();
      Dictionary<string, int> edgeCountByNode =
        new Dictionary<string, int>();
      int totalEdges = 0;

      foreach (KeyValuePair<string, string> edge in edges ?? Enumerable.Empty<KeyValuePair<string, string>>())
      {
        string startId = edge.Key;
        string endId = edge.Value;
        // A pair with a null end is dropped and does not count toward the total.
        if (startId == null || endId == null)
        {
          continue;
        }

        totalEdges++;
        AddNode(adjacency, startId);
        AddNode(adjacency, endId);
        // A self-loop adds its node but no neighbour link, and it is still counted through its
        // start, so a lone loop forms a one-edge component.
        if (startId != endId)
        {
          adjacency[startId].Add(endId);
          adjacency[endId].Add(startId);
        }

        // Only the start node is credited; e.g. edges a-b and b-c give a=1, b=1, c=0, so the
        // component totals 2 rather than 4.
        int startCount;
        edgeCountByNode.TryGetValue(startId, out startCount);
        edgeCountByNode[startId] = startCount + 1;
      }

      if (totalEdges == 0)
      {
        return new List<int>();
      }

      HashSet<string> visited = new HashSet<string>();
      List<int> counts = new List<int>();

      foreach (string nodeId in adjacency.Keys)
      {
        if (!visited.Add(nodeId))
        {
          continue;
        }

        int componentEdges = 0;
        Queue<string> queue = new Queue<string>();
        queue.Enqueue(nodeId);

        while (queue.Count > 0)
        {
          string current = queue.Dequeue();
          int count;
          edgeCountByNode.TryGetValue(current, out count);
          componentEdges += count;

          foreach (string neighbour in adjacency[current])
          {
            if (visited.Add(neighbour))
            {
              queue.Enqueue(neighbour);
            }
          }
        }

        if (componentEdges > 0)
        {
          counts.Add(componentEdges);
        }
      }

      // Sorting and then reversing gives descending order, e.g. [1,4,2] becomes [4,2,1].
      counts.Sort();
      counts.Reverse();
      return counts;
    }

    public static int CountComponents(IEnumerable<KeyValuePair<string, string>> edges)
    {
      return ComponentEdgeCounts(edges).Count;
    }

    private static void AddNode(Dictionary<string, List<string>> adjacency, string id)
    {
      if (!adjacency.ContainsKey(id))
      {
        adjacency[id] = new List<string>();
      }
    }
  }
}
