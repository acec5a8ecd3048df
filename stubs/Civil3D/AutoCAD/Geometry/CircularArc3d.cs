// Stand-in for the Civil 3D / AutoCAD .NET API: CircularArc3d, a circular arc (or full circle) in space.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// A circular arc. The parameter is the angle in radians, measured counter-clockwise about
/// <see cref="Normal"/> from <see cref="ReferenceVector"/>, running from StartAngle to EndAngle.
/// </summary>
public sealed class CircularArc3d : Curve3d
{
    private readonly Vector3d _yAxis;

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

    private static Vector3d ArbitraryX(Vector3d normal)
    {
        Plane.ArbitraryAxes(normal.GetNormal(), out Vector3d x, out _);
        return x;
    }
}
