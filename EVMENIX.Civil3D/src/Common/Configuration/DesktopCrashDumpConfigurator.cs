/*
 * Manages crash-dump capture and discovery for acad.exe. It writes or checks the Windows Error
 * Reporting LocalDumps registry key so that full dumps land in a CrashDumps folder under the app's
 * local data root, and it keeps only the newest two dumps. Around a given time it finds the newest
 * WER dump, the newest CER session folder under Autodesk\CER, and ac$*.tmp logs in the temp
 * folder. Helper methods classify paths as dumps, logs, CER session folders or paths to ignore.
 * Writing under HKLM needs administrator rights, and LaunchElevatedEnableCommand starts an
 * executable with --enable-wer and the runas verb.
 */
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace EVMENIX.Civil3D.Common.Configuration
{
    internal static class DesktopCrashDumpConfigurator
    {
        /// <summary>
        /// A per-executable LocalDumps key, so these settings apply only to acad.exe.
        /// </summary>
        private const string LocalDumpsRegistryPath = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\acad.exe";
        internal const string WerDumpFilePattern = "acad*.dmp";
        /// <summary>
        /// The WER DumpType value 2 selects a full dump.
        /// </summary>
        internal const int WerDumpTypeFull = 2;
        /// <summary>
        /// Serves both as the WER DumpCount and as the number of newest dumps that
        /// PruneExcessWerDumps keeps.
        /// </summary>
        internal const int WerDumpRetentionCount = 2;
        /// <summary>
        /// A folder that holds any one of these files counts as a CER session folder.
        /// </summary>
        private static readonly string[] CerSessionMarkerFiles = new[]
        {
            "minidump.dmp",
            "minidump.dmp.zip",
            "rawdata-t1.pb",
            "graphic-data-t1.pb"
        };

        internal static string GetCrashDumpDirectory()
        {
            return DesktopHostPaths.CombineUnder(DesktopHostPaths.GetLocalApplicationDataRootPath(), "CrashDumps");
        }

        /// <summary>
        /// Only existing files whose names start with acad and end with .dmp qualify, compared
        /// case-insensitively. This guard keeps TryDeleteWerDump from deleting any other file.
        /// </summary>
        internal static bool IsWerDumpFilePath(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            string? fileName = Path.GetFileName(filePath);
            return fileName != null
                && fileName.StartsWith("acad", StringComparison.OrdinalIgnoreCase)
                && fileName.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase);
        }

        internal static IEnumerable<FileInfo> EnumerateWerDumpFiles()
        {
            string directory = GetCrashDumpDirectory();
            if (!Directory.Exists(directory))
            {
                yield break;
            }

            // Skips files that have vanished or have zero length.
            foreach (FileInfo info in Directory.GetFiles(directory, WerDumpFilePattern, SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists && info.Length > 0))
            {
                yield return info;
            }
        }

        /// <summary>
        /// Sorts the dumps newest first and deletes every one past the first two, except
        /// preserveDumpPath. Example: with dumps A, B, C and D from newest to oldest, A and B are
        /// kept and C and D are deleted, unless one of them is the preserved path.
        /// </summary>
        internal static void PruneExcessWerDumps(string? preserveDumpPath = null)
        {
            List<FileInfo> dumps = EnumerateWerDumpFiles()
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .ToList();

            for (int index = WerDumpRetentionCount; index < dumps.Count; index++)
            {
                string candidatePath = dumps[index].FullName;
                if (!string.IsNullOrWhiteSpace(preserveDumpPath)
                    && string.Equals(candidatePath, preserveDumpPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                TryDeleteWerDump(candidatePath);
            }
        }

        /// <summary>
        /// Returns false for paths that are not dumps, and for IO or access errors, instead of
        /// throwing.
        /// </summary>
        internal static bool TryDeleteWerDump(string? dumpPath)
        {
            if (!IsWerDumpFilePath(dumpPath))
            {
                return false;
            }

            try
            {
                File.Delete(dumpPath!);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// A blank path counts as ready. Otherwise the folder must exist and hold either a
        /// minidump.dmp.zip larger than 10000 bytes or any dialog_*.analytics file.
        /// </summary>
        internal static bool IsCerSessionReadyForPrompt(string? cerSessionPath)
        {
            if (string.IsNullOrWhiteSpace(cerSessionPath))
            {
                return true;
            }

            if (!Directory.Exists(cerSessionPath))
            {
                return false;
            }

            string metadataPath = DesktopHostPaths.CombineUnder(cerSessionPath, "minidump.dmp.zip");
            if (File.Exists(metadataPath) && new FileInfo(metadataPath).Length > 10000)
            {
                return true;
            }

            return Directory.GetFiles(cerSessionPath, "dialog_*.analytics", SearchOption.TopDirectoryOnly).Any();
        }

        internal static string GetCerRootDirectory()
        {
            return DesktopHostPaths.CombineUnder(
                DesktopHostPaths.CombineUnder(DesktopHostPaths.GetLocalApplicationDataRootPath(), "Autodesk"),
                "CER");
        }

        /// <summary>
        /// True for cer.log, upi.log and senddmp.log, and for any path that contains a cache folder
        /// written with either slash style.
        /// </summary>
        internal static bool IsIgnoredCerWatcherPath(string? fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return false;
            }

            string? fileName = Path.GetFileName(fullPath);
            if (!string.IsNullOrEmpty(fileName)
                && (string.Equals(fileName, "cer.log", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "upi.log", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "senddmp.log", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return fullPath.IndexOf("\\cache\\", StringComparison.OrdinalIgnoreCase) >= 0
                || fullPath.IndexOf("/cache/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string GetAutoCadCrashLogDirectory()
        {
            return Path.GetTempPath();
        }

        /// <summary>
        /// Matches existing files whose names start with ac$ and end with .tmp, compared
        /// case-insensitively.
        /// </summary>
        internal static bool IsAutoCadCrashLogFile(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            string? fileName = Path.GetFileName(filePath);
            return fileName != null
                && fileName.StartsWith("ac$", StringComparison.OrdinalIgnoreCase)
                && fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsCerSessionDirectory(string? directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                return false;
            }

            // Path.GetFileName and the IsPathRooted check keep each marker a plain file name under
            // directoryPath.
            if (CerSessionMarkerFiles.Any(marker =>
                    !Path.IsPathRooted(marker) && File.Exists(Path.Combine(directoryPath, Path.GetFileName(marker)))))
            {
                return true;
            }

            return Directory.GetFiles(directoryPath, "dialog_*.analytics", SearchOption.TopDirectoryOnly).Any();
        }

        /// <summary>
        /// When fullPath is an existing file, the search starts from its folder; otherwise it
        /// starts from the path itself. It then walks up through parent folders until it finds a
        /// CER session folder. It stops when the parent is null or equals the current folder.
        /// </summary>
        internal static string? TryResolveCerSessionDirectory(string? fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return null;
            }

            string candidate = fullPath!;
            if (File.Exists(candidate))
            {
                candidate = Path.GetDirectoryName(candidate) ?? string.Empty;
            }

            while (!string.IsNullOrWhiteSpace(candidate))
            {
                if (IsCerSessionDirectory(candidate))
                {
                    return candidate;
                }

                string? parent = Path.GetDirectoryName(candidate);
                if (string.Equals(parent, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                candidate = parent ?? string.Empty;
            }

            return null;
        }

        /// <summary>
        /// The window is symmetric and inclusive. Example: an anchor of 12:00 with a 5-minute
        /// window accepts write times from 11:55 to 12:05. The newest match wins, and the result is
        /// null when nothing matches.
        /// </summary>
        internal static string? FindWerDumpNear(DateTime anchorUtc, TimeSpan window)
        {
            string directory = GetCrashDumpDirectory();
            if (!Directory.Exists(directory))
            {
                return null;
            }

            DateTime windowStartUtc = anchorUtc.Subtract(window);
            DateTime windowEndUtc = anchorUtc.Add(window);
            return Directory.GetFiles(directory, WerDumpFilePattern, SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists && info.Length > 0 && info.LastWriteTimeUtc >= windowStartUtc && info.LastWriteTimeUtc <= windowEndUtc)
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .Select(info => info.FullName)
                .FirstOrDefault();
        }

        /// <summary>
        /// Searches two levels: each product folder under the CER root, then each session folder
        /// inside it. Among session folders last written within the window, the latest one is kept.
        /// </summary>
        internal static string? FindCerSessionNear(DateTime anchorUtc, TimeSpan window)
        {
            string root = GetCerRootDirectory();
            if (!Directory.Exists(root))
            {
                return null;
            }

            DateTime windowStartUtc = anchorUtc.Subtract(window);
            DateTime windowEndUtc = anchorUtc.Add(window);
            DirectoryInfo? best = null;

            foreach (string productDirectory in Directory.GetDirectories(root))
            {
                foreach (string sessionPath in Directory.GetDirectories(productDirectory))
                {
                    if (!IsCerSessionDirectory(sessionPath))
                    {
                        continue;
                    }

                    DirectoryInfo info = new DirectoryInfo(sessionPath);
                    if (info.LastWriteTimeUtc < windowStartUtc || info.LastWriteTimeUtc > windowEndUtc)
                    {
                        continue;
                    }

                    if (best == null || info.LastWriteTimeUtc > best.LastWriteTimeUtc)
                    {
                        best = info;
                    }
                }
            }

            return best?.FullName;
        }

        /// <summary>
        /// Returns every matching log, newest first, or an empty array when the temp folder is
        /// missing.
        /// </summary>
        internal static IReadOnlyList<string> FindAutoCadCrashLogsNear(DateTime anchorUtc, TimeSpan window)
        {
            string directory = GetAutoCadCrashLogDirectory();
            if (!Directory.Exists(directory))
            {
                return Array.Empty<string>();
            }

            DateTime windowStartUtc = anchorUtc.Subtract(window);
            DateTime windowEndUtc = anchorUtc.Add(window);
            return Directory.GetFiles(directory, "ac$*.tmp", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists && info.Length > 0 && info.LastWriteTimeUtc >= windowStartUtc && info.LastWriteTimeUtc <= windowEndUtc)
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .Select(info => info.FullName)
                .ToArray();
        }

        /// <summary>
        /// True only when DumpType is the full value, DumpFolder equals the crash-dump folder
        /// ignoring case, and DumpCount is at least 1. A missing key or missing value gives false.
        /// </summary>
        internal static bool IsConfigured()
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(LocalDumpsRegistryPath, writable: false);
            if (key == null)
            {
                return false;
            }

            object? dumpType = key.GetValue("DumpType");
            object? dumpFolder = key.GetValue("DumpFolder");
            object? dumpCount = key.GetValue("DumpCount");
            return dumpType != null
                && Convert.ToInt32(dumpType) == WerDumpTypeFull
                && dumpFolder != null
                && string.Equals(dumpFolder.ToString(), GetCrashDumpDirectory(), StringComparison.OrdinalIgnoreCase)
                && dumpCount != null
                && Convert.ToInt32(dumpCount) >= 1;
        }

        /// <summary>
        /// Creates the dump folder first, then creates or opens the LocalDumps key and writes the
        /// full dump type, the folder and a count of 2. This needs write access to HKLM.
        /// </summary>
        internal static void EnableForAcad()
        {
            string dumpDirectory = GetCrashDumpDirectory();
            Directory.CreateDirectory(dumpDirectory);

            using RegistryKey? key = Registry.LocalMachine.CreateSubKey(LocalDumpsRegistryPath);
            if (key == null)
            {
                throw new InvalidOperationException("Unable to create the Windows Error Reporting registry key.");
            }

            key.SetValue("DumpType", WerDumpTypeFull, RegistryValueKind.DWord);
            key.SetValue("DumpFolder", dumpDirectory, RegistryValueKind.ExpandString);
            key.SetValue("DumpCount", WerDumpRetentionCount, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The runas verb asks Windows for elevation, and using a verb requires UseShellExecute. If
        /// the user declines the prompt, Process.Start throws.
        /// </summary>
        internal static void LaunchElevatedEnableCommand(string executablePath)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = "--enable-wer",
                UseShellExecute = true,
                Verb = "runas"
            });
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role.
        /// </summary>
        internal static bool IsAdministrator()
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity == null)
            {
                return false;
            }

            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
