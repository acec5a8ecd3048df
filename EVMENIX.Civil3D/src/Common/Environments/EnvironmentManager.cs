using System;
using System.IO;
using System.Reflection;
using EVMENIX.Civil3D.Common.Configuration;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Environments
{
    /// <summary>
    /// The environment the plug-in (and the desktop companion, which links this file) runs against:
    /// the web UI's address, the API's address, the environment type and the plug-in version.
    /// Each value comes from an environment variable when set, else from the settings file
    /// (<see cref="DesktopHostPaths.GetEnvironmentSettingsPath"/>, a JSON object with the keys
    /// "environment", "appUrl", "apiUrl", "localAppUrl", "updatesUrl" and "version"). No address is
    /// built in: without a setting the URLs are empty and nothing is loaded or called (the update
    /// check alone falls back to the update server of its environment, see GetUpdatesUrl).
    /// </summary>
    public class EnvironmentManager
    {
        public const string EnvironmentVariable = "EVMENIX_ENVIRONMENT";
        public const string AppUrlVariable = "EVMENIX_APP_URL";
        public const string ApiUrlVariable = "EVMENIX_API_URL";
        public const string LocalAppUrlVariable = "EVMENIX_LOCAL_APP_URL";
        public const string VersionVariable = "EVMENIX_PLUGIN_VERSION";
        public const string UpdatesUrlVariable = "EVMENIX_UPDATES_URL";
        public const string PreFileCheckBetaVariable = "EVMENIX_PRE_FILE_CHECK_BETA";

        /// <summary>
        /// The local web UI used while the local-frontend flag file is present (the project's own
        /// development address, on this machine), unless "localAppUrl" names another one.
        /// </summary>
        private const string DefaultLocalAppUrl = "https://localhost:8888/";

        private static readonly Lazy<EnvironmentManager> _instance =
            new Lazy<EnvironmentManager>(LoadFromSettings, isThreadSafe: true);

        private readonly string _appUrl;
        private readonly string _apiUrl;
        private readonly string _localAppUrl;
        private readonly string _updatesUrl;

        public EnvironmentManager(
            EnvironmentType environmentType,
            string appUrl,
            string apiUrl,
            string version,
            string localAppUrl = null,
            string updatesUrl = null)
        {
            EnvironmentType = environmentType;
            _appUrl = appUrl?.Trim() ?? string.Empty;
            _apiUrl = apiUrl?.Trim() ?? string.Empty;
            _localAppUrl = string.IsNullOrWhiteSpace(localAppUrl) ? DefaultLocalAppUrl : localAppUrl.Trim();
            Version = string.IsNullOrWhiteSpace(version) ? GetAssemblyVersion() : version.Trim();
            _updatesUrl = updatesUrl?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// The process-wide environment, read once from the environment variables and the settings
        /// file on first use.
        /// </summary>
        public static EnvironmentManager Instance => _instance.Value;

        public EnvironmentType EnvironmentType { get; }

        /// <summary>
        /// Development turns on the web view's developer tools.
        /// </summary>
        public bool IsDevelopment => EnvironmentType == EnvironmentType.Development;

        /// <summary>
        /// The plug-in version, for example "1.4.2", compared with the update server's versions.
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// The web UI's base address. While the local-frontend flag file exists (written by the
        /// plug-in when it starts the companion for local development) the local web UI is used.
        /// Empty when no address is configured.
        /// </summary>
        public string GetUrl()
        {
            if (IsLocalFrontendFlagSet())
            {
                return _localAppUrl;
            }

            return _appUrl;
        }

        /// <summary>
        /// The API's base address; empty when none is configured.
        /// </summary>
        public string GetApiUrl()
        {
            return _apiUrl;
        }

        /// <summary>
        /// The update server's base address: the configured one, for example
        /// "http://127.0.0.1:8080", else the update server of the environment.
        /// </summary>
        public string GetUpdatesUrl()
        {
            // An update server set in the settings ("updatesUrl") replaces the environment's bucket.
            if (!string.IsNullOrWhiteSpace(_updatesUrl))
            {
                return _updatesUrl.TrimEnd('/');
            }

            string bucketSuffix = EnvironmentType switch
            {
                EnvironmentType.Production => "app-api-production-updates",
                EnvironmentType.Staging => "app-api-staging-updates",
                EnvironmentType.Development => "app-api-dev-updates",
                _ => "app-api-dev-updates"
            };

            return $"https://{bucketSuffix}.storage.example";
        }

        /// <summary>
        /// The update channel of the environment, asked for on the server of <see cref="GetUpdatesUrl"/>.
        /// </summary>
        public string GetUpdateChannel()
        {
            // Unknown environment values fall back to "development", which matches the fallback of
            // GetUpdatesUrl. Keep the two switches aligned, otherwise a check could ask for one
            // channel on another channel's server.
            return EnvironmentType switch
            {
                EnvironmentType.Production => "production",
                EnvironmentType.Staging => "staging",
                EnvironmentType.Development => "development",
                _ => "development"
            };
        }

        /// <summary>
        /// Whether a feature flag is on: its environment variable, else the settings file's key of
        /// the flag's name, reads "true". Off by default; read afresh on each call.
        /// </summary>
        public static bool IsFeatureFlagOn(string variable, string key)
        {
            return bool.TryParse(Read(variable, ReadSettingsFile(), key), out bool on) && on;
        }

        private static bool IsLocalFrontendFlagSet()
        {
            try
            {
                return File.Exists(DesktopHostPaths.GetUseLocalFrontendFlagPath());
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static EnvironmentManager LoadFromSettings()
        {
            JObject settings = ReadSettingsFile();

            string environmentText = Read(EnvironmentVariable, settings, "environment");
            EnvironmentType environmentType = default;
            if (!string.IsNullOrWhiteSpace(environmentText)
                && Enum.TryParse(environmentText.Trim(), ignoreCase: true, out EnvironmentType parsed)
                && Enum.IsDefined(typeof(EnvironmentType), parsed))
            {
                environmentType = parsed;
            }

            return new EnvironmentManager(
                environmentType,
                Read(AppUrlVariable, settings, "appUrl"),
                Read(ApiUrlVariable, settings, "apiUrl"),
                Read(VersionVariable, settings, "version"),
                Read(LocalAppUrlVariable, settings, "localAppUrl"),
                Read(UpdatesUrlVariable, settings, "updatesUrl"));
        }

        /// <summary>
        /// An environment variable wins over the settings file.
        /// </summary>
        private static string Read(string variable, JObject settings, string key)
        {
            string fromEnvironment = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(fromEnvironment))
            {
                return fromEnvironment;
            }

            JToken token = settings?[key];
            return token == null || token.Type == JTokenType.Null ? null : token.ToString();
        }

        /// <summary>
        /// A missing or unreadable settings file counts as no settings.
        /// </summary>
        private static JObject ReadSettingsFile()
        {
            try
            {
                string path = DesktopHostPaths.GetEnvironmentSettingsPath();
                if (!File.Exists(path))
                {
                    return null;
                }

                return JObject.Parse(File.ReadAllText(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GetAssemblyVersion()
        {
            Assembly assembly = typeof(EnvironmentManager).Assembly;
            // The product version is the informational version; it is read from the file, so the
            // assembly's other attributes need not load.
            string informational = string.IsNullOrEmpty(assembly.Location)
                ? null
                : System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Build metadata ("+sha") is not part of the version compared with updates.
                int plus = informational.IndexOf('+');
                return plus >= 0 ? informational.Substring(0, plus) : informational;
            }

            return assembly.GetName().Version?.ToString() ?? "0.0.0";
        }
    }
}
