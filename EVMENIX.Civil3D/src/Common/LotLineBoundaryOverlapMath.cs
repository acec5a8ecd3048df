using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Plan math for finding where a lot line's node chain runs along a boundary (such as the
    /// limit of grade): stretches are measured as distances along the lot line from its start.
    /// </summary>
    public static class LotLineBoundaryOverlapMath
    {
        /// <summary>
        /// A stretch along a chain covering the distances Start to End.
        /// </summary>
        public readonly struct Span
        {
            public Span(double start, double end)
            {
                Start = start;
                End = end;
            }

            public double Start { get; }
            public double End { get; }

            /// <summary>
            /// End minus Start; never negative.
            /// </summary>
            public double Length => Math.Max(0d, End - Start);
        }

        /// <summary>
        /// A point in plan.
        /// </summary>
        public readonly struct PlanPoint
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
        /// Plan length of the chain; zero for fewer than two points.
        /// </summary>
        public static double ChainLength(IReadOnlyList<PlanPoint> chain)
        {
            if (chain == null || chain.Count < 2)
                return 0d;

            double length = 0d;
            for (int i = 1; i < chain.Count; i++)
            {
                length += Distance(chain[i - 1], chain[i]);
            }
            return length;
        }

        /// <summary>
        /// The stretches of the chain lying on the boundary (within the tolerance of one of its
        /// segments, and running along it rather than crossing it), as distances along the chain.
        /// A closed boundary also has the segment from its last point back to its first.
        /// Stretches no longer than ten times the tolerance are left out, so a chain merely ending
        /// on or crossing the boundary covers nothing. The result is not merged.
        /// </summary>
        public static List<Span> OnBoundarySpans(
            IReadOnlyList<PlanPoint> chain,
            IReadOnlyList<PlanPoint> boundary,
            bool boundaryIsClosed,
            double tolerance)
        {
            var spans = new List<Span>();
            if (chain == null || chain.Count < 2 || boundary == null || boundary.Count < 2)
                return spans;

            double tol = Math.Abs(tolerance);
            double minimumSpan = 10d * tol;
            int boundarySegmentCount = boundaryIsClosed ? boundary.Count : boundary.Count - 1;

            double chainOffset = 0d;
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                PlanPoint p0 = chain[i];
                PlanPoint p1 = chain[i + 1];
                double segmentLength = Distance(p0, p1);
                if (segmentLength <= 0d)
                    continue;

                for (int j = 0; j < boundarySegmentCount; j++)
                {
                    PlanPoint q0 = boundary[j];
                    PlanPoint q1 = boundary[(j + 1) % boundary.Count];
                    if (!TryBandInterval(p0, p1, q0, q1, tol, out double t0, out double t1))
                        continue;

                    double start = chainOffset + t0 * segmentLength;
                    double end = chainOffset + t1 * segmentLength;
                    if (end - start > minimumSpan)
                        spans.Add(new Span(start, end));
                }

                chainOffset += segmentLength;
            }

            return spans;
        }

        /// <summary>
        /// Sorts the spans and joins those that overlap or lie within the tolerance of each other.
        /// </summary>
        public static List<Span> MergeSpans(IEnumerable<Span> spans, double tolerance)
        {
            var merged = new List<Span>();
            if (spans == null)
                return merged;

            double tol = Math.Abs(tolerance);
            foreach (var span in spans.OrderBy(s => s.Start).ThenBy(s => s.End))
            {
                if (merged.Count > 0 && span.Start <= merged[merged.Count - 1].End + tol)
                {
                    var last = merged[merged.Count - 1];
                    merged[merged.Count - 1] = new Span(last.Start, Math.Max(last.End, span.End));
                    continue;
                }
                merged.Add(span);
            }
            return merged;
        }

        /// <summary>
        /// The stretches of 0 to length not covered by the (merged) spans, in order; gaps no
        /// longer than the tolerance are left out.
        /// </summary>
        public static List<Span> ComplementSpans(IEnumerable<Span> coveredSpans, double length, double tolerance)
        {
            var kept = new List<Span>();
            double tol = Math.Abs(tolerance);
            double cursor = 0d;
            foreach (var span in MergeSpans(coveredSpans, tolerance))
            {
                double start = Math.Max(0d, span.Start);
                if (start - cursor > tol)
                    kept.Add(new Span(cursor, start));
                cursor = Math.Max(cursor, Math.Min(length, span.End));
            }

            if (length - cursor > tol)
                kept.Add(new Span(cursor, length));
            return kept;
        }

        /// <summary>
        /// The part [t0, t1] of segment p0-p1 (as fractions of it) lying within the tolerance of
        /// the line through q0-q1 and within the extent of q0-q1. False when there is none.
        /// </summary>
        private static bool TryBandInterval(PlanPoint p0, PlanPoint p1, PlanPoint q0, PlanPoint q1, double tol,
            out double t0, out double t1)
        {
            t0 = 0d;
            t1 = 1d;
            double qx = q1.X - q0.X;
            double qy = q1.Y - q0.Y;
            double qLength = Math.Sqrt(qx * qx + qy * qy);
            if (qLength <= 0d)
                return false;

            double ux = qx / qLength;
            double uy = qy / qLength;

            // Signed offset from the boundary line, and position along the boundary segment; both
            // are linear along p0-p1.
            double offset0 = (p0.X - q0.X) * uy - (p0.Y - q0.Y) * ux;
            double offset1 = (p1.X - q0.X) * uy - (p1.Y - q0.Y) * ux;
            double along0 = (p0.X - q0.X) * ux + (p0.Y - q0.Y) * uy;
            double along1 = (p1.X - q0.X) * ux + (p1.Y - q0.Y) * uy;

            return Clip(offset0, offset1, -tol, tol, ref t0, ref t1)
                && Clip(along0, along1, -tol, qLength + tol, ref t0, ref t1)
                && t1 > t0;
        }

        /// <summary>
        /// Narrows [t0, t1] to where the linear value from v0 (t = 0) to v1 (t = 1) lies between
        /// min and max.
        /// </summary>
        private static bool Clip(double v0, double v1, double min, double max, ref double t0, ref double t1)
        {
            double dv = v1 - v0;
            if (Math.Abs(dv) < 1e-15)
                return v0 >= min && v0 <= max;

            double ta = (min - v0) / dv;
            double tb = (max - v0) / dv;
            if (ta > tb)
                (ta, tb) = (tb, ta);

            t0 = Math.Max(t0, ta);
            t1 = Math.Min(t1, tb);
            return t1 >= t0;
        }

        private static double Distance(PlanPoint a, PlanPoint b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
