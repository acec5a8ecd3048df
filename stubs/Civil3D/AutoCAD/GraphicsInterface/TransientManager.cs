// Stand-in for the Civil 3D / AutoCAD .NET API: temporary graphics; there is no screen, so nothing is drawn.
namespace Autodesk.AutoCAD.GraphicsInterface;

/// <summary>
/// Draws temporary graphics over the drawing; the stand-in has no screen.
/// </summary>
public class TransientManager
{
    public static TransientManager CurrentTransientManager { get; } = new();
}
