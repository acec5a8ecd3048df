using EVMENIX.Civil3D.Common.Types;
using Point3dWrapper = EVMENIX.Civil3D.Common.Wrappers.Point3dWrapper;

namespace Dtos
{
    /// <summary>
    /// One end of an overlap between two curves.
    /// </summary>
    public class OverlapPointDistanceError
    {
        /// <summary>
        /// The end point of the overlapping stretch.
        /// </summary>
        public Point3dWrapper Point { get; set; }

        /// <summary>
        /// Distance measured at the point; zero for overlap ends.
        /// </summary>
        public double Distance { get; set; }

        public OverlapErrorType ErrorType { get; set; }
    }
}
