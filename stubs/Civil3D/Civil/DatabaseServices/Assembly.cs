// Stand-in for the Civil 3D .NET API: a corridor assembly (an entity with no subassemblies here).

namespace Autodesk.Civil.DatabaseServices;

public class Assembly : Entity
{
    internal Assembly() { }
}
