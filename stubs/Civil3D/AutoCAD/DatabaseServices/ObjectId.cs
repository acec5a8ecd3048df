// Stand-in for the Civil 3D / AutoCAD .NET API: the session identifier of a database object.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Identifies an object of a <see cref="DatabaseServices.Database"/> (database + handle).</summary>
public readonly struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
{
    private readonly Database? _db;
    private readonly long _handle;

    internal ObjectId(Database db, long handle) { _db = db; _handle = handle; }

    public static ObjectId Null => default;

    public bool IsNull => _db is null;
    public Database Database => _db!;
    public Handle Handle => new(_handle);
    /// <summary>True while the object is in its database (erased objects stay valid).</summary>
    public bool IsValid => _db is not null && _db.Lookup(_handle) is not null;
    public bool IsErased => Resolve()?.IsErasedInternal ?? false;
    /// <summary>Erased itself or owned (directly or not) by an erased object.</summary>
    public bool IsEffectivelyErased
    {
        get
        {
            var o = Resolve();
            for (int guard = 0; o is not null && guard < 64; guard++)
            {
                if (o.IsErasedInternal) return true;
                o = o.OwnerIdInternal.Resolve();
            }
            return false;
        }
    }
    public RXClass ObjectClass => Resolve()?.GetRXClass()!;

    internal DBObject? Resolve() => _db?.Lookup(_handle);

    /// <summary>Opens the object through the top transaction of its database.</summary>
    public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
    public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        if (_db is null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
        var tr = _db.TransactionManager.TopTransaction ?? throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);
        return tr.GetObject(this, mode, openErased, forceOpenOnLockedLayer);
    }

    public bool Equals(ObjectId other) => ReferenceEquals(_db, other._db) && _handle == other._handle;
    public override bool Equals(object? obj) => obj is ObjectId o && Equals(o);
    public override int GetHashCode() => _db is null ? 0 : HashCode.Combine(_db, _handle);
    public int CompareTo(ObjectId other) => _handle != other._handle ? _handle.CompareTo(other._handle)
        : (_db?.SerialNumber ?? 0).CompareTo(other._db?.SerialNumber ?? 0);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => _db is null ? "(0)" : $"({_db.SerialNumber * 1_000_000L + _handle})";
}
