/*
 * Resolves the WebView2 user-data folders for the two security modes once, when the type is first
 * used, and hands them out by mode. When the environment variable is set, both folders are created
 * as named subfolders under its full path. Otherwise both paths come from DesktopHostPaths. Any
 * exception thrown during that setup surfaces as a TypeInitializationException on each later use
 * of the type.
 */
using System;
using System.IO;
using EVMENIX.Civil3D.Common.Configuration;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Manages WebView2 user profile folders based on the active host security mode.
    /// </summary>
    public static class WebView2ProfileManager
    {
        private const string E2EUserDataRootEnvironmentVariable = "EVMENIX_E2E_WEBVIEW2_USER_DATA_ROOT";

        private static readonly string _secureHostedUserDataFolder;
        private static readonly string _legacyInteropUserDataFolder;

        static WebView2ProfileManager()
        {
            string overrideRoot = Environment.GetEnvironmentVariable(E2EUserDataRootEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(overrideRoot))
            {
                // The value is trimmed and then made absolute, so a relative value resolves
                // against the current directory. For example, " C:\e2e " gives "C:\e2e" and
                // "C:\e2e\SecureHostedProfile".
                string rootPath = EnsureDirectoryExists(Path.GetFullPath(overrideRoot.Trim()));
                _secureHostedUserDataFolder = EnsureChildDirectoryExists(rootPath, "SecureHostedProfile");
                _legacyInteropUserDataFolder = EnsureChildDirectoryExists(rootPath, "LegacyInteropProfile");
                return;
            }

            _secureHostedUserDataFolder = DesktopHostPaths.GetSecureHostedWebViewProfilePath();
            _legacyInteropUserDataFolder = DesktopHostPaths.GetLegacyInteropWebViewProfilePath();
        }

        public static string GetUserDataFolder(WebViewSecurityMode securityMode)
        {
            // Only LegacyInterop gets the legacy folder, and every other mode value maps to the
            // secure hosted folder.
            return securityMode == WebViewSecurityMode.LegacyInterop
                ? _legacyInteropUserDataFolder
                : _secureHostedUserDataFolder;
        }

        private static string EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        private static string EnsureChildDirectoryExists(string root, string childName)
        {
            // CreateSubdirectory creates the child if it is missing and returns the existing one
            // otherwise. Its full path is returned.
            return new DirectoryInfo(root).CreateSubdirectory(childName).FullName;
        }
    }
}
