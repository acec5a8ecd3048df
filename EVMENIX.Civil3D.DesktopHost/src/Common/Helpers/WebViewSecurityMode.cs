/*
 * Names two WebView modes: secure hosted and legacy interop.
 */
namespace EVMENIX.Civil3D.Common.Helpers;

public enum WebViewSecurityMode
{
    SecureHosted,
    LegacyInterop
}
