using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Environments
{
    /// <summary>
    /// The build of the host program the plug-in runs in, for reports.
    /// </summary>
    public static class Civil3DVersionInfo
    {
        /// <summary>
        /// The host's version string (ACADVER), or empty when the host does not say.
        /// </summary>
        public static string BuildDisplayName()
        {
            return (Application.GetSystemVariable("ACADVER") as string ?? string.Empty).Trim();
        }

        public static JObject BuildPayload()
        {
            return new JObject
            {
                ["acadver"] = BuildDisplayName(),
                ["product"] = Application.GetSystemVariable("PRODUCT") as string ?? string.Empty
            };
        }
    }
}
