/*
 * Renames per-drawing JSON data files in a local application data folder so that they are named by
 * project ID instead of by drawing file name. MigrateExistingData builds the folder path, takes
 * the drawing's base name and calls MigrateFile once for each of two suffixes. MigrateFile moves a
 * file only when the old name exists and the new name does not, so an existing project file is
 * never overwritten and repeat calls change nothing. Every error is logged as a warning and never
 * rethrown.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Services
{
    public static class DataMigrationService
    {
        public static void MigrateExistingData(Document document, string projectId)
        {
            // A null or empty project ID exits before any path work, so no file is ever renamed to
            // a bare suffix such as "_unclassified.json".
            if (string.IsNullOrEmpty(projectId)) return;

            try
            {
                string dataDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DRTWRK",
                    "Civil3D",
                    "Data"
                );

                // With no data folder there is nothing to migrate.
                if (!Directory.Exists(dataDirectory)) return;

                // The directory and extension are dropped, so a drawing named "C:\Jobs\Site.dwg"
                // gives "Site" and the candidates "Site_unclassified.json" and
                // "Site_historical_data.json".
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(document.Name);
                string projectIdStr = projectId;

                // Check legacy files that don't have project ID
                // Pattern: <file>_unclassified.json, <file>_historical_data.json
                
                MigrateFile(dataDirectory, $"{fileNameWithoutExt}_unclassified.json", $"{projectIdStr}_unclassified.json");
                // Each call has its own try/catch, so a failed move of the first file still lets
                // this second file be tried.
                MigrateFile(dataDirectory, $"{fileNameWithoutExt}_historical_data.json", $"{projectIdStr}_historical_data.json");
            }
            catch (Exception ex)
            {
                // Log but don't crash
                WebView2InitLogger.Instance.LogMessage($"Error during data migration: {ex.Message}", LogLevel.Warning);
            }
        }

        private static void MigrateFile(string dataDirectory, string oldFileName, string newFileName)
        {
            string oldPath = Path.Combine(dataDirectory, oldFileName);
            string newPath = Path.Combine(dataDirectory, newFileName);

            // The target check keeps data already stored under the project ID; if both names
            // exist, the old file is left where it is.
            if (File.Exists(oldPath) && !File.Exists(newPath))
            {
                try
                {
                    // For unclassified files we just move them to the new location (renaming)
                    // This assumes the content is relevant to the selected project since we are entering a specific project context.
                    File.Move(oldPath, newPath);
                    
                    WebView2InitLogger.Instance.LogMessage($"Migrated {oldFileName} to {newFileName}");
                }
                catch (Exception ex)
                {
                    // Failures are logged per file and not rethrown, so the caller's outer catch
                    // sees only errors raised while building paths.
                    WebView2InitLogger.Instance.LogMessage($"Error migrating {oldFileName}: {ex.Message}", LogLevel.Warning);
                }
            }
        }
    }
}
