/*
 * Starts and stops a separate DesktopHost companion executable from the plugin. It looks for the
 * executable at its installed path first, then under the Debug or Release output of a solution
 * folder found above the plugin assembly. For local development, EnsureStartedForLocalDevelopment
 * writes a local-frontend flag file, launches the companion unless a process of that name is
 * already running, and records the launch. StopForLocalDevelopment later sends a shutdown launch
 * only if this session started the companion, then deletes the flag. Route launches pass a
 * command-line flag and an optional Civil year. Failures are logged and usually shown in a warning
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Configuration
{
    internal static class DesktopCompanionLauncher
    {
        private const string ProcessName = "EVMENIX.Civil3D.DesktopHost";
        private const string ExecutableFileName = "EVMENIX.Civil3D.DesktopHost.exe";
        private const string SolutionFileName = "EVMENIX.Civil3D.sln";
        private const string DevStartupArgument = "--dev-startup";
        private const string OwnerProcessIdArgument = "--owner-pid";
        private const string ShutdownArgument = "--shutdown";
        internal const string OpenTestingFilesArgument = "--open-testing-files";
        internal const string CivilYearArgument = "--civil-year";

        /// <summary>
        /// Set only after this session has launched the companion. StopForLocalDevelopment sends
        /// --shutdown only when it is true, so a companion that was already running is left alone.
        /// </summary>
        private static bool _launchedForCurrentSession;
        /// <summary>
        /// Records that this session wrote the local-frontend flag file, so the stop path knows
        /// there is something to remove.
        /// </summary>
        private static bool _localFrontendOverrideEnabledForCurrentSession;

        internal static void EnsureStartedForLocalDevelopment()
        {
            try
            {
                // The flag is written before the running check, so the override is on even when an
                // existing companion is reused.
                SetLocalFrontendOverrideEnabled(true);

                // Matches by process name only, so any running DesktopHost instance counts,
                // whoever started it.
                if (IsCompanionRunning())
                {
                    WebView2InitLogger.Instance.LogMessage("[DesktopHost] Desktop companion already running; skipping auto-launch.");
                    return;
                }

                string? executablePath = ResolveDesktopHostExecutablePath();
                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    ReportFailure(
                        "LORDETEC Desktop Companion was not found.\n\n" +
                        "Build EVMENIX.Civil3D.DesktopHost, then rebuild your Civil 3D plugin in a Debug configuration. " +
                        "The plugin build copies the tray app to:\n" +
                        DesktopHostPaths.GetInstalledDesktopHostExecutablePath());
                    return;
                }

                // Arguments take the form "--dev-startup --owner-pid N", where N is this process's
                // id.
                Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = BuildOwnedArgumentList(DevStartupArgument),
                    UseShellExecute = true
                });
                // Set only if Process.Start returned without throwing. A failed start leaves it
                // false, so no shutdown is sent later.
                _launchedForCurrentSession = true;

                WebView2InitLogger.Instance.LogMessage($"[DesktopHost] Launched desktop companion for local development: {executablePath}");
            }
            catch (Exception ex)
            {
                // Failures are logged and shown to the user rather than rethrown.
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to auto-launch desktop companion", ex);
                ReportFailure($"Failed to launch the LORDETEC Desktop Companion.\n\n{ex.Message}");
            }
        }

        /// <summary>
        /// Unlike the other launch paths, a missing executable throws FileNotFoundException here
        /// instead of showing a message box.
        /// </summary>
        internal static void LaunchEnableCrashCapture()
        {
            string? executablePath = ResolveDesktopHostExecutablePath();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                throw new FileNotFoundException(
                    "Could not locate EVMENIX.Civil3D.DesktopHost.exe. Build DesktopHost, then rebuild your Civil 3D plugin in Debug.");
            }

            DesktopCrashDumpConfigurator.LaunchElevatedEnableCommand(executablePath);
        }

        internal static void LaunchRoute(string primaryFlag, int? civilYear = null)
        {
            // Rejects blank values and anything not starting with "--". Example:
            // LaunchRoute("--x", 2024) passes "--x --civil-year 2024", and without a year it
            // passes only "--x".
            if (string.IsNullOrWhiteSpace(primaryFlag) || !primaryFlag.StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("Route flag must be a command-line flag.", nameof(primaryFlag));
            }

            string? executablePath = ResolveDesktopHostExecutablePath();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                ReportFailure(
                    "Could not locate EVMENIX.Civil3D.DesktopHost.exe.\n\n" +
                    "Install or rebuild the LORDETEC Desktop Companion.");
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = BuildRouteArgumentList(primaryFlag, civilYear),
                UseShellExecute = true
            });
        }

        internal static bool IsCompanionRunning()
        {
            return Process.GetProcessesByName(ProcessName).Any();
        }

        internal static void StopForLocalDevelopment()
        {
            // There is nothing to undo if this session neither launched the companion nor wrote
            // the flag.
            if (!_launchedForCurrentSession && !_localFrontendOverrideEnabledForCurrentSession)
            {
                return;
            }

            try
            {
                if (_launchedForCurrentSession)
                {
                    string? executablePath = ResolveDesktopHostExecutablePath();
                    if (string.IsNullOrWhiteSpace(executablePath))
                    {
                        WebView2InitLogger.Instance.LogMessage("[DesktopHost] Skipped local development shutdown because the DesktopHost executable could not be resolved.");
                        // This return still runs the finally block, so the launch state is reset
                        // and the flag is removed.
                        return;
                    }

                    Process.Start(new ProcessStartInfo
                    {
                        FileName = executablePath,
                        Arguments = BuildOwnedArgumentList(ShutdownArgument),
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to stop desktop companion for local development", ex);
            }
            finally
            {
                // Runs whether or not the shutdown launch succeeded, so a later
                // EnsureStartedForLocalDevelopment call starts fresh.
                _launchedForCurrentSession = false;
                SetLocalFrontendOverrideEnabled(false);
            }
        }

        /// <summary>
        /// Returns the first candidate that exists after being made a full path. Malformed
        /// candidate paths are logged and skipped. Returns null when no candidate exists.
        /// </summary>
        internal static string? ResolveDesktopHostExecutablePath()
        {
            foreach (string candidate in GetCandidateExecutablePaths())
            {
                try
                {
                    string fullPath = Path.GetFullPath(candidate);
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException)
                {
                    WebView2InitLogger.Instance.LogMessage($"[DesktopHost] Ignoring invalid DesktopHost candidate path {candidate}", ex);
                }
            }

            return null;
        }

        internal static void ReportFailure(string message)
        {
            WebView2InitLogger.Instance.LogMessage($"[DesktopHost] {message}");

            MessageBox.Show(
                message,
                "LORDETEC Desktop Companion",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// The order sets the priority: the installed path first, then the solution's Debug build,
        /// then its Release build.
        /// </summary>
        private static IEnumerable<string> GetCandidateExecutablePaths()
        {
            List<string> candidates = new();
            candidates.Add(DesktopHostPaths.GetInstalledDesktopHostExecutablePath());

            string? solutionRoot = FindSolutionRootFromAssembly();
            if (!string.IsNullOrWhiteSpace(solutionRoot))
            {
                candidates.Add(Path.Combine(solutionRoot, ProcessName, "bin", "Debug", ExecutableFileName));
                candidates.Add(Path.Combine(solutionRoot, ProcessName, "bin", "Release", ExecutableFileName));
            }

            return candidates;
        }

        /// <summary>
        /// Walks up from the assembly's folder to the first folder that holds the solution file.
        /// GetDirectoryName returns null at the drive root, which ends the loop.
        /// </summary>
        private static string? FindSolutionRootFromAssembly()
        {
            string? currentDirectory = Path.GetDirectoryName(typeof(DesktopCompanionLauncher).Assembly.Location);
            if (string.IsNullOrWhiteSpace(currentDirectory))
            {
                return null;
            }

            string? candidate = currentDirectory;
            while (!string.IsNullOrWhiteSpace(candidate))
            {
                if (File.Exists(Path.Combine(candidate, SolutionFileName)))
                {
                    return candidate;
                }

                candidate = Path.GetDirectoryName(candidate);
            }

            return null;
        }

        private static string BuildOwnedArgumentList(string primaryFlag)
        {
            return $"{primaryFlag} {OwnerProcessIdArgument} {Process.GetCurrentProcess().Id}";
        }

        private static string BuildRouteArgumentList(string primaryFlag, int? civilYear)
        {
            return civilYear.HasValue
                ? $"{primaryFlag} {CivilYearArgument} {civilYear.Value}"
                : primaryFlag;
        }

        /// <summary>
        /// Enabling writes the UTC time in round-trip format and the process id on two lines.
        /// Disabling deletes the file if it exists. IO errors are logged, not thrown.
        /// </summary>
        private static void SetLocalFrontendOverrideEnabled(bool enabled)
        {
            string flagPath = DesktopHostPaths.GetUseLocalFrontendFlagPath();

            try
            {
                if (enabled)
                {
                    string timestamp = DateTime.UtcNow.ToString("o") + Environment.NewLine + Process.GetCurrentProcess().Id;
                    File.WriteAllText(flagPath, timestamp);
                    _localFrontendOverrideEnabledForCurrentSession = true;
                    return;
                }

                if (File.Exists(flagPath))
                {
                    File.Delete(flagPath);
                }
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to update local frontend override flag", ex);
            }
            finally
            {
                // The session flag is cleared in finally, so it turns false even if the delete
                // failed. A failed write leaves the flag unchanged.
                if (!enabled)
                {
                    _localFrontendOverrideEnabledForCurrentSession = false;
                }
            }
        }
    }
}
