using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Switches the host's document activation off while a wizard-driven command runs on one
    /// drawing, so the user cannot switch drawings under it, and back on afterwards.
    /// </summary>
    public class DocumentActivationManager
    {
        public static void Disable()
        {
            AcadApplication.DocumentManager.DocumentActivationEnabled = false;
        }

        public static void Enable()
        {
            AcadApplication.DocumentManager.DocumentActivationEnabled = true;
        }
    }
}
