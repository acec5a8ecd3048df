using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Tests.LineWork2D;

/// <summary>Small stand-in drawings of lot lines (layer LOT LINES) and right of way (RIGHT OF WAY).</summary>
internal static class Drawings
{
    /// <summary>Opens a drawing with the given entities (stand-in JSON) as the active document.</summary>
    internal static Document Open(string entities)
    {
        string path = Path.Combine(TestMachine.LocalApplicationData, "lw2d-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path,
            $$"""
            { "layers": [ { "name": "LOT LINES", "color": 3 }, { "name": "RIGHT OF WAY", "color": 1 } ],
              "entities": [ {{entities}} ] }
            """);
        return Application.DocumentManager.Open(path);
    }

    internal static string Line(string handle, double x1, double y1, double x2, double y2, string layer = "LOT LINES") =>
        $$"""{ "type": "Line", "handle": "{{handle}}", "layer": "{{layer}}", "start": [{{x1}}, {{y1}}, 0], "end": [{{x2}}, {{y2}}, 0] }""";

    internal static ObjectId Id(this Document doc, string handle) =>
        doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);

    /// <summary>Start and end of a curve, read in a fresh transaction; null when it is erased.</summary>
    internal static (Autodesk.AutoCAD.Geometry.Point3d Start, Autodesk.AutoCAD.Geometry.Point3d End)? Ends(this Document doc, string handle)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var curve = (Curve)tr.GetObject(doc.Id(handle), OpenMode.ForRead, true);
        return curve.IsErased ? null : (curve.StartPoint, curve.EndPoint);
    }
}
