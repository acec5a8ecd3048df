// Stand-in for the Civil 3D / AutoCAD .NET API: Curve2d, the base of the parametric 2D curves.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A bounded parametric 2D curve: a point for every parameter in <see cref="GetInterval"/>.</summary>
public abstract class Curve2d : Entity2d
{
    public abstract Point2d StartPoint { get; }
    public abstract Point2d EndPoint { get; }

    /// <summary>The point at <paramref name="parameter"/>.</summary>
    public abstract Point2d EvaluatePoint(double parameter);

    /// <summary>The parameter of the curve point closest to <paramref name="point"/>.</summary>
    public abstract double GetParameterOf(Point2d point);

    /// <summary>Shortest distance from <paramref name="point"/> to the curve (its ends included).</summary>
    public double GetDistanceTo(Point2d point) => point.GetDistanceTo(EvaluatePoint(GetParameterOf(point)));

    /// <summary>Points where the two curves cross or touch, or null when there are none (or the curves lie on each other).</summary>
    public Point2d[]? IntersectWith(Curve2d curve) => IntersectWith(curve, Tolerance.Global);

    /// <summary>As <see cref="IntersectWith(Curve2d)"/>, with points within <c>tolerance.EqualPoint</c> of both curves accepted.</summary>
    public Point2d[]? IntersectWith(Curve2d curve, Tolerance tolerance)
    {
        double eq = Math.Max(tolerance.EqualPoint, 0.0);
        var found = (this, curve) switch
        {
            (LineSegment2d a, LineSegment2d b) => LineLine(a, b, eq),
            (LineSegment2d a, CircularArc2d b) => LineArc(a, b, eq),
            (CircularArc2d a, LineSegment2d b) => LineArc(b, a, eq),
            (CircularArc2d a, CircularArc2d b) => ArcArc(a, b, eq),
            _ => throw new NotSupportedException($"Intersection of {GetType().Name} with {curve.GetType().Name} is not supported."),
        };
        var unique = new List<Point2d>();
        foreach (var p in found)
            if (!unique.Any(q => q.GetDistanceTo(p) <= eq)) unique.Add(p);
        return unique.Count == 0 ? null : unique.ToArray();
    }

    private static IEnumerable<Point2d> LineLine(LineSegment2d a, LineSegment2d b, double eq)
    {
        Vector2d d = a.EndPoint - a.StartPoint, e = b.EndPoint - b.StartPoint;
        double cross = d.X * e.Y - d.Y * e.X;
        if (Math.Abs(cross) <= 1e-15 * Math.Max(1.0, d.LengthSqrd * e.LengthSqrd))
            yield break; // parallel or collinear: no single crossing point
        Vector2d w = b.StartPoint - a.StartPoint;
        double t = (w.X * e.Y - w.Y * e.X) / cross;
        Point2d p = a.StartPoint + d * t;
        if (a.GetDistanceTo(p) <= eq && b.GetDistanceTo(p) <= eq) yield return p;
    }

    private static IEnumerable<Point2d> LineArc(LineSegment2d line, CircularArc2d arc, double eq)
    {
        Vector2d d = line.EndPoint - line.StartPoint;
        double len = d.Length;
        if (len == 0.0) yield break;
        Vector2d u = d / len;
        Vector2d f = line.StartPoint - arc.Center;
        double b = f.DotProduct(u);
        double disc = b * b - (f.LengthSqrd - arc.Radius * arc.Radius);
        if (disc < 0.0)
        {
            // The line misses the circle; accept a near-tangent within tolerance.
            Point2d foot = line.StartPoint + u * (-b);
            if (Math.Abs(foot.GetDistanceTo(arc.Center) - arc.Radius) > eq) yield break;
            disc = 0.0;
        }
        double root = Math.Sqrt(disc);
        foreach (double s in root <= eq ? new[] { -b } : new[] { -b - root, -b + root })
        {
            Point2d p = line.StartPoint + u * s;
            if (s >= -eq && s <= len + eq && arc.IsOnSweep(p, eq)) yield return p;
        }
    }

    private static IEnumerable<Point2d> ArcArc(CircularArc2d a, CircularArc2d b, double eq)
    {
        Vector2d c = b.Center - a.Center;
        double dist = c.Length;
        if (dist <= eq) yield break; // concentric: no crossing, or the same circle
        if (dist > a.Radius + b.Radius + eq || dist < Math.Abs(a.Radius - b.Radius) - eq) yield break;
        double along = (dist * dist + a.Radius * a.Radius - b.Radius * b.Radius) / (2.0 * dist);
        double h2 = a.Radius * a.Radius - along * along;
        double h = h2 > 0.0 ? Math.Sqrt(h2) : 0.0;
        Vector2d u = c / dist;
        Point2d basePoint = a.Center + u * along;
        Vector2d perp = u.GetPerpendicularVector();
        var candidates = h <= eq ? new[] { basePoint } : new[] { basePoint + perp * h, basePoint - perp * h };
        foreach (var p in candidates)
            if (a.IsOnSweep(p, eq) && b.IsOnSweep(p, eq)) yield return p;
    }
}
