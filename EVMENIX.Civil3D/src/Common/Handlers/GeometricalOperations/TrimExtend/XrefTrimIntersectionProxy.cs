/*
 * Flattens host curves and lot segments to plan (Z = 0) and finds where a lot segment meets a host
 * curve in XY. CollectPlanSegmentsFromHostCurve turns a line or polyline into its flattened
 * straight pieces, and any other curve into one chord from TryGetNonDegenerateChordEndpoints.
 * TryIntersectPlanLotWithHostSegments then tests the flattened lot segment against each piece and
 * accepts the first hit that IsPointOnSegment2d places on the lot segment. Minimum lengths scale
 * from DocumentManager.GlobalEqualPointTolerance, so pieces shorter than that are dropped rather
 * than intersected.
 */
namespace EVMENIX.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

using System;
using System.Collections.Generic;

/// <summary>
/// Plan-space (XY) helpers for intersecting lot segments with host curves.
/// </summary>
internal static class XrefTrimIntersectionProxy
{
    /// <summary>
    /// Drops Z so points at different elevations compare and intersect in plan; X and Y pass
    /// through unchanged.
    /// </summary>
    internal static Point3d FlattenWorldToPlan(Point3d wcsPoint)
    {
        return new Point3d(wcsPoint.X, wcsPoint.Y, 0.0);
    }

    /// <summary>
    /// Plan segments for lines and polylines; a single non-degenerate chord for other curves.
    /// </summary>
    internal static void CollectPlanSegmentsFromHostCurve(Curve c, List<(Point3d A, Point3d B)> segments)
    {
        // Clears first, so the caller's list holds only this curve's pieces; a null curve, a
        // thrown exception or no usable piece leaves it empty.
        segments.Clear();
        if (c == null)
        {
            return;
        }

        // Eight times the equal-point tolerance, never below 1e-8 even when the tolerance is zero;
        // e.g. a tolerance of 0.001 gives 0.008.
        double flatSegMinLen = Math.Max(DocumentManager.GlobalEqualPointTolerance * 8.0, 1e-8);
        try
        {
            if (c is Line ln)
            {
                Point3d a2 = FlattenWorldToPlan(ln.StartPoint);
                Point3d b2 = FlattenWorldToPlan(ln.EndPoint);
                // A line that is vertical, or nearly so, flattens to a near-point and yields no
                // segment; the method returns without trying a chord.
                if (a2.DistanceTo(b2) >= flatSegMinLen)
                {
                    segments.Add((a2, b2));
                }

                return;
            }

            if (c is Polyline poly)
            {
                int n = poly.NumberOfVertices;
                if (n >= 2)
                {
                    // Pieces join consecutive vertex positions, so an arc segment of the polyline
                    // is represented by the straight chord between its vertices.
                    for (int i = 0; i < n - 1; i++)
                    {
                        Point3d a = FlattenWorldToPlan(poly.GetPoint3dAt(i));
                        Point3d b = FlattenWorldToPlan(poly.GetPoint3dAt(i + 1));
                        if (a.DistanceTo(b) >= flatSegMinLen)
                        {
                            segments.Add((a, b));
                        }
                    }

                    // Adds the closing piece from the last vertex back to the first; requiring
                    // three vertices keeps a closed two-vertex polyline from repeating its only
                    // piece reversed.
                    if (poly.Closed && n >= 3)
                    {
                        Point3d a0 = FlattenWorldToPlan(poly.GetPoint3dAt(n - 1));
                        Point3d b0 = FlattenWorldToPlan(poly.GetPoint3dAt(0));
                        if (a0.DistanceTo(b0) >= flatSegMinLen)
                        {
                            segments.Add((a0, b0));
                        }
                    }

                    // If every polyline piece was too short, control falls through to the chord
                    // sampling below instead of returning nothing.
                    if (segments.Count > 0)
                    {
                        return;
                    }
                }
            }

            // Arcs, splines and other curves, and a polyline with fewer than two vertices, are
            // represented by one chord.
            if (!TryGetNonDegenerateChordEndpoints(c, out Point3d s, out Point3d e))
            {
                return;
            }

            Point3d sP = FlattenWorldToPlan(s);
            Point3d eP = FlattenWorldToPlan(e);
            // Checked again after flattening because a chord that is long in 3D can be short in
            // plan.
            if (sP.DistanceTo(eP) >= flatSegMinLen)
            {
                segments.Add((sP, eP));
            }
        }
        catch
        {
            // Discards partial results so the caller never sees a half-built list.
            segments.Clear();
        }
    }

