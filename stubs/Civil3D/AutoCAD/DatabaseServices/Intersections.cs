// Stand-in for the Civil 3D / AutoCAD .NET API: internal plan intersection of line and arc pieces behind Entity.IntersectWith.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Intersects two entities' pieces in plan (XY), then keeps the hits where both curves are at the same height
/// (or, with a projection plane, returns the hits projected onto the plane).
/// </summary>
internal static class Intersections
{
    private const double Eps = 1e-9;

    public static void Find(Entity a, Entity b, Intersect mode, Plane? plane, Point3dCollection points)
    {
        var sa = Flatten(a.IntersectionSegments);
        var sb = Flatten(b.IntersectionSegments);
        if (sa.Count == 0 || sb.Count == 0) return;
        bool extA = (mode == Intersect.ExtendThis || mode == Intersect.ExtendBoth) && !a.IsClosedForIntersection;
        bool extB = (mode == Intersect.ExtendArgument || mode == Intersect.ExtendBoth) && !b.IsClosedForIntersection;
        var found = new List<Point3d>();
        for (int i = 0; i < sa.Count; i++)
        {
            bool aStart = extA && (i == 0 || a.ExtendsWhole), aEnd = extA && (i == sa.Count - 1 || a.ExtendsWhole);
            for (int j = 0; j < sb.Count; j++)
            {
                bool bStart = extB && (j == 0 || b.ExtendsWhole), bEnd = extB && (j == sb.Count - 1 || b.ExtendsWhole);
                foreach (var (x, y) in PlanHits(sa[i], sb[j]))
                {
                    if (!Local(sa[i], x, y, aStart, aEnd, out double ta) || !Local(sb[j], x, y, bStart, bEnd, out double tb)) continue;
                    var pa = sa[i].At(ta);
                    var pb = sb[j].At(tb);
                    Point3d hit;
                    if (plane is null)
                    {
                        if (Math.Abs(pa.Z - pb.Z) > 1e-6 * Math.Max(1.0, Math.Abs(pa.Z))) continue;
                        hit = new Point3d(x, y, pa.Z);
                    }
                    else
                    {
                        var n = plane.Normal.GetNormal();
                        var p = new Point3d(x, y, pa.Z);
                        hit = p - n * (p - plane.PointOnPlane).DotProduct(n);
                    }
                    if (!found.Any(f => f.DistanceTo(hit) < 1e-8)) found.Add(hit);
                }
            }
        }
        foreach (var p in found) points.Add(p);
    }

    /// <summary>Arcs not parallel to the XY plane are replaced by short chords.</summary>
    private static List<CurveSegment> Flatten(IReadOnlyList<CurveSegment> segs)
    {
        var result = new List<CurveSegment>();
        foreach (var s in segs)
        {
            if (!s.IsArc || GeoUtil.IsZNormal(s.Normal)) { result.Add(s); continue; }
            // Splitting a tilted arc into 32 chords makes its hits only approximate in this stub,
            // whereas AutoCAD intersects the true arc.
            const int n = 32;
            for (int k = 0; k < n; k++)
                result.Add(CurveSegment.Line(s.At((double)k / n), s.At((double)(k + 1) / n), s.ToParam((double)k / n), s.ToParam((double)(k + 1) / n)));
        }
        return result;
    }

    /// <summary>Candidate plan points where the full lines / circles of the two pieces meet.</summary>
    private static IEnumerable<(double X, double Y)> PlanHits(CurveSegment s, CurveSegment t)
    {
        if (!s.IsArc && !t.IsArc) return LineLine(s, t);
        if (s.IsArc && t.IsArc) return CircleCircle(s.C.X, s.C.Y, s.R, t.C.X, t.C.Y, t.R);
        var line = s.IsArc ? t : s;
        var arc = s.IsArc ? s : t;
        return LineCircle(line, arc.C.X, arc.C.Y, arc.R);
    }

