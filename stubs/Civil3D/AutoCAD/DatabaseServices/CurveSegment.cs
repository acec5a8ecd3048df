// Stand-in for the Civil 3D / AutoCAD .NET API: internal piece geometry (line or circular arc) behind every curve.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// One line or circular-arc piece of a curve, mapped linearly onto the curve parameter range [Param0, Param1].
/// Arcs are C + R(cos a U + sin a V) for a from A0 to A1 (A1 &lt; A0 runs clockwise about U×V).
/// Curves (and Civil entities in this assembly) describe their geometry as a list of these.
/// </summary>
internal readonly struct CurveSegment
{
    public readonly bool IsArc;
    public readonly Point3d P0, P1;
    public readonly Point3d C;
    public readonly Vector3d U, V;
    public readonly double R, A0, A1;
    public readonly double Param0, Param1;

    private CurveSegment(bool isArc, Point3d p0, Point3d p1, Point3d c, Vector3d u, Vector3d v, double r, double a0, double a1, double q0, double q1)
    {
        IsArc = isArc; P0 = p0; P1 = p1; C = c; U = u; V = v; R = r; A0 = a0; A1 = a1; Param0 = q0; Param1 = q1;
    }

    public static CurveSegment Line(Point3d p0, Point3d p1, double param0, double param1) =>
        new(false, p0, p1, default, default, default, 0, 0, 0, param0, param1);

    public static CurveSegment Arc(Point3d center, Vector3d u, Vector3d v, double radius, double a0, double a1, double param0, double param1)
    {
        var p0 = center + (u * Math.Cos(a0) + v * Math.Sin(a0)) * radius;
        var p1 = center + (u * Math.Cos(a1) + v * Math.Sin(a1)) * radius;
        return new(true, p0, p1, center, u, v, radius, a0, a1, param0, param1);
    }

    /// <summary>A polyline piece from p0 to p1 with a bulge, in the plane with the given normal.</summary>
    public static CurveSegment Bulged(Point3d p0, Point3d p1, double bulge, Vector3d normal, double param0, double param1)
    {
        double chord = p0.DistanceTo(p1);
        if (Math.Abs(bulge) < 1e-12 || chord < 1e-12) return Line(p0, p1, param0, param1);
        double sweep = 4 * Math.Atan(bulge);
        double r = chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
        var (u, v) = GeoUtil.PlaneAxes(normal);
        // Work in plane coordinates (u, v) so the arc is counter-clockwise about the normal for a positive bulge.
        double x0 = (p0 - Point3d.Origin).DotProduct(u), y0 = (p0 - Point3d.Origin).DotProduct(v);
        double x1 = (p1 - Point3d.Origin).DotProduct(u), y1 = (p1 - Point3d.Origin).DotProduct(v);
        double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
        double dx = x1 - x0, dy = y1 - y0;
        // Distance from chord midpoint to centre, on the left of the chord for a positive bulge.
        double h = r * Math.Cos(sweep / 2) * Math.Sign(bulge);
        double cx = mx - dy / chord * h, cy = my + dx / chord * h;
        double a0 = Math.Atan2(y0 - cy, x0 - cx);
        double a1 = a0 + sweep;
        double elevation = (p0 - Point3d.Origin).DotProduct(normal);
        var center = Point3d.Origin + u * cx + v * cy + normal * elevation;
        // Keep the exact end points (and their own elevation along the normal, e.g. for 3D vertices).
        return new(true, p0, p1, center, u, v, r, a0, a1, param0, param1);
    }

    public double Length => IsArc ? R * Math.Abs(A1 - A0) : P0.DistanceTo(P1);

    public Vector3d Normal => IsArc ? U.CrossProduct(V) : Vector3d.ZAxis;

    /// <summary>Point at local parameter t in [0, 1] (values outside extend the piece).</summary>
    public Point3d At(double t)
    {
        if (!IsArc) return P0 + (P1 - P0) * t;
        double a = A0 + (A1 - A0) * t;
        var p = C + (U * Math.Cos(a) + V * Math.Sin(a)) * R;
        // Interpolate any offset of the end points along the normal (3D vertices of a bulged feature line).
        var n = Normal;
        double z0 = (P0 - C).DotProduct(n), z1 = (P1 - C).DotProduct(n);
        return p + n * (z0 + (z1 - z0) * t);
    }

    /// <summary>Derivative with respect to the local parameter t.</summary>
    public Vector3d DerivativeLocal(double t)
    {
        if (!IsArc) return P1 - P0;
        double a = A0 + (A1 - A0) * t;
        var n = Normal;
        double dz = (P1 - C).DotProduct(n) - (P0 - C).DotProduct(n);
        return (U * -Math.Sin(a) + V * Math.Cos(a)) * (R * (A1 - A0)) + n * dz;
    }

    public double ToParam(double t) => Param0 + (Param1 - Param0) * t;
    public double ToLocal(double param) => Param1 == Param0 ? 0 : (param - Param0) / (Param1 - Param0);

    /// <summary>Local parameter of the point of this piece closest to p (clamped to the piece unless extended).</summary>
    public double ClosestLocal(Point3d p, bool extendStart, bool extendEnd)
    {
        if (!IsArc)
        {
            var d = P1 - P0;
            double len2 = d.LengthSqrd;
            if (len2 < 1e-24) return 0;
            double t = (p - P0).DotProduct(d) / len2;
            if (!extendStart && t < 0) t = 0;
            if (!extendEnd && t > 1) t = 1;
            return t;
        }
        double x = (p - C).DotProduct(U), y = (p - C).DotProduct(V);
        if (Math.Abs(x) < 1e-14 && Math.Abs(y) < 1e-14) return 0;
        double a = Math.Atan2(y, x);
        double tl = LocalOfAngle(a, extendStart || extendEnd);
        if (tl >= 0 && tl <= 1) return tl;
        if (extendStart || extendEnd) return tl;
        return At(0).DistanceTo(p) <= At(1).DistanceTo(p) ? 0 : 1;
    }

    /// <summary>Local parameter of the arc angle a; with wrap the nearest turn is chosen even off the arc.</summary>
    public double LocalOfAngle(double a, bool anyTurn)
    {
        double sweep = A1 - A0;
        if (Math.Abs(sweep) < 1e-15) return 0;
        double rel = (a - A0) * Math.Sign(sweep);
        rel = GeoUtil.Mod2Pi(rel);
        double t = rel / Math.Abs(sweep);
        if (t <= 1 + 1e-12) return Math.Min(t, 1);
        if (anyTurn) return t;
        // Off the arc: report the nearer end side by negative/over-one value.
        double before = (GeoUtil.TwoPi - rel) / Math.Abs(sweep);
        return before < t - 1 ? -before : t;
    }
}

