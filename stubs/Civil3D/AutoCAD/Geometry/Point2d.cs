// Stand-in for the Civil 3D / AutoCAD .NET API: Point2d, an immutable point in the plane.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A 2D point. == and != compare exactly; IsEqualTo uses a tolerance.</summary>
public readonly struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }

    public double GetDistanceTo(Point2d point) => Math.Sqrt((point.X - X) * (point.X - X) + (point.Y - Y) * (point.Y - Y));

    public bool IsEqualTo(Point2d point) => IsEqualTo(point, Tolerance.Global);
    public bool IsEqualTo(Point2d point, Tolerance tolerance) => GetDistanceTo(point) <= tolerance.EqualPoint;

    public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
    public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
    public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
    public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Point2d a, Point2d b) => !(a == b);

    public bool Equals(Point2d other) => this == other;
    public override bool Equals(object? obj) => obj is Point2d p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X},{Y})";
}
