using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Collects the zone boundaries and zone high central points of a block-lot payload. The
    /// zones graded on the page travel with the lots (each lot's "zone" element); the top-level
    /// "zoneBoundaries" and "zoneHighCentralPoints" snapshots are used for zones the lots do not
    /// carry.
    /// </summary>
    public static class LotZoneBoundaryExtractor
    {
        /// <summary>
        /// True when at least one lot carries a zone with a boundary of three or more points.
        /// </summary>
        public static bool HasElementsZoneData(BlockLots blockLots)
        {
            return ZonesOf(blockLots).Any();
        }

        /// <summary>
        /// One entry per zone: the lots' zones first (a zone shared by several lots counts once,
        /// by id), then the snapshot entries whose id is not among them. Returns a new list, empty
        /// when there is nothing.
        /// </summary>
        public static List<ZoneBoundaryEntry> ExtractZoneBoundaries(BlockLots blockLots)
        {
            var result = new List<ZoneBoundaryEntry>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (GradedZoneElement zone in ZonesOf(blockLots))
            {
                if (!string.IsNullOrWhiteSpace(zone.Uuid) && !seenIds.Add(zone.Uuid))
                {
                    continue;
                }

                result.Add(new ZoneBoundaryEntry
                {
                    LotSetId = zone.Uuid,
                    ParentZoneUuid = zone.ParentZoneUuid,
                    ZoneType = zone.ZoneType,
                    Points = zone.Boundary.Where(p => p != null && p.Count >= 2).Select(p => p.ToList()).ToList()
                });
            }

            foreach (ZoneBoundaryEntry entry in blockLots?.ZoneBoundaries ?? new List<ZoneBoundaryEntry>())
            {
                if (entry == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(entry.LotSetId) && seenIds.Contains(entry.LotSetId))
                {
                    continue;
                }

                result.Add(entry);
            }

            return result;
        }

        /// <summary>
        /// The high central point of each lot zone that has one (x, y and z), one per zone id.
        /// </summary>
        public static List<ZoneHighCentralPointEntry> ExtractZoneHighCentralPoints(BlockLots blockLots)
        {
            var result = new List<ZoneHighCentralPointEntry>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (GradedZoneElement zone in ZonesOf(blockLots))
            {
                if (zone.HighCentralPoint == null || zone.HighCentralPoint.Count < 3)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(zone.Uuid) && !seenIds.Add(zone.Uuid))
                {
                    continue;
                }

                result.Add(new ZoneHighCentralPointEntry
                {
                    LotSetId = zone.Uuid,
                    Point = zone.HighCentralPoint.ToList()
                });
            }

            return result;
        }

        private static IEnumerable<GradedZoneElement> ZonesOf(BlockLots blockLots)
        {
            return (blockLots?.Lots ?? new List<Lot>())
                .Select(lot => lot?.Elements?.Zone)
                .Where(zone => zone?.Boundary != null && zone.Boundary.Count(p => p != null && p.Count >= 2) >= 3)
                .Select(zone => zone!);
        }
    }
}
