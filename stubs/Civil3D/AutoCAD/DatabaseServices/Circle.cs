// Stand-in for the Civil 3D / AutoCAD .NET API: a full circle (parameter = angle, 0..2π; splits into arcs).
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public class Circle : Curve
{
    private Point3d _center;
    private Vector3d _normal = Vector3d.ZAxis;
    private double _radius;

    public Circle(Point3d center, Vector3d normal, double radius) { _center = center; _normal = normal.GetNormal(); _radius = radius; }

    public Point3d Center { get => _center; set { AssertWriteEnabled(); _center = value; } }
    public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value.GetNormal(); } }
    public double Radius { get => _radius; set { AssertWriteEnabled(); _radius = value; } }

    protected internal override bool IsClosedCurve => true;

    internal override IReadOnlyList<CurveSegment> GetSegments()
    {
        var (u, v) = GeoUtil.PlaneAxes(_normal);
        return new[] { CurveSegment.Arc(_center, u, v, _radius, 0, GeoUtil.TwoPi, 0, GeoUtil.TwoPi) };
    }

    internal override Curve CreateSubCurve(double from, double to) => new Arc(_center, _normal, _radius, from, to);

    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        // Non-uniform scaling gives a circle here, with its radius taken from one axis. AutoCAD
        // refuses such a transform with eCannotScaleNonUniformly.
        var (c, n, r, _, _) = Arc.TransformArc(_center, _normal, _radius, 0, GeoUtil.TwoPi, transform);
        _center = c; _normal = n; _radius = r;
    }

    protected internal override string? DrawingType => "Circle";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["center"] = DrawingFile.Point(_center);
        json["radius"] = _radius;
        if (!GeoUtil.IsZNormal(_normal) || _normal.Z < 0) json["normal"] = DrawingFile.Vector(_normal);
    }
}
