/*
 * Searches a node's adjacent edges for a naked node at the far end that lies no farther than
 * maxExtension, by 3D distance between original positions. The first such node in AdjacentEdges
 * order is returned. FindNakedAdjacentNodesWithEdge also returns the connecting edge, and it tries
 * only edges whose HandleId equals edgeHandleId before taking any adjacent edge.
 */
using EVMENIX.Civil3D.Common;
using System;
using System.Linq;

namespace Utils.NodeUtils
{
    internal class Naked
    {
        internal static NodeWrapper FindNakedAdjacentNodes(string edgeHandleId, NodeWrapper node, double maxExtension)
        {
            // ToList copies the adjacent edges before filtering, so the loop walks a snapshot.
            foreach (var adjacentEdge in node.AdjacentEdges?.ToList().Where(ad => ad.HasHasOppositeNode(node)))
            {
                if (adjacentEdge.GetOppositeNode(node).IsNaked)
                {
                    // The distance includes Z: from (0,0,0) to (3,4,0) it is 5, which passes for
                    // maxExtension 5 because the test is <=.
                    var distance = new Autodesk.AutoCAD.Geometry.Point3d(adjacentEdge.GetOppositeNode(node).OriginalPosition.Origin.X,
                                       adjacentEdge.GetOppositeNode(node).OriginalPosition.Origin.Y,
                                       adjacentEdge.GetOppositeNode(node).OriginalPosition.Origin.Z).DistanceTo(new Autodesk.AutoCAD.Geometry.Point3d(node.OriginalPosition.Origin.X, node.OriginalPosition.Origin.Y, node.OriginalPosition.Origin.Z));
                    if (distance <= maxExtension)
                    {
                        return adjacentEdge.GetOppositeNode(node);
                    }
                }
            }

            return null; // No matching edge found
        }

        /// <summary>
        /// Finds a naked adjacent node together with the adjacent edge that connects it,
        /// preferring the edge whose handle matches edgeHandleId.
        /// </summary>
        internal static (NodeWrapper node, EdgeWrapperBase edge) FindNakedAdjacentNodesWithEdge(
            string edgeHandleId, NodeWrapper node, double maxExtension)
        {
            EdgeWrapperBase matched = null;

            // Equals is an exact, case-sensitive string comparison here, so a handle that differs
            // only in letter case goes to the fallback.
            foreach (var adjacentEdge in node.AdjacentEdges?.ToList().Where(ad => ad.HasHasOppositeNode(node) && ad.HandleId.Equals(edgeHandleId)))
            {
                if (adjacentEdge.GetOppositeNode(node).IsNaked)
                {
                    var distance = new Autodesk.AutoCAD.Geometry.Point3d(
                            adjacentEdge.GetOppositeNode(node).OriginalPosition.Origin.X,
                            adjacentEdge.GetOppositeNode(node).OriginalPosition.Origin.Y,
                            adjacentEdge.GetOppositeNode(node).OriginalPosition.Origin.Z)
                        .DistanceTo(new Autodesk.AutoCAD.Geometry.Point3d(
                            node.OriginalPosition.Origin.X,
                            node.OriginalPosition.Origin.Y,
                            node.OriginalPosition.Origin.Z));
                    if (distance <= maxExtension)
                    {
                        matched = adjacentEdge;
                        break;
                    }
                }
            }

            // matched is set only after both tests pass, so a non-null value means its opposite
            // node is naked and within range.
            if (matched != null)
                return (matched.GetOppositeNode(node), matched);

            // Fallback: re-scan without the HandleId filter.
            foreach (var adjacentEdge in node.AdjacentEdges?.ToList().Where(ad => ad.HasHasOppositeNode(node)))
            {
                // Edges with the preferred handle already failed these same tests above, so a
                // result here comes from an edge with another handle.
                if (adjacentEdge.GetOppositeNode(node).IsNaked)
                {
                    var distance = new Autodesk.AutoCAD.Geometry.Point3d(
                            adjacentEdge.GetOppositeNode(node).OriginalPosition.Origin.X,
                            adjacentEdge.GetOppositeNode(node).OriginalPosition.Origin.Y,
                            adjacentEdge.GetOppositeNode(node).OriginalPosition.Origin.Z)
                        .DistanceTo(new Autodesk.AutoCAD.Geometry.Point3d(
                            node.OriginalPosition.Origin.X,
                            node.OriginalPosition.Origin.Y,
                            node.OriginalPosition.Origin.Z));
                    if (distance <= maxExtension)
                        return (adjacentEdge.GetOppositeNode(node), adjacentEdge);
                }
            }

            // Both parts are null together when no naked neighbour lies within range, so checking
            // either one is enough.
            return (null, null);
        }
    }
}
