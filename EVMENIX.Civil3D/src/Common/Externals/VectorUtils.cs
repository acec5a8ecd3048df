using System;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Externals
{
    /// <summary>
    /// Plan vectors of graph edges and the angles between them, for tracing spines through a
    /// graph.
    /// </summary>
    public static class VectorUtils
    {
        /// <summary>
        /// The plan direction in which the edge leaves the node: from the node towards the edge's
        /// other node, with Z dropped. Null when the edge does not touch the node, a position is
        /// missing, or both ends coincide in plan.
        /// </summary>
        public static Vector3d? GetEdgeVector(EdgeWrapperBase edge, NodeWrapper node)
        {
            if (edge == null || node == null)
            {
                return null;
            }

            NodeWrapper otherNode;
            if (ReferenceEquals(edge.StartNode, node))
            {
                otherNode = edge.EndNode;
            }
            else if (ReferenceEquals(edge.EndNode, node))
            {
                otherNode = edge.StartNode;
            }
            else
            {
                return null;
            }

            var from = node.OriginalPosition;
            var to = otherNode?.OriginalPosition;
            if (from == null || to == null)
            {
                return null;
            }

            var vector = new Vector3d(to.X - from.X, to.Y - from.Y, 0.0);
            if (vector.Length <= Tolerance.Global.EqualPoint)
            {
                return null;
            }

            return vector;
        }

        /// <summary>
        /// The angle between two vectors in degrees, from 0 (same direction) to 180 (opposite
        /// directions). Two edges leaving a node in a straight line give 180. A zero-length vector
        /// gives 0.
        /// </summary>
        public static double GetAngleBetweenVectors(Vector3d first, Vector3d second)
        {
            if (first.Length <= 0.0 || second.Length <= 0.0)
            {
                return 0.0;
            }

            double cosine = first.DotProduct(second) / (first.Length * second.Length);
            cosine = Math.Max(-1.0, Math.Min(1.0, cosine));
            return Math.Acos(cosine) * 180.0 / Math.PI;
        }
    }
}
