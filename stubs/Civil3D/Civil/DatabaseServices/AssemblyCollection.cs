// Stand-in for the Civil 3D .NET API: the assemblies of a drawing (CivilDocument.AssemblyCollection).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

public sealed class AssemblyCollection
{
    private readonly Database _database;

    internal AssemblyCollection(Database database) => _database = database;

    /// <summary>Adds an assembly to model space (its name, type and location are not kept). Returns its id.</summary>
    public ObjectId Add(string assemblyName, AssemblyType assemblyType, Point3d location)
    {
        var assembly = new Assembly();
        assembly.SetDatabaseDefaults(_database);
        return CivilDrawing.AppendToModelSpace(_database, assembly);
    }
}
