// Stand-in for the Civil 3D / AutoCAD .NET API: the plug-in entry interface the host calls on load and unload.
namespace Autodesk.AutoCAD.Runtime;

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}
