// Stand-in for the Civil 3D .NET API: the Civil application class, which the plug-in imports statically but calls nothing on.
namespace Autodesk.Civil.ApplicationServices;

public static class Application
{
}
