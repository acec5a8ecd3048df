using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text.Encodings.Web;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace EVMENIX.Civil3D.Common.Auth
{
    /// <summary>
    /// Result of one refresh attempt. It is only usable when Succeeded is true and AccessToken is
    /// non-blank. RefreshToken may be blank.
    /// </summary>
    internal sealed class AuthRefreshResult
    {
        public bool Succeeded { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }

        /// <summary>
        /// The refresh did not reach an answer (no network, a timeout or a cancelled call), so the
        /// refresh token was not rejected and is kept.
        /// </summary>
        public bool Transient { get; set; }
    }
}
