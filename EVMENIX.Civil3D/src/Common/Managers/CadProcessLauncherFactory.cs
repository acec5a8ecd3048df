using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Makes the installer launcher of the plug-in's update flow.
    /// </summary>
    public static class CadProcessLauncherFactory
    {
        public static IProcessLauncher Create()
        {
            return new CadProcessLauncher(AcadApplication.Quit);
        }
    }
}
