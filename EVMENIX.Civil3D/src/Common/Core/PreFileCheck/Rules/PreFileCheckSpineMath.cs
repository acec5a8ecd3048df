/*
 * Groups undirected edges, given as pairs of node ids, into connected components and returns their
 * edge counts from largest to smallest. It uses plain dictionaries and a breadth-first walk. Each
 * pair raises only its first node's degree, so summing degrees over a component counts each edge
 * once. CountComponents simply takes the length of that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck.Rules;

/// <summary>
/// Pure-math helpers for spine connectivity grouping that need no Autodesk runtime assemblies.
/// </summary>
public static class PreFileCheckSpineMath
{
    /// <summary>
    /// Groups spine edges into connected components and returns each component's edge count.
    /// Edges that share an endpoint node are merged together (undirected graph).
    /// </summary>
    public static IReadOnlyList<int> ComponentEdgeCounts(IEnumerable<KeyValuePair<string, string>> edges)
    {
        var adjacency = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var degreeByNode = new Dictionary<string, int>(StringComparer.Ordinal);
        var edgeCount = 0;

        // A null sequence is treated as empty.
        foreach (var pair in edges ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            var from = pair.Key;
            var to = pair.Value;
            // A pair with a null end is ignored entirely: it adds no node and does not count as an
            // edge.
            if (from == null || to == null)
            {
                continue;
            }

            edgeCount++;
            AddNode(adjacency, from);
            AddNode(adjacency, to);
            // A self-loop adds its node and counts as one edge but creates no neighbour link.
            if (from != to)
            {
                adjacency[from].Add(to);
                adjacency[to].Add(from);
            }

            degreeByNode.TryGetValue(from, out var deg);
            degreeByNode[from] = deg + 1;
        }

        // With no valid edges the result is empty, so CountComponents returns 0.
        if (edgeCount == 0)
        {
            return new List<int>();
        }

        var visited = new HashSet<string>(StringComparer.Ordinal);
        var components = new List<int>();
        foreach (var start in adjacency.Keys)
        {
            if (!visited.Add(start))
            {
                continue;
            }

            var edgesInComponent = 0;
            // The traversal is breadth-first: each node is marked visited when it is queued, so it
            // is summed exactly once.
            var stack = new Queue<string>();
            stack.Enqueue(start);
            while (stack.Count > 0)
            {
                var id = stack.Dequeue();
                degreeByNode.TryGetValue(id, out var deg);
                edgesInComponent += deg;
                foreach (var neighbour in adjacency[id])
                {
                    if (visited.Add(neighbour))
                    {
                        stack.Enqueue(neighbour);
                    }
                }
            }

            if (edgesInComponent > 0)
            {
                components.Add(edgesInComponent);
            }
        }

        // An ascending sort followed by Reverse gives descending order. Example: (a,b), (b,c),
        // (d,e) give [2, 1].
        components.Sort();
        components.Reverse();
        return components;
    }

    /// <summary>
    /// Counts only components that contain at least one edge.
    /// </summary>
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
