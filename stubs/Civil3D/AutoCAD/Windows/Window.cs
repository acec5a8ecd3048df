// Stand-in for the Civil 3D / AutoCAD .NET API: the host's main window (no screen here).
namespace Autodesk.AutoCAD.Windows;

/// <summary>
/// The host's main window; there is no screen, so its handle is zero.
/// </summary>
public class Window
{
    public IntPtr Handle { get; } = IntPtr.Zero;

    /// <summary>
    /// Brings the window to the front; there is no screen, so nothing happens.
    /// </summary>
    public void Focus()
    {
    }
}
