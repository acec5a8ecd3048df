// Stand-in for the Civil 3D / AutoCAD .NET API: a multi-line text entity.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public class MText : Entity
{
    private Point3d _location;
    private double _textHeight = 0.2, _width;
    private string _contents = string.Empty;
    private AttachmentPoint _attachment = AttachmentPoint.TopLeft;

    public Point3d Location { get => _location; set { AssertWriteEnabled(); _location = value; } }
    public double TextHeight { get => _textHeight; set { AssertWriteEnabled(); _textHeight = value; } }
    public double Width { get => _width; set { AssertWriteEnabled(); _width = value; } }
    public string Contents { get => _contents; set { AssertWriteEnabled(); _contents = value ?? string.Empty; } }
    /// <summary>The contents without formatting codes (\P becomes a line break).</summary>
    public string Text => System.Text.RegularExpressions.Regex.Replace(_contents.Replace("\\P", "\n"), @"\\[A-Za-z][^;\\]*;|[{}]", "");
    public AttachmentPoint Attachment { get => _attachment; set { AssertWriteEnabled(); _attachment = value; } }

    /// <summary>Approximate box from the line count and the longest line (0.7 × height per character).</summary>
    protected internal override IEnumerable<Point3d> ExtentsPoints()
    {
        var lines = Text.Split('\n');
        double w = _width > 0 ? _width : lines.Max(l => l.Length) * _textHeight * 0.7;
        double h = lines.Length * _textHeight * 1.67;
        int col = ((int)_attachment - 1) % 3, row = ((int)_attachment - 1) / 3;
        double x0 = _location.X - w * col / 2.0, y1 = _location.Y + h * row / 2.0;
        yield return new Point3d(x0, y1 - h, _location.Z);
        yield return new Point3d(x0 + w, y1, _location.Z);
    }

    /// <summary>
    /// Only the location and text height follow the transform. The width stays as set and no
    /// direction is kept, unlike AutoCAD, where transforming MText also scales its width and
    /// rotates its direction.
    /// </summary>
    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        _location = _location.TransformBy(transform);
        _textHeight *= new Vector3d(0, 1, 0).TransformBy(transform).Length;
    }

    protected internal override string? DrawingType => "MText";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["location"] = DrawingFile.Point(_location);
        json["height"] = _textHeight;
        json["contents"] = _contents;
        json["attachment"] = _attachment.ToString();
        if (_width != 0) json["width"] = _width;
    }
}