    /// <summary>
    /// Projects p onto the segment's line; accepts it when the projection parameter lies in [-tol,
    /// 1 + tol] and the perpendicular offset is at most 16·tol. Segments shorter than tol return
    /// false.
    /// </summary>
    internal static bool IsPointOnSegment2d(Point3d p, Point3d segA, Point3d segB, double tol)
    {
        double ex = segB.X - segA.X;
        double ey = segB.Y - segA.Y;
        double len2 = (ex * ex) + (ey * ey);
        if (len2 < tol * tol)
        {
            return false;
        }

        // Example: segment (0,0)–(10,0), tol 0.01, p = (5, 0.1) gives t = 0.5, foot (5,0), offset
        // 0.1 ≤ 0.16, so true.
        double t = (((p.X - segA.X) * ex) + ((p.Y - segA.Y) * ey)) / len2;
        // tol is applied to the dimensionless parameter, so end slack grows with length: on a
        // 10-unit segment, tol 0.01 allows 0.1 past each end.
        if (t < -tol || t > 1.0 + tol)
        {
            return false;
        }

        double px = segA.X + (t * ex);
        double py = segA.Y + (t * ey);
        double d = Math.Sqrt(((p.X - px) * (p.X - px)) + ((p.Y - py) * (p.Y - py)));
        return d <= tol * 16.0;
    }

    /// <summary>
    /// Returns the first plan hit of the flattened lot segment against the host pieces, in list
    /// order; hitPlanWcs has Z = 0.
    /// </summary>
    internal static bool TryIntersectPlanLotWithHostSegments(
        Point3d lotWcsA,
        Point3d lotWcsB,
        IReadOnlyList<(Point3d A, Point3d B)> hostPlanSegs,
        out Point3d hitPlanWcs)
    {
        hitPlanWcs = new Point3d();
        if (hostPlanSegs == null || hostPlanSegs.Count == 0)
        {
            return false;
        }

        Point3d pa = FlattenWorldToPlan(lotWcsA);
        Point3d pb = FlattenWorldToPlan(lotWcsB);
        // Four times the tolerance, half the floor used when collecting host pieces; it is both
        // the minimum length and the tolerance given to IsPointOnSegment2d.
        double lotMinLen = Math.Max(DocumentManager.GlobalEqualPointTolerance * 4.0, 1e-8);
        if (pa.DistanceTo(pb) < lotMinLen)
        {
            return false;
        }

        using Line tmpLot = new Line(pa, pb);
        foreach ((Point3d ha, Point3d hb) in hostPlanSegs)
        {
            if (ha.DistanceTo(hb) < lotMinLen)
            {
                continue;
            }

            using Line tmpHost = new Line(ha, hb);
            using Point3dCollection hits = new Point3dCollection();
            // First pass: the hit must lie on both bounded segments.
            tmpLot.IntersectWith(tmpHost, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
            for (int hi = 0; hi < hits.Count; hi++)
            {
                Point3d hp = FlattenWorldToPlan(hits[hi]);
                if (IsPointOnSegment2d(hp, pa, pb, lotMinLen))
                {
                    hitPlanWcs = hp;
                    return true;
                }
            }

            // Empties the collection so extended-line results are not mixed with the rejected
            // first-pass points.
            hits.Clear();
            // Second pass extends both lines, so a host piece that stops short still counts when
            // its extension crosses the lot; the result must still lie on the lot segment.
            tmpLot.IntersectWith(tmpHost, Intersect.ExtendBoth, hits, IntPtr.Zero, IntPtr.Zero);
            for (int hj = 0; hj < hits.Count; hj++)
            {
                Point3d hp = FlattenWorldToPlan(hits[hj]);
                if (IsPointOnSegment2d(hp, pa, pb, lotMinLen))
                {
                    hitPlanWcs = hp;
                    return true;
                }
            }
        }

        // No piece gave a hit on the lot segment; hitPlanWcs stays at the origin.
        return false;
    }

    /// <summary>
    /// Finds two points on c at least minChord apart: the endpoints first, then sampled parameter
    /// pairs, so a closed curve whose start and end coincide still yields a chord.
    /// </summary>
    internal static bool TryGetNonDegenerateChordEndpoints(Curve c, out Point3d s, out Point3d e)
    {
        s = new Point3d();
        e = new Point3d();
        if (c == null)
        {
            return false;
        }

        double minChord = Math.Max(DocumentManager.GlobalEqualPointTolerance * 8.0, 1e-8);
        try
        {
            s = c.StartPoint;
            e = c.EndPoint;
            if (s.DistanceTo(e) >= minChord)
            {
                return true;
            }

            double sp = c.StartParam;
            double span = c.EndParam - sp;
            // A zero or negative parameter span leaves nothing to sample.
            if (span <= 1e-14)
            {
                return false;
            }

            // Tries the 15 pairs (0.10, 0.25), (0.10, 0.40), … in order; the first far-enough pair
            // wins. On a full circle over 0 to 2π, the first pair spans 0.15·2π of angle, a chord
            // of about 0.91·radius.
            double[] ts = { 0.10, 0.25, 0.40, 0.60, 0.75, 0.90 };
            for (int i = 0; i < ts.Length; i++)
            {
                for (int j = i + 1; j < ts.Length; j++)
                {
                    double pa = sp + (span * ts[i]);
                    double pb = sp + (span * ts[j]);
                    s = c.GetPointAtParameter(pa);
                    e = c.GetPointAtParameter(pb);
                    if (s.DistanceTo(e) >= minChord)
                    {
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Logs the message and falls through to false; s and e keep whatever they were last
            // assigned.
            GradingFeatureLinesLogger.Instance.LogOperation(
                "XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints",
                "Chord endpoint sampling failed.",
                new Dictionary<string, object> { { "Message", ex.Message } });
        }

        return false;
    }
}
