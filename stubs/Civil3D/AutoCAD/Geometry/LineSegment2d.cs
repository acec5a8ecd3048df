// Stand-in for the Civil 3D / AutoCAD .NET API: LineSegment2d, a straight segment between two 2D points.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A straight segment; parameter 0 is the start point and 1 the end point.</summary>
public sealed class LineSegment2d : LinearEntity2d
{
    private readonly Point2d _start;
    private readonly Point2d _end;

    public LineSegment2d(Point2d startPoint, Point2d endPoint)
    {
        _start = startPoint;
        _end = endPoint;
    }

    public override Point2d StartPoint => _start;
    public override Point2d EndPoint => _end;
    public double Length => _start.GetDistanceTo(_end);

    public override Point2d EvaluatePoint(double parameter) => _start + (_end - _start) * parameter;

    public override double GetParameterOf(Point2d point)
    {
        Vector2d d = _end - _start;
        double lenSq = d.LengthSqrd;
        if (lenSq == 0.0) return 0.0;
        return Math.Clamp((point - _start).DotProduct(d) / lenSq, 0.0, 1.0);
    }
}
