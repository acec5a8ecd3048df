// Stand-in for the Civil 3D / AutoCAD .NET API: the palette set that holds the host's ribbon.
using Autodesk.Windows;

namespace Autodesk.AutoCAD.Ribbon;

/// <summary>
/// The host's ribbon palette set; it does not exist until the host creates its ribbon (<see cref="CreateRibbon"/>).
/// </summary>
public static class RibbonServices
{
    public static event EventHandler? RibbonPaletteSetCreated;

    public static RibbonPaletteSet? RibbonPaletteSet { get; private set; }

    /// <summary>
    /// What the host does once its main window is up: creates the ribbon and tells who waits for it.
    /// </summary>
    public static void CreateRibbon()
    {
        RibbonPaletteSet = new RibbonPaletteSet();
        ComponentManager.Ribbon = RibbonPaletteSet.RibbonControl;
        RibbonPaletteSetCreated?.Invoke(null, EventArgs.Empty);
    }
}

public class RibbonPaletteSet
{
    public RibbonControl RibbonControl { get; } = new();

    public bool IsDisposed { get; private set; }
}
