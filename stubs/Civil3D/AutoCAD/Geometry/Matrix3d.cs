// Stand-in for the Civil 3D / AutoCAD .NET API: Matrix3d, an immutable 4x4 transform acting on column vectors.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// A 4x4 matrix in row-major order acting on column vectors: p' = M·p, so A * B applies B first.
/// default(Matrix3d) is the zero matrix; use <see cref="Identity"/> for "no transform".
/// </summary>
public readonly struct Matrix3d : IEquatable<Matrix3d>
{
    private readonly double[]? _m; // 16 entries, row-major; null means all zeros

    /// <summary>Builds a matrix from 16 values in row-major order.</summary>
    public Matrix3d(double[] data)
    {
        if (data == null || data.Length != 16)
            throw new ArgumentException("A Matrix3d needs exactly 16 values.", nameof(data));
        _m = (double[])data.Clone();
    }

    /// <summary>Element at <paramref name="row"/>, <paramref name="column"/> (0..3).</summary>
    public double this[int row, int column]
    {
        get
        {
            if ((uint)row > 3 || (uint)column > 3) throw new ArgumentOutOfRangeException(nameof(row));
            return _m == null ? 0.0 : _m[row * 4 + column];
        }
    }

    public static Matrix3d Identity => new Matrix3d(new double[]
    {
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        0, 0, 0, 1,
    });

    /// <summary>A translation by <paramref name="vector"/>.</summary>
    public static Matrix3d Displacement(Vector3d vector) => new Matrix3d(new double[]
    {
        1, 0, 0, vector.X,
        0, 1, 0, vector.Y,
        0, 0, 1, vector.Z,
        0, 0, 0, 1,
    });

    /// <summary>A rotation by <paramref name="angle"/> radians about <paramref name="axis"/> through <paramref name="center"/> (right-hand rule).</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        Vector3d k = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1.0 - c;
        double x = k.X, y = k.Y, z = k.Z;
        double r00 = t * x * x + c, r01 = t * x * y - s * z, r02 = t * x * z + s * y;
        double r10 = t * x * y + s * z, r11 = t * y * y + c, r12 = t * y * z - s * x;
        double r20 = t * x * z - s * y, r21 = t * y * z + s * x, r22 = t * z * z + c;
        // p' = R(p - c) + c
        double tx = center.X - (r00 * center.X + r01 * center.Y + r02 * center.Z);
        double ty = center.Y - (r10 * center.X + r11 * center.Y + r12 * center.Z);
        double tz = center.Z - (r20 * center.X + r21 * center.Y + r22 * center.Z);
        return new Matrix3d(new double[]
        {
            r00, r01, r02, tx,
            r10, r11, r12, ty,
            r20, r21, r22, tz,
            0, 0, 0, 1,
        });
    }

    /// <summary>From world coordinates to the object coordinate system of the plane with <paramref name="normal"/> (the arbitrary-axis rule).</summary>
    public static Matrix3d WorldToPlane(Vector3d normal)
    {
        var (u, v) = Autodesk.AutoCAD.DatabaseServices.GeoUtil.PlaneAxes(normal);
        var n = u.CrossProduct(v);
        return new Matrix3d(new double[]
        {
            u.X, u.Y, u.Z, 0,
            v.X, v.Y, v.Z, 0,
            n.X, n.Y, n.Z, 0,
            0, 0, 0, 1,
        });
    }

    /// <summary>A uniform scaling by <paramref name="scaleAll"/> about <paramref name="center"/>.</summary>
    public static Matrix3d Scaling(double scaleAll, Point3d center)
    {
        double k = 1.0 - scaleAll;
        return new Matrix3d(new double[]
        {
            scaleAll, 0, 0, center.X * k,
            0, scaleAll, 0, center.Y * k,
            0, 0, scaleAll, center.Z * k,
            0, 0, 0, 1,
        });
    }

    /// <summary>Returns <paramref name="leftSide"/> * this (this transform applied first).</summary>
    public Matrix3d PreMultiplyBy(Matrix3d leftSide) => leftSide * this;

    /// <summary>The inverse matrix; throws <see cref="InvalidOperationException"/> when the matrix is singular.</summary>
    public Matrix3d Inverse()
    {
        double[] a = ToArray();
        double[] inv = Identity.ToArray();
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < 4; r++)
                if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = r;
            if (Math.Abs(a[pivot * 4 + col]) < 1e-300)
                throw new InvalidOperationException("The matrix is singular and cannot be inverted.");
            if (pivot != col)
            {
                for (int c = 0; c < 4; c++)
                {
                    (a[col * 4 + c], a[pivot * 4 + c]) = (a[pivot * 4 + c], a[col * 4 + c]);
                    (inv[col * 4 + c], inv[pivot * 4 + c]) = (inv[pivot * 4 + c], inv[col * 4 + c]);
                }
            }
            double p = a[col * 4 + col];
            for (int c = 0; c < 4; c++)
            {
                a[col * 4 + c] /= p;
                inv[col * 4 + c] /= p;
            }
            for (int r = 0; r < 4; r++)
            {
                if (r == col) continue;
                double f = a[r * 4 + col];
                if (f == 0.0) continue;
                for (int c = 0; c < 4; c++)
                {
                    a[r * 4 + c] -= f * a[col * 4 + c];
                    inv[r * 4 + c] -= f * inv[col * 4 + c];
                }
            }
        }
        return new Matrix3d(inv);
    }

    /// <summary>The 16 values in row-major order.</summary>
    public double[] ToArray() => _m == null ? new double[16] : (double[])_m.Clone();

    internal Point3d Apply(Point3d p)
    {
        double x = this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3];
        double y = this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3];
        double z = this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3];
        double w = this[3, 0] * p.X + this[3, 1] * p.Y + this[3, 2] * p.Z + this[3, 3];
        return w == 1.0 || w == 0.0 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w);
    }

    internal Vector3d Apply(Vector3d v) => new Vector3d(
        this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
        this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
        this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var r = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                double s = 0.0;
                for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                r[i * 4 + j] = s;
            }
        return new Matrix3d(r);
    }

    public static bool operator ==(Matrix3d a, Matrix3d b)
    {
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                if (a[r, c] != b[r, c]) return false;
        return true;
    }

    public static bool operator !=(Matrix3d a, Matrix3d b) => !(a == b);

    public bool Equals(Matrix3d other) => this == other;
    public override bool Equals(object? obj) => obj is Matrix3d m && this == m;

    public override int GetHashCode()
    {
        var h = new HashCode();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++) h.Add(this[r, c]);
        return h.ToHashCode();
    }

    public override string ToString()
    {
        var rows = new string[4];
        for (int r = 0; r < 4; r++) rows[r] = $"({this[r, 0]},{this[r, 1]},{this[r, 2]},{this[r, 3]})";
        return "(" + string.Join(",", rows) + ")";
    }
}
