// Stand-in for the Civil 3D / AutoCAD .NET API: named-record tables (blocks, layers, registered applications, views).
using System.Collections;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A table of uniquely named records; names compare case-insensitively; enumerating gives record ids.</summary>
public abstract class SymbolTable : DBObject, IEnumerable
{
    private List<ObjectId> _records = new();

    internal IEnumerable<SymbolTableRecord> Records =>
        _records.Select(id => id.Resolve()).OfType<SymbolTableRecord>().Where(r => !r.IsErasedInternal);

    internal abstract bool Accepts(SymbolTableRecord record);

    public ObjectId Add(SymbolTableRecord value)
    {
        AssertWriteEnabled();
        if (value is null || !Accepts(value)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Wrong record type for this table.");
        if (value.DatabaseInternal is not null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
        if (string.IsNullOrWhiteSpace(value.Name)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A record needs a name.");
        if (Has(value.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"'{value.Name}' already exists.");
        var id = DatabaseInternal!.AddObject(value, ObjectId);
        _records.Add(id);
        return id;
    }

    /// <summary>Stand-in only: adds a record while the database is being built (no open checks).</summary>
    internal ObjectId AddInternal(SymbolTableRecord value)
    {
        var id = DatabaseInternal!.AddObject(value, ObjectId);
        _records.Add(id);
        return id;
    }

    public bool Has(string key) => Find(key) is not null;

    public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"'{key}' not found.");

    internal SymbolTableRecord? Find(string key) =>
        Records.FirstOrDefault(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));

    public IEnumerator GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
}

/// <summary>A named record of a <see cref="SymbolTable"/>.</summary>
public abstract class SymbolTableRecord : DBObject
{
    private string _name = string.Empty;

    /// <summary>
    /// Names are checked here only for uniqueness. AutoCAD also rejects names containing characters
    /// such as * or ? with an invalid-input error.
    /// </summary>
    public string Name
    {
        get => _name;
        set
        {
            AssertWriteEnabled();
            if (OwnerIdInternal.Resolve() is SymbolTable table && table.Find(value) is { } other && !ReferenceEquals(other, this))
                throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"'{value}' already exists.");
            _name = value;
        }
    }
}

public sealed class BlockTable : SymbolTable
{
    internal override bool Accepts(SymbolTableRecord record) => record is BlockTableRecord;
}

public sealed class LayerTable : SymbolTable
{
    internal override bool Accepts(SymbolTableRecord record) => record is LayerTableRecord;
}

public sealed class RegAppTable : SymbolTable
{
    internal override bool Accepts(SymbolTableRecord record) => record is RegAppTableRecord;
}

public sealed class RegAppTableRecord : SymbolTableRecord { }
