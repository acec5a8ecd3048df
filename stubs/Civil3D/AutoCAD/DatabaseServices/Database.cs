// Stand-in for the Civil 3D / AutoCAD .NET API: an in-memory drawing database (objects by handle, tables, events, save).
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// A drawing: objects keyed by handle (hex counter, <see cref="Handseed"/> = next), a block table with model space,
/// a layer table with layer "0", a registered-application table and the named objects dictionary.
/// Drawings are read and written as the stand-in's JSON drawing file (see <see cref="DrawingFile"/>).
/// </summary>
public class Database : IDisposable
{
    private static int _serials;
    private readonly Dictionary<long, DBObject> _objects = new();
    private long _nextHandle = 1;
    private ObjectId _clayer;

    public Database() : this(true, false) { }

    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        SerialNumber = Interlocked.Increment(ref _serials);
        TransactionManager = new TransactionManager(this);
        var blockTable = new BlockTable();
        BlockTableId = AddObject(blockTable, ObjectId.Null);
        var layerTable = new LayerTable();
        LayerTableId = AddObject(layerTable, ObjectId.Null);
        var regAppTable = new RegAppTable();
        RegAppTableId = AddObject(regAppTable, ObjectId.Null);
        NamedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);
        _clayer = layerTable.AddInternal(NewRecord<LayerTableRecord>("0"));
        regAppTable.AddInternal(NewRecord<RegAppTableRecord>("ACAD"));
        CurrentSpaceId = blockTable.AddInternal(NewRecord<BlockTableRecord>(BlockTableRecord.ModelSpace));
        blockTable.AddInternal(NewRecord<BlockTableRecord>(BlockTableRecord.PaperSpace));
    }

    private static T NewRecord<T>(string name) where T : SymbolTableRecord, new()
    {
        var r = new T();
        r.Name = name;
        return r;
    }

    internal int SerialNumber { get; }

    public event ObjectEventHandler? ObjectAppended;
    public event ObjectErasedEventHandler? ObjectErased;
    public event ObjectEventHandler? ObjectModified;
    public event ObjectEventHandler? ObjectOpenedForModify;

    public TransactionManager TransactionManager { get; }
    public ObjectId BlockTableId { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId RegAppTableId { get; }
    public ObjectId NamedObjectsDictionaryId { get; }
    /// <summary>The model space block table record.</summary>
    public ObjectId CurrentSpaceId { get; }

    /// <summary>The current layer.</summary>
    public ObjectId Clayer
    {
        get => _clayer;
        set
        {
            if (value.Resolve() is not LayerTableRecord || value.Database != this) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not a layer of this database.");
            _clayer = value;
        }
    }

    /// <summary>The next handle to be given out.</summary>
    public Handle Handseed => new(_nextHandle);
    public string Filename { get; internal set; } = string.Empty;
    public bool UndoRecording { get; set; } = true;
    public bool IsDisposed { get; private set; }
    public SecurityParameters? SecurityParameters { get; set; }

    /// <summary>The block of the host drawing that attaches this database as a reference; null here (nothing is attached).</summary>
    public ObjectId XrefBlockId => ObjectId.Null;

    /// <summary>Reference symbol tables are not projected in the stand-in; these do nothing.</summary>
    public void RestoreOriginalXrefSymbols() { }
    public void RestoreForwardingXrefSymbols() { }

    public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
    {
        if (_objects.ContainsKey(objHandle.Value)) return new ObjectId(this, objHandle.Value);
        if (createIfNotFound) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Creating ids for unused handles is not supported.");
        throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"No object with handle {objHandle}.");
    }

    public bool TryGetObjectId(Handle handle, out ObjectId id)
    {
        id = _objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
        return !id.IsNull;
    }

    internal DBObject? Lookup(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;

    /// <summary>Gives the object the next handle and makes it part of this database (recorded by the running transaction).</summary>
    internal ObjectId AddObject(DBObject obj, ObjectId owner) => AddObject(obj, owner, 0);

    internal ObjectId AddObject(DBObject obj, ObjectId owner, long handle)
    {
        if (IsDisposed) throw new ObjectDisposedException(nameof(Database));
        if (obj.DatabaseInternal is not null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
        if (handle <= 0 || _objects.ContainsKey(handle)) handle = _nextHandle;
        _nextHandle = Math.Max(_nextHandle, handle + 1);
        obj.DatabaseInternal = this;
        obj.HandleValue = handle;
        obj.OwnerIdInternal = owner;
        obj.IsErasedInternal = false;
        _objects[handle] = obj;
        if (obj is Entity entity && FindLayer(entity.Layer).IsNull)
        {
            // The layer name came from another database or none: fall back to the current layer.
            entity.SetLayerNameInternal((Clayer.Resolve() as LayerTableRecord)?.Name ?? "0");
        }
        TransactionManager.Recorder?.RecordAdded(obj);
        obj.OnAddedToDatabase(this);
        ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        return new ObjectId(this, handle);
    }

    internal void RemoveObject(DBObject obj)
    {
        if (obj.DatabaseInternal != this) return;
        obj.OnRemovedFromDatabase(this);
        _objects.Remove(obj.HandleValue);
        obj.DatabaseInternal = null;
        obj.WriteOpens = 0;
    }

    internal ObjectId FindLayer(string name) =>
        (LayerTableId.Resolve() as LayerTable)?.Find(name)?.ObjectId ?? ObjectId.Null;

    internal bool HasRegApp(string name) => (RegAppTableId.Resolve() as RegAppTable)?.Has(name) == true;

    internal BlockTableRecord ModelSpace => (BlockTableRecord)CurrentSpaceId.Resolve()!;

    internal void RaiseObjectErased(ObjectErasedEventArgs e) => ObjectErased?.Invoke(this, e);
    internal void RaiseObjectModified(ObjectEventArgs e) => ObjectModified?.Invoke(this, e);
    internal void RaiseObjectOpenedForModify(ObjectEventArgs e) => ObjectOpenedForModify?.Invoke(this, e);

    /// <summary>Copies the objects (with the layers they use) into this database under <paramref name="owner"/>.</summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId owner, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
    {
        if (owner.Resolve() is not BlockTableRecord target || owner.Database != this)
            throw new Runtime.Exception(ErrorStatus.WrongDatabase, "The owner must be a block table record of this database.");
        foreach (ObjectId id in identifiers)
        {
            if (id.Resolve() is not Entity source) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Only entities can be cloned.");
            if (FindLayer(source.Layer).IsNull && source.LayerId.Resolve() is LayerTableRecord srcLayer)
            {
                var layer = (LayerTableRecord)srcLayer.Clone();
                ((LayerTable)LayerTableId.Resolve()!).AddInternal(layer);
            }
            var copy = (Entity)source.Clone();
            target.AppendInternal(copy);
            mapping.Add(new IdPair(id, copy.ObjectId, true, true, true));
        }
    }

    /// <summary>Writes the drawing file (JSON, see <see cref="DrawingFile"/>) and makes it this database's file name.</summary>
    public void SaveAs(string fileName, DwgVersion version) => WriteDrawingFile(fileName);

    public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, SecurityParameters? security)
    {
        if (bBakAndRename && File.Exists(fileName)) File.Copy(fileName, Path.ChangeExtension(fileName, ".bak"), true);
        WriteDrawingFile(fileName);
    }

    /// <summary>Stand-in only: reads a drawing file (JSON) into a new database.</summary>
    public static Database ReadDrawingFile(string path) => DrawingFile.Read(path);

    /// <summary>Stand-in only: writes this database as a drawing file (JSON).</summary>
    public void WriteDrawingFile(string path)
    {
        DrawingFile.Write(this, path);
        Filename = Path.GetFullPath(path);
    }

    public void Dispose()
    {
        IsDisposed = true;
        GC.SuppressFinalize(this);
    }
}

/// <summary>Password / signature settings for a save; unused by the stand-in.</summary>
public sealed class SecurityParameters { }

/// <summary>The host-wide services: which database is being worked on.</summary>
public static class HostApplicationServices
{
    private static Database? _working;

    /// <summary>The database that defaults (layers, SetDatabaseDefaults) come from; the host sets it to the active drawing.</summary>
    public static Database WorkingDatabase
    {
        get => _working!;
        set => _working = value;
    }
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Resolve()!)[BlockTableRecord.ModelSpace];
}

/// <summary>A write lock on an attached reference drawing; the stand-in attaches none, so it guards nothing.</summary>
public sealed class XrefFileLock : IDisposable
{
    private XrefFileLock() { }
    public static XrefFileLock LockFile(ObjectId xrefBlockTableRecordId) => new();
    public void Dispose() { }
}
