using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Contracts
{
    /// <summary>
    /// Defines the contract that governs how the split algorithm decides
    /// to split edges with boundaries
    /// </summary>
    public interface ISplitPolicy
    {
        /// <summary>
        /// When this returns true, the boundary is never used to split the edge.
        /// </summary>
        bool ShouldSkipBoundary(EdgeWrapperBase edge, EdgeWrapperBase boundary);

        /// <summary>
        /// nearStart and nearEnd tell whether the candidate split lies within tolerance of that
        /// endpoint of the edge.
        /// </summary>
        bool ShouldSuppressSplitAtEndpoint(EdgeWrapperBase edge, bool nearStart, bool nearEnd);

        /// <summary>
        /// Computes tolerance activation for determining if a point is considered on a curve's endpoints
        /// </summary>
        double PointOnCurveTolerance { get; }

        /// <summary>
        /// Indicates whether intersection computations should project to 2D (X/Y plane)
        /// </summary>
        bool IntersectInPlan { get; }

        /// <summary>
        /// Determines contact at endpoints
        /// </summary>
        /// <param name="edge"></param>
        /// <param name="boundary"></param>
        /// <returns></returns>
        bool ShouldSplitAtTouchingEndpoint(EdgeWrapperBase edge, EdgeWrapperBase boundary);

        /// <summary>
        /// Controls whether to use shared intersection point for adjacent edges
        /// </summary>
        bool UseSharedIntersectionPointForNodes { get; }
    }
}
