// Stand-in for the Civil 3D / AutoCAD .NET API: the id and object collections and the clone id map.
using System.Collections;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class ObjectIdCollection : DisposableWrapper, IEnumerable<ObjectId>, IList
{
    private readonly List<ObjectId> _ids;

    public ObjectIdCollection() => _ids = new List<ObjectId>();
    public ObjectIdCollection(ObjectId[] ids) => _ids = new List<ObjectId>(ids);

    public int Count => _ids.Count;
    public int Add(ObjectId value) { _ids.Add(value); return _ids.Count - 1; }
    public void Remove(ObjectId value) => _ids.Remove(value);
    public void RemoveAt(int index) => _ids.RemoveAt(index);
    public void Insert(int index, ObjectId value) => _ids.Insert(index, value);
    public bool Contains(ObjectId value) => _ids.Contains(value);
    public int IndexOf(ObjectId value) => _ids.IndexOf(value);
    public void Clear() => _ids.Clear();
    public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _ids.GetEnumerator();

    object? IList.this[int index] { get => _ids[index]; set => _ids[index] = (ObjectId)value!; }
    bool IList.IsFixedSize => false;
    bool IList.IsReadOnly => false;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => _ids;
    int IList.Add(object? value) => Add((ObjectId)value!);
    bool IList.Contains(object? value) => value is ObjectId id && Contains(id);
    int IList.IndexOf(object? value) => value is ObjectId id ? IndexOf(id) : -1;
    void IList.Insert(int index, object? value) => Insert(index, (ObjectId)value!);
    void IList.Remove(object? value) { if (value is ObjectId id) Remove(id); }
    void ICollection.CopyTo(Array array, int index) => ((ICollection)_ids).CopyTo(array, index);
}

/// <summary>A list of database objects (e.g. split or exploded curves); disposing it leaves the objects alone.</summary>
public sealed class DBObjectCollection : DisposableWrapper, IEnumerable<DBObject>, IList
{
    private readonly List<DBObject> _items = new();

    public int Count => _items.Count;
    public DBObject this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Add(DBObject value) { _items.Add(value); return _items.Count - 1; }
    public void Remove(DBObject value) => _items.Remove(value);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public void Insert(int index, DBObject value) => _items.Insert(index, value);
    public bool Contains(DBObject value) => _items.Contains(value);
    public int IndexOf(DBObject value) => _items.IndexOf(value);
    public void Clear() => _items.Clear();
    public IEnumerator<DBObject> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    object? IList.this[int index] { get => _items[index]; set => _items[index] = (DBObject)value!; }
    bool IList.IsFixedSize => false;
    bool IList.IsReadOnly => false;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => _items;
    int IList.Add(object? value) => Add((DBObject)value!);
    bool IList.Contains(object? value) => value is DBObject o && Contains(o);
    int IList.IndexOf(object? value) => value is DBObject o ? IndexOf(o) : -1;
    void IList.Insert(int index, object? value) => Insert(index, (DBObject)value!);
    void IList.Remove(object? value) { if (value is DBObject o) Remove(o); }
    void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
}

/// <summary>Source id to clone id map filled by <see cref="Database.WblockCloneObjects"/>.</summary>
public sealed class IdMapping : DisposableWrapper, IEnumerable<IdPair>
{
    private readonly Dictionary<ObjectId, IdPair> _pairs = new();

    public IdPair this[ObjectId key] => _pairs.TryGetValue(key, out var p) ? p : throw new Runtime.Exception(ErrorStatus.KeyNotFound);
    public void Add(IdPair value) => _pairs[value.Key] = value;
    public IEnumerator<IdPair> GetEnumerator() => _pairs.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public readonly struct IdPair
{
    public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary, bool isOwnerXlated)
    {
        Key = key; Value = value; IsCloned = isCloned; IsPrimary = isPrimary; IsOwnerXlated = isOwnerXlated;
    }

    public ObjectId Key { get; }
    public ObjectId Value { get; }
    public bool IsCloned { get; }
    public bool IsPrimary { get; }
    public bool IsOwnerXlated { get; }
}
