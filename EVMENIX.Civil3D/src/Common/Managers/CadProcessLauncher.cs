/*
 * Schedules an update installer to run after the host exits. Each scheduling method turns its wait
 * condition into a PowerShell statement and hands it to StartHelper. StartHelper checks the
 * arguments, builds the script through BuildScript, encodes it and starts a hidden powershell.exe,
 * returning the helper's process id without waiting for it. The helper has to be started while the
 * host is still running, because the host starts it. QuitApplication then closes the host so the
 * helper's wait can end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Models;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Runs a prepared update installer once its host (Civil 3D, or the desktop companion, which
    /// links this file) has closed. A hidden PowerShell helper waits for the host process (or the
    /// named processes) to exit, checks that the installer still has the update's SHA-256, starts
    /// it, waits for it and writes the outcome to
    /// %LOCALAPPDATA%\LORDETEC\Civil3D\Update\last-update-result.json, which the desktop companion
    /// reports on its next start.
    /// </summary>
    internal sealed class CadProcessLauncher : IProcessLauncher
    {
        internal const string ResultFileName = "last-update-result.json";

        /// <summary>
        /// Windows errors for a program blocked by policy: ERROR_ACCESS_DISABLED_BY_POLICY and
        /// ERROR_SYSTEM_INTEGRITY_POLICY_VIOLATION.
        /// </summary>
        private const string PolicyErrorCodes = "1260,4551";

        private readonly Action _quitApplication;

        /// <param name="quitApplication">Closes the host, so an installer waiting for it runs.</param>
        internal CadProcessLauncher(Action quitApplication)
        {
            _quitApplication = quitApplication;
        }

        public int CurrentProcessId => Environment.ProcessId;

        public int SchedulePostExitLaunch(
            string installerPath,
            UpdateIdentity expectedUpdate,
            int waitForProcessId,
            string scheduledLeaseId = null)
        {
            // Example: id 1234 gives "Wait-Process -Id 1234 -ErrorAction SilentlyContinue". If the
            // process has already exited, the wait returns without an error and the script goes
            // on.
            string wait = "Wait-Process -Id " + waitForProcessId + " -ErrorAction SilentlyContinue";
            return StartHelper(installerPath, expectedUpdate, wait, scheduledLeaseId);
        }

        public int ScheduleLaunchAfterProcessesExit(
            string installerPath,
            UpdateIdentity expectedUpdate,
            string[] processNames,
            string scheduledLeaseId = null)
        {
            // Wait-Process -Name matches process names without an extension or folder, so "
            // acad.exe " becomes acad and is then quoted as 'acad'. Blank entries are dropped
            // before this.
            string[] names = (processNames ?? Array.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => Path.GetFileNameWithoutExtension(name.Trim()))
                .ToArray();
            // No names: nothing to wait for, the installer starts at once.
            string wait = names.Length == 0
                ? string.Empty
                : "Wait-Process -Name " + string.Join(",", names.Select(Quote)) + " -ErrorAction SilentlyContinue";
            return StartHelper(installerPath, expectedUpdate, wait, scheduledLeaseId);
        }

        public void QuitApplication()
        {
            _quitApplication();
        }

        /// <summary>
        /// The installer result file the desktop companion reads.
        /// </summary>
        internal static string GetResultPath()
        {
            // The result file goes in the parent of the downloads directory, next to the downloads
            // folder rather than inside it.
            string updateDirectory = Path.GetDirectoryName(DesktopHostPaths.GetUpdateDownloadsDirectoryPath());
            return Path.Combine(updateDirectory, ResultFileName);
        }

        /// <summary>
        /// The helper's script: wait, verify, run, record.
        /// </summary>
        internal static string BuildScript(string installerPath, UpdateIdentity expectedUpdate, string waitStatement, string scheduledLeaseId)
        {
            var script = new StringBuilder();
            // With 'Stop', cmdlet errors become terminating, so a failing Start-Process reaches
            // the catch below instead of only printing a warning.
            script.AppendLine("$ErrorActionPreference = 'Stop'");
            script.AppendLine("$installer = " + Quote(installerPath));
            script.AppendLine("$expected = " + Quote(expectedUpdate.Sha256));
            script.AppendLine("$resultPath = " + Quote(GetResultPath()));
            script.AppendLine("$lease = " + Quote(scheduledLeaseId ?? string.Empty));
            // The record starts as a success with empty error fields. Only the branches below
            // change it. The version and lease id are fixed into the script when it is built.
            script.AppendLine("$result = [ordered]@{ attemptedAtUtc = $null; installerPath = $installer; installerLogPath = $null; exitCode = 0; applicationControlBlocked = $false; policyId = $null; launchError = $null; validationError = $null; version = " + Quote(expectedUpdate.Version) + "; leaseId = $lease }");
            if (!string.IsNullOrEmpty(waitStatement))
            {
                // Any failure while waiting is swallowed, so the verify-and-run steps still
                // happen.
                script.AppendLine("try { " + waitStatement + " } catch { }");
            }

            script.AppendLine("$result.attemptedAtUtc = (Get-Date).ToUniversalTime().ToString('o')");
            script.AppendLine("if (-not (Test-Path -LiteralPath $installer)) { $result.exitCode = 1; $result.validationError = 'The prepared installer is missing.' }");
            // Get-FileHash returns uppercase hex, so it is lowercased before the comparison. When
            // the expected hash is empty, $expected is falsy and this check is skipped.
            script.AppendLine("elseif ($expected -and ((Get-FileHash -Algorithm SHA256 -LiteralPath $installer).Hash.ToLowerInvariant() -ne $expected)) { $result.exitCode = 1; $result.validationError = 'The installer does not match the SHA-256 of update ' + $result.version + '.' }");
            script.AppendLine("else {");
            // -Wait blocks until the installer exits, and -PassThru returns the process object
            // whose ExitCode is recorded.
            script.AppendLine("  try { $process = Start-Process -FilePath $installer -PassThru -Wait; $result.exitCode = $process.ExitCode }");
            script.AppendLine("  catch {");
            script.AppendLine("    $result.exitCode = 1; $result.launchError = $_.Exception.Message");
            // A launch refused by application control surfaces as an inner exception carrying a
            // Win32 NativeErrorCode. Only the listed policy codes set the blocked flag.
            script.AppendLine("    $native = $_.Exception.InnerException; if ($native -and $native.NativeErrorCode -in @(" + PolicyErrorCodes + ")) { $result.applicationControlBlocked = $true }");
            script.AppendLine("  }");
            script.AppendLine("}");
            // -Force creates any missing folders and does not fail when they already exist, so
            // Set-Content always has a target directory.
            script.AppendLine("New-Item -ItemType Directory -Force -Path (Split-Path -Parent $resultPath) | Out-Null");
            script.AppendLine("$result | ConvertTo-Json | Set-Content -LiteralPath $resultPath -Encoding UTF8");
            return script.ToString();
        }

        private static int StartHelper(string installerPath, UpdateIdentity expectedUpdate, string waitStatement, string scheduledLeaseId)
        {
            if (string.IsNullOrWhiteSpace(installerPath))
            {
                throw new ArgumentException("An installer path is needed.", nameof(installerPath));
            }

            if (expectedUpdate == null)
            {
                throw new ArgumentNullException(nameof(expectedUpdate));
            }

            string script = BuildScript(installerPath, expectedUpdate, waitStatement, scheduledLeaseId);
            // -EncodedCommand takes Base64 of UTF-16LE, which is what Encoding.Unicode produces.
            // Encoding the script this way means its quotes and line breaks never have to survive
            // command-line parsing.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Disposing releases only this process handle. The helper keeps running independently,
            // and its id is returned to the caller.
            using (Process helper = Process.Start(startInfo))
            {
                if (helper == null)
                {
                    throw new InvalidOperationException("The update helper could not be started.");
                }

                return helper.Id;
            }
        }

        /// <summary>
        /// A PowerShell single-quoted literal: no expansion, quotes doubled.
        /// </summary>
        private static string Quote(string value)
        {
            // Example: O'Brien becomes 'O''Brien', and null becomes ''. Single quotes stop
            // PowerShell from expanding $ signs in paths or hashes.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
    }
}
