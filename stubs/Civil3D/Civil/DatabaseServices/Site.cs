// Stand-in for the Civil 3D .NET API: a site, which owns feature lines.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>A named site of a drawing (kept in model space); its feature lines are those whose owner it is.</summary>
public class Site : Entity
{
    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set { AssertWriteEnabled(); _name = value ?? string.Empty; }
    }

    internal Site() { }

    /// <summary>Creates a site of that name in the document's drawing; the name must not be taken.</summary>
    public static ObjectId Create(CivilDocument document, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A site needs a name.", nameof(name));
        }

        if (!Find(document.Database, name).IsNull)
        {
            throw new ArgumentException($"A site named '{name}' already exists.", nameof(name));
        }

        return Add(document.Database, name);
    }

    /// <summary>The ids of the feature lines of this site that are not erased.</summary>
    public ObjectIdCollection GetFeatureLineIds() =>
        CivilDrawing.IdsOf<FeatureLine>(Database, f => f.SiteId == ObjectId);

    protected internal override string? DrawingType => "Site";

    protected internal override void WriteDrawingJson(JsonObject json) => json["name"] = _name;

    internal static Site FromDrawingJson(JsonObject json)
    {
        return new Site { _name = (string?)json["name"] ?? string.Empty };
    }

    internal static ObjectId Find(Database db, string name) =>
        CivilDrawing.ObjectsOf<Site>(db).FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
        ?? ObjectId.Null;

    /// <summary>The site of that name, added when the drawing has none (a feature line's site in a drawing file).</summary>
    internal static ObjectId FindOrCreate(Database db, string name)
    {
        var id = Find(db, name);
        return id.IsNull ? Add(db, name) : id;
    }

    private static ObjectId Add(Database db, string name)
    {
        var site = new Site { _name = name };
        site.SetDatabaseDefaults(db);
        return CivilDrawing.AppendToModelSpace(db, site);
    }
}
