/*
 * Carries the access and refresh tokens from the cookie reader; either one may be blank.
 */
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Auth
{
    internal sealed class WebViewAuthCookieState
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
