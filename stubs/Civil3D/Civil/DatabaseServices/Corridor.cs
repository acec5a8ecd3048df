// Stand-in for the Civil 3D .NET API: a corridor, kept as the coded feature lines of its baselines.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>A corridor: for each baseline, the point-code feature lines it was given.</summary>
public class Corridor : Entity
{
    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set { AssertWriteEnabled(); _name = value ?? string.Empty; }
    }

    // The baselines, each with its (code, points) feature lines.
    private List<Baseline> _baselines = new();

    internal Corridor() { }

    public BaselineCollection Baselines => new(this, _baselines);

    /// <summary>The host's corridor engine; the stand-in makes no feature lines.</summary>
    public void Rebuild() { }

    protected internal override IEnumerable<Point3d> ExtentsPoints() => _baselines.SelectMany(b => b.FeatureLines).SelectMany(f => f.Points);

    protected internal override string? DrawingType => "Corridor";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["name"] = _name;
        json["baselines"] = new JsonArray(_baselines.Select(b => (JsonNode)new JsonObject
        {
            ["featureLines"] = new JsonArray(b.FeatureLines.Select(f => (JsonNode)new JsonObject
            {
                ["code"] = f.Code,
                ["points"] = CivilDrawing.ToJson(f.Points),
            }).ToArray()),
        }).ToArray());
    }

    /// <summary>Reads a drawing-file entry: name and baselines, each with feature lines of a code and points.</summary>
    internal static Corridor FromDrawingJson(JsonObject json)
    {
        var corridor = new Corridor { _name = (string?)json["name"] ?? string.Empty };
        corridor._baselines = (json["baselines"] as JsonArray ?? new JsonArray())
            .Select(b => new Baseline(corridor, (b?["featureLines"] as JsonArray ?? new JsonArray())
                .Select(f => ((string?)f?["code"] ?? string.Empty, CivilDrawing.ReadPoints(f?["points"]).ToArray()))
                .ToList()))
            .ToList();
        return corridor;
    }
}
