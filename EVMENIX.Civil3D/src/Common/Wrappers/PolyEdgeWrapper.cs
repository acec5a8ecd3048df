using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Edge over a polyline, 2D/3D polyline or feature line. The drawing object (ObjectId, layer,
    /// curve and end points) is held by <see cref="EdgeWrapperBase"/>; the spans between its
    /// vertices are held here as line and arc sub-edges, and the node list runs along them.
    /// </summary>
    public class PolyEdgeWrapper : EdgeWrapperBase, IPolySubEdgeContainer
    {
        private bool _hasDenseFeatureLineNodes;

        /// <summary>
        /// Wraps a polyline-like curve; its spans are added afterwards with
        /// <see cref="AddSubSegment"/>.
        /// </summary>
        public PolyEdgeWrapper(Curve curve, bool flatten, string jsonLayerName)
            : base(curve, flatten, jsonLayerName)
        {
        }

        /// <summary>
        /// Builds the edge from its two end nodes instead of reading them from a curve.
        /// </summary>
        public PolyEdgeWrapper(
            NodeWrapper startNode,
            NodeWrapper endNode,
            ObjectId objectId,
            string layerName,
            string jsonLayerName,
            string codeName
        )
            : base(startNode, endNode, objectId, layerName, jsonLayerName, codeName)
        {
        }

        /// <summary>
        /// The line and arc spans of the polyline, in vertex order.
        /// </summary>
        public List<EdgeWrapperBase> SubEdgeWrappers { get; set; } = new List<EdgeWrapperBase>();

        /// <summary>
        /// True when the node list holds the feature line's own points and those are more than the
        /// span ends, so nodes and sub-edges no longer pair one to one.
        /// </summary>
        public bool HasDenseFeatureLineNodes => _hasDenseFeatureLineNodes && _nodes != null;

        /// <summary>
        /// Nodes of the edge in order along it: the dense feature-line nodes when kept, otherwise a
        /// list that was assigned, otherwise the first span's start node followed by every span's
        /// end node (n spans give n + 1 nodes), read afresh from the spans each time. Without spans
        /// it is the two end nodes.
        /// </summary>
        public override List<NodeWrapper> Nodes
        {
            get
            {
                if (_nodes != null)
                {
                    return _nodes;
                }

                var spans = SubEdgeWrappers?.Where(subEdge => subEdge != null).ToList();
                if (spans == null || spans.Count == 0)
                {
                    return new List<NodeWrapper> { StartNode, EndNode };
                }

                var nodes = new List<NodeWrapper>(spans.Count + 1) { spans[0].StartNode };
                nodes.AddRange(spans.Select(subEdge => subEdge.EndNode));
                return nodes;
            }
            set
            {
                // An assigned list replaces any dense feature-line nodes.
                _nodes = value;
                _hasDenseFeatureLineNodes = false;
            }
        }

        /// <summary>
        /// Drops an assigned node list so the nodes are taken from the spans again on the next
        /// read. Dense feature-line nodes are kept, since they do not come from the spans.
        /// </summary>
        public override void InvalidateNodeCache()
        {
            if (!_hasDenseFeatureLineNodes)
            {
                _nodes = null;
            }
        }

        /// <summary>
        /// Keeps the given feature-line nodes (copied, in their order) as this edge's node list.
        /// </summary>
        public void PreserveDenseFeatureLineNodes(IReadOnlyList<NodeWrapper> nodes)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return;
            }

            _nodes = nodes.ToList();
            _hasDenseFeatureLineNodes = true;
        }

        /// <summary>
        /// Appends a span, makes this edge its parent and, when <paramref name="setAttributes"/> is
        /// true, gives it this edge's attributes. The node list is taken from the spans again
        /// afterwards.
        /// </summary>
        public void AddSubSegment(EdgeWrapperBase edge, bool setAttributes = true)
        {
            if (edge == null)
            {
                return;
            }

            SubEdgeWrappers ??= new List<EdgeWrapperBase>();
            SubEdgeWrappers.Add(edge);
            edge.Parent = this;
            if (setAttributes)
            {
                edge.Attributes = Attributes;
            }

            InvalidateNodeCache();
        }

        /// <summary>
        /// Appends the spans in order, each with this edge's attributes.
        /// </summary>
        public void AddSubSegments(List<EdgeWrapperBase> edges)
        {
            if (edges == null)
            {
                return;
            }

            foreach (var edge in edges)
            {
                AddSubSegment(edge);
            }
        }

        /// <summary>
        /// Takes the nodes from the feature line's points as the base class does; when they are
        /// more than the span ends, they are kept as dense feature-line nodes.
        /// </summary>
        internal override void AddNodesToEdgeFromFeatureLinePoints(IReadOnlyList<Point3d> allPoints)
        {
            base.AddNodesToEdgeFromFeatureLinePoints(allPoints);

            int spanCount = SubEdgeWrappers?.Count(subEdge => subEdge != null) ?? 0;
            _hasDenseFeatureLineNodes = _nodes != null && spanCount > 0 && _nodes.Count > spanCount + 1;
        }
    }
}
