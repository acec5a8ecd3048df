// Stand-in for the Civil 3D / AutoCAD .NET API: how a Color is specified (by layer, block, index or RGB).
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod : byte
{
    ByLayer = 0xC0,
    ByBlock = 0xC1,
    ByColor = 0xC2,
    ByAci = 0xC3,
}
