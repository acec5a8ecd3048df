using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// The edges reached from one start node of the lot-line graph, in the order they were walked.
    /// </summary>
    public class PathWrapper
    {
        /// <summary>
        /// Edges of this path in traversal order.
        /// </summary>
        public List<EdgeWrapperBase> Path { get; } = new List<EdgeWrapperBase>();

        /// <summary>
        /// Walks the graph depth first from <paramref name="startNode"/>, adding every edge not yet in
        /// <paramref name="visitedEdges"/> to <see cref="Path"/> and to the visited set, and going on
        /// from its other end. Branches are followed too, so the path holds the whole part of the
        /// graph reachable through unvisited edges.
        /// </summary>
        public void TraversePath(Dictionary<NodeWrapper, List<EdgeWrapperBase>> adjacencyList, NodeWrapper startNode, HashSet<EdgeWrapperBase> visitedEdges)
        {
            if (adjacencyList == null || startNode == null || visitedEdges == null)
            {
                return;
            }

            var pending = new Stack<NodeWrapper>();
            pending.Push(startNode);

            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (!adjacencyList.TryGetValue(node, out var edges) || edges == null)
                {
                    continue;
                }

                foreach (var edge in edges)
                {
                    if (edge == null || !visitedEdges.Add(edge))
                    {
                        continue;
                    }

                    Path.Add(edge);

                    var otherNode = ReferenceEquals(edge.StartNode, node) ? edge.EndNode : edge.StartNode;
                    if (otherNode != null)
                    {
                        pending.Push(otherNode);
                    }
                }
            }
        }
    }
}
