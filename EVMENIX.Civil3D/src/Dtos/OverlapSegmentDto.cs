using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Types;

namespace Dtos
{
    /// <summary>
    /// A stretch where two curves run on top of each other: its ends, the overlapping curve
    /// itself, its length and kind, the two curves' handles and the flag drawn for it.
    /// </summary>
    public class OverlapSegmentDto
    {
        public OverlapPointDistanceError Start { get; set; }

        public OverlapPointDistanceError End { get; set; }

        /// <summary>
        /// The overlapping geometry (not in the drawing); the holder disposes it.
        /// </summary>
        public Curve OverlapCurve { get; set; }

        public double OverlapLength { get; set; }

        /// <summary>
        /// Handle of the curve the overlap was found on.
        /// </summary>
        public string CurrentCurveHandleId { get; set; }

        /// <summary>
        /// Handle of the curve it overlaps.
        /// </summary>
        public string TestingCurveHandleId { get; set; }

        /// <summary>
        /// Partial overlap, or fully enclosed when it covers the whole shorter curve.
        /// </summary>
        public OverlapErrorType OverlapType { get; set; }

        /// <summary>
        /// Kinds of the two curves (line to line, line to arc...).
        /// </summary>
        public OverlapGeometryType GeometryType { get; set; }

        /// <summary>
        /// Handle of the flag drawn for the overlap; empty when none is.
        /// </summary>
        public string FlagHandleId { get; set; }
    }
}
