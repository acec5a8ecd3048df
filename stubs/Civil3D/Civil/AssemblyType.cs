// Stand-in for the Civil 3D .NET API: the kind of road an assembly is made for.
namespace Autodesk.Civil;

public enum AssemblyType
{
    UndividedCrownedRoad,
}
