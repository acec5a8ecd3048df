// Stand-in for the Civil 3D / AutoCAD .NET API: a block definition or a layout space holding entities.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A block definition (model space is "*Model_Space"); enumerating gives the ids of its live entities.</summary>
public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";

    private List<ObjectId> _entities = new();
    private string _pathName = string.Empty;

    internal IEnumerable<Entity> Entities => _entities.Select(id => id.Resolve()).OfType<Entity>();

    public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase)
                            || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
    public bool IsFromExternalReference => !string.IsNullOrEmpty(_pathName);

    /// <summary>Adds the entity to the database, owned by this record (the record must be open for write).</summary>
    public ObjectId AppendEntity(Entity entity)
    {
        AssertWriteEnabled();
        if (DatabaseInternal is null) throw new Runtime.Exception(ErrorStatus.NoDatabase, "The block table record is not in a database.");
        if (entity.DatabaseInternal is not null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
        var id = DatabaseInternal.AddObject(entity, ObjectId);
        _entities.Add(id);
        return id;
    }

    internal void AppendInternal(Entity entity) => _entities.Add(DatabaseInternal!.AddObject(entity, ObjectId));

    /// <summary>Appends keeping the given handle if it is free (drawing files).</summary>
    internal void AppendWithHandle(Entity entity, long handle) => _entities.Add(DatabaseInternal!.AddObject(entity, ObjectId, handle));

    public IEnumerator GetEnumerator() =>
        Entities.Where(e => !e.IsErasedInternal).Select(e => e.ObjectId).ToList().GetEnumerator();
}
