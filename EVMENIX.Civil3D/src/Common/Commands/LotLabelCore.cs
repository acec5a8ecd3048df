/*
 * Turns a lot into a label placement. The outline comes from setback segments or, failing those,
 * setback lines, with every point flattened to the pad elevation. That outline is reduced to its
 * area centroid, and the text is built separately from option flags. TryBuildLabel chains these
 * steps and yields a plan only when the outline encloses a nonzero area.
 */
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands
{
    public static class LotLabelCore
    {
        public const int MinimumOutlinePoints = 3;

        /// <summary>
        /// Returns false with plan null when fewer than three points are gathered or they enclose
        /// no area, such as three collinear points.
        /// </summary>
        public static bool TryBuildLabel(Lot lot, LotLabelOptions options, out LotLabelPlan plan)
        {
            plan = null;
            var points = CollectOutlinePoints(lot);
            if (!TryComputeCentroid(points, out var centroid))
                return false;

            plan = new LotLabelPlan(centroid, BuildLabelContents(lot, options));
            return true;
        }

        public static List<Point3dDto> CollectOutlinePoints(Lot lot)
        {
            var points = new List<Point3dDto>();
            var pad = lot.Pad;

            // Segments take precedence only when the list is non-empty; a null or empty list falls
            // through to the line data, and a lot with no elements gives an empty list.
            if (lot.Elements?.SetbackSegments != null && lot.Elements.SetbackSegments.Count > 0)
            {
                foreach (var seg in lot.Elements.SetbackSegments)
                {
                    var start = seg.StartNode?.Position;
                    var end = seg.EndNode?.Position;
                    if (start == null || end == null) continue;
                    // Consecutive segments are treated as chained, so only the first kept segment
                    // contributes its start and later ones add just their end.
                    if (points.Count == 0)
                        points.Add(new Point3dDto(start.X, start.Y, pad));
                    points.Add(new Point3dDto(end.X, end.Y, pad));
                }
            }
            else if (lot.Elements?.SetbackLines != null)
            {
                foreach (var line in lot.Elements.SetbackLines)
                {
                    foreach (var pt in line)
                    {
                        if (pt.Count >= 3 && !double.IsNaN(pt[0]))
                            points.Add(new Point3dDto(pt[0], pt[1], pad));
                    }
                }
            }

            return points;
        }

        public static bool TryComputeCentroid(List<Point3dDto> points, out Point3dDto centroid)
        {
            centroid = default;
            if (points == null || points.Count < MinimumOutlinePoints)
                return false;

            // Shoelace sums over a copy closed by repeating the first point; the signed area
            // cancels in cx and cy, so either winding gives the same centroid. For a 2 by 2 square
            // at the origin, the crosses sum to 8, area is 4, and cx = 24/24 = 1 and cy = 1.
            var pts = new List<Point3dDto>(points) { points[0] };
            double area = 0;
            double cx = 0;
            double cy = 0;
            double sumZ = 0;

            for (var i = 0; i < pts.Count - 1; i++)
            {
                var x1 = pts[i].X;
                var y1 = pts[i].Y;
                var x2 = pts[i + 1].X;
                var y2 = pts[i + 1].Y;
                var cross = x1 * y2 - x2 * y1;
                area += cross;
                cx += (x1 + x2) * cross;
                cy += (y1 + y2) * cross;
                sumZ += pts[i].Z;
            }

            area /= 2.0;
            if (area == 0 || double.IsNaN(area) || double.IsInfinity(area))
                return false;

            cx /= (6.0 * area);
            cy /= (6.0 * area);
            // Z is the mean of the input points, leaving out the appended closing copy.
            var zMean = sumZ / (pts.Count - 1);

            centroid = new Point3dDto(cx, cy, zMean);
            return true;
        }

        public static string BuildLabelContents(Lot lot, LotLabelOptions options)
        {
            // Lines come in a fixed order: lot id first, then type, FF and PAD as flagged, with
            // numbers shown to two decimals.
            var lines = new List<string> { $"Lot {lot.Id}" };

            if ((options & LotLabelOptions.ShowType) == LotLabelOptions.ShowType)
                lines.Add($"Type: {lot._type}");

            if ((options & LotLabelOptions.ShowFinishedFloor) == LotLabelOptions.ShowFinishedFloor)
                lines.Add($"FF: {lot.FinishedFloor:0.00}");

            if ((options & LotLabelOptions.ShowPad) == LotLabelOptions.ShowPad)
                lines.Add($"PAD: {lot.Pad:0.00}");

            return string.Join("\n", lines);
        }
    }
}
