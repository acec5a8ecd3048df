// Stand-in for the Civil 3D .NET API: a grading (kept as an entity on its layer).
using System.Text.Json.Nodes;

namespace Autodesk.Civil.DatabaseServices;

public class Grading : Entity
{
    internal Grading() { }

    protected internal override string? DrawingType => "Grading";

    /// <summary>Reads a drawing-file entry (only the common fields, such as the layer).</summary>
    internal static Grading FromDrawingJson(JsonObject json) => new();
}
