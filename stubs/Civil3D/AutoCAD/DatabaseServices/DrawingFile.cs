// Stand-in for the Civil 3D / AutoCAD .NET API: the stand-in's own drawing file (plain JSON), with a registry for more entity types.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Stand-in only. The host's DWG format cannot be read here, so a drawing is a JSON file:
/// <code>
/// { "layers":   [ { "name": "LOT", "color": 3, "off": false, "frozen": false, "locked": false } ],
///   "blocks":   [ { "name": "B1", "entities": [ ... ] } ],
///   "entities": [ { "type": "Line", "handle": "2A", "layer": "LOT", "color": 1, "start": [x,y,z], "end": [x,y,z] }, ... ] }
/// </code>
/// Entities go to model space; "handle" (hex), "layer" and "color" (ACI index, 256 = ByLayer) are optional on every entity.
/// Built-in types: Line, Arc (center, radius, startAngle, endAngle in radians, normal), Circle (center, radius, normal),
/// Polyline (closed, elevation, normal, vertices [[x,y,bulge],...]), Polyline2d (same), Polyline3d (closed, vertices [[x,y,z],...]),
/// DBPoint (position), DBText (position, height, text, rotation), MText (location, height, contents, attachment, width),
/// BlockReference (block, position, rotation, scale). Other types register a reader with <see cref="Register"/> and
/// write themselves through <see cref="Entity.DrawingType"/> / <see cref="Entity.WriteDrawingJson"/>.
/// </summary>
public static class DrawingFile
{
    private static readonly Dictionary<string, Func<JsonObject, Database, Entity>> Readers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Line"] = (j, _) => new Line(P(j["start"]), P(j["end"])),
        ["Arc"] = (j, _) => new Arc(P(j["center"]), N(j), D(j, "radius"), D(j, "startAngle"), D(j, "endAngle")),
        ["Circle"] = (j, _) => new Circle(P(j["center"]), N(j), D(j, "radius")),
        ["Polyline"] = ReadPolyline,
        ["Polyline2d"] = ReadPolyline2d,
        ["Polyline3d"] = (j, _) =>
        {
            var pts = new Point3dCollection();
            foreach (var v in j["vertices"]?.AsArray() ?? new JsonArray()) pts.Add(P(v));
            return new Polyline3d(Poly3dType.SimplePoly, pts, j["closed"]?.GetValue<bool>() ?? false);
        },
        ["DBPoint"] = (j, _) => new DBPoint(P(j["position"])),
        ["DBText"] = (j, _) => new DBText { Position = P(j["position"]), Height = D(j, "height", 0.2), TextString = (string?)j["text"] ?? "", Rotation = D(j, "rotation") },
        ["MText"] = (j, _) => new MText
        {
            Location = P(j["location"]), TextHeight = D(j, "height", 0.2), Contents = (string?)j["contents"] ?? "", Width = D(j, "width"),
            Attachment = Enum.TryParse<AttachmentPoint>((string?)j["attachment"], true, out var a) ? a : AttachmentPoint.TopLeft,
        },
        ["BlockReference"] = (j, db) =>
        {
            var bt = (BlockTable)db.BlockTableId.Resolve()!;
            var name = (string?)j["block"] ?? throw new InvalidDataException("A BlockReference needs \"block\".");
            return new BlockReference(P(j["position"]), bt[name]) { Rotation = D(j, "rotation"), Scale = D(j, "scale", 1) };
        },
    };

    /// <summary>Adds (or replaces) the reader for entities of the given "type".</summary>
    public static void Register(string type, Func<JsonObject, Database, Entity> read) => Readers[type] = read;

    /// <summary>A JSON [x, y, z] array for a point.</summary>
    public static JsonArray Point(Point3d p) => new(p.X, p.Y, p.Z);
    public static JsonArray Vector(Vector3d v) => new(v.X, v.Y, v.Z);

    /// <summary>Reads a point from [x, y] or [x, y, z].</summary>
    public static Point3d P(JsonNode? node)
    {
        var a = node?.AsArray() ?? throw new InvalidDataException("Expected a point [x, y, z].");
        return new Point3d((double)a[0]!, (double)a[1]!, a.Count > 2 ? (double)a[2]! : 0.0);
    }

    public static double D(JsonObject j, string name, double fallback = 0.0) => j[name] is { } n ? (double)n : fallback;

    private static Vector3d N(JsonObject j) => j["normal"] is JsonArray n ? new Vector3d((double)n[0]!, (double)n[1]!, (double)n[2]!) : Vector3d.ZAxis;

    private static Entity ReadPolyline(JsonObject j, Database db)
    {
        var pl = new Polyline { Closed = j["closed"]?.GetValue<bool>() ?? false, Elevation = D(j, "elevation"), Normal = N(j) };
        int i = 0;
        foreach (var v in j["vertices"]?.AsArray() ?? new JsonArray())
        {
            var a = v!.AsArray();
            pl.AddVertexAt(i++, new Point2d((double)a[0]!, (double)a[1]!), a.Count > 2 ? (double)a[2]! : 0.0, 0, 0);
        }
        return pl;
    }

    private static Entity ReadPolyline2d(JsonObject j, Database db)
    {
        var pts = new Point3dCollection();
        var bulges = new DoubleCollection();
        double elevation = D(j, "elevation");
        foreach (var v in j["vertices"]?.AsArray() ?? new JsonArray())
        {
            var a = v!.AsArray();
            pts.Add(new Point3d((double)a[0]!, (double)a[1]!, elevation));
            bulges.Add(a.Count > 2 ? (double)a[2]! : 0.0);
        }
        return new Polyline2d(Poly2dType.SimplePoly, pts, elevation, j["closed"]?.GetValue<bool>() ?? false, 0, 0, bulges) { Normal = N(j) };
    }

    internal static Database Read(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException($"{path}: not a drawing file (JSON object expected).");
        var db = new Database(true, true) { Filename = Path.GetFullPath(path) };
        var layers = (LayerTable)db.LayerTableId.Resolve()!;
        foreach (var node in root["layers"]?.AsArray() ?? new JsonArray())
        {
            var l = node!.AsObject();
            var name = (string?)l["name"] ?? throw new InvalidDataException("A layer needs a name.");
            var rec = (LayerTableRecord?)layers.Find(name);
            if (rec is null) { rec = new LayerTableRecord { Name = name }; layers.AddInternal(rec); }
            SetUnchecked(rec, () =>
            {
                if (l["color"] is { } c) rec.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)(int)c);
                rec.IsOff = l["off"]?.GetValue<bool>() ?? false;
                rec.IsFrozen = l["frozen"]?.GetValue<bool>() ?? false;
                rec.IsLocked = l["locked"]?.GetValue<bool>() ?? false;
            });
        }
        var blocks = (BlockTable)db.BlockTableId.Resolve()!;
        var blockNodes = root["blocks"]?.AsArray() ?? new JsonArray();
        foreach (var node in blockNodes)
        {
            var name = (string?)node!["name"] ?? throw new InvalidDataException("A block needs a name.");
            if (!blocks.Has(name)) blocks.AddInternal(new BlockTableRecord { Name = name });
        }
        foreach (var node in blockNodes)
        {
            var btr = (BlockTableRecord)blocks.Find((string)node!["name"]!)!;
            foreach (var e in node["entities"]?.AsArray() ?? new JsonArray()) ReadEntity(e!.AsObject(), db, btr);
        }
        foreach (var e in root["entities"]?.AsArray() ?? new JsonArray()) ReadEntity(e!.AsObject(), db, db.ModelSpace);
        return db;
    }

    private static void ReadEntity(JsonObject j, Database db, BlockTableRecord owner)
    {
        var type = (string?)j["type"] ?? throw new InvalidDataException("An entity needs a \"type\".");
        if (!Readers.TryGetValue(type, out var read)) throw new InvalidDataException($"Unknown entity type '{type}'.");
        var entity = read(j, db);
        var layerName = (string?)j["layer"] ?? "0";
        var layers = (LayerTable)db.LayerTableId.Resolve()!;
        if (!layers.Has(layerName)) layers.AddInternal(new LayerTableRecord { Name = layerName });
        entity.SetLayerNameInternal(layers.Find(layerName)!.Name);
        if (j["color"] is { } c) entity.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)(int)c);
        long handle = j["handle"] is { } h ? long.Parse((string)h!, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : 0;
        owner.AppendWithHandle(entity, handle);
    }

    /// <summary>
    /// Raises the write-open count directly, so layer properties can be set with no transaction
    /// open. Dirty is then cleared, so the change is not marked as a modification. In AutoCAD, a
    /// database-resident record must be opened for write through a transaction before a setter
    /// runs. Otherwise the setter throws NotOpenForWrite.
    /// </summary>
    private static void SetUnchecked(DBObject obj, Action set)
    {
        obj.WriteOpens++;
        try { set(); } finally { obj.WriteOpens--; obj.Dirty = false; }
    }

    internal static void Write(Database db, string path)
    {
        var root = new JsonObject();
        var layers = new JsonArray();
        foreach (var l in ((LayerTable)db.LayerTableId.Resolve()!).Records.Cast<LayerTableRecord>())
        {
            var o = new JsonObject { ["name"] = l.Name, ["color"] = (int)l.Color.ColorIndex };
            if (l.IsOff) o["off"] = true;
            if (l.IsFrozen) o["frozen"] = true;
            if (l.IsLocked) o["locked"] = true;
            layers.Add(o);
        }
        root["layers"] = layers;
        var blocks = new JsonArray();
        foreach (var b in ((BlockTable)db.BlockTableId.Resolve()!).Records.Cast<BlockTableRecord>().Where(b => !b.IsLayout))
            blocks.Add(new JsonObject { ["name"] = b.Name, ["entities"] = WriteEntities(b) });
        if (blocks.Count > 0) root["blocks"] = blocks;
        root["entities"] = WriteEntities(db.ModelSpace);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static JsonArray WriteEntities(BlockTableRecord btr)
    {
        var arr = new JsonArray();
        foreach (var e in btr.Entities.Where(e => !e.IsErasedInternal))
        {
            if (e.DrawingType is not { } type) continue;
            var o = new JsonObject { ["type"] = type, ["handle"] = e.Handle.ToString(), ["layer"] = e.Layer };
            if (!e.Color.IsByLayer) o["color"] = (int)e.Color.ColorIndex;
            e.WriteDrawingJson(o);
            arr.Add(o);
        }
        return arr;
    }
}
