using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Stores operation results on drawing objects as extended data of the plug-in's registered
    /// application. Each result is kept under a name as JSON, split into string chunks:
    /// (1000 name) (1071 chunk count) (1000 chunk) ...
    /// </summary>
    public static class ResultBufferHelpers
    {
        /// <summary>
        /// The registered application that owns the extended data.
        /// </summary>
        public const string RegisteredAppName = "EVMENIX";

        /// <summary>
        /// Extended data strings are limited to 255 characters; chunks stay below that.
        /// </summary>
        private const int ChunkLength = 250;

        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            Converters = { new ProcessResultConverter() }
        };

        /// <summary>
        /// Registers the application name in the active drawing when it is not registered yet.
        /// Does nothing when no drawing is open.
        /// </summary>
        public static void EnsureRegisteredApp()
        {
            var document = DocumentManager.ActiveDocument;
            var database = document?.Database;
            if (database == null)
            {
                return;
            }

            using (document.LockDocument())
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var regAppTable = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
                if (!regAppTable.Has(RegisteredAppName))
                {
                    regAppTable.UpgradeOpen();
                    var record = new RegAppTableRecord { Name = RegisteredAppName };
                    regAppTable.Add(record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Writes the result under the given name, replacing an earlier result of that name and
        /// keeping the other names. The object must be open for write.
        /// </summary>
        public static void SetResultBufferByName(DBObject dbObject, OperationResult result, string name)
        {
            if (dbObject == null || result == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            var entries = ReadEntries(dbObject);
            entries[name] = JsonConvert.SerializeObject(result);
            WriteEntries(dbObject, entries);
        }

        /// <summary>
        /// Reads the result stored under the given name, or null when there is none or it cannot
        /// be read back.
        /// </summary>
        public static OperationResult GetResultBufferByName(DBObject dbObject, string name)
        {
            if (dbObject == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (!ReadEntries(dbObject).TryGetValue(name, out var json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<OperationResult>(json, ReadSettings);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes every stored result from the object. Uses the caller's transaction when there
        /// is one, otherwise starts and commits its own.
        /// </summary>
        public static void ResetResultBufferByObjectId(ObjectId objectId)
        {
            objectId.WithObject<DBObject>(OpenMode.ForWrite, dbObject =>
            {
                if (dbObject.GetXDataForApplication(RegisteredAppName) != null)
                {
                    // A buffer holding only the application name removes that application's data.
                    dbObject.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegisteredAppName));
                }
            });
        }

        private static Dictionary<string, string> ReadEntries(DBObject dbObject)
        {
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            var buffer = dbObject.GetXDataForApplication(RegisteredAppName);
            if (buffer == null)
            {
                return entries;
            }

            // The first value is the application name itself.
            var values = buffer.AsArray().Skip(1).ToArray();
            int index = 0;
            while (index + 1 < values.Length)
            {
                var name = values[index].Value as string;
                int chunkCount = Convert.ToInt32(values[index + 1].Value);
                index += 2;

                var json = new StringBuilder();
                for (int chunk = 0; chunk < chunkCount && index < values.Length; chunk++, index++)
                {
                    json.Append(values[index].Value as string);
                }

                if (name != null)
                {
                    entries[name] = json.ToString();
                }
            }

            return entries;
        }

        private static void WriteEntries(DBObject dbObject, Dictionary<string, string> entries)
        {
            var buffer = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegisteredAppName));
            foreach (var entry in entries)
            {
                var chunks = new List<string>();
                for (int start = 0; start < entry.Value.Length; start += ChunkLength)
                {
                    chunks.Add(entry.Value.Substring(start, Math.Min(ChunkLength, entry.Value.Length - start)));
                }

                buffer.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, entry.Key));
                buffer.Add(new TypedValue((int)DxfCode.ExtendedDataInteger32, chunks.Count));
                foreach (var chunk in chunks)
                {
                    buffer.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
                }
            }

            dbObject.XData = buffer;
        }
    }
}
