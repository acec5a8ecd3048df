using System;
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Pure decision logic for building setback feature lines. Mirrors
    /// GenerateSetbackFeaturelines' branching so it can be unit-tested without
    /// AutoCAD: source selection, break a run at a segment with no rendered
    /// geometry, and feature-line name truncation.
    /// </summary>
    public static class SetbackGeometryCore
    {
        /// <summary>
        /// A lot UUID makes "Setback_" plus 36 characters, so names are cut to 32 and keep only the
        /// start of the UUID.
        /// </summary>
        public const int MaxFeatureLineNameLength = 32;
        public const int MinimumVerticesToClose = 3;

        /// <summary>
        /// A null lot or null elements yield None. Empty collections also fall through, so an empty
        /// segment list defers to lines.
        /// </summary>
        public static SetbackGeometrySource ResolveSource(Lot lot)
        {
            var elements = lot?.Elements;
            if (elements?.SetbackSegments != null && elements.SetbackSegments.Count > 0)
                return SetbackGeometrySource.Segments;
            if (elements?.SetbackLines != null && elements.SetbackLines.Count > 0)
                return SetbackGeometrySource.Lines;
            return SetbackGeometrySource.None;
        }

        /// <summary>A segment missing a rendered end node has no geometry and
        /// must break the polyline run.</summary>
        public static bool BreaksRun(SetbackSegmentModel segment)
        {
            // The null-conditional on segment also makes a null segment break the run.
            return segment?.StartNode?.Position == null || segment.EndNode?.Position == null;
        }

        /// <summary>An arc needs a radius and a center to compute a bulge.</summary>
        public static bool HasArc(SetbackSegmentModel segment)
        {
            // Radius is only checked for presence; a zero or negative value passes.
            return segment != null
                && segment.Radius.HasValue
                && segment.Center != null
                && !double.IsNaN(segment.Center.X)
                && !double.IsNaN(segment.Center.Y);
        }

        /// <summary>A usable line point carries at least X/Y/Z and none of them
        /// is NaN.</summary>
        public static bool IsUsableLinePoint(List<double> point)
        {
            // Unlike the label outline, all three coordinates must be numbers, though Z is later
            // replaced by the pad.
            return point != null
                && point.Count >= 3
                && !double.IsNaN(point[0])
                && !double.IsNaN(point[1])
                && !double.IsNaN(point[2]);
        }

        /// <summary>A ring is only closed onto itself when it has at least
        /// three vertices.</summary>
        public static bool HasClosableVertexCount(int vertexCount)
        {
            // Two vertices would close onto themselves as a doubled line, so they are left open.
            return vertexCount >= MinimumVerticesToClose;
        }

        /// <summary>Build the lot's setback feature-line name, truncated to
        /// at most 32 characters.</summary>
        public static string BuildFeatureLineName(Guid lotUuid)
        {
            var name = $"Setback_{lotUuid}";
            // Guards the substring for names shorter than the limit, which cannot occur with a
            // UUID but keeps the call total.
            return name.Substring(0, Math.Min(MaxFeatureLineNameLength, name.Length));
        }
    }
}
