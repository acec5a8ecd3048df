using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A pending split of a road edge (right of way, sidewalk, curb, edge of pavement) at the
    /// point where a lot line extension meets it, with the lot line end whose elevation the new
    /// road node takes.
    /// </summary>
    public class RoadElementSplitRequest
    {
        /// <summary>
        /// Handle of the road edge to split.
        /// </summary>
        public string RoadEdgeHandleId { get; set; }

        /// <summary>
        /// Base layer name of the road edge (e.g. "RW", "Curb"), which selects its road layer profile.
        /// </summary>
        public string LayerName { get; set; }

        /// <summary>
        /// Where the lot line meets the road edge.
        /// </summary>
        public Point3dWrapper IntersectionPoint { get; set; }

        /// <summary>
        /// Handle of the lot line that meets the road edge.
        /// </summary>
        public string LotLineHandleId { get; set; }

        /// <summary>
        /// Which end of the lot line meets the road edge: 0 for its start, otherwise its end.
        /// </summary>
        public int LotLineEndpointIndex { get; set; }

        /// <summary>
        /// Elevation of the lot line end when the request was made; used when the lot line can
        /// no longer be read.
        /// </summary>
        public double LotLineElevation { get; set; }
    }
}
