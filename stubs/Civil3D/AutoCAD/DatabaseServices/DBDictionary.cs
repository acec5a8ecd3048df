// Stand-in for the Civil 3D / AutoCAD .NET API: a dictionary of named database objects (e.g. the named objects dictionary).
using System.Collections;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Named entries (case-insensitive keys) that own their objects.</summary>
public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private List<KeyValuePair<string, ObjectId>> _entries = new();

    private IEnumerable<KeyValuePair<string, ObjectId>> Live =>
        _entries.Where(e => e.Value.Resolve() is { IsErasedInternal: false });

    public bool Contains(string entryName) => Live.Any(e => string.Equals(e.Key, entryName, StringComparison.OrdinalIgnoreCase));

    public ObjectId GetAt(string entryName) =>
        Live.FirstOrDefault(e => string.Equals(e.Key, entryName, StringComparison.OrdinalIgnoreCase)).Value is { IsNull: false } id
            ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"'{entryName}' not found.");

    /// <summary>Stores the object under the name (adding it to the database); an existing entry's object is erased.</summary>
    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        AssertWriteEnabled();
        if (DatabaseInternal is null) throw new Runtime.Exception(ErrorStatus.NoDatabase, "The dictionary is not in a database.");
        int index = _entries.FindIndex(e => string.Equals(e.Key, searchKey, StringComparison.OrdinalIgnoreCase) && e.Value.Resolve() is { IsErasedInternal: false });
        if (index >= 0)
        {
            var old = _entries[index].Value.Resolve();
            if (ReferenceEquals(old, newValue)) return newValue.ObjectId;
            if (old is not null) { OwnedVertices.Touch(this, old); old.IsErasedInternal = true; old.RaiseErased(true); }
            _entries.RemoveAt(index);
        }
        var id = newValue.DatabaseInternal is null ? DatabaseInternal.AddObject(newValue, ObjectId) : newValue.ObjectId;
        newValue.OwnerIdInternal = ObjectId;
        _entries.Add(new(searchKey, id));
        return id;
    }

    public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public readonly struct DBDictionaryEntry
{
    public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}
