// Stand-in for the Civil 3D / AutoCAD .NET API: transactions (open objects, commit, abort that really undoes) and their manager.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Opens objects and records what changes: the state of each object when first opened for write, the objects added.
/// Abort (or Dispose without Commit) puts everything back; a nested commit hands the record to the outer transaction.
/// </summary>
public class Transaction : RXObject
{
    private readonly TransactionManager _manager;
    private readonly Dictionary<DBObject, DBObject> _snapshots = new(ReferenceEqualityComparer.Instance);
    private readonly List<DBObject> _snapshotOrder = new();
    private readonly List<DBObject> _added = new();
    private readonly HashSet<DBObject> _opened = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<DBObject> _writeOpened = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<DBObject> _touched = new(ReferenceEqualityComparer.Instance);

    internal Transaction(TransactionManager manager) => _manager = manager;

    internal bool IsActive { get; private set; } = true;
    internal int OpenedCount => _opened.Count;

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

    public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        EnsureActive();
        if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
        var obj = id.Resolve() ?? throw new Runtime.Exception(ErrorStatus.WasErased, "The object is no longer in the database.");
        if (obj.IsErasedInternal && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
        _opened.Add(obj);
        obj.OpenedIn = this;
        if (mode == OpenMode.ForWrite)
        {
            if (!forceOpenOnLockedLayer && obj is Entity e && !(e is Vertex) && e.LayerId.Resolve() is LayerTableRecord { IsLocked: true })
                throw new Runtime.Exception(ErrorStatus.OnLockedLayer, $"Entity is on locked layer '{e.Layer}'.");
            OpenForWrite(obj);
        }
        return obj;
    }

    /// <summary>Makes the object write-enabled in this transaction, snapshotting it first.</summary>
    internal void OpenForWrite(DBObject obj)
    {
        EnsureActive();
        _opened.Add(obj);
        obj.OpenedIn = this;
        if (!_snapshots.ContainsKey(obj) && !_added.Contains(obj))
        {
            _snapshots[obj] = obj.Snapshot();
            _snapshotOrder.Add(obj);
        }
        _touched.Add(obj);
        if (_writeOpened.Add(obj))
        {
            obj.WriteOpens++;
            obj.DatabaseInternal?.RaiseObjectOpenedForModify(new ObjectEventArgs(obj));
        }
    }

    internal void CloseForWrite(DBObject obj)
    {
        if (_writeOpened.Remove(obj)) obj.WriteOpens--;
    }

    /// <summary>Called by the database when an object joins it during this transaction.</summary>
    internal void RecordAdded(DBObject obj)
    {
        if (!_added.Contains(obj)) _added.Add(obj);
        _opened.Add(obj);
        obj.OpenedIn = this;
        if (_writeOpened.Add(obj)) obj.WriteOpens++;
    }