    private static IEnumerable<(double, double)> LineLine(CurveSegment s, CurveSegment t)
    {
        double dx1 = s.P1.X - s.P0.X, dy1 = s.P1.Y - s.P0.Y, dx2 = t.P1.X - t.P0.X, dy2 = t.P1.Y - t.P0.Y;
        double den = dx1 * dy2 - dy1 * dx2;
        double scale = Math.Sqrt((dx1 * dx1 + dy1 * dy1) * (dx2 * dx2 + dy2 * dy2));
        if (scale < 1e-24 || Math.Abs(den) < 1e-12 * scale) yield break;
        double u = ((t.P0.X - s.P0.X) * dy2 - (t.P0.Y - s.P0.Y) * dx2) / den;
        yield return (s.P0.X + u * dx1, s.P0.Y + u * dy1);
    }

    private static IEnumerable<(double, double)> LineCircle(CurveSegment line, double cx, double cy, double r)
    {
        double dx = line.P1.X - line.P0.X, dy = line.P1.Y - line.P0.Y;
        double a = dx * dx + dy * dy;
        if (a < 1e-24) yield break;
        double fx = line.P0.X - cx, fy = line.P0.Y - cy;
        double b = 2 * (fx * dx + fy * dy), c = fx * fx + fy * fy - r * r;
        double disc = b * b - 4 * a * c;
        if (disc < -1e-9 * Math.Max(1.0, b * b)) yield break;
        if (disc <= 1e-12 * Math.Max(1.0, b * b))
        {
            double u = -b / (2 * a);
            yield return (line.P0.X + u * dx, line.P0.Y + u * dy);
            yield break;
        }
        double sq = Math.Sqrt(disc);
        foreach (var u in new[] { (-b - sq) / (2 * a), (-b + sq) / (2 * a) })
            yield return (line.P0.X + u * dx, line.P0.Y + u * dy);
    }

    private static IEnumerable<(double, double)> CircleCircle(double x0, double y0, double r0, double x1, double y1, double r1)
    {
        double dx = x1 - x0, dy = y1 - y0, d = Math.Sqrt(dx * dx + dy * dy);
        if (d < 1e-12) yield break;
        double tol = 1e-9 * Math.Max(1.0, r0 + r1);
        if (d > r0 + r1 + tol || d < Math.Abs(r0 - r1) - tol) yield break;
        double a = (r0 * r0 - r1 * r1 + d * d) / (2 * d);
        double h2 = r0 * r0 - a * a;
        double h = h2 <= 0 ? 0 : Math.Sqrt(h2);
        double mx = x0 + a * dx / d, my = y0 + a * dy / d;
        if (h < tol) { yield return (mx, my); yield break; }
        yield return (mx + h * dy / d, my - h * dx / d);
        yield return (mx - h * dy / d, my + h * dx / d);
    }

    /// <summary>Local parameter of the plan point on the piece; false when it is off the (possibly extended) piece.</summary>
    private static bool Local(CurveSegment s, double x, double y, bool extStart, bool extEnd, out double t)
    {
        if (!s.IsArc)
        {
            double dx = s.P1.X - s.P0.X, dy = s.P1.Y - s.P0.Y, len2 = dx * dx + dy * dy;
            t = len2 < 1e-24 ? 0 : ((x - s.P0.X) * dx + (y - s.P0.Y) * dy) / len2;
            double tol = Eps / Math.Max(Math.Sqrt(len2), 1e-12) + 1e-12;
            if (t < -tol && !extStart) return false;
            if (t > 1 + tol && !extEnd) return false;
            if (!extStart) t = Math.Max(t, 0);
            if (!extEnd) t = Math.Min(t, 1);
            return true;
        }
        // U and V are horizontal for an arc parallel to XY, so the plan angle is measured in them.
        double px = x - s.C.X, py = y - s.C.Y;
        double ang = Math.Atan2(px * s.V.X + py * s.V.Y, px * s.U.X + py * s.U.Y);
        bool whole = extStart || extEnd;
        t = s.LocalOfAngle(ang, whole);
        if (whole) return true;
        double angTol = Eps / Math.Max(s.R, 1e-12) / Math.Max(Math.Abs(s.A1 - s.A0), 1e-12) + 1e-12;
        if (t < -angTol || t > 1 + angTol) return false;
        t = Math.Clamp(t, 0, 1);
        return true;
    }
}
