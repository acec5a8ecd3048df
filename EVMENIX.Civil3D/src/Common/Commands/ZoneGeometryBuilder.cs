using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Turns the zone boundaries of a block-lot payload into closed rings of zone points.
    /// </summary>
    public static class ZoneGeometryBuilder
    {
        /// <summary>
        /// One ring per boundary with at least three usable points (two or more values each; a
        /// missing Z counts as 0). Each ring is closed by repeating its first point when needed.
        /// </summary>
        public static List<List<ZonePoint>> GetClosedBoundaries(BlockLots blockLots)
        {
            var rings = new List<List<ZonePoint>>();
            foreach (ZoneBoundaryEntry boundary in blockLots?.ZoneBoundaries ?? new List<ZoneBoundaryEntry>())
            {
                var ring = new List<ZonePoint>();
                foreach (List<double> point in boundary?.Points ?? new List<List<double>>())
                {
                    if (point == null || point.Count < 2)
                    {
                        continue;
                    }

                    ring.Add(new ZonePoint(point[0], point[1], point.Count > 2 ? point[2] : 0.0));
                }

                if (ring.Count < 3)
                {
                    continue;
                }

                if (!ring[0].Equals(ring[ring.Count - 1]))
                {
                    ring.Add(ring[0]);
                }

                rings.Add(ring);
            }

            return rings;
        }
    }
}
