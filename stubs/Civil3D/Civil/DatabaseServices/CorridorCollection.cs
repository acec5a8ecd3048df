// Stand-in for the Civil 3D .NET API: the corridors of a drawing (CivilDocument.CorridorCollection).
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>The ids of the drawing's corridors that are not erased.</summary>
public sealed class CorridorCollection : IEnumerable<ObjectId>
{
    private readonly Database _database;

    internal CorridorCollection(Database database) => _database = database;

    public int Count => CivilDrawing.ObjectsOf<Corridor>(_database).Count();

    public IEnumerator<ObjectId> GetEnumerator() => CivilDrawing.IdsOf<Corridor>(_database).Cast<ObjectId>().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
