using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Managers;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Split policy for the FileCheck pipeline (DRTWRK-FILECHECK-001).
    /// It splits the raw endpoint network the way geometry actually meets,
    /// including cross-type line↔line crossings and lines that terminate on
    /// another line.
    /// </summary>
    /// <remarks>
    /// <see cref="PointOnCurveTolerance"/> decides which contacts count as a
    /// point on a curve. <see cref="SplitAtTouchingEndpoints"/>, <see
    /// cref="IntersectInPlan"/> and <see cref="UseSharedIntersectionPointForNodes"/>
    /// are what produce the noded network the rules measure.
    /// </remarks>
    public sealed class FileCheckSplitPolicy : ISplitPolicy
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static readonly FileCheckSplitPolicy Instance = new FileCheckSplitPolicy();

        /// <summary>
        /// Private so Instance is the only policy object; callers share it and compare against it.
        /// </summary>
        private FileCheckSplitPolicy()
        {
        }

        /// <summary>
        /// Skips intersections with boundary candidates that overlap the edge.
        /// </summary>
        /// <param name="edge">The edge (curve) being considered for splitting.</param>
        /// <param name="boundary">The boundary edge reported as overlapping.</param>
        /// <returns>
        /// <c>true</c> if <paramref name="edge"/> has an overlap with
        /// <paramref name="boundary"/>; otherwise <c>false</c>.
        /// </returns>
        public bool ShouldSkipBoundary(EdgeWrapperBase edge, EdgeWrapperBase boundary)
        {
            // An edge that overlaps a boundary gets no intersection split against it; the overlap
            // itself is left to the overlap rule rather than turned into extra nodes.
            return edge.HasOverlapWith(boundary);
        }

        /// <summary>
        /// Never suppresses a split. FileCheck's whole point is to find defects
        /// at endpoints, so no gap is widened or suppressed.
        /// </summary>
        /// <param name="edge">The edge (curve) being considered for splitting.</param>
        /// <param name="nearStart">True if the intersection is near the start of <paramref name="edge"/>.</param>
        /// <param name="nearEnd">True if the intersection is near the end of <paramref name="edge"/>.</param>
        /// <returns>Always <c>false</c>.</returns>
        public bool ShouldSuppressSplitAtEndpoint(EdgeWrapperBase edge, bool nearStart, bool nearEnd)
        {
            // Returning false keeps every split, including ones right at an edge's start or end,
            // so short stubs and near-misses stay visible as graph nodes.
            return false;
        }

        /// <summary>
        /// Returns <see cref="DocumentManager.CurveProjectionEqualPointTolerance"/>.
        /// </summary>
        public double PointOnCurveTolerance
        {
            get
            {
                // Read on every access rather than cached, so a change to the shared projection
                // tolerance applies to the next split without rebuilding the policy.
                double tolerance = DocumentManager.CurveProjectionEqualPointTolerance;
                return tolerance;
            }
        }

        /// <summary>
        /// Restricts intersection tests to the XY plane.
        /// </summary>
        public bool IntersectInPlan => true;

        /// <summary>
        /// Enables splitting of touching line endpoints (T-junctions) so the noded
        /// network is complete, because cross-type line↔line connectivity is the
        /// whole point of the check.
        /// </summary>
        public bool SplitAtTouchingEndpoints => true;

        /// <summary>
        /// Uses one shared intersection point per contact for node creation, so
        /// consumers cannot disagree about where a contact lies.
        /// </summary>
        public bool UseSharedIntersectionPointForNodes => true;
    }
}
