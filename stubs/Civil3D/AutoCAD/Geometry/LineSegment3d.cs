// Stand-in for the Civil 3D / AutoCAD .NET API: LineSegment3d, a straight segment between two points.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A straight segment; parameter 0 is the start point and 1 the end point.</summary>
public sealed class LineSegment3d : Curve3d
{
    private readonly Point3d _start;
    private readonly Point3d _end;

    public LineSegment3d(Point3d startPoint, Point3d endPoint)
    {
        _start = startPoint;
        _end = endPoint;
    }

    public override Point3d StartPoint => _start;
    public override Point3d EndPoint => _end;

    public override Interval GetInterval() => new Interval(0.0, 1.0, Tolerance.Global.EqualPoint);
    public override Point3d EvaluatePoint(double parameter) => _start + (_end - _start) * parameter;

    public override double GetParameterOf(Point3d point)
    {
        Vector3d d = _end - _start;
        double lenSq = d.LengthSqrd;
        if (lenSq == 0.0) return 0.0;
        return Math.Clamp((point - _start).DotProduct(d) / lenSq, 0.0, 1.0);
    }
}
