using System;
using System.IO;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Configuration
{
    /// <summary>
    /// The folders and files the plug-in and the desktop companion share, all under
    /// %LOCALAPPDATA%\LORDETEC\Civil3D. Directory getters create the directory.
    /// </summary>
    public static class DesktopHostPaths
    {
        /// <summary>
        /// The support bundle a crash or bug report must carry.
        /// </summary>
        public const string RequiredCrashArtifactFileName = "lordetec-support-bundle.zip";

        public const string CrashManifestFileName = "crash-manifest.json";

        /// <summary>
        /// Crash bundle folders beyond this many, oldest first, are deleted by pruning.
        /// </summary>
        private const int CrashBundleRetentionCount = 10;

        public static string GetLocalApplicationDataRootPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static string GetLogsDirectoryPath() => GetDirectory("Logs");

        public static string GetCrashBundlesDirectoryPath() => GetDirectory("CrashBundles");

        public static string GetUpdateDownloadsDirectoryPath() => GetDirectory("Update", "Downloads");

        public static string GetAuthTokenPath() => Path.Combine(GetDirectory("Auth"), "session.dat");

        public static string GetCrashListenerStatePath() => Path.Combine(GetDirectory("CrashListener"), "state.json");

        public static string GetSecureHostedWebViewProfilePath() => GetDirectory("WebView2", "Hosted");

        public static string GetLegacyInteropWebViewProfilePath() => GetDirectory("WebView2", "Interop");

        public static string GetUseLocalFrontendFlagPath() => Path.Combine(GetApplicationRootPath(), "use-local-frontend.flag");

        /// <summary>
        /// The optional settings file that names the environment, the web UI and API addresses and
        /// the plug-in version (read by EnvironmentManager).
        /// </summary>
        public static string GetEnvironmentSettingsPath() => Path.Combine(GetApplicationRootPath(), "environment.json");

        /// <summary>
        /// The file in which the plug-in records its current session and operation, read by the
        /// desktop companion to attribute crashes (PluginActivityTracker).
        /// </summary>
        public static string GetPluginActivityPath() => Path.Combine(GetDirectory("Activity"), "plugin-activity.json");

        /// <summary>
        /// Where the plug-in's build copies the desktop companion.
        /// </summary>
        public static string GetInstalledDesktopHostExecutablePath()
        {
            return Path.Combine(GetApplicationRootPath(), "DesktopHost", "EVMENIX.Civil3D.DesktopHost.exe");
        }

        /// <summary>
        /// Combines a relative child with a root; a child that is rooted or climbs out of the root
        /// is refused.
        /// </summary>
        public static string CombineUnder(string root, string child)
        {
            string fullRoot = Path.GetFullPath(root);
            string combined = Path.GetFullPath(Path.Combine(fullRoot, child));
            string rootWithSeparator = fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (Path.IsPathRooted(child) || !combined.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"'{child}' is not a path under '{root}'.", nameof(child));
            }

            return combined;
        }

        /// <summary>
        /// Keeps the newest crash bundle folders and deletes the rest; a folder that cannot be
        /// deleted now is left for the next pruning.
        /// </summary>
        public static void PruneOldCrashBundleDirectories()
        {
            var stale = new DirectoryInfo(GetCrashBundlesDirectoryPath())
                .GetDirectories()
                .OrderByDescending(directory => directory.CreationTimeUtc)
                .Skip(CrashBundleRetentionCount);
            foreach (var directory in stale)
            {
                try
                {
                    directory.Delete(recursive: true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private static string GetApplicationRootPath()
        {
            return Path.Combine(GetLocalApplicationDataRootPath(), "LORDETEC", "Civil3D");
        }

        private static string GetDirectory(params string[] segments)
        {
            string path = Path.Combine(new[] { GetApplicationRootPath() }.Concat(segments).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
