using System;
using System.IO;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Plug-in wide paths of the active drawing.
    /// </summary>
    public static class ApplicationPlugin
    {
        /// <summary>
        /// The active drawing's JSON file (<c>&lt;persistent file id&gt;_unclassified.json</c> in the
        /// plug-in's data folder, the file GradingFeatureLineFilesOperations reads and writes), or
        /// null when there is no active drawing or its persistent file id is not resolved yet.
        /// Reading the path never assigns an id to the drawing.
        /// </summary>
        public static string JsonFilePath
        {
            get
            {
                var document = DocumentManager.ActiveDocument;
                if (document == null)
                {
                    return null;
                }

                string persistentFileId = PersistentFileIdService.GetPersistentFileId(document);
                if (string.IsNullOrEmpty(persistentFileId))
                {
                    return null;
                }

                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D", "Data",
                    $"{persistentFileId}_unclassified.json");
            }
        }
    }
}
