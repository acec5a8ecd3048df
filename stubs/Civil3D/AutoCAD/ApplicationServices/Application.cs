// Stand-in for the Civil 3D / AutoCAD .NET API: the host application as the plug-in's commands see it.
namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>
/// The same host program as <see cref="Core.Application"/>.
/// </summary>
public sealed class Application : Core.Application
{
    private Application()
    {
    }
}

public delegate void SystemVariableChangedEventHandler(object? sender, SystemVariableChangedEventArgs e);

/// <summary>
/// Names the system variable that was set.
/// </summary>
public sealed class SystemVariableChangedEventArgs : EventArgs
{
    public SystemVariableChangedEventArgs(string name, bool changed)
    {
        Name = name;
        Changed = changed;
    }

    public string Name { get; }

    public bool Changed { get; }
}
