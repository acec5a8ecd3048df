// Stand-in for the Civil 3D .NET API: a parcel segment, a curve whose geometry is a plan polyline.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>A parcel segment; its geometry is a polyline at one elevation, handed out by <see cref="BaseCurve"/>.</summary>
public class ParcelSegment : Autodesk.Aec.DatabaseServices.Entity
{
    private Polyline _geometry = new();

    internal ParcelSegment() { }

    /// <summary>A polyline copy of the segment's geometry (not in any database).</summary>
    public override Curve BaseCurve
    {
        get
        {
            var copy = (Polyline)_geometry.Clone();
            copy.SetPropertiesFrom(this);
            return copy;
        }
    }

    protected internal override bool IsClosedCurve => _geometry.Closed;

    internal override IReadOnlyList<CurveSegment> GetSegments() => _geometry.GetSegments();

    internal override Curve CreateSubCurve(double from, double to) => _geometry.CreateSubCurve(from, to);

    protected internal override string? DrawingType => "ParcelSegment";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["closed"] = _geometry.Closed;
        json["elevation"] = _geometry.Elevation;
        var vertices = new JsonArray();
        for (int i = 0; i < _geometry.NumberOfVertices; i++)
        {
            var p = _geometry.GetPoint2dAt(i);
            vertices.Add(new JsonArray(p.X, p.Y, _geometry.GetBulgeAt(i)));
        }

        json["vertices"] = vertices;
    }

    /// <summary>Reads a drawing-file entry: vertices as [x, y, bulge], elevation and closed, as a polyline's.</summary>
    internal static ParcelSegment FromDrawingJson(JsonObject json)
    {
        var polyline = new Polyline();
        int i = 0;
        foreach (var vertex in json["vertices"] as JsonArray ?? new JsonArray())
        {
            var v = vertex!.AsArray();
            polyline.AddVertexAt(i++, new Point2d((double)v[0]!, (double)v[1]!), v.Count > 2 ? (double)v[2]! : 0.0, 0, 0);
        }

        polyline.Elevation = (double?)json["elevation"] ?? 0.0;
        polyline.Closed = (bool?)json["closed"] ?? false;
        return new ParcelSegment { _geometry = polyline };
    }
}
