using System;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Plan geometry for recovering the bulge of each feature line span (between two PI points)
    /// from the feature line's full point list: mapping PIs into that list, telling straight spans
    /// from arcs, and fitting and checking the arc through a span.
    /// </summary>
    internal static class FeatureLineBulgeMath
    {
        /// <summary>
        /// A point in plan (X, Y).
        /// </summary>
        internal readonly struct PlanPoint
        {
            public PlanPoint(double x, double y)
            {
                X = x;
                Y = y;
            }

            public double X { get; }
            public double Y { get; }
        }

        /// <summary>
        /// What the points of a span show. Straight: every interior point lies on the chord.
        /// Bare: the span has no interior point, so the points cannot tell a line from an arc.
        /// Curved: some interior point lies off the chord.
        /// </summary>
        internal enum SpanKind
        {
            Straight,
            Bare,
            Curved
        }

        /// <summary>
        /// True when the two points are no farther apart in plan than the tolerance.
        /// </summary>
        internal static bool PlanClose(PlanPoint a, PlanPoint b, double tolerance)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy) <= tolerance;
        }

        /// <summary>
        /// Finds, for each PI in order, the index of the matching point in the full list. The
        /// search moves forward only, so the indices rise; a closed line whose last PI repeats the
        /// first maps it to a later point. Returns false when any PI has no match.
        /// </summary>
        internal static bool MapPiToAll(PlanPoint[] all, PlanPoint[] pi, double tolerance, out int[] piIndexInAll)
        {
            piIndexInAll = Array.Empty<int>();
            if (all == null || pi == null)
            {
                return false;
            }

            var indices = new int[pi.Length];
            int searchFrom = 0;
            for (int p = 0; p < pi.Length; p++)
            {
                int found = -1;
                for (int i = searchFrom; i < all.Length; i++)
                {
                    if (PlanClose(all[i], pi[p], tolerance))
                    {
                        found = i;
                        break;
                    }
                }

                if (found < 0)
                {
                    return false;
                }

                indices[p] = found;
                searchFrom = found + 1;
            }

            piIndexInAll = indices;
            return true;
        }

        /// <summary>
        /// Classifies the span from all[startIndex] to all[endIndex]. For a curved span midIndex
        /// is the interior point farthest from the chord, the best-conditioned third point for a
        /// circle fit; otherwise it is -1.
        /// </summary>
        internal static SpanKind ClassifySpan(PlanPoint[] all, int startIndex, int endIndex, double tolerance, out int midIndex)
        {
            midIndex = -1;
            if (all == null || startIndex < 0 || endIndex >= all.Length || endIndex - startIndex < 2)
            {
                return SpanKind.Bare;
            }

            var start = all[startIndex];
            var end = all[endIndex];
            double chordX = end.X - start.X;
            double chordY = end.Y - start.Y;
            double chordLength = Math.Sqrt(chordX * chordX + chordY * chordY);

            double farthest = -1.0;
            for (int i = startIndex + 1; i < endIndex; i++)
            {
                double offset;
                if (chordLength <= tolerance)
                {
                    // A span that closes on itself in plan has no chord; distance from the start
                    // point stands in for the offset.
                    double dx = all[i].X - start.X;
                    double dy = all[i].Y - start.Y;
                    offset = Math.Sqrt(dx * dx + dy * dy);
                }
                else
                {
                    offset = Math.Abs(chordX * (all[i].Y - start.Y) - chordY * (all[i].X - start.X)) / chordLength;
                }

                if (offset > farthest)
                {
                    farthest = offset;
                    midIndex = i;
                }
            }

            if (farthest <= tolerance)
            {
                midIndex = -1;
                return SpanKind.Straight;
            }

            return SpanKind.Curved;
        }

        /// <summary>
        /// Fits the circle through start, mid and end and gives the bulge of the arc from start to
        /// end passing through mid: tan(sweep / 4), positive when the arc turns counterclockwise.
        /// Returns false when the three points are collinear or two of them coincide.
        /// </summary>
        internal static bool TryFitSpanBulge(
            PlanPoint start,
            PlanPoint mid,
            PlanPoint end,
            out double bulge,
            out double centerX,
            out double centerY,
            out double radius)
        {
            bulge = 0.0;
            centerX = 0.0;
            centerY = 0.0;
            radius = 0.0;

            double ax = start.X, ay = start.Y;
            double bx = mid.X, by = mid.Y;
            double cx = end.X, cy = end.Y;

            double d = 2.0 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            double scale = Math.Max(1.0, Math.Max(Math.Abs(ax), Math.Max(Math.Abs(bx), Math.Abs(cx))));
            if (Math.Abs(d) <= 1e-12 * scale * scale)
            {
                return false;
            }

            double a2 = ax * ax + ay * ay;
            double b2 = bx * bx + by * by;
            double c2 = cx * cx + cy * cy;
            centerX = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d;
            centerY = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d;
            radius = Math.Sqrt((ax - centerX) * (ax - centerX) + (ay - centerY) * (ay - centerY));
            if (radius <= 0.0 || double.IsNaN(radius) || double.IsInfinity(radius))
            {
                return false;
            }

            // Turning direction start -> mid -> end: a left turn is a counterclockwise arc.
            double cross = (bx - ax) * (cy - by) - (by - ay) * (cx - bx);
            bool counterClockwise = cross > 0.0;

            double startAngle = Math.Atan2(ay - centerY, ax - centerX);
            double endAngle = Math.Atan2(cy - centerY, cx - centerX);
            double sweep = counterClockwise ? endAngle - startAngle : startAngle - endAngle;
            while (sweep <= 0.0)
            {
                sweep += 2.0 * Math.PI;
            }
            while (sweep > 2.0 * Math.PI)
            {
                sweep -= 2.0 * Math.PI;
            }

            double magnitude = Math.Tan(sweep / 4.0);
            bulge = counterClockwise ? magnitude : -magnitude;
            return true;
        }

        /// <summary>
        /// True when every point from all[startIndex] to all[endIndex] lies within the tolerance
        /// of the circle.
        /// </summary>
        internal static bool ValidateOnCircle(
            PlanPoint[] all,
            int startIndex,
            int endIndex,
            double centerX,
            double centerY,
            double radius,
            double tolerance)
        {
            if (all == null || startIndex < 0 || endIndex >= all.Length || startIndex > endIndex)
            {
                return false;
            }

            for (int i = startIndex; i <= endIndex; i++)
            {
                double dx = all[i].X - centerX;
                double dy = all[i].Y - centerY;
                if (Math.Abs(Math.Sqrt(dx * dx + dy * dy) - radius) > tolerance)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
