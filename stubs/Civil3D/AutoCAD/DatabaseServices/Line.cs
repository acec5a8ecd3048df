// Stand-in for the Civil 3D / AutoCAD .NET API: a straight line between two points (parameter = distance from start).
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public class Line : Curve
{
    private Point3d _start, _end;

    public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }

    public override Point3d StartPoint { get => _start; set { AssertWriteEnabled(); _start = value; } }
    public override Point3d EndPoint { get => _end; set { AssertWriteEnabled(); _end = value; } }
    public double Length => _start.DistanceTo(_end);

    internal override bool ExtendsWhole => true;

    internal override IReadOnlyList<CurveSegment> GetSegments() => new[] { CurveSegment.Line(_start, _end, 0, Length) };

    internal override Curve CreateSubCurve(double from, double to) => new Line(GetPointAtParameter(from), GetPointAtParameter(to));

    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        _start = _start.TransformBy(transform);
        _end = _end.TransformBy(transform);
    }

    public override void ReverseCurve()
    {
        AssertWriteEnabled();
        (_start, _end) = (_end, _start);
    }

    protected internal override string? DrawingType => "Line";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["start"] = DrawingFile.Point(_start);
        json["end"] = DrawingFile.Point(_end);
    }
}
