// Stand-in for the Civil 3D .NET API: the triangles of a TIN surface (their count).
namespace Autodesk.Civil.DatabaseServices;

public sealed class TinSurfaceTriangleCollection
{
    internal TinSurfaceTriangleCollection(int count) => Count = count;

    public int Count { get; }
}
