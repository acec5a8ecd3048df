// Stand-in for the Civil 3D .NET API: an alignment (kept as a named entity on its layer).
using System.Text.Json.Nodes;

namespace Autodesk.Civil.DatabaseServices;

public class Alignment : Entity
{
    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set { AssertWriteEnabled(); _name = value ?? string.Empty; }
    }

    internal Alignment() { }

    protected internal override string? DrawingType => "Alignment";

    protected internal override void WriteDrawingJson(JsonObject json) => json["name"] = _name;

    /// <summary>Reads a drawing-file entry: name (the layer is read with the common fields).</summary>
    internal static Alignment FromDrawingJson(JsonObject json)
    {
        return new Alignment { _name = (string?)json["name"] ?? string.Empty };
    }
}
