// Stand-in for the Civil 3D / AutoCAD .NET API: CircularArc3d, a circular arc (or full circle) in space.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// A circular arc. The parameter is the angle in radians, measured counter-clockwise about
/// <see cref="Normal"/> from <see cref="ReferenceVector"/>, running from StartAngle to EndAngle.
/// </summary>
public sealed class CircularArc3d : Curve3d
{
    private readonly Vector3d _yAxis;

    /// <summary>A full circle; the reference vector follows the arbitrary-axis rule.</summary>
    public CircularArc3d(Point3d center, Vector3d normal, double radius)
        : this(center, normal, ArbitraryX(normal), radius, 0.0, 2.0 * Math.PI)
    {
    }

    public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
    {
        if (normal.Length <= Tolerance.Global.EqualVector)
            throw new ArgumentException("An arc needs a non-zero normal.", nameof(normal));
        if (radius <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(radius), "An arc needs a positive radius.");
        Vector3d n = normal.GetNormal();
        // Keep only the in-plane part of the reference vector.
        Vector3d r = referenceVector - n * referenceVector.DotProduct(n);
        if (r.Length <= Tolerance.Global.EqualVector) r = ArbitraryX(n);
        Center = center;
        Normal = n;
        ReferenceVector = r.GetNormal();
        _yAxis = n.CrossProduct(ReferenceVector);
        Radius = radius;
        StartAngle = startAngle;
        EndAngle = endAngle >= startAngle ? endAngle : endAngle + 2.0 * Math.PI * Math.Ceiling((startAngle - endAngle) / (2.0 * Math.PI));
    }

    /// <summary>The arc from <paramref name="startPoint"/> through <paramref name="pointOnArc"/> to <paramref name="endPoint"/>.</summary>
    public CircularArc3d(Point3d startPoint, Point3d pointOnArc, Point3d endPoint)
    {
        Vector3d u = pointOnArc - startPoint, v = endPoint - startPoint;
        Vector3d w = u.CrossProduct(v);
        if (w.Length <= Tolerance.Global.EqualPoint * Math.Max(1.0, u.Length + v.Length))
            throw new ArgumentException("The three points are collinear or coincident.");
        // Center = start + a·u + b·v with (a·u + b·v)·u = |u|²/2 and (a·u + b·v)·v = |v|²/2.
        double uu = u.DotProduct(u), uv = u.DotProduct(v), vv = v.DotProduct(v);
        double det = uu * vv - uv * uv;
        double a = (0.5 * uu * vv - 0.5 * vv * uv) / det;
        double b = (0.5 * vv * uu - 0.5 * uu * uv) / det;
        Center = startPoint + u * a + v * b;
        Normal = w.GetNormal();
        Vector3d toStart = startPoint - Center;
        Radius = toStart.Length;
        ReferenceVector = toStart.GetNormal();
        _yAxis = Normal.CrossProduct(ReferenceVector);
        StartAngle = 0.0;
        EndAngle = ReferenceVector.GetAngleTo(endPoint - Center, Normal);
    }

    public Point3d Center { get; }
    public Vector3d Normal { get; }
    public Vector3d ReferenceVector { get; }
    public double Radius { get; }
    public double StartAngle { get; }
    public double EndAngle { get; }

    public override Interval GetInterval() => new Interval(StartAngle, EndAngle, Tolerance.Global.EqualVector);

    public override Point3d EvaluatePoint(double parameter)
        => Center + ReferenceVector * (Radius * Math.Cos(parameter)) + _yAxis * (Radius * Math.Sin(parameter));

    public override double GetParameterOf(Point3d point)
    {
        Vector3d v = point - Center;
        double x = v.DotProduct(ReferenceVector), y = v.DotProduct(_yAxis);
        if (x == 0.0 && y == 0.0) return StartAngle;
        double a = Math.Atan2(y, x);
        double twoPi = 2.0 * Math.PI;
        while (a < StartAngle) a += twoPi;
        while (a >= StartAngle + twoPi) a -= twoPi;
        if (a <= EndAngle) return a;
        return point.DistanceTo(EvaluatePoint(StartAngle)) <= point.DistanceTo(EvaluatePoint(EndAngle)) ? StartAngle : EndAngle;
    }

    public override double GetLength(double fromParameter, double toParameter, double tolerance = 0.0)
        => Math.Abs(toParameter - fromParameter) * Radius;

    private static Vector3d ArbitraryX(Vector3d normal)
    {
        Plane.ArbitraryAxes(normal.GetNormal(), out Vector3d x, out _);
        return x;
    }
}
