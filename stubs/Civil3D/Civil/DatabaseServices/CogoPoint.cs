// Stand-in for the Civil 3D .NET API: a COGO point (a located, described point).
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

public class CogoPoint : Entity
{
    private Point3d _location;
    private string _rawDescription = string.Empty;

    internal CogoPoint(Point3d location, string rawDescription)
    {
        _location = location;
        _rawDescription = rawDescription;
    }

    public Point3d Location => _location;

    public string RawDescription
    {
        get => _rawDescription;
        set { AssertWriteEnabled(); _rawDescription = value ?? string.Empty; }
    }

    protected internal override IEnumerable<Point3d> ExtentsPoints() => new[] { _location };

    protected internal override string? DrawingType => "CogoPoint";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["location"] = CivilDrawing.ToJson(_location);
        json["description"] = _rawDescription;
    }

    /// <summary>Reads a drawing-file entry: location and description.</summary>
    internal static CogoPoint FromDrawingJson(JsonObject json)
    {
        return new CogoPoint(CivilDrawing.ReadPoint(json["location"]), (string?)json["description"] ?? string.Empty);
    }
}
