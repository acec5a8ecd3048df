using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Rebuilds an edge's node chain from a new list of points (for example an existing feature
    /// line's points) while keeping the node instances already on the edge, so node identity
    /// survives a reload.
    /// </summary>
    internal static class NodeChainMerge
    {
        /// <summary>
        /// The existing node at the point's plan position (within the global point tolerance), or
        /// a new node there when none matches. Either way the node takes the elevation z.
        /// </summary>
        internal static NodeWrapper ReuseOrCreateAt(IEnumerable<NodeWrapper> existingNodes, Point3dWrapper point, double z)
        {
            var comparer = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, is2d: true);
            var node = existingNodes?.FirstOrDefault(n => n?.OriginalPosition != null && comparer.Equals(n.OriginalPosition, point));
            if (node == null)
            {
                node = new NodeWrapper(point);
            }

            node.Elevation = z;
            return node;
        }

        /// <summary>
        /// The mapped chain with every existing node that no point mapped to put back in. Each
        /// such node goes right after the mapped node it followed in the old chain (or at the
        /// front when none came before it), so the old order is kept.
        /// </summary>
        internal static List<NodeWrapper> PreserveUnrepresentedNodes(List<NodeWrapper> existingNodes, List<NodeWrapper> mappedNodes)
        {
            var result = new List<NodeWrapper>(mappedNodes ?? new List<NodeWrapper>());
            if (existingNodes == null || existingNodes.Count == 0)
            {
                return result;
            }

            var mapped = new HashSet<NodeWrapper>(result);
            int insertAt = 0;
            foreach (var node in existingNodes)
            {
                if (node == null)
                {
                    continue;
                }

                if (mapped.Contains(node))
                {
                    insertAt = result.IndexOf(node) + 1;
                    continue;
                }

                result.Insert(insertAt, node);
                mapped.Add(node);
                insertAt++;
            }

            return result;
        }
    }
}
