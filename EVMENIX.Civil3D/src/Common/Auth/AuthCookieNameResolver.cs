using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Auth
{
    /// <summary>
    /// Names of the account server's auth cookies. The environments share a parent domain, so the
    /// server prefixes its cookie names per environment ("dev_access_token",
    /// "staging_access_token", "local_access_token"); production uses the bare name. The prefix is
    /// inferred from the API address. Used by the plug-in and the desktop companion.
    /// </summary>
    public static class AuthCookieNameResolver
    {
        /// <summary>
        /// "local_" for this machine, "dev_" or "staging_" when the API host names that
        /// environment (e.g. "app-api-dev.service.example"), otherwise (production, or an address
        /// that cannot be read) no prefix.
        /// </summary>
        public static string InferCookiePrefixFromApiBaseUrl(string apiBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(apiBaseUrl)
                || !Uri.TryCreate(apiBaseUrl.Trim(), UriKind.Absolute, out Uri uri)
                || string.IsNullOrEmpty(uri.Host))
            {
                return string.Empty;
            }

            if (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return "local_";
            }

            string[] hostWords = uri.Host.ToLowerInvariant().Split(new[] { '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (hostWords.Any(word => word == "dev" || word == "development"))
            {
                return "dev_";
            }

            if (hostWords.Any(word => word == "staging" || word == "stage" || word == "stg"))
            {
                return "staging_";
            }

            return string.Empty;
        }

        /// <summary>
        /// The names to look for, best first: the prefixed name of the current environment, then
        /// the bare name.
        /// </summary>
        public static IReadOnlyList<string> GetCookieNameVariants(string baseName, string currentPrefix)
        {
            var variants = new List<string>();
            if (string.IsNullOrWhiteSpace(baseName))
            {
                return variants;
            }

            if (!string.IsNullOrEmpty(currentPrefix))
            {
                variants.Add(currentPrefix + baseName);
            }

            variants.Add(baseName);
            return variants;
        }

        /// <summary>
        /// The value of the first name variant that a cookie with a non-blank value carries. Among
        /// cookies of the same name the one with the most specific (longest) path wins. Null when
        /// none matches.
        /// </summary>
        public static string FindCookieValueByNameVariants<TCookie>(
            IEnumerable<TCookie> cookies,
            Func<TCookie, string> getName,
            Func<TCookie, string> getValue,
            Func<TCookie, string> getPath,
            IEnumerable<string> nameVariants)
        {
            if (cookies == null || getName == null || getValue == null || nameVariants == null)
            {
                return null;
            }

            List<TCookie> cookieList = cookies.Where(cookie => cookie != null).ToList();
            foreach (string name in nameVariants)
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                string value = cookieList
                    .Where(cookie => string.Equals(getName(cookie), name, StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(getValue(cookie)))
                    .OrderByDescending(cookie => (getPath?.Invoke(cookie) ?? string.Empty).Length)
                    .Select(getValue)
                    .FirstOrDefault();
                if (value != null)
                {
                    return value;
                }
            }

            return null;
        }
    }
}
