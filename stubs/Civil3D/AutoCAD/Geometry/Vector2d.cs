// Stand-in for the Civil 3D / AutoCAD .NET API: Vector2d, an immutable direction and length in the plane.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A 2D vector. Angles are in radians, counter-clockwise from +X.</summary>
public readonly struct Vector2d : IEquatable<Vector2d>
{
    public Vector2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }

    public static Vector2d XAxis => new Vector2d(1.0, 0.0);

    public double Length => Math.Sqrt(X * X + Y * Y);
    public double LengthSqrd => X * X + Y * Y;

    /// <summary>The unit vector in the same direction; a vector shorter than the global EqualVector is returned unchanged.</summary>
    public Vector2d GetNormal()
    {
        double len = Length;
        return len <= Tolerance.Global.EqualVector ? this : new Vector2d(X / len, Y / len);
    }

    /// <summary>This vector turned 90° counter-clockwise.</summary>
    public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);

    public double DotProduct(Vector2d vector) => X * vector.X + Y * vector.Y;

    /// <summary>This vector rotated counter-clockwise by <paramref name="angle"/> radians.</summary>
    public Vector2d RotateBy(double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return new Vector2d(X * c - Y * s, X * s + Y * c);
    }

    public static Vector2d operator -(Vector2d v) => new Vector2d(-v.X, -v.Y);
    public static Vector2d operator *(Vector2d v, double factor) => new Vector2d(v.X * factor, v.Y * factor);
    public static Vector2d operator /(Vector2d v, double divisor) => new Vector2d(v.X / divisor, v.Y / divisor);
    public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);

    public bool Equals(Vector2d other) => this == other;
    public override bool Equals(object? obj) => obj is Vector2d v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X},{Y})";
}
