// Stand-in for the Civil 3D .NET API: the COGO points of a drawing (CivilDocument.CogoPoints).
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>The drawing's COGO points that are not erased; <see cref="Add"/> creates one in model space.</summary>
public sealed class CogoPointCollection : IEnumerable<ObjectId>
{
    private readonly Database _database;

    internal CogoPointCollection(Database database) => _database = database;

    /// <summary>Adds a point at the location with the description; the point number is the next free one either way.</summary>
    public ObjectId Add(Point3d location, string description, bool useNextPointNumber)
    {
        var point = new CogoPoint(location, description ?? string.Empty);
        point.SetDatabaseDefaults(_database);
        return CivilDrawing.AppendToModelSpace(_database, point);
    }

    public IEnumerator<ObjectId> GetEnumerator() => CivilDrawing.IdsOf<CogoPoint>(_database).Cast<ObjectId>().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
