using System;

namespace EVMENIX.Civil3D.Common.Auth
{
    /// <summary>
    /// Auth bridge messages ("AuthLogout", "AuthSessionAvailable") change the stored session, so
    /// they are taken only from a page of the configured web UI: same scheme, host and port.
    /// Used by the plug-in and the desktop companion.
    /// </summary>
    public static class AuthBridgeOriginValidator
    {
        public static bool IsAllowedAuthBridgeEvent(string eventType, string sourceUrl, string configuredAppUrl)
        {
            if (!string.Equals(eventType, "AuthLogout", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(eventType, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string sourceOrigin = TryGetOrigin(sourceUrl);
            string allowedOrigin = TryGetOrigin(configuredAppUrl);
            return sourceOrigin != null
                && allowedOrigin != null
                && string.Equals(sourceOrigin, allowedOrigin, StringComparison.Ordinal);
        }

        /// <summary>
        /// "scheme://host[:port]" in lower case with the default port left out; null for anything
        /// but an absolute http or https address.
        /// </summary>
        private static string TryGetOrigin(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri))
            {
                return null;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string port = uri.IsDefaultPort ? string.Empty : ":" + uri.Port;
            return uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() + port;
        }
    }
}
