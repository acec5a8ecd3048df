/*
 * Stores a project ID as a text value in an Xrecord under a named entry of the drawing's named
 * objects dictionary, and mirrors it into PersistentFileIdServiceCore keyed by document name. On
 * lookup, the value saved in the drawing wins and is passed to the core. When the drawing has
 * none, the core supplies or creates one, which is then written back into the drawing. Lenient
 * methods log failures at debug level and carry on, while the strict write throws before the core
 * is touched. Each drawing access runs in its own TransactionContext.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Diagnostics;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Keeps a project ID in the drawing's named objects dictionary under LORDETEC/ProjectId, so
    /// the ID travels with the file. It also keeps PersistentFileIdServiceCore in step with that
    /// value.
    /// </summary>
    public static class PersistentFileIdService
    {
        private const string NodLordetecKey = "LORDETEC";
        private const string NodProjectIdKey = "ProjectId";

        /// <summary>
        /// Passes straight through to the core's static value; it is not tied to any document.
        /// </summary>
        public static string CurrentProjectId
        {
            get { return PersistentFileIdServiceCore.CurrentProjectId; }
            set { PersistentFileIdServiceCore.CurrentProjectId = value; }
        }

        /// <summary>
        /// Example: if the drawing holds P1, P1 is passed to the core's SetPersistentFileId under
        /// this document's name and returned, whatever the core held before. When the drawing has
        /// none, the core's ID is written back through the lenient path, so a failed write is only
        /// logged and the ID is still returned.
        /// </summary>
        public static string GetOrCreatePersistentFileId(Document document)
        {
            string projectId = ReadProjectIdFromNod(document);
            if (!string.IsNullOrEmpty(projectId))
            {
                PersistentFileIdServiceCore.SetPersistentFileId(document.Name, projectId, msg =>
                    GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
                return projectId;
            }

            projectId = PersistentFileIdServiceCore.GetOrCreatePersistentFileId(document.Name, msg =>
                GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));

            if (!string.IsNullOrEmpty(projectId))
            {
                WriteProjectIdToNod(document, projectId);
            }

            return projectId;
        }

        /// <summary>
        /// Consults only the core, not the drawing; a null document passes a null name to it.
        /// </summary>
        public static string GetPersistentFileId(Document document)
        {
            return PersistentFileIdServiceCore.GetPersistentFileId(document?.Name, msg =>
                GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// The drawing write is lenient, so the core is updated even when the write failed or was
        /// skipped for a blank ID.
        /// </summary>
        public static void SetPersistentFileId(Document document, string projectId)
        {
            WriteProjectIdToNod(document, projectId);
            PersistentFileIdServiceCore.SetPersistentFileId(document.Name, projectId, msg =>
                GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// Persists a project ID to the drawing. Validation is performed before
        /// the document database or binder is touched, and read-back failures
        /// throw so the caller cannot report an unproven success.
        /// </summary>
        public static void SetPersistentFileIdStrict(Document document, string projectId)
        {
            // Runs only after the strict write succeeded; if that write threw, the core is not
            // called.
            WriteProjectIdToNodStrict(document, projectId);
            PersistentFileIdServiceCore.SetPersistentFileId(document.Name, projectId, msg =>
                GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// Same as SetPersistentFileId.
        /// </summary>
        public static void UpdateProjectId(Document document, string projectId)
        {
            SetPersistentFileId(document, projectId);
        }

        /// <summary>
        /// A null document returns null without consulting the core.
        /// </summary>
        public static string GetUnclassifiedProjectJsonPath(Document document)
        {
            if (document == null)
            {
                return null;
            }

            return PersistentFileIdServiceCore.GetUnclassifiedProjectJsonPath(
                document.Name,
                msg => GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// Returns null when the document has no database, when the dictionary or record is
        /// missing, or when the entry under the top key is not a dictionary. It also returns null
        /// when the record has no text value, or when reading throws, which is logged.
        /// </summary>
        internal static string ReadProjectIdFromNod(Document document)
        {
            if (document?.Database == null || document.Database.TransactionManager == null)
            {
                return null;
            }

            try
            {
                using (var context = TransactionContext.StartTransaction(document, "PersistentFileId.ReadProjectIdFromNod"))
                {
                    var transaction = context.Transaction;
                    var namedObjects = (DBDictionary)transaction.GetObject(
                        document.Database.NamedObjectsDictionaryId,
                        OpenMode.ForRead);

                    string projectId = null;
                    if (namedObjects.Contains(NodLordetecKey))
                    {
                        var dictionary = transaction.GetObject(
                            namedObjects.GetAt(NodLordetecKey),
                            OpenMode.ForRead) as DBDictionary;

                        if (dictionary != null && dictionary.Contains(NodProjectIdKey))
                        {
                            projectId = ReadProjectId(
                                transaction.GetObject(
                                    dictionary.GetAt(NodProjectIdKey),
                                    OpenMode.ForRead) as Xrecord);
                        }
                    }

                    // Completed even though the transaction only read objects.
                    context.Complete();
                    return projectId;
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] Error reading Project ID from NOD: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns silently for a missing database or a blank ID, both of which the strict version
        /// would reject, and logs any other failure instead of throwing.
        /// </summary>
        internal static void WriteProjectIdToNod(Document document, string projectId)
        {
            if (document?.Database == null || document.Database.TransactionManager == null || string.IsNullOrWhiteSpace(projectId))
            {
                return;
            }

            try
            {
                WriteProjectIdToNodStrict(document, projectId);
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] Error writing Project ID to NOD: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the LORDETEC dictionary and the ProjectId record when they are missing, and
        /// overwrites an existing record. A missing database and a blank ID are checked before any
        /// transaction starts.
        /// </summary>
        internal static void WriteProjectIdToNodStrict(Document document, string projectId)
        {
            if (document?.Database == null || document.Database.TransactionManager == null)
            {
                throw new InvalidOperationException("Cannot persist a project ID without a Civil 3D document database.");
            }

            if (string.IsNullOrWhiteSpace(projectId))
            {
                throw new ArgumentException("A project ID is required.", nameof(projectId));
            }

            using (var context = TransactionContext.StartTransaction(document, "PersistentFileId.WriteProjectIdToNodStrict"))
            {
                var transaction = context.Transaction;
                // Opened for write because a new sub-dictionary may have to be added to it.
                var namedObjects = (DBDictionary)transaction.GetObject(
                    document.Database.NamedObjectsDictionaryId,
                    OpenMode.ForWrite);

                DBDictionary dictionary;
                if (namedObjects.Contains(NodLordetecKey))
                {
                    dictionary = (DBDictionary)transaction.GetObject(
                        namedObjects.GetAt(NodLordetecKey),
                        OpenMode.ForWrite);
                }
                else
                {
                    // The new dictionary is attached to the named objects dictionary first and
                    // then registered with the transaction as a new object; the record below
                    // follows the same order.
                    dictionary = new DBDictionary();
                    namedObjects.SetAt(NodLordetecKey, dictionary);
                    transaction.AddNewlyCreatedDBObject(dictionary, true);
                }

                Xrecord record;
                // The record holds a single text-coded value. Replacing Data drops anything else
                // an existing record held, and ReadProjectId returns the first text value it
                // finds.
                using (var buffer = new ResultBuffer(new TypedValue((int)DxfCode.Text, projectId)))
                {
                    if (dictionary.Contains(NodProjectIdKey))
                    {
                        record = (Xrecord)transaction.GetObject(
                            dictionary.GetAt(NodProjectIdKey),
                            OpenMode.ForWrite);
                        record.Data = buffer;
                    }
                    else
                    {
                        record = new Xrecord
                        {
                            Data = buffer
                        };
                        dictionary.SetAt(NodProjectIdKey, record);
                        transaction.AddNewlyCreatedDBObject(record, true);
                    }
                }

                // Read the persisted value back before committing. If this
                // fails, the write throws rather than completing unverified.
                if (!string.Equals(ReadProjectId(record), projectId, StringComparison.Ordinal))
                {
                    throw new System.InvalidOperationException("Civil 3D did not retain the project ID in the drawing.");
                }

                context.Complete();
            }
        }

        /// <summary>
        /// Returns the first text-coded value in the record's data, or null for a null record,
        /// empty data or no text value. The buffer returned by Data is disposed once read.
        /// </summary>
        private static string ReadProjectId(Xrecord record)
        {
            if (record == null)
            {
                return null;
            }

            using (var buffer = record.Data)
            {
                if (buffer == null)
                {
                    return null;
                }

                var values = buffer.GetEnumerator();
                while (values.MoveNext())
                {
                    // Current is an object; the nullable cast yields null for anything that is not
                    // a TypedValue.
                    var value = values.Current as TypedValue?;
                    if (value.HasValue && value.Value.TypeCode == (short)DxfCode.Text)
                    {
                        return value.Value.Value as string;
                    }
                }
            }

            return null;
        }
    }
}
