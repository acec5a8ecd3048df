// Stand-in for the Civil 3D / AutoCAD .NET API: LinearEntity2d, the base of straight 2D curves.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A straight 2D curve between <see cref="Curve2d.StartPoint"/> and <see cref="Curve2d.EndPoint"/>.</summary>
public abstract class LinearEntity2d : Curve2d
{
    /// <summary>
    /// The shared part of two pieces that are parallel within <c>tolerance.EqualVector</c> (sine of the
    /// angle between them) and on the same line within <c>tolerance.EqualPoint</c>; null when they share
    /// no more than <c>tolerance.EqualPoint</c> of length. The result runs in this piece's direction.
    /// </summary>
    public LinearEntity2d? Overlap(LinearEntity2d line, Tolerance tolerance)
    {
        Point2d a = StartPoint;
        Vector2d d = EndPoint - a;
        double len = d.Length;
        Vector2d e = line.EndPoint - line.StartPoint;
        double otherLen = e.Length;
        if (len <= tolerance.EqualPoint || otherLen <= tolerance.EqualPoint) return null;
        Vector2d u = d / len, w = e / otherLen;
        if (Math.Abs(u.X * w.Y - u.Y * w.X) > tolerance.EqualVector) return null;
        Vector2d toStart = line.StartPoint - a, toEnd = line.EndPoint - a;
        if (Math.Abs(u.X * toStart.Y - u.Y * toStart.X) > tolerance.EqualPoint ||
            Math.Abs(u.X * toEnd.Y - u.Y * toEnd.X) > tolerance.EqualPoint)
            return null;
        double t1 = toStart.DotProduct(u), t2 = toEnd.DotProduct(u);
        double lo = Math.Max(0.0, Math.Min(t1, t2));
        double hi = Math.Min(len, Math.Max(t1, t2));
        if (hi - lo <= tolerance.EqualPoint) return null;
        return new LineSegment2d(a + u * lo, a + u * hi);
    }
}
