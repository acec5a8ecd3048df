// Stand-in for the Civil 3D / AutoCAD .NET API: CircularArc2d, a circular arc (or full circle) in the plane.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// A circular arc. The parameter is an angle in radians from <see cref="ReferenceVector"/>, measured
/// counter-clockwise, or clockwise when <see cref="IsClockWise"/>; it runs from StartAngle to EndAngle.
/// </summary>
public sealed class CircularArc2d : Curve2d
{
    /// <summary>
    /// The arc from <paramref name="startPoint"/> to <paramref name="endPoint"/>. A negative
    /// <paramref name="bulge"/> makes it clockwise. When <paramref name="bulgeFlag"/> is false the bulge
    /// is tan(θ/4) of the included angle θ; when true its size is the arc's height above the chord.
    /// </summary>
    public CircularArc2d(Point2d startPoint, Point2d endPoint, double bulge, bool bulgeFlag)
    {
        double chord = startPoint.GetDistanceTo(endPoint);
        if (chord == 0.0 || bulge == 0.0 || double.IsNaN(bulge))
            throw new ArgumentException("An arc needs distinct end points and a non-zero bulge.");
        double halfChord = chord / 2.0;
        double tanQuarter = Math.Abs(bulgeFlag ? bulge / halfChord : bulge);
        double theta = 4.0 * Math.Atan(tanQuarter);
        bool clockwise = bulge < 0.0;
        double radius = halfChord / Math.Sin(theta / 2.0);
        double toCenter = halfChord / Math.Tan(theta / 2.0); // negative when θ > π
        Vector2d u = (endPoint - startPoint) / chord;
        Vector2d side = clockwise ? -u.GetPerpendicularVector() : u.GetPerpendicularVector();
        Point2d mid = startPoint + u * halfChord;
        Center = mid + side * toCenter;
        Radius = radius;
        ReferenceVector = Vector2d.XAxis;
        IsClockWise = clockwise;
        Vector2d s = startPoint - Center;
        double a = Math.Atan2(s.Y, s.X);
        if (clockwise) a = -a;
        if (a < 0.0) a += 2.0 * Math.PI;
        StartAngle = a;
        EndAngle = a + theta;
    }

    public Point2d Center { get; }
    public double Radius { get; }
    public Vector2d ReferenceVector { get; }
    public bool IsClockWise { get; }
    public double StartAngle { get; }
    public double EndAngle { get; }

    public override Point2d StartPoint => EvaluatePoint(StartAngle);
    public override Point2d EndPoint => EvaluatePoint(EndAngle);

    public override Point2d EvaluatePoint(double parameter)
        => Center + ReferenceVector.RotateBy(IsClockWise ? -parameter : parameter) * Radius;

    public override double GetParameterOf(Point2d point)
    {
        if (point == Center) return StartAngle;
        double a = SweepAngle(point);
        if (a <= EndAngle) return a;
        return point.GetDistanceTo(StartPoint) <= point.GetDistanceTo(EndPoint) ? StartAngle : EndAngle;
    }

    /// <summary>True when the direction from the center to <paramref name="point"/> falls within the arc's sweep (with <paramref name="tolerance"/> of arc length at the ends).</summary>
    internal bool IsOnSweep(Point2d point, double tolerance)
    {
        double angTol = tolerance / Radius;
        double a = SweepAngle(point);
        return a <= EndAngle + angTol || a >= StartAngle + 2.0 * Math.PI - angTol;
    }

    /// <summary>Angle of <paramref name="point"/> in the arc's own direction, brought into [StartAngle, StartAngle + 2π).</summary>
    private double SweepAngle(Point2d point)
    {
        Vector2d v = point - Center, r = ReferenceVector;
        double a = Math.Atan2(r.X * v.Y - r.Y * v.X, r.DotProduct(v));
        if (IsClockWise) a = -a;
        double twoPi = 2.0 * Math.PI;
        while (a < StartAngle) a += twoPi;
        while (a >= StartAngle + twoPi) a -= twoPi;
        return a;
    }
}
