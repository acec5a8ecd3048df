// Stand-in for the Civil 3D / AutoCAD .NET API: a straight line between two points (parameter = distance from start).
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public class Line : Curve
{
    private Point3d _start, _end;
    private Vector3d _normal = Vector3d.ZAxis;

    public Line() { }
    public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }

    public override Point3d StartPoint { get => _start; set { AssertWriteEnabled(); _start = value; } }
    public override Point3d EndPoint { get => _end; set { AssertWriteEnabled(); _end = value; } }
    public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value; } }
    public Vector3d Delta => _end - _start;
    public double Length => _start.DistanceTo(_end);
    /// <summary>Plan angle of the line direction, 0..2π.</summary>
    public double Angle => GeoUtil.Mod2Pi(Math.Atan2(_end.Y - _start.Y, _end.X - _start.X));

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
