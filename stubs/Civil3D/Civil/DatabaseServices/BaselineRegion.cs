// Stand-in for the Civil 3D .NET API: a region of a corridor baseline (the assembly it applies).
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices;

public sealed class BaselineRegion
{
    internal BaselineRegion(ObjectId assemblyId) => AssemblyId = assemblyId;

    public ObjectId AssemblyId { get; }
}
