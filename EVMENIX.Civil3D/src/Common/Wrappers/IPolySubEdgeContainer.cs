/*
 * Lets a polyline-like edge hold its split sub-edges, add them singly or in bulk, and keep dense
 * feature-line nodes.
 */
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// A polyline-like edge that holds its split sub-edges.
    /// </summary>
    public interface IPolySubEdgeContainer
    {
        List<EdgeWrapperBase> SubEdgeWrappers { get; set; }

        bool HasDenseFeatureLineNodes { get; }

        void PreserveDenseFeatureLineNodes(IReadOnlyList<NodeWrapper> nodes);

        /// <summary>
        /// setAttributes defaults to true; passing false adds the sub-segment without the attribute
        /// step.
        /// </summary>
        void AddSubSegment(EdgeWrapperBase edge, bool setAttributes = true);

        void AddSubSegments(List<EdgeWrapperBase> edges);
    }
}
