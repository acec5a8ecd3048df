// Stand-in for the Civil 3D / AutoCAD .NET API: Vector3d, an immutable direction and length in space.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A 3D vector. Angles are in radians; rotations follow the right-hand rule about their axis.</summary>
public readonly struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static Vector3d XAxis => new Vector3d(1.0, 0.0, 0.0);
    public static Vector3d YAxis => new Vector3d(0.0, 1.0, 0.0);
    public static Vector3d ZAxis => new Vector3d(0.0, 0.0, 1.0);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double LengthSqrd => X * X + Y * Y + Z * Z;

    /// <summary>The unit vector in the same direction; a vector shorter than the global EqualVector is returned unchanged.</summary>
    public Vector3d GetNormal()
    {
        double len = Length;
        return len <= Tolerance.Global.EqualVector ? this : new Vector3d(X / len, Y / len, Z / len);
    }

    public double DotProduct(Vector3d vector) => X * vector.X + Y * vector.Y + Z * vector.Z;

    public Vector3d CrossProduct(Vector3d vector) => new Vector3d(
        Y * vector.Z - Z * vector.Y,
        Z * vector.X - X * vector.Z,
        X * vector.Y - Y * vector.X);

    public Vector3d Negate() => new Vector3d(-X, -Y, -Z);

    /// <summary>Unsigned angle to <paramref name="vector"/>, in [0, π].</summary>
    public double GetAngleTo(Vector3d vector)
    {
        double denom = Length * vector.Length;
        if (denom == 0.0) return 0.0;
        return Math.Acos(Math.Clamp(DotProduct(vector) / denom, -1.0, 1.0));
    }

    /// <summary>Angle to <paramref name="vector"/> measured counter-clockwise about <paramref name="referenceVector"/>, in [0, 2π).</summary>
    public double GetAngleTo(Vector3d vector, Vector3d referenceVector)
    {
        double angle = GetAngleTo(vector);
        if (CrossProduct(vector).DotProduct(referenceVector) < 0.0 && angle > 0.0)
            angle = 2.0 * Math.PI - angle;
        return angle;
    }

    /// <summary>This vector mapped through the linear part of <paramref name="transform"/> (translation ignored).</summary>
    public Vector3d TransformBy(Matrix3d transform) => transform * this;

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
    public static Vector3d operator *(Vector3d v, double factor) => new Vector3d(v.X * factor, v.Y * factor, v.Z * factor);
    public static Vector3d operator /(Vector3d v, double divisor) => new Vector3d(v.X / divisor, v.Y / divisor, v.Z / divisor);
    public static Vector3d operator *(Matrix3d transform, Vector3d v) => transform.Apply(v);
    public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

    public bool Equals(Vector3d other) => this == other;
    public override bool Equals(object? obj) => obj is Vector3d v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X},{Y},{Z})";
}
