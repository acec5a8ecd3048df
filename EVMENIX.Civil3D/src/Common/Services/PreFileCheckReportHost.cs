using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// COM host object exposing one serialized pre file check payload (the report or its graph) to
    /// the wizard page's script through <c>GetPayload()</c>.
    /// </summary>
    [ComVisible(true)]
    public sealed class PreFileCheckReportHost
    {
        private readonly string _payloadJson;

        public PreFileCheckReportHost(string payloadJson)
        {
            // A null payload becomes an empty string, so the page never gets null.
            _payloadJson = payloadJson ?? string.Empty;
        }

        public string GetPayload()
        {
            return _payloadJson;
        }
    }
}
