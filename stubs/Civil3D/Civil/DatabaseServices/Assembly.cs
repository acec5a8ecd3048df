// Stand-in for the Civil 3D .NET API: a corridor assembly (a named entity at its location; it has no subassemblies here).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

public class Assembly : Entity
{
    internal Assembly() { }

    public string Name { get; internal set; } = string.Empty;

    public Point3d Location { get; internal set; }
}
