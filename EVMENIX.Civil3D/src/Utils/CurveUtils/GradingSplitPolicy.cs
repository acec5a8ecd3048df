using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Managers;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Split policy for the grading tool: skips boundaries that overlap the edge.
    /// </summary>
    public sealed class GradingSplitPolicy : ISplitPolicy
    {
        /// <summary>
        /// Stateless, so one shared instance serves every grading split; the private constructor
        /// keeps it the only one.
        /// </summary>
        public static readonly GradingSplitPolicy Instance = new GradingSplitPolicy();

        private GradingSplitPolicy() { }

        /// <summary>
        /// An edge that overlaps a boundary is not split against it at all, so collinear runs never
        /// produce zero-length fragments.
        /// </summary>
        public bool ShouldSkipBoundary(EdgeWrapperBase edge, EdgeWrapperBase boundary)
        {
            return edge.HasOverlapWith(boundary);
        }

        /// <summary>
        /// At an endpoint, only suppress the split when that edge is naked —
        /// i.e. there is no other edge on the far side of the node to meet
        /// it. If the adjacent edge is itself a boundary (common for closure
        /// lines and dangling alignments connected to skeleton lot lines),
        /// the node is an intersection and the split is required for the
        /// two intersecting edges to be linked.
        /// </summary>
        public bool ShouldSuppressSplitAtEndpoint(EdgeWrapperBase edge, bool nearStart, bool nearEnd)
        {
            // A null node counts as not naked, so the split goes ahead; suppression needs the
            // matching near flag and a naked node on that same end.
            return (nearStart && edge.StartNode != null && edge.StartNode.IsNaked)
                || (nearEnd && edge.EndNode != null && edge.EndNode.IsNaked);
        }

        /// <summary>
        /// Grading matches points with the global equal-point tolerance, while the prefile policy
        /// uses the curve-projection tolerance.
        /// </summary>
        public double PointOnCurveTolerance => DocumentManager.GlobalEqualPointTolerance;

        // Grading uses 3D distance so that boundaries at a different elevation
        // (e.g. a lot line above an R/W) are not treated as crossing.
        public bool IntersectInPlan => false;

        /// <summary>
        /// When an edge endpoint touches a boundary's endpoint (the two ends
        /// share an XY (within tolerance) but their parts may sit at
        /// different elevations in 3D), split at that shared XY only when
        /// both the edge and the boundary are lot-line (non-alignment-based)
        /// edges — otherwise open-alignment grading splits start piling up.
        /// </summary>
        public bool ShouldSplitAtTouchingEndpoint(EdgeWrapperBase edge, EdgeWrapperBase boundary)
        {
            // Both sides must be lot-line edges; if either is alignment-based, the touching
            // endpoint is left unsplit.
            return Utils.FeatureLine.PiPointsPopulator.IsLotLineEdge(edge) &&
                Utils.FeatureLine.PiPointsPopulator.IsLotLineEdge(boundary);
        }

        /// <summary>
        /// When a boundary crosses an edge, record the split point computed
        /// for the edge (top/bottom linearized curves) as each node's Point
        /// so both sides share a single XY (with Z from the respective
        /// linearized curve).
        /// </summary>
        public bool UseSharedIntersectionPointForNodes => true;
    }
}
