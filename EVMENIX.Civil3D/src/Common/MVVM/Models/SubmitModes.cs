using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Models;

namespace EVMENIX.Civil3D.Common.MVVM.Models
{
    /// <summary>
    /// Explicit mode tokens for the Update Current File path. The exporter tells the
    /// dispatcher WHICH branch to run instead of the dispatcher fuzzy-matching a free-form
    /// SubmitType string. Any other value is a hard exporter bug.
    /// </summary>
    public static class SubmitModes
    {
        /// <summary>
        /// Lowercase tokens are compared exactly; any other value is an exporter bug.
        /// </summary>
        public const string Create = "create";
        public const string Update = "update";
    }
}