/// <summary>Small vector helpers shared by the curve classes.</summary>
internal static class GeoUtil
{
    public const double TwoPi = 2 * Math.PI;
    public const double PointTol = 1e-6;

    public static double Mod2Pi(double a)
    {
        a %= TwoPi;
        if (a < 0) a += TwoPi;
        return a;
    }

    /// <summary>The host's arbitrary-axis rule: the X and Y axes of the plane (object coordinate system) with this normal.</summary>
    public static (Vector3d U, Vector3d V) PlaneAxes(Vector3d normal)
    {
        var n = normal.Length < 1e-12 ? Vector3d.ZAxis : normal.GetNormal();
        Vector3d ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
        ax = ax.GetNormal();
        return (ax, n.CrossProduct(ax).GetNormal());
    }

    public static Point3d ToWorld(Point2d p, double elevation, Vector3d normal)
    {
        var (u, v) = PlaneAxes(normal);
        var n = normal.Length < 1e-12 ? Vector3d.ZAxis : normal.GetNormal();
        return Point3d.Origin + u * p.X + v * p.Y + n * elevation;
    }

    public static Point2d ToPlane(Point3d p, Vector3d normal)
    {
        var (u, v) = PlaneAxes(normal);
        var d = p - Point3d.Origin;
        return new Point2d(d.DotProduct(u), d.DotProduct(v));
    }

    public static double Elevation(Point3d p, Vector3d normal) => (p - Point3d.Origin).DotProduct(normal.GetNormal());

    public static bool IsZNormal(Vector3d n) => Math.Abs(n.X) < 1e-9 && Math.Abs(n.Y) < 1e-9;
}
