using EVMENIX.Civil3D.Common.Loggers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Suppresses AutoCAD's cursor-driven hover and preview chrome while the
    /// grading review runs, and restores the user's settings afterwards.
    /// </summary>
    /// <remarks>
    /// - The originals are captured with GetSystemVariable immediately before
    ///   being zeroed, and put back verbatim, so a user's own setting is
    ///   never forced to a value it was not at.
    /// - The captured values are mirrored to a sidecar file under
    ///   %LOCALAPPDATA%\DRTWRK\Civil3D so a session that dies without reaching
    ///   Restore still gets them back through RestoreAfterCrashedSession.
    /// - Only settings the session has successfully read off AutoCAD are ever
    ///   restored; a variable the add-in could not read is never written.
    /// </remarks>
    public static class ReviewRolloverGuard
    {
        /// <summary>
        /// Shared across every call; errors and operations from this class all go through this one
        /// logger.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Guards only _captured. AutoCAD is called inside the lock in Suppress, but outside it in
        /// Restore.
        /// </summary>
        private static readonly object _gate = new object();

        // The captured originals, or null when this process owns no
        // suppression. Non-null is what makes Suppress idempotent.
        private static Dictionary<string, object> _captured;

        /// <summary>
        /// Each name is read, zeroed and restored one at a time. A failure on one never skips the
        /// other.
        /// </summary>
        private static readonly string[] Variables = { "ROLLOVERTIPS", "SELECTIONPREVIEW" };

        private static string SidecarPath
        {
            get
            {
                // The sidecar lives under the local application data folder, so it is per user and
                // per machine. It survives the process ending.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC",
                    "Civil3D",
                    "review-rollover-suppressed.txt");
            }
        }

        /// <summary>
        /// Restores settings a previous session left suppressed after it died
        /// without running Restore.
        ///
        /// A missing or unreadable sidecar changes nothing. A value that no
        /// longer parses as the variable's numeric type is skipped rather
        /// than guessed at. The sidecar is deleted once every line has been
        /// attempted.
        /// </summary>
        public static void RestoreAfterCrashedSession()
        {
            var path = SidecarPath;
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                var restored = new Dictionary<string, object>();
                // Each line is "NAME=integer", as written by WriteSidecar, for example
                // "ROLLOVERTIPS=1".
                foreach (var line in File.ReadAllLines(path))
                {
                    var eq = line.IndexOf('=');
                    // A line with no '=' or with an empty name (eq of 0) is ignored rather than
                    // treated as a variable.
                    if (eq <= 0)
                    {
                        continue;
                    }
                    var name = line.Substring(0, eq);
                    var text = line.Substring(eq + 1);
                    try
                    {
                        // Read first only to learn the variable's current type. A name AutoCAD
                        // returns null for is left untouched.
                        var current = Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .GetSystemVariable(name);
                        if (current == null)
                        {
                            continue;
                        }
                        // The text is parsed as an int, then converted to the type AutoCAD
                        // reports. Writing a value of another numeric type to a system variable
                        // can be rejected. A non-integer text throws here and is logged per line.
                        var value = Convert.ChangeType(
                            int.Parse(text, CultureInfo.InvariantCulture),
                            current.GetType());
                        Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .SetSystemVariable(name, value);
                        restored[name] = value;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("ReviewRolloverGuard.RestoreAfterCrashedSession",
                            "Could not restore " + name, e);
                    }
                }
                // Deleted even when some lines failed, so a bad line is not retried on every later
                // start.
                File.Delete(path);
                _logger.LogOperation("ReviewRolloverGuard.RestoreAfterCrashedSession",
                    "Restored rollover settings left suppressed by a crashed review session",
                    restored);
            }
            catch (Exception e)
            {
                _logger.LogError("ReviewRolloverGuard.RestoreAfterCrashedSession",
                    "Sidecar handling failed", e);
            }
        }

        /// <summary>
        /// Called from Suppress while _gate is held. A failure here is only logged, so suppression
        /// stays live but cannot be recovered after a crash.
        /// </summary>
        private static void WriteSidecar(Dictionary<string, object> captured)
        {
            try
            {
                var path = SidecarPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var lines = new List<string>();
                foreach (var kv in captured)
                {
                    // Values are stored as invariant integers, so the file reads back the same
                    // under any culture, for example a short 1 becomes "1".
                    lines.Add(kv.Key + "=" +
                              Convert.ToInt32(kv.Value, CultureInfo.InvariantCulture)
                                  .ToString(CultureInfo.InvariantCulture));
                }
                File.WriteAllLines(path, lines);
            }
            catch (Exception e)
            {
                _logger.LogError("ReviewRolloverGuard.WriteSidecar",
                    "Could not write the rollover sidecar", e);
            }
        }

        /// <summary>
        /// A missing file is not an error. Any other failure is logged and swallowed so Restore
        /// always completes.
        /// </summary>
        private static void DeleteSidecar()
        {
            try
            {
                var path = SidecarPath;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                _logger.LogError("ReviewRolloverGuard.DeleteSidecar",
                    "Could not delete the rollover sidecar", e);
            }
        }

        /// <summary>True while a suppression this guard owns is live.</summary>
        public static bool IsSuppressed
        {
            get { lock (_gate) { return _captured != null; } }
        }

        /// <summary>
        /// Captures the current values and switches the variables off.
        /// Idempotent: a second call while one is live is a no-op that keeps
        /// the original captures, so a re-entrant caller can never capture
        /// the guard's own 0 as "original" and then fail to restore it.
        /// </summary>
        public static void Suppress()
        {
            lock (_gate)
            {
                // Returning here keeps the first captures. Capturing again would record the
                // guard's own 0 as the original.
                if (_captured != null)
                {
                    return;
                }
                // Case-insensitive so a name matches AutoCAD's own casing either way.
                var captured = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in Variables)
                {
                    try
                    {
                        var current = Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .GetSystemVariable(name);
                        if (current == null)
                        {
                            // Never guessed at or invented: an unreadable
                            // variable is simply left alone.
                            continue;
                        }
                        // Recorded before the write, so a variable that fails to zero is still put
                        // back to what it was.
                        captured[name] = current;
                        Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .SetSystemVariable(name, Convert.ChangeType(0, current.GetType()));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("ReviewRolloverGuard.Suppress",
                            "Could not turn off " + name, e);
                    }
                }
                // Set even when nothing was captured. An empty map still marks the suppression as
                // owned until Restore.
                _captured = captured;
                // Sidecar written AFTER the captures so it only ever names
                // variables this process has successfully read.
                WriteSidecar(captured);
                _logger.LogOperation("ReviewRolloverGuard.Suppress",
                    "Rollover highlighting off for the review session",
                    new Dictionary<string, object>(captured));
            }
        }

        /// <summary>
        /// Puts the captured values back byte-for-byte and clears the
        /// sidecar. Idempotent: the captured state is claimed and cleared
        /// under the lock before restoring, so the restore body runs once
        /// per suppression. A failed restore of one variable is logged and
        /// does not stop the others.
        /// </summary>
        public static void Restore()
        {
            Dictionary<string, object> captured;
            lock (_gate)
            {
                // The map is taken and cleared in one step, so two concurrent Restore calls cannot
                // both restore.
                captured = _captured;
                _captured = null;
            }
            if (captured == null)
            {
                return;
            }
            foreach (var kv in captured)
            {
                try
                {
                    // Writes the exact object read in Suppress, type included.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .SetSystemVariable(kv.Key, kv.Value);
                }
                catch (Exception e)
                {
                    _logger.LogError("ReviewRolloverGuard.Restore",
                        "Could not restore " + kv.Key, e);
                }
            }
            // Runs even if a variable failed to restore. After that, the crash path will not retry
            // it.
            DeleteSidecar();
            _logger.LogOperation("ReviewRolloverGuard.Restore",
                "Rollover highlighting restored after the review session",
                new Dictionary<string, object>(captured));
        }
    }
}
