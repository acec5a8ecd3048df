using System;
using System.Collections.Generic;
using System.IO;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Binds drawing names to their project ids for this session, and names the project's JSON
    /// data file. <see cref="PersistentFileIdService"/> keeps it in step with the id stored in the
    /// drawing.
    /// </summary>
    public static class PersistentFileIdServiceCore
    {
        private static readonly Dictionary<string, string> ProjectIdsByDocument = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The project id last set for a drawing; null until one is set, or after a reset.
        /// </summary>
        public static string CurrentProjectId { get; set; }

        public static string GetPersistentFileId(string documentName, Action<string> log)
        {
            if (string.IsNullOrEmpty(documentName))
            {
                return null;
            }

            lock (SyncRoot)
            {
                return ProjectIdsByDocument.TryGetValue(documentName, out var projectId) ? projectId : null;
            }
        }

        /// <summary>
        /// Returns the drawing's project id, making a new one the first time the drawing is seen.
        /// </summary>
        public static string GetOrCreatePersistentFileId(string documentName, Action<string> log)
        {
            if (string.IsNullOrEmpty(documentName))
            {
                return null;
            }

            lock (SyncRoot)
            {
                if (!ProjectIdsByDocument.TryGetValue(documentName, out var projectId))
                {
                    projectId = Guid.NewGuid().ToString();
                    ProjectIdsByDocument[documentName] = projectId;
                    log?.Invoke($"Created project id {projectId} for {documentName}");
                }

                return projectId;
            }
        }

        public static void SetPersistentFileId(string documentName, string projectId, Action<string> log)
        {
            if (string.IsNullOrEmpty(documentName) || string.IsNullOrWhiteSpace(projectId))
            {
                return;
            }

            lock (SyncRoot)
            {
                ProjectIdsByDocument[documentName] = projectId;
                CurrentProjectId = projectId;
            }

            log?.Invoke($"Project id of {documentName} set to {projectId}");
        }

        /// <summary>
        /// The path of the drawing's JSON data, or null while the drawing has no project id.
        /// </summary>
        public static string GetUnclassifiedProjectJsonPath(string documentName, Action<string> log)
        {
            string projectId = GetPersistentFileId(documentName, log);
            if (string.IsNullOrEmpty(projectId))
            {
                return null;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LORDETEC", "Civil3D", "Data", $"{projectId}_unclassified.json");
        }
    }
}
