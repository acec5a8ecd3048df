using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Host object for the 2D wizard SPA so it can restore prior layer/curve selections
    /// without duplicating work already done when the user navigated away.
    /// </summary>
    [ComVisible(true)]
    public sealed class WizardLayerSelectionsHost
    {
        public const string HostName = "wizardLayerSelections";

        private readonly string _payloadJson;

        /// <summary>
        /// A null payload becomes an empty string, so GetPayload never returns null to script.
        /// </summary>
        public WizardLayerSelectionsHost(string payloadJson)
        {
            _payloadJson = payloadJson ?? string.Empty;
        }

        public string GetPayload()
        {
            return _payloadJson;
        }
    }
}
