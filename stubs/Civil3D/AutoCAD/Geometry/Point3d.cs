// Stand-in for the Civil 3D / AutoCAD .NET API: Point3d, an immutable point in space.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A 3D point. == and != compare exactly; IsEqualTo uses a tolerance.</summary>
public readonly struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static Point3d Origin => new Point3d(0.0, 0.0, 0.0);

    public double DistanceTo(Point3d point)
    {
        double dx = point.X - X, dy = point.Y - Y, dz = point.Z - Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public Vector3d GetVectorTo(Point3d point) => new Vector3d(point.X - X, point.Y - Y, point.Z - Z);

    /// <summary>This point mapped through <paramref name="transform"/> (translation included).</summary>
    public Point3d TransformBy(Matrix3d transform) => transform * this;

    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Point3d operator *(Matrix3d transform, Point3d p) => transform.Apply(p);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);

    public bool Equals(Point3d other) => this == other;
    public override bool Equals(object? obj) => obj is Point3d p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X},{Y},{Z})";
}
