using System;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// One direction of an edge in the doubly-connected edge list of the lot-line graph: it starts
    /// at <see cref="Origin"/>, its <see cref="Twin"/> runs the other way along the same edge, and
    /// <see cref="Next"/>/<see cref="Previous"/> are the neighbouring half-edges in the angular
    /// order around its origin.
    /// </summary>
    public class HalfEdgeWrapper : IDisposable
    {
        /// <summary>
        /// Node this half-edge starts at.
        /// </summary>
        public NodeWrapper Origin { get; set; }

        /// <summary>
        /// Edge this half-edge belongs to.
        /// </summary>
        public EdgeWrapperBase Edge { get; set; }

        /// <summary>
        /// The half-edge of the same edge that starts at the other end.
        /// </summary>
        public HalfEdgeWrapper Twin { get; set; }

        /// <summary>
        /// Next half-edge around the origin in counter-clockwise order.
        /// </summary>
        public HalfEdgeWrapper Next { get; set; }

        /// <summary>
        /// Previous half-edge around the origin in counter-clockwise order.
        /// </summary>
        public HalfEdgeWrapper Previous { get; set; }

        public HalfEdgeWrapper(NodeWrapper origin, EdgeWrapperBase edge)
        {
            Origin = origin;
            Edge = edge;
        }

        /// <summary>
        /// The half-edge of <paramref name="edge"/> that starts at <paramref name="node"/> (the same
        /// node instance), or null when neither half-edge starts there.
        /// </summary>
        public static HalfEdgeWrapper GetHalfEdgeAtNode(EdgeWrapperBase edge, NodeWrapper node)
        {
            if (edge == null || node == null)
            {
                return null;
            }

            if (edge.HalfEdge1 != null && ReferenceEquals(edge.HalfEdge1.Origin, node))
            {
                return edge.HalfEdge1;
            }

            if (edge.HalfEdge2 != null && ReferenceEquals(edge.HalfEdge2.Origin, node))
            {
                return edge.HalfEdge2;
            }

            return null;
        }

        /// <summary>
        /// Drops the links to nodes, the edge and the neighbouring half-edges; nothing else is
        /// released.
        /// </summary>
        public void Dispose()
        {
            Origin = null;
            Edge = null;
            Twin = null;
            Next = null;
            Previous = null;
        }
    }
}
