using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Managers;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Split policy for the cleanup-prefile-geom command.
    /// Structural intersection splitting only: edges that cross, including
    /// crossings that land on an edge endpoint, split at that XY.
    /// </summary>
    public sealed class PreFileCheckSplitPolicy : ISplitPolicy
    {
        /// <summary>
        /// Stateless, so one shared instance serves every cleanup run; the private constructor
        /// keeps it the only one.
        /// </summary>
        public static readonly PreFileCheckSplitPolicy Instance = new PreFileCheckSplitPolicy();

        private PreFileCheckSplitPolicy() { }

        /// <summary>
        /// Overlapping boundaries are skipped here as in grading; only the endpoint rules differ.
        /// </summary>
        public bool ShouldSkipBoundary(EdgeWrapperBase edge, EdgeWrapperBase boundary)
        {
            return edge.HasOverlapWith(boundary);
        }

        public bool ShouldSuppressSplitAtEndpoint(EdgeWrapperBase edge, bool nearStart, bool nearEnd)
        {
            // Don't suppress any split — if a boundary crosses near an endpoint
            // but spatial containment says the boundary is neither an AB
            // neighbor nor within the trim range, we still want the edge split
            // so the fragment touching the boundary reads as a distinct piece
            // rather than the whole edge counting as AB or being discarded.
            return false;
        }

        /// <summary>
        /// Uses the curve-projection tolerance rather than the global one, because crossings are
        /// found by projecting in plan.
        /// </summary>
        public double PointOnCurveTolerance => DocumentManager.CurveProjectionEqualPointTolerance;

        // Cleanup-prefile-geom intends 2D intersection of lot-line polygons
        // (plan view). 3D distance would miss closure-polyline crossings that
        // are at the same XY but different elevation.
        public bool IntersectInPlan => true;

        /// <summary>
        /// When a boundary crossing lands exactly on an edge endpoint XY,
        /// still split the edge there — otherwise the fragment overlapping
        /// the boundary ends up merged into the whole edge and quietly
        /// reclassified as AB rather than appearing as a standalone piece.
        /// </summary>
        public bool ShouldSplitAtTouchingEndpoint(EdgeWrapperBase edge, EdgeWrapperBase boundary)
        {
            // Unconditional, so lot lines and alignment edges alike split at a touching endpoint,
            // unlike the grading rule.
            return true;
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
