// Stand-in for the Civil 3D .NET API: an alignment (a named entity on its layer, with the plan points of its tangents).
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.Civil.DatabaseServices;

public class Alignment : Entity
{
    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set { AssertWriteEnabled(); _name = value ?? string.Empty; }
    }

    // The plan points of the alignment's tangents, in order (kept from the polyline it was made from).
    private List<Point3d> _points = new();

    internal Alignment() { }

    /// <summary>
    /// Makes an alignment on the layer from the plan vertices of a polyline of the drawing (curves
    /// between tangents are not added); erases the polyline when asked. Returns its id.
    /// </summary>
    public static ObjectId Create(CivilDocument document, PolylineOptions polylineOptions, string alignmentName, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
    {
        if (polylineOptions.PlineId.Resolve() is not Polyline polyline || polyline.IsErased)
        {
            throw new ArgumentException("The id is not a polyline.", nameof(polylineOptions));
        }

        var alignment = new Alignment
        {
            _name = alignmentName ?? string.Empty,
            _points = Enumerable.Range(0, polyline.NumberOfVertices).Select(i => polyline.GetPoint2dAt(i)).Select(p => new Point3d(p.X, p.Y, 0)).ToList(),
        };
        alignment.SetDatabaseDefaults(document.Database);
        if (layerId.Resolve() is LayerTableRecord layer)
        {
            alignment.Layer = layer.Name;
        }

        var id = CivilDrawing.AppendToModelSpace(document.Database, alignment);
        if (polylineOptions.EraseExistingEntities)
        {
            polyline.UpgradeOpen();
            polyline.Erase();
        }

        return id;
    }

    protected internal override IEnumerable<Point3d> ExtentsPoints() => _points;

    protected internal override string? DrawingType => "Alignment";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["name"] = _name;
        json["points"] = CivilDrawing.ToJson(_points);
    }

    /// <summary>Reads a drawing-file entry: name and points (the layer is read with the common fields).</summary>
    internal static Alignment FromDrawingJson(JsonObject json)
    {
        return new Alignment { _name = (string?)json["name"] ?? string.Empty, _points = CivilDrawing.ReadPoints(json["points"]) };
    }
}
