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
