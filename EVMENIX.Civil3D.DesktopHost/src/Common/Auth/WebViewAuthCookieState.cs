/*
 * Holds the access and refresh tokens read from the WebView's auth cookies; either may be blank.
 */
using EVMENIX.Civil3D.Common.Environments;

namespace EVMENIX.Civil3D.Common.Auth
{
    internal sealed class WebViewAuthCookieState
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
