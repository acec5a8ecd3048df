// Stand-in for the Civil 3D / AutoCAD .NET API: the base of every database object (identity, open state, erase, xdata, events).
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

/// <summary>
/// A database object. Database-resident objects must be opened for write (through a transaction) before a change;
/// the first write-open in a transaction snapshots the state so an abort can put it back.
/// </summary>
public abstract class DBObject : RXObject
{
    internal Database? DatabaseInternal;
    internal long HandleValue;
    internal ObjectId OwnerIdInternal;
    internal bool IsErasedInternal;
    internal int WriteOpens;
    internal bool Dirty;
    internal Transaction? OpenedIn;
    private List<TypedValue>? _xdata;

    public event ObjectErasedEventHandler? Erased;
    public event EventHandler? Modified;
    public event EventHandler? Goodbye;
    public event EventHandler? Unappended;
    public event EventHandler? Reappended;

    public ObjectId ObjectId => DatabaseInternal is null ? ObjectId.Null : new ObjectId(DatabaseInternal, HandleValue);
    public ObjectId OwnerId => OwnerIdInternal;
    public Handle Handle => new(HandleValue);
    public Database Database => DatabaseInternal!;
    public bool IsErased => IsErasedInternal;
    public bool IsWriteEnabled => DatabaseInternal is null || WriteOpens > 0;
    /// <summary>True while an abort is putting the object's earlier state back (and during the events that follow).</summary>
    public bool IsUndoing { get; internal set; }

    /// <summary>Throws unless the object may be changed now; marks it modified. Call at the start of every setter.</summary>
    protected internal void AssertWriteEnabled()
    {
        if (DatabaseInternal is not null && WriteOpens <= 0) throw new Runtime.Exception(ErrorStatus.NotOpenForWrite);
        Dirty = true;
    }

    public void Erase() => Erase(true);

    public void Erase(bool erasing)
    {
        if (DatabaseInternal is null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
        if (IsErasedInternal == erasing) return;
        AssertWriteEnabled();
        IsErasedInternal = erasing;
        RaiseErased(erasing);
    }

    public void UpgradeOpen()
    {
        if (DatabaseInternal is null || WriteOpens > 0) return;
        var tr = OpenedIn is { IsActive: true } ? OpenedIn : DatabaseInternal.TransactionManager.TopTransaction;
        if (tr is null) throw new Runtime.Exception(ErrorStatus.NotOpenForRead);
        tr.OpenForWrite(this);
    }

    public void DowngradeOpen()
    {
        if (DatabaseInternal is null || WriteOpens <= 0) return;
        var tr = OpenedIn is { IsActive: true } ? OpenedIn : DatabaseInternal.TransactionManager.TopTransaction;
        tr?.CloseForWrite(this);
    }

    /// <summary>All extended data (groups starting with the 1001 application name), or null.</summary>
    public ResultBuffer? XData
    {
        get => _xdata is { Count: > 0 } ? new ResultBuffer(_xdata.ToArray()) : null;
        set
        {
            AssertWriteEnabled();
            var items = value?.AsArray() ?? Array.Empty<TypedValue>();
            var current = _xdata ?? new List<TypedValue>();
            foreach (var (app, group) in Groups(items))
            {
                if (DatabaseInternal is not null && !DatabaseInternal.HasRegApp(app))
                    throw new Runtime.Exception(ErrorStatus.RegappIdNotFound, $"Application '{app}' is not registered.");
                var rest = Groups(current.ToArray()).Where(g => !string.Equals(g.App, app, StringComparison.OrdinalIgnoreCase)).SelectMany(g => g.Values).ToList();
                if (group.Count > 1) rest.AddRange(group);
                current = rest;
            }
            _xdata = current;
        }
    }

    public ResultBuffer? GetXDataForApplication(string applicationName)
    {
        var group = Groups(_xdata?.ToArray() ?? Array.Empty<TypedValue>())
            .FirstOrDefault(g => string.Equals(g.App, applicationName, StringComparison.OrdinalIgnoreCase));
        return group.Values is null ? null : new ResultBuffer(group.Values.ToArray());
    }

    private static List<(string App, List<TypedValue> Values)> Groups(TypedValue[] items)
    {
        var result = new List<(string, List<TypedValue>)>();
        foreach (var tv in items)
        {
            if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) result.Add((tv.Value?.ToString() ?? "", new List<TypedValue> { tv }));
            else if (result.Count > 0) result[^1].Item2.Add(tv);
            else throw new Runtime.Exception(ErrorStatus.InvalidInput, "Extended data must start with a 1001 application name.");
        }
        return result;
    }

