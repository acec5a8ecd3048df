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
    public static Vector2d YAxis => new Vector2d(0.0, 1.0);

    public double Length => Math.Sqrt(X * X + Y * Y);
    public double LengthSqrd => X * X + Y * Y;

    /// <summary>Angle from +X, in [0, 2π).</summary>
    public double Angle
    {
        get
        {
            double a = Math.Atan2(Y, X);
            return a < 0 ? a + 2.0 * Math.PI : a;
        }
    }

    /// <summary>The unit vector in the same direction; a vector shorter than the global EqualVector is returned unchanged.</summary>
    public Vector2d GetNormal()
    {
        double len = Length;
        return len <= Tolerance.Global.EqualVector ? this : new Vector2d(X / len, Y / len);
    }

    /// <summary>This vector turned 90° counter-clockwise.</summary>
    public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);

    public double DotProduct(Vector2d vector) => X * vector.X + Y * vector.Y;
    public Vector2d Negate() => new Vector2d(-X, -Y);
    public Vector2d Add(Vector2d vector) => this + vector;
    public Vector2d Subtract(Vector2d vector) => this - vector;
    public Vector2d MultiplyBy(double factor) => this * factor;
    public Vector2d DivideBy(double divisor) => this / divisor;

    /// <summary>This vector rotated counter-clockwise by <paramref name="angle"/> radians.</summary>
    public Vector2d RotateBy(double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return new Vector2d(X * c - Y * s, X * s + Y * c);
    }

    /// <summary>Unsigned angle to <paramref name="vector"/>, in [0, π].</summary>
    public double GetAngleTo(Vector2d vector)
    {
        double denom = Length * vector.Length;
        if (denom == 0.0) return 0.0;
        return Math.Acos(Math.Clamp(DotProduct(vector) / denom, -1.0, 1.0));
    }

    public bool IsEqualTo(Vector2d vector) => IsEqualTo(vector, Tolerance.Global);
    public bool IsEqualTo(Vector2d vector, Tolerance tolerance) => (this - vector).Length <= tolerance.EqualVector;

    public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
    public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
    public static Vector2d operator -(Vector2d v) => new Vector2d(-v.X, -v.Y);
    public static Vector2d operator *(Vector2d v, double factor) => new Vector2d(v.X * factor, v.Y * factor);
    public static Vector2d operator *(double factor, Vector2d v) => v * factor;
    public static Vector2d operator /(Vector2d v, double divisor) => new Vector2d(v.X / divisor, v.Y / divisor);
    public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);

    public bool Equals(Vector2d other) => this == other;
    public override bool Equals(object? obj) => obj is Vector2d v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X},{Y})";
}
