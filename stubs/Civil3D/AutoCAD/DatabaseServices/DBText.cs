// Stand-in for the Civil 3D / AutoCAD .NET API: a single-line text entity.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public class DBText : Entity
{
    private Point3d _position;
    /// <summary>
    /// The width factor stays at 1 in this stub, which has no WidthFactor property, whereas
    /// AutoCAD's DBText lets WidthFactor be read and set.
    /// </summary>
    private double _height = 0.2, _rotation, _widthFactor = 1;
    private string _text = string.Empty;

    public Point3d Position { get => _position; set { AssertWriteEnabled(); _position = value; } }
    public double Height { get => _height; set { AssertWriteEnabled(); _height = value; } }
    public double Rotation { get => _rotation; set { AssertWriteEnabled(); _rotation = value; } }
    public string TextString { get => _text; set { AssertWriteEnabled(); _text = value ?? string.Empty; } }

    /// <summary>Approximate box: each character 0.7 × height wide.</summary>
    protected internal override IEnumerable<Point3d> ExtentsPoints()
    {
        double w = _text.Length * _height * 0.7 * _widthFactor;
        double c = Math.Cos(_rotation), s = Math.Sin(_rotation);
        yield return _position;
        yield return new Point3d(_position.X + w * c, _position.Y + w * s, _position.Z);
        yield return new Point3d(_position.X - _height * s, _position.Y + _height * c, _position.Z);
        yield return new Point3d(_position.X + w * c - _height * s, _position.Y + w * s + _height * c, _position.Z);
    }

    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        var dir = new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0).TransformBy(transform);
        _height *= new Vector3d(0, 1, 0).TransformBy(transform).Length;
        _position = _position.TransformBy(transform);
        _rotation = GeoUtil.Mod2Pi(Math.Atan2(dir.Y, dir.X));
    }

    protected internal override string? DrawingType => "DBText";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["position"] = DrawingFile.Point(_position);
        json["height"] = _height;
        json["text"] = _text;
        if (_rotation != 0) json["rotation"] = _rotation;
    }
}
