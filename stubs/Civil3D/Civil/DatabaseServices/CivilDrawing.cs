// Stand-in for the Civil 3D .NET API: how Civil objects live in a drawing (adding, listing, class names, drawing-file entries).
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>
/// Stand-in only. Civil entities are model-space entities of the drawing's database; styles, which are not
/// entities, are kept in a per-database list. Registers the Civil class names (RXClass) and drawing-file entries.
/// </summary>
internal static class CivilDrawing
{
    private static readonly ConditionalWeakTable<Database, List<ObjectId>> NonEntities = new();

    // The class names must be registered before any code asks for a Civil class, and the readers before any
    // drawing is read; both can happen before a Civil type is first touched, hence a module initializer.
#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Register()
    {
        RXClass.Register(typeof(FeatureLine), "AeccDbFeatureLine", "AECC_FEATURE_LINE");
        RXClass.Register(typeof(TinSurface), "AeccDbSurfaceTin", "AECC_TIN_SURFACE");
        RXClass.Register(typeof(ParcelSegment), "AeccDbParcelSegment", "AECC_PARCEL_SEGMENT");
        RXClass.Register(typeof(Corridor), "AeccDbCorridor", "AECC_CORRIDOR");
        RXClass.Register(typeof(Alignment), "AeccDbAlignment", "AECC_ALIGNMENT");
        RXClass.Register(typeof(CogoPoint), "AeccDbCogoPoint", "AECC_COGO_POINT");
        RXClass.Register(typeof(Grading), "AeccDbGrading", "AECC_GRADING");
        RXClass.Register(typeof(Site), "AeccDbSite", "AECC_SITE");
        RXClass.Register(typeof(FeatureLineStyle), "AeccDbFeatureLineStyle", "AECC_FEATURELINE_STYLE");

        DrawingFile.Register("FeatureLine", (json, db) => FeatureLine.FromDrawingJson(json, db));
        DrawingFile.Register("TinSurface", (json, _) => TinSurface.FromDrawingJson(json));
        DrawingFile.Register("Site", (json, _) => Site.FromDrawingJson(json));
        DrawingFile.Register("ParcelSegment", (json, _) => ParcelSegment.FromDrawingJson(json));
        DrawingFile.Register("Corridor", (json, _) => Corridor.FromDrawingJson(json));
        DrawingFile.Register("Alignment", (json, _) => Alignment.FromDrawingJson(json));
        DrawingFile.Register("CogoPoint", (json, _) => CogoPoint.FromDrawingJson(json));
        DrawingFile.Register("Grading", (json, _) => Grading.FromDrawingJson(json));
    }

    /// <summary>Adds the entity to the drawing's model space (recorded by the running transaction, if any).</summary>
    public static ObjectId AppendToModelSpace(Database db, Autodesk.AutoCAD.DatabaseServices.Entity entity)
    {
        var modelSpace = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).Resolve()!;
        modelSpace.AppendInternal(entity);
        return entity.ObjectId;
    }

    /// <summary>Adds an object that is not an entity (a style) to the drawing.</summary>
    public static ObjectId AddObject(Database db, DBObject obj)
    {
        var id = db.AddObject(obj, db.NamedObjectsDictionaryId);
        var list = NonEntities.GetOrCreateValue(db);
        lock (list)
        {
            list.Add(id);
        }

        return id;
    }

    /// <summary>The drawing's objects of type T (entities of every block table record, and added non-entities).</summary>
    public static IEnumerable<T> ObjectsOf<T>(Database db, bool includeErased = false) where T : DBObject
    {
        if (db is null || db.IsDisposed)
        {
            return Enumerable.Empty<T>();
        }

        IEnumerable<DBObject> objects;
        if (typeof(Autodesk.AutoCAD.DatabaseServices.Entity).IsAssignableFrom(typeof(T)))
        {
            var blocks = (BlockTable)db.BlockTableId.Resolve()!;
            objects = blocks.Records.OfType<BlockTableRecord>().SelectMany(b => b.Entities).ToList();
        }
        else
        {
            var list = NonEntities.GetOrCreateValue(db);
            lock (list)
            {
                objects = list.Select(id => id.Resolve()).OfType<DBObject>().ToList();
            }
        }

        return objects.OfType<T>().Where(o => includeErased || !o.IsErased);
    }

    public static ObjectIdCollection IdsOf<T>(Database db, Func<T, bool>? filter = null) where T : DBObject =>
        new(ObjectsOf<T>(db).Where(o => filter is null || filter(o)).Select(o => o.ObjectId).ToArray());

    public static JsonArray ToJson(Point3d p) => DrawingFile.Point(p);

    public static JsonArray ToJson(IEnumerable<Point3d> points) => new(points.Select(p => (JsonNode)DrawingFile.Point(p)).ToArray());

    public static Point3d ReadPoint(JsonNode? node) => DrawingFile.P(node);

    public static List<Point3d> ReadPoints(JsonNode? node) =>
        (node as JsonArray ?? new JsonArray()).Select(DrawingFile.P).ToList();

    public static List<double>? ReadNumbers(JsonNode? node) =>
        node is JsonArray array ? array.Select(n => (double)n!).ToList() : null;
}
