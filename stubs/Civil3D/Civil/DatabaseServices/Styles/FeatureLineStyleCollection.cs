// Stand-in for the Civil 3D .NET API: the feature line styles of a drawing, by name.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles;

/// <summary>The drawing's feature line styles (erased ones included, as the host lists them).</summary>
public sealed class FeatureLineStyleCollection : IEnumerable<ObjectId>
{
    private readonly Database _database;

    internal FeatureLineStyleCollection(Database database) => _database = database;

    public bool Contains(string name) => !FindAny(_database, name).IsNull;

    /// <summary>The id of the style of that name; throws <see cref="ArgumentException"/> when there is none.</summary>
    public ObjectId this[string name] =>
        FindAny(_database, name) is { IsNull: false } id ? id : throw new ArgumentException($"There is no feature line style named '{name}'.", nameof(name));

    /// <summary>Adds a style of that name; throws <see cref="ArgumentException"/> when the name is taken.</summary>
    public ObjectId Add(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Contains(name))
        {
            throw new ArgumentException($"A feature line style named '{name}' exists already or the name is empty.", nameof(name));
        }

        var style = new FeatureLineStyle();
        style.InitName(name);
        return CivilDrawing.AddObject(_database, style);
    }

    public IEnumerator<ObjectId> GetEnumerator() => Styles(_database, includeErased: true).Select(s => s.ObjectId).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>The live style of that name, or null.</summary>
    internal static ObjectId Find(Database db, string name) =>
        Styles(db, includeErased: false).FirstOrDefault(s => Same(s, name))?.ObjectId ?? ObjectId.Null;

    /// <summary>The live style of that name, added when the drawing has none (a feature line's style in a drawing file).</summary>
    internal static ObjectId FindOrCreate(Database db, string name)
    {
        var id = Find(db, name);
        if (!id.IsNull)
        {
            return id;
        }

        var style = new FeatureLineStyle();
        style.InitName(name);
        return CivilDrawing.AddObject(db, style);
    }

    private static ObjectId FindAny(Database db, string name) =>
        Styles(db, includeErased: true).OrderBy(s => s.IsErased).FirstOrDefault(s => Same(s, name))?.ObjectId ?? ObjectId.Null;

    private static bool Same(FeatureLineStyle style, string name) => string.Equals(style.Name, name, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<FeatureLineStyle> Styles(Database db, bool includeErased) =>
        CivilDrawing.ObjectsOf<FeatureLineStyle>(db, includeErased);
}
