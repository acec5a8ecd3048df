/*
 * Maps a security mode to its WebView2 user data folder: LegacyInterop gets its own profile path,
 * and every other mode gets the secure-hosted path.
 */
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Helpers;

public static class WebView2ProfileManager
{
    public static string GetUserDataFolder(WebViewSecurityMode securityMode)
    {
        return securityMode == WebViewSecurityMode.LegacyInterop
            ? DesktopHostPaths.GetLegacyInteropWebViewProfilePath()
            : DesktopHostPaths.GetSecureHostedWebViewProfilePath();
    }
}
