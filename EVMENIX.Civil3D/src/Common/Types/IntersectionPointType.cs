namespace EVMENIX.Civil3D.Common.Types
{
    /// <summary>
    /// Where an edge end meets the edge it is extended to.
    /// </summary>
    public enum IntersectionPointType
    {
        /// <summary>
        /// No intersection recorded.
        /// </summary>
        None,

        /// <summary>
        /// The end already lies on the other edge, where the extension would begin.
        /// </summary>
        BeginIntersection,

        /// <summary>
        /// The end reaches the other edge only when extended along its end tangent.
        /// </summary>
        ExtendedIntersection
    }
}
