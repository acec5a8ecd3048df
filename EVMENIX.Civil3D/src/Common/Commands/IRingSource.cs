using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// A collection of closed contours with an origin shift applied.
    /// Each ring must be closed (first == last 2d point).
    /// </summary>
    public interface IRingSource
    {
        /// <summary>
        /// Each inner list is one closed ring; callers may assume the first and last points are
        /// equal.
        /// </summary>
        IReadOnlyList<IReadOnlyList<Point2dDto>> GetRings();
    }
}
