/*
 * Resolves Civil 3D surface references, given as either a handle string or a surface name, to
 * handle strings, and looks surfaces up by handle. Each lookup scans the active Civil document's
 * surface ids and skips invalid and erased ones. ResolveHandleId and TryReadTinNameByHandleId each
 * open their own transaction through TransactionContext, while ResolveByHandleId reads within a
 * transaction the caller supplies. ToHandleIdMap applies ResolveHandleId to every value of a
 * layer-keyed map.
 */
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Managers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Normalizes Property Line → surface associations. Values may hold the
    /// Civil 3D surface **name** or the **handle** string; they are resolved to
    /// **handle** strings per layer name where possible.
    /// </summary>
    internal static class PropertyLineSurfaceResolver
    {
        /// <summary>
        /// Keys are trimmed and compared case-insensitively, and blank keys or values are dropped.
        /// A value that does not resolve is kept as its trimmed raw text. For a layer mapped to
        /// "Existing Ground", the result holds the surface's handle if a TIN of that name exists,
        /// and otherwise "Existing Ground" itself. Each entry opens a separate transaction.
        /// </summary>
        public static Dictionary<string, string> ToHandleIdMap(
            IReadOnlyDictionary<string, string> surfaceNameOrHandleByLayer)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (surfaceNameOrHandleByLayer == null)
                return result;

            foreach (var kvp in surfaceNameOrHandleByLayer.Where(
                kvp => !string.IsNullOrWhiteSpace(kvp.Key)))
            {
                var raw = kvp.Value?.Trim();
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                var resolved = ResolveHandleId(raw);
                result[kvp.Key.Trim()] = !string.IsNullOrWhiteSpace(resolved) ? resolved : raw;
            }

            return result;
        }

        /// <summary>Returns the TIN handle string for a surface name or handle string.</summary>
        public static string ResolveHandleId(string surfaceNameOrHandle)
        {
            if (string.IsNullOrWhiteSpace(surfaceNameOrHandle))
                return null;

            // For each surface, the handle is compared before the object is opened, so a handle
            // match returns for any surface type. A name match counts only for TinSurface objects.
            // The first match in GetSurfaceIds order wins, whether by handle or by name. No match,
            // no transaction or no Civil document returns null.
            var trimmed = surfaceNameOrHandle.Trim();
            using var tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ResolveHandleId");
            var tr = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
            if (tr == null)
            {
                tc.Complete();
                return null;
            }

            var civilDoc = CivilApplication.ActiveDocument;
            if (civilDoc == null)
            {
                tc.Complete();
                return null;
            }

            foreach (ObjectId surfaceId in civilDoc.GetSurfaceIds())
            {
                if (!surfaceId.IsValid || surfaceId.IsErased)
                    continue;

                if (string.Equals(
                    surfaceId.Handle.ToString(),
                    trimmed,
                    StringComparison.OrdinalIgnoreCase))
                {
                    tc.Complete();
                    return surfaceId.Handle.ToString();
                }

                var tin = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                if (tin is null)
                    continue;

                if (string.Equals(tin.Name, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    tc.Complete();
                    return surfaceId.Handle.ToString();
                }
            }

            tc.Complete();
            return null;
        }

        /// <summary>Returns the TIN name for the given handle string, or null if not found.</summary>
        public static string TryReadTinNameByHandleId(string handleId)
        {
            if (string.IsNullOrWhiteSpace(handleId))
                return null;

            using var tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "TryReadTinNameByHandleId");
            var tr = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
            if (tr == null)
            {
                tc.Complete();
                return null;
            }

            var civilDoc = CivilApplication.ActiveDocument;
            if (civilDoc == null)
            {
                tc.Complete();
                return null;
            }

            // Stops at the first surface whose handle matches. The name is returned only when that
            // surface is a TinSurface; otherwise the result is null and no further surfaces are
            // checked.
            foreach (ObjectId surfaceId in civilDoc.GetSurfaceIds())
            {
                if (!surfaceId.IsValid || surfaceId.IsErased)
                    continue;

                if (!string.Equals(
                    surfaceId.Handle.ToString(),
                    handleId.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                    continue;

                var tin = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                tc.Complete();
                return tin?.Name;
            }

            tc.Complete();
            return null;
        }

        /// <summary>
        /// Uses the caller's transaction and never completes it. A matching handle whose object is
        /// not a TinSurface returns null at once. Otherwise the returned wrapper holds the TIN
        /// opened for read in that transaction.
        /// </summary>
        public static SurfaceWrapper ResolveByHandleId(
            string handleId,
            Transaction tr)
        {
            if (string.IsNullOrWhiteSpace(handleId) || tr == null)
                return null;

            var civilDoc = CivilApplication.ActiveDocument;
            if (civilDoc == null)
                return null;

            foreach (ObjectId id in civilDoc.GetSurfaceIds())
            {
                if (!id.IsValid || id.IsErased)
                    continue;
                if (string.Equals(
                        id.Handle.ToString(),
                        handleId.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    var tin = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                    if (tin is null)
                        return null;
                    return new SurfaceWrapper(tin);
                }
            }

            return null;
        }
    }
}
