using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using EVMENIX.Civil3D.Common.Loggers;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Names the active drawing and host version, and brings the host's window to the front.
    /// </summary>
    public static class WindowFocusHelper
    {
        /// <summary>
        /// The active drawing's file name with its extension (for example "Site.dwg"), the key
        /// of the per-drawing palette titles and tabs; empty when no drawing is open.
        /// </summary>
        public static string GetC3DFileName()
        {
            try
            {
                var document = AcadApplication.DocumentManager.MdiActiveDocument;
                if (document == null || document.IsDisposed)
                {
                    return string.Empty;
                }

                return Path.GetFileName(document.Name ?? string.Empty);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The host's release year (for example "2026") from its ACADVER version; empty when the
        /// version is unknown.
        /// </summary>
        public static string GetC3DVersion()
        {
            string acadVer = (AcadApplication.GetSystemVariable("ACADVER") as string ?? string.Empty).Trim();
            int end = 0;
            while (end < acadVer.Length && (char.IsDigit(acadVer[end]) || acadVer[end] == '.'))
            {
                end++;
            }

            if (!decimal.TryParse(acadVer.Substring(0, end), NumberStyles.Number, CultureInfo.InvariantCulture, out var version))
            {
                return string.Empty;
            }

            // Each release adds 0.1 within a major version: R23.0 = 2019, R23.1 = 2020,
            // R24.0 = 2021 ... R24.3 = 2024, R25.0 = 2025, R25.1 = 2026.
            int year = version switch
            {
                >= 25.1m => 2026,
                >= 25.0m => 2025,
                >= 24.3m => 2024,
                >= 24.2m => 2023,
                >= 24.1m => 2022,
                >= 24.0m => 2021,
                >= 23.1m => 2020,
                >= 23.0m => 2019,
                _ => 0
            };
            return year == 0 ? string.Empty : year.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Brings the host's main window to the foreground, so the drawing takes the keyboard
        /// after a palette had it. Does nothing when the window has no handle.
        /// </summary>
        public static void FocusAnyC3DWindow()
        {
            try
            {
                IntPtr handle = AcadApplication.MainWindow.Handle;
                if (handle == IntPtr.Zero || !OperatingSystem.IsWindows())
                {
                    return;
                }

                SetForegroundWindow(handle);
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage($"Focusing the host window failed: {ex.Message}", LogLevel.Warning);
            }
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
