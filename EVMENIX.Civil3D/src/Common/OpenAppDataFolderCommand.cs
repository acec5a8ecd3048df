/*
 * Adds a command that opens the plugin's folder under the local AppData root in Windows Explorer,
 * creating it first when missing. Errors are caught inside Run, so the base class still records
 * the run as dispatched.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using EVMENIX.Civil3D.Common.Loggers;
using System;
using System.Diagnostics;
using System.IO;

namespace EVMENIX.Civil3D.Common
{
    internal class OpenAppDataFolderCommand : BaseCommand
    {
        public const string Parameter = "OPENAPPDATAFOLDER ";

        public const string Title = "Open AppData Folder";

        public const string Content = "Opens the LORDETEC Civil3D AppData folder in Windows Explorer.";

        public const string ExpandedContent = "Opens the LORDETEC Civil3D AppData folder in Windows Explorer.";

        public const string SmallIcon = "Icons/bug-small.ico";

        public const string LargeIcon = "Icons/bug-large.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        [CommandMethod(Parameter)]
        public void ExecuteOpenAppDataFolderCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // Because this catch handles everything, ExecuteCommandAsync shows no message box or
            // Sentry report for these errors.
            try
            {
                // Define the path to the LORDETEC Civil3D AppData folder
                string appDataLORDETECPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D"
                );

                // Ensure the folder exists
                if (!Directory.Exists(appDataLORDETECPath))
                {
                    // CreateDirectory also creates any missing parent folders along the way.
                    Directory.CreateDirectory(appDataLORDETECPath);
                }

                // Open the folder in Windows Explorer
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{appDataLORDETECPath}\""
                });
            }
            catch (Exception ex)
            {
                // The error is reported three ways: the shared logger, the AutoCAD command line,
                // and the debug log; the null-conditional calls skip the command-line message when
                // there is no document or editor.
                Loggers.WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error opening AppData folder", ex);
                doc?.Editor?.WriteMessage($"\nError opening folder: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"\nError opening folder: {ex.Message}");
            }
        }
    }
}
