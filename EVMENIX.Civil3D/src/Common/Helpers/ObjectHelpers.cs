using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Resolves drawing objects from their hexadecimal handle strings and opens them for a short
    /// piece of work, inside the caller's transaction when there is one.
    /// </summary>
    public static class ObjectHelpers
    {
        /// <summary>
        /// Resolves a handle string such as "2A3F" in the active drawing. Returns false for an
        /// empty or malformed handle, a handle the drawing does not know, or when no drawing is
        /// open. An erased object still resolves, so callers check IsErased themselves. When the
        /// handle does not resolve, the trace arguments are written to the debug log.
        /// </summary>
        public static bool TryGetObjectIdFromHandle(
            string handleId,
            out ObjectId objectId,
            string documentKey = null,
            string processType = null,
            IReadOnlyDictionary<string, object> traceMetadata = null)
        {
            var database = DocumentManager.ActiveDocument?.Database;
            if (TryGetObjectIdFromHandle(database, handleId, out objectId))
            {
                return true;
            }

            if (documentKey != null || processType != null || traceMetadata != null)
            {
                TraceUnresolved("TryGetObjectIdFromHandle", handleId, documentKey, processType, traceMetadata);
            }
            return false;
        }

        /// <summary>
        /// Resolves a handle string in the given database; the same rules as the active-drawing
        /// overload apply.
        /// </summary>
        public static bool TryGetObjectIdFromHandle(Database database, string handleId, out ObjectId objectId)
        {
            objectId = ObjectId.Null;
            if (database == null || string.IsNullOrWhiteSpace(handleId))
            {
                return false;
            }

            if (!long.TryParse(handleId.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value))
            {
                return false;
            }

            try
            {
                if (!database.TryGetObjectId(new Handle(value), out ObjectId id) || id.IsNull || !id.IsValid)
                {
                    return false;
                }

                objectId = id;
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the object a handle string names and runs the action on it when it is a
        /// <typeparamref name="T"/>. Returns false when the handle does not resolve, the object is
        /// erased or of another type, or opening it fails; the trace arguments then go to the debug
        /// log.
        /// </summary>
        public static bool WithObjectByHandle<T>(
            string handleId,
            OpenMode mode,
            Action<T> action,
            string documentKey = null,
            string processType = null,
            IReadOnlyDictionary<string, object> traceMetadata = null) where T : DBObject
        {
            if (!TryGetObjectIdFromHandle(handleId, out ObjectId objectId, documentKey, processType, traceMetadata))
            {
                return false;
            }

            if (objectId.WithObject(mode, action))
            {
                return true;
            }

            TraceUnresolved("WithObjectByHandle", handleId, documentKey, processType, traceMetadata);
            return false;
        }

        /// <summary>
        /// Opens the object and runs the action on it when it is a <typeparamref name="T"/>. The
        /// caller's top transaction is used when there is one and is left to the caller to commit;
        /// otherwise a transaction of its own is started and committed. Returns false for a null,
        /// erased or other-typed object.
        /// </summary>
        public static bool WithObject<T>(this ObjectId objectId, OpenMode mode, Action<T> action) where T : DBObject
        {
            if (action == null || objectId.IsNull || !objectId.IsValid || objectId.IsErased)
            {
                return false;
            }

            var transactionManager = objectId.Database?.TransactionManager;
            if (transactionManager == null)
            {
                return false;
            }

            var topTransaction = transactionManager.TopTransaction;
            if (topTransaction != null)
            {
                if (topTransaction.GetObject(objectId, mode, false) is not T openedInCaller)
                {
                    return false;
                }

                action(openedInCaller);
                return true;
            }

            using (var transaction = transactionManager.StartTransaction())
            {
                if (transaction.GetObject(objectId, mode, false) is not T opened)
                {
                    return false;
                }

                action(opened);
                transaction.Commit();
                return true;
            }
        }

        private static void TraceUnresolved(
            string operation,
            string handleId,
            string documentKey,
            string processType,
            IReadOnlyDictionary<string, object> traceMetadata)
        {
            var details = traceMetadata == null
                ? string.Empty
                : string.Join(", ", traceMetadata.Select(kv => $"{kv.Key}={kv.Value}"));
            GradingFeatureLinesLogger.Debug(
                $"\nObjectHelpers.{operation}: handle '{handleId}' could not be opened " +
                $"(document={documentKey ?? "-"}, process={processType ?? "-"}{(details.Length > 0 ? ", " + details : string.Empty)})\n");
        }
    }
}