    /// <summary>A copy that is not in any database.</summary>
    public override object Clone()
    {
        var copy = (DBObject)MemberwiseClone();
        copy.CopyStateFrom(this);
        copy.DatabaseInternal = null;
        copy.HandleValue = 0;
        copy.OwnerIdInternal = ObjectId.Null;
        copy.IsErasedInternal = false;
        copy.WriteOpens = 0;
        copy.Dirty = false;
        copy.OpenedIn = null;
        copy.ClearEventHandlers();
        copy.OnCloned(this);
        return copy;
    }

    /// <summary>Called on a fresh clone (after the field copy); deep-copies owned sub-objects.</summary>
    protected internal virtual void OnCloned(DBObject source) { }

    /// <summary>
    /// Copies the object state (not identity or events) from <paramref name="source"/>, an object of the same type:
    /// every field declared below DBObject (lists and arrays copied, not shared) plus erase flag and xdata.
    /// Used for undo snapshots and clones; override to deep-copy other mutable fields.
    /// </summary>
    protected internal virtual void CopyStateFrom(DBObject source)
    {
        IsErasedInternal = source.IsErasedInternal;
        _xdata = source._xdata is null ? null : new List<TypedValue>(source._xdata);
        for (var type = GetType(); type is not null && type != typeof(DBObject); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                var value = field.GetValue(source);
                field.SetValue(this, CopyValue(value));
            }
        }
    }

    private static object? CopyValue(object? value)
    {
        switch (value)
        {
            case null: return null;
            case Array a: return a.Clone();
            case System.Collections.IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                return Activator.CreateInstance(value.GetType(), list);
            default: return value;
        }
    }

    internal DBObject Snapshot()
    {
        var snap = (DBObject)MemberwiseClone();
        snap.CopyStateFrom(this);
        return snap;
    }

    private void ClearEventHandlers()
    {
        for (var type = GetType(); type is not null && type != typeof(object); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (typeof(Delegate).IsAssignableFrom(field.FieldType)) field.SetValue(this, null);
    }

    /// <summary>Database-resident objects stay usable after Dispose (the wrapper is only closed).</summary>
    protected override bool OnDispose() => DatabaseInternal is null;

    /// <summary>Called when the object joins a database (after it has its id); adds owned sub-objects.</summary>
    protected internal virtual void OnAddedToDatabase(Database database) { }

    /// <summary>Called when the object leaves its database (an aborted append); removes owned sub-objects.</summary>
    protected internal virtual void OnRemovedFromDatabase(Database database) { }

    internal void RaiseErased(bool erased)
    {
        var args = new ObjectErasedEventArgs(this, erased);
        Erased?.Invoke(this, args);
        DatabaseInternal?.RaiseObjectErased(args);
    }

    internal void RaiseModified()
    {
        Modified?.Invoke(this, EventArgs.Empty);
        DatabaseInternal?.RaiseObjectModified(new ObjectEventArgs(this));
    }

    internal void RaiseUnappended()
    {
        Unappended?.Invoke(this, EventArgs.Empty);
        Goodbye?.Invoke(this, EventArgs.Empty);
    }
}

public class ObjectEventArgs : EventArgs
{
    public ObjectEventArgs(DBObject dbObject) => DBObject = dbObject;
    public DBObject DBObject { get; }
}

public class ObjectErasedEventArgs : ObjectEventArgs
{
    public ObjectErasedEventArgs(DBObject dbObject, bool erased) : base(dbObject) => Erased = erased;
    public bool Erased { get; }
}