    /// <summary>Confirms a new object (already added through AppendEntity, Add or SetAt); add = false takes it out again.</summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        EnsureActive();
        if (obj.DatabaseInternal is null) throw new Runtime.Exception(ErrorStatus.NoDatabase, "Add the object to the database (AppendEntity, Add or SetAt) first.");
        if (add)
        {
            if (!_added.Contains(obj) && !_manager.IsAddedInOpenTransactions(obj)) RecordAdded(obj);
            return;
        }
        CloseForWrite(obj);
        _added.Remove(obj);
        obj.DatabaseInternal.RemoveObject(obj);
    }

    public void Commit()
    {
        EnsureActive();
        _manager.End(this, commit: true);
    }

    public void Abort()
    {
        if (!IsActive) return;
        _manager.End(this, commit: false);
    }

    protected override bool OnDispose()
    {
        if (IsActive) _manager.End(this, commit: false);
        return true;
    }

    private void EnsureActive()
    {
        if (!IsActive) throw new Runtime.Exception(ErrorStatus.NotApplicable, "The transaction has ended.");
    }

    internal bool HasAdded(DBObject obj) => _added.Contains(obj);

    /// <summary>Ends the transaction; the outer one (if any) takes over the record on a nested commit.</summary>
    internal void Finish(bool commit, Transaction? outer)
    {
        IsActive = false;
        if (commit && outer is not null)
        {
            foreach (var obj in _snapshotOrder)
                if (!outer._snapshots.ContainsKey(obj) && !outer._added.Contains(obj))
                {
                    outer._snapshots[obj] = _snapshots[obj];
                    outer._snapshotOrder.Add(obj);
                }
            foreach (var obj in _added) if (!outer._added.Contains(obj)) outer._added.Add(obj);
            foreach (var obj in _opened) { outer._opened.Add(obj); if (obj.OpenedIn == this) obj.OpenedIn = outer; }
            foreach (var obj in _writeOpened) { if (!outer._writeOpened.Add(obj)) obj.WriteOpens--; }
            foreach (var obj in _touched) outer._touched.Add(obj);
            return;
        }
        if (commit)
        {
            foreach (var obj in _writeOpened) obj.WriteOpens--;
            foreach (var obj in _opened) if (obj.OpenedIn == this) obj.OpenedIn = null;
            foreach (var obj in _touched.Where(o => o.Dirty).ToList())
            {
                obj.Dirty = false;
                if (!_added.Contains(obj) && obj.DatabaseInternal is not null) obj.RaiseModified();
            }
            foreach (var obj in _added) obj.Dirty = false;
            return;
        }
        // Abort: objects added go away, changed objects get their first-opened state back.
        foreach (var obj in _writeOpened) obj.WriteOpens--;
        foreach (var obj in _opened) if (obj.OpenedIn == this) obj.OpenedIn = null;
        for (int i = _added.Count - 1; i >= 0; i--)
        {
            var obj = _added[i];
            if (obj.DatabaseInternal is null) continue;
            obj.DatabaseInternal.RemoveObject(obj);
            obj.RaiseUnappended();
        }
        for (int i = _snapshotOrder.Count - 1; i >= 0; i--)
        {
            var obj = _snapshotOrder[i];
            var snap = _snapshots[obj];
            bool wasErased = obj.IsErasedInternal;
            bool changed = obj.Dirty;
            obj.IsUndoing = true;
            try
            {
                obj.CopyStateFrom(snap);
                obj.Dirty = false;
                if (wasErased != obj.IsErasedInternal) obj.RaiseErased(obj.IsErasedInternal);
                else if (changed) obj.RaiseModified();
            }
            finally { obj.IsUndoing = false; }
        }
    }
}

/// <summary>A transaction that is not on the manager's stack (it is never the top transaction).</summary>
public sealed class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
}

/// <summary>The stack of transactions of a database.</summary>
public class TransactionManager : RXObject
{
    private readonly Database _database;
    private readonly List<Transaction> _stack = new();
    private readonly List<Transaction> _openClose = new();

    internal TransactionManager(Database database) => _database = database;

    public new bool IsDisposed => _database.IsDisposed;
    public Transaction? TopTransaction => _stack.Count == 0 ? null : _stack[^1];
    public int NumberOfActiveTransactions => _stack.Count;
    public int NumberOfOpenedObjects => _stack.Concat(_openClose).Sum(t => t.OpenedCount);

    public Transaction StartTransaction()
    {
        if (_database.IsDisposed) throw new ObjectDisposedException(nameof(Database));
        var tr = new Transaction(this);
        _stack.Add(tr);
        return tr;
    }

    public OpenCloseTransaction StartOpenCloseTransaction()
    {
        if (_database.IsDisposed) throw new ObjectDisposedException(nameof(Database));
        var tr = new OpenCloseTransaction(this);
        _openClose.Add(tr);
        return tr;
    }

    /// <summary>Graphics are not drawn by the stand-in; these only keep the call sites working.</summary>
    public void QueueForGraphicsFlush() { }
    public void FlushGraphics() { }

    /// <summary>The transaction that records objects appended now (top of the stack, or the latest open-close one).</summary>
    internal Transaction? Recorder => TopTransaction ?? (_openClose.Count > 0 ? _openClose[^1] : null);

    internal bool IsAddedInOpenTransactions(DBObject obj) => _stack.Concat(_openClose).Any(t => t.HasAdded(obj));

    internal void End(Transaction tr, bool commit)
    {
        if (tr is OpenCloseTransaction)
        {
            _openClose.Remove(tr);
            tr.Finish(commit, null);
            return;
        }
        if (TopTransaction != tr) throw new Runtime.Exception(ErrorStatus.NotTopTransaction);
        _stack.RemoveAt(_stack.Count - 1);
        tr.Finish(commit, TopTransaction);
    }
}
