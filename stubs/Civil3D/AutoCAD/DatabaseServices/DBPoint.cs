// Stand-in for the Civil 3D / AutoCAD .NET API: a point entity.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public class DBPoint : Entity
{
    private Point3d _position;

    public DBPoint(Point3d position) => _position = position;

    public Point3d Position { get => _position; set { AssertWriteEnabled(); _position = value; } }

    protected internal override IEnumerable<Point3d> ExtentsPoints() { yield return _position; }

    public override void TransformBy(Matrix3d transform) { AssertWriteEnabled(); _position = _position.TransformBy(transform); }

    protected internal override string? DrawingType => "DBPoint";
    protected internal override void WriteDrawingJson(JsonObject json) => json["position"] = DrawingFile.Point(_position);
}
