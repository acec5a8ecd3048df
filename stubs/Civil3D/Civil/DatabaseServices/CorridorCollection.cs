// Stand-in for the Civil 3D .NET API: the corridors of a drawing (CivilDocument.CorridorCollection).
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>The ids of the drawing's corridors that are not erased.</summary>
public sealed class CorridorCollection : IEnumerable<ObjectId>
{
    private readonly Database _database;

    internal CorridorCollection(Database database) => _database = database;

    /// <summary>Adds an empty corridor of that name to model space. Returns its id.</summary>
    public ObjectId Add(string corridorName)
    {
        var corridor = new Corridor { Name = corridorName };
        corridor.SetDatabaseDefaults(_database);
        return CivilDrawing.AppendToModelSpace(_database, corridor);
    }

    public IEnumerator<ObjectId> GetEnumerator() => CivilDrawing.IdsOf<Corridor>(_database).Cast<ObjectId>().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
