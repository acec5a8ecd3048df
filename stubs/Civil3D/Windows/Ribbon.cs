// Stand-in for the Civil 3D / AutoCAD .NET API: the host's ribbon; it keeps what is set on it and shows nothing.
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows;

/// <summary>
/// Gives access to the host's ribbon once it exists.
/// </summary>
public static class ComponentManager
{
    public static RibbonControl? Ribbon { get; set; }
}

public class RibbonControl
{
    private System.Windows.Threading.Dispatcher? _dispatcher;

    public ObservableCollection<RibbonTab> Tabs { get; } = new();

    /// <summary>
    /// The thread that owns the ribbon: the one that first asks.
    /// </summary>
    public System.Windows.Threading.Dispatcher Dispatcher => _dispatcher ??= System.Windows.Threading.Dispatcher.CurrentDispatcher;
}

public class RibbonTab
{
    public string? Id { get; set; }

    public string? Title { get; set; }

    public bool IsActive { get; set; }

    public ObservableCollection<RibbonPanel> Panels { get; } = new();
}

public class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }

    public bool IsVisible { get; set; } = true;
}

public class RibbonItemCollection : Collection<RibbonItem>
{
}

public class RibbonPanelSource
{
    public string? Title { get; set; }

    public RibbonItemCollection Items { get; } = new();
}

public enum RibbonItemSize
{
    Large
}

public class RibbonItem
{
    public string? Text { get; set; }

    public bool IsVisible { get; set; } = true;

    public bool ShowText { get; set; }

    public bool ShowImage { get; set; }

    public RibbonItemSize Size { get; set; }

    public object? ToolTip { get; set; }

    public System.Windows.Media.ImageSource? Image { get; set; }

    public System.Windows.Media.ImageSource? LargeImage { get; set; }
}

public class RibbonRowPanel : RibbonItem
{
    public RibbonItemCollection Items { get; } = new();
}

/// <summary>
/// A button whose click hands its command parameter to its command handler (<see cref="Execute"/>).
/// </summary>
public class RibbonButton : RibbonItem
{
    private int _orientation;

    public ICommand? CommandHandler { get; set; }

    public object? CommandParameter { get; set; }

    public System.Windows.Controls.Orientation Orientation
    {
        get => (System.Windows.Controls.Orientation)_orientation;
        set => _orientation = (int)value;
    }

    /// <summary>
    /// What a click does: the handler runs with the button itself as its parameter.
    /// </summary>
    public void Execute()
    {
        if (CommandHandler?.CanExecute(this) ?? false)
        {
            CommandHandler.Execute(this);
        }
    }
}

public class RibbonToolTip
{
    public string? Command { get; set; }

    public string? Title { get; set; }

    public object? Content { get; set; }

    public object? ExpandedContent { get; set; }
}
