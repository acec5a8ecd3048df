// Stand-in for the Civil 3D / AutoCAD .NET API: a palette set (a dockable window with tabs); it keeps what is set on it and shows nothing.
namespace Autodesk.AutoCAD.Windows;

public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

/// <summary>
/// A dockable host window holding palettes as tabs. There is no screen here: it keeps its tabs,
/// the active tab and what is set on it.
/// </summary>
public class PaletteSet : Window
{
    private readonly List<Palette> _palettes = new();

    public PaletteSet(string name, Guid toolId)
    {
        Name = name;
        ToolId = toolId;
    }

    public string Name { get; set; }

    public Guid ToolId { get; }

    public bool Visible { get; set; }

    public bool KeepFocus { get; set; }

    /// <summary>Opacity in percent (0 to 100).</summary>
    public int Opacity { get; set; } = 100;

    /// <summary>Raised by the host when the palette set is shown or hidden; nothing raises it here.</summary>
    public event PaletteSetStateEventHandler? StateChanged;

    /// <summary>Stand-in only: the index of the active tab, -1 when there is none.</summary>
    public int ActiveIndex { get; private set; } = -1;

    /// <summary>
    /// Adds a tab showing a WPF element and returns it.
    /// </summary>
    public Palette AddVisual(string name, System.Windows.Media.Visual control)
    {
        var palette = new Palette(this, name, control);
        _palettes.Add(palette);
        if (ActiveIndex < 0)
        {
            ActiveIndex = 0;
        }

        return palette;
    }

    public void Activate(int index)
    {
        if (index < 0 || index >= _palettes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        ActiveIndex = index;
    }

    public bool Remove(int index)
    {
        if (index < 0 || index >= _palettes.Count)
        {
            return false;
        }

        _palettes.RemoveAt(index);
        if (ActiveIndex >= _palettes.Count)
        {
            ActiveIndex = _palettes.Count - 1;
        }

        return true;
    }
}

/// <summary>
/// What changed on a palette set.
/// </summary>
public enum StateEventIndex
{
    Hide
}

public class PaletteSetStateEventArgs : EventArgs
{
    public StateEventIndex NewState { get; }
}

/// <summary>
/// One tab of a <see cref="PaletteSet"/>.
/// </summary>
public class Palette
{
    internal Palette(PaletteSet paletteSet, string name, object content)
    {
        PaletteSet = paletteSet;
        Name = name;
        Content = content;
    }

    public string Name { get; set; }

    public PaletteSet PaletteSet { get; }

    /// <summary>Stand-in only: the element the tab shows.</summary>
    public object Content { get; }
}
