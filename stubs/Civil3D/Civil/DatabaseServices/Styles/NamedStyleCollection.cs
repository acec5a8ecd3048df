// Stand-in for the Civil 3D .NET API: a collection of named styles of one kind (surface, marker, label styles).
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles;

/// <summary>A plain named style of a kind the stand-in does not model further.</summary>
public sealed class NamedStyle : StyleBase
{
    internal NamedStyle(string kind, string name)
    {
        Kind = kind;
        InitName(name);
    }

    internal string Kind { get; }
}

/// <summary>The drawing's styles of one kind, by name (Contains, indexer, Add), as the host's style collections.</summary>
public sealed class NamedStyleCollection : IEnumerable<ObjectId>
{
    private readonly Database _database;
    private readonly string _kind;

    internal NamedStyleCollection(Database database, string kind)
    {
        _database = database;
        _kind = kind;
    }

    public bool Contains(string name) => !Find(name).IsNull;

    /// <summary>The id of the style of that name; throws <see cref="ArgumentException"/> when there is none.</summary>
    public ObjectId this[string name] =>
        Find(name) is { IsNull: false } id ? id : throw new ArgumentException($"There is no {_kind} style named '{name}'.", nameof(name));

    /// <summary>Adds a style of that name; throws <see cref="ArgumentException"/> when the name is taken or empty.</summary>
    public ObjectId Add(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Contains(name))
        {
            throw new ArgumentException($"A {_kind} style named '{name}' exists already or the name is empty.", nameof(name));
        }

        return CivilDrawing.AddObject(_database, new NamedStyle(_kind, name));
    }

    public IEnumerator<ObjectId> GetEnumerator() => Styles().Select(s => s.ObjectId).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private ObjectId Find(string name) =>
        Styles().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;

    private IEnumerable<NamedStyle> Styles() => CivilDrawing.ObjectsOf<NamedStyle>(_database).Where(s => s.Kind == _kind);
}
