using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Plan-geometry helpers for picking rings: the road border rings used for the road tie-in and
    /// the lot-set outer ring.
    /// </summary>
    public static class RoadBorderRingSelector
    {
        /// <summary>
        /// Shoelace area of the ring in plan, without sign; a closing point equal to the first adds
        /// nothing. Fewer than three points give 0.
        /// </summary>
        public static double AbsoluteArea2D(IReadOnlyList<ZonePoint> ring)
        {
            if (ring == null || ring.Count < 3)
            {
                return 0.0;
            }

            double twiceArea = 0.0;
            for (int i = 0; i < ring.Count; i++)
            {
                ZonePoint a = ring[i];
                ZonePoint b = ring[(i + 1) % ring.Count];
                twiceArea += a.X * b.Y - b.X * a.Y;
            }

            return Math.Abs(twiceArea) / 2.0;
        }

        /// <summary>
        /// Even-odd test of a plan point against a ring.
        /// </summary>
        public static bool ContainsPoint2D(IReadOnlyList<ZonePoint> ring, double x, double y)
        {
            if (ring == null || ring.Count < 3)
            {
                return false;
            }

            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                ZonePoint pi = ring[i];
                ZonePoint pj = ring[j];
                if ((pi.Y > y) != (pj.Y > y)
                    && x < (pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                {
                    inside = !inside;
                }
            }

            return inside;
        }
    }
}
