/*
 * Builds a Civil 3D surface for a block-lot export inside one transaction, and keeps a record in
 * the drawing of which exported surfaces belong to which project so that stale ones can be erased.
 * The entry method first reconciles, erasing TIN surfaces whose canonical name carries an owner id
 * that is recorded for this project but is not among the active export ids. It then delegates
 * creation to SurfaceManagerCore through a gateway, rewrites the manifest from the surfaces now
 * present, and completes the transaction. Progress goes through a per-export logger that writes to
 * the editor and WebView2InitLogger, and also to the WebSocket server when a trace variable is
 * set. Any exception in the sequence is caught and turned into ObjectId.Null.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Loggers;
using Core;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Wraps SurfaceManagerCore with the AutoCAD document, transaction, telemetry and logging
    /// around it.
    /// </summary>
    internal static class SurfaceManager
    {
        // Creates the surface and applies labels. Returns the surface ObjectId.
        internal static ObjectId CreateSurfaceAndApplyLabels(
            string exportName,
            IReadOnlyList<FeatureLineHandle> featureLines,
            BlockLots blockLots,
            ObjectId idSite,
            string surfaceStyleName = "drtwrk_Surface_Style",
            string spotLabelStyleName = "drtwrk_Spot_Style",
            string markerStyleName = "drtwrk_Marker_Style",
            string drainageMarkerStyleName = "drtwrk_Drainage_Marker_Style",
            string slopeLabelStyleName = "drtwrk_Slope_Style",
            bool labelZoneSurfaces = false,
            bool useZoneHighCentralPoints = false,
            bool addZoneCogoPoints = false,
            IReadOnlyList<ObjectId> roadSurfaceObjectIds = null)
        {
            // One outer try covers the transaction, the regen and the warning. Callers therefore
            // see failures only as an ObjectId.Null result and must check IsNull rather than
            // catch.
            try
            {
                var document = DocumentManager.ActiveDocument;
                // These are declared outside the using block so their values survive after the
                // transaction is disposed.
                ObjectId surfaceId;
                IReadOnlyCollection<SurfaceBreaklineSkip> skippedBreaklines;
                var surfaceLogger = new EditorLogger(exportName, blockLots);
                // The start breadcrumb is written before the transaction opens, so a crash inside
                // it leaves "transaction-start" as the last recorded stage.
                PluginActivityTracker.RecordOperation("surface-export", "transaction-start", document?.Name, null);
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "plugin-operation",
                    new Dictionary<string, object> { ["operation"] = "surface-export", ["stage"] = "transaction-start" },
                    document?.Name);

                using (var transactionContext = TransactionContext.StartTransaction(
                          document,
                          "CreateSurfaceAndApplyLabels"))
                {
                    var civilDoc = CivilApplication.ActiveDocument;
                    // Reconcile must run inside this using block because it reads the
                    // TopTransaction and throws without one. It runs before creation so that stale
                    // owned surfaces are erased first.
                    SurfaceExportManifest.Reconcile(
                        document?.Database,
                        civilDoc,
                        blockLots?.ProjectId,
                        blockLots?.ActiveProjectExportIds,
                        surfaceLogger);
                    var gateway = new CivilSurfaceGateway(civilDoc, idSite, surfaceLogger);
                    // The surface names embed blockLots.Uuid, e.g. "drtwrk_surface_<uuid>". That
                    // is the form the manifest regex matches, so a non-GUID Uuid yields surfaces
                    // that reconciliation never tracks. A null road list is treated as empty, and
                    // null ids are dropped before their handles are passed on as strings.
                    var request = new SurfaceCreationRequest(
                        exportName,
                        featureLines,
                        blockLots,
                        new StyleNames(
                            surfaceStyleName,
                            spotLabelStyleName,
                            markerStyleName,
                            drainageMarkerStyleName,
                            slopeLabelStyleName),
                        new LabelSettings(
                            blockLots.ExportSettings.SurfaceElevationPoints,
                            blockLots.ExportSettings.DrainageLabels,
                            blockLots.ExportSettings.SurfaceSlopeLabels),
                        $"drtwrk_surface_{blockLots.Uuid}",
                        $"drtwrk_zonesurface_{blockLots.Uuid}",
                        new JArrayRingSource(blockLots.LotSetPolygon),
                        labelZoneSurfaces,
                        useZoneHighCentralPoints,
                        addZoneCogoPoints,
                        (roadSurfaceObjectIds ?? new List<ObjectId>())
                            .Where(id => !id.IsNull)
                            .Select(id => id.Handle.ToString())
                            .ToList());

                    var surfaceResult = SurfaceManagerCore.CreateSurfaceAndApplyLabels(request, gateway, surfaceLogger);
                    // Record runs after creation so that the new surfaces appear in the manifest
                    // inventory. It runs even when surfaceResult reports failure.
                    SurfaceExportManifest.Record(
                        document?.Database,
                        civilDoc,
                        blockLots.ProjectId,
                        blockLots.ActiveProjectExportIds,
                        surfaceLogger);
                    // A failed result still falls through to Complete below, so reconciliation
                    // erasures and the manifest rewrite are committed while the method returns
                    // Null.
                    surfaceId = surfaceResult.IsSuccess
                        ? CivilSurfaceGateway.UnwrapSurface(surfaceResult.MainSurface)
                        : ObjectId.Null;
                    // ToList copies the skipped breaklines while the gateway and transaction are
                    // still alive.
                    skippedBreaklines = gateway.SkippedBreaklines.ToList();

                    // This is reached only if nothing above threw. An exception disposes the
                    // context without Complete().
                    transactionContext.Complete();
                }
                PluginActivityTracker.RecordOperation("surface-export", "transaction-complete", document?.Name, null);
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "plugin-operation",
                    new Dictionary<string, object> { ["operation"] = "surface-export", ["stage"] = "transaction-complete" },
                    document?.Name);
                surfaceLogger.Info("\nSurface step: transaction-complete.");

                // A regen failure is logged and swallowed, so a display refresh problem cannot
                // turn an already committed export into a Null result.
                try
                {
                    surfaceLogger.Info("\nSurface step: regen-start.");
                    document?.Editor?.Regen();
                    surfaceLogger.Info("\nSurface step: regen-complete.");
                }
                catch (Exception regenEx)
                {
                    GradingFeatureLinesLogger.Debug($"\nRegen after surface creation failed: {regenEx.Message}");
                    surfaceLogger.Info($"\nSurface step: regen-failed. Error: {regenEx.Message}");
                }

                // For example, two skips produce "2 skipped surface breaklines: A (h1, r1); B (h2,
                // r2)", and one skip uses the singular noun.
                if (skippedBreaklines.Count > 0)
                {
                    var noun = skippedBreaklines.Count == 1 ? "breakline" : "breaklines";
                    var reasons = string.Join("; ", skippedBreaklines.Select(skipped => $"{skipped.Name} ({skipped.Handle}, {skipped.Reason})"));
                    var warningMessage =
                        $"\nWARNING: CAD export completed with {skippedBreaklines.Count} skipped surface {noun}: {reasons}.\n";
                    surfaceLogger.Info(warningMessage);
                }

                return surfaceId;
            }
            catch (Exception ex)
            {
                // No document name is available in this scope, so the failure breadcrumbs pass
                // null.
                PluginActivityTracker.RecordOperation("surface-export", "failed", null, null);
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "plugin-operation",
                    new Dictionary<string, object> { ["operation"] = "surface-export", ["stage"] = "failed", ["message"] = ex.Message },
                    null);
                GradingFeatureLinesLogger.Debug($"\nError in CreateSurfaceAndApplyLabels: {ex.Message}");
                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][surface] export={exportName ?? "unknown"} failed",
                    ex);
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Routes one export's surface messages, tagged with its export name and lot set, to
        /// several sinks.
        /// </summary>
        private sealed class EditorLogger : ISurfaceLogger
        {
            private readonly string _exportName;
            private readonly BlockLots _blockLots;

            public EditorLogger(string exportName, BlockLots blockLots)
            {
                _exportName = exportName;
                _blockLots = blockLots;
            }

            /// <summary>
            /// Messages whose trimmed text starts with "Surface step: breaklines-batch-" skip the
            /// editor and WebView2InitLogger but still reach the debug log and the trace. The
            /// editor receives the raw message with its leading newline, and the other sinks
            /// receive the trimmed text.
            /// </summary>
            public void Info(string message)
            {
                var normalizedMessage = message?.Trim() ?? string.Empty;
                if (!normalizedMessage.StartsWith("Surface step: breaklines-batch-", StringComparison.Ordinal))
                {
                    DocumentManager.ActiveDocument?.Editor?.WriteMessage(message);
                    WebView2InitLogger.Instance.LogMessage(
                        $"[CAD Export][surface] export={_exportName ?? "unknown"} " +
                        $"lotSet={_blockLots?.LotSetId ?? "unknown"} {normalizedMessage}",
                        null);
                }

                GradingFeatureLinesLogger.Debug(message);
                // Tracing is on only when the variable is exactly "1". Any other value, or an
                // unset variable, stops here.
                if (Environment.GetEnvironmentVariable("EVMENIX_E2E_CAD_EXPORT_TRACE") != "1")
                {
                    return;
                }

                // When no server is running, the trace is dropped silently.
                var ws = WebSocketServerManager.Server;
                if (ws == null)
                {
                    return;
                }

                ws.SendProgress("ExportToCadTrace", null, new Dictionary<string, object>
                {
                    ["step"] = $"surface:{normalizedMessage}",
                    ["surfaceMessage"] = normalizedMessage,
                    ["exportName"] = _exportName ?? "unknown",
                    ["blockLotsUuid"] = _blockLots?.Uuid,
                    ["lotSetId"] = _blockLots?.LotSetId,
                    ["exportSessionId"] = _blockLots?.ExportSessionId,
                    ["lotCount"] = _blockLots?.Lots?.Count ?? 0
                });
            }
        }
    }

    /// <summary>
    /// Keeps an Xrecord under the named objects dictionary at DRTWRK/SurfaceExportManifest whose
    /// text entries have the form "projectGuid|ownerGuid". A surface's owner is taken only from its
    /// name.
    /// </summary>
    internal static class SurfaceExportManifest
    {
        private const string DrtwrkKey = "DRTWRK";
        private const string ManifestKey = "SurfaceExportManifest";

        /// <summary>
        /// Matches "drtwrk_surface_" or "drtwrk_zonesurface_", then a hyphenated GUID with version
        /// digit 1-5 and variant 8-b, then an optional "_suffix", case-insensitively. For example,
        /// "drtwrk_zonesurface_&lt;guid&gt;_north" yields the GUID in group "id", while
        /// "drtwrk_surface_abc" does not match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex CanonicalSurfaceName =
            new System.Text.RegularExpressions.Regex(
                "^drtwrk_(?:zone)?surface_(?<id>[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12})(?:_.+)?$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Returns the GUID text as written in the name, without normalizing it, and returns null
        /// for a null or non-matching name.
        /// </summary>
        internal static string TryGetOwnerId(string surfaceName)
        {
            var match = CanonicalSurfaceName.Match(surfaceName ?? string.Empty);
            return match.Success ? match.Groups["id"].Value : null;
        }

        /// <summary>
        /// Erases this project's surfaces whose owners are no longer active and returns how many it
        /// erased.
        /// </summary>
        internal static int Reconcile(
            Database database,
            CivilDocument civilDocument,
            string projectId,
            IEnumerable<string> activeExportIds,
            ISurfaceLogger log)
        {
            var projectKey = NormalizeGuid(projectId);
            // Strings that do not parse as GUIDs are dropped, and lookups ignore case.
            var activeIds = new HashSet<string>(
                (activeExportIds ?? Enumerable.Empty<string>()).Where(id => Guid.TryParse(id, out _)),
                StringComparer.OrdinalIgnoreCase);
            // An empty active list skips the whole pass, so an export without active ids never
            // deletes anything.
            if (database == null || civilDocument == null || projectKey == null || activeIds.Count == 0)
            {
                log?.Info("\nSurface step: reconciliation-skipped. Reason: missing project or active export inventory.");
                return 0;
            }

            // Unlike Record, this throws when no transaction is open rather than returning
            // quietly.
            var transaction = database.TransactionManager.TopTransaction;
            if (transaction == null)
            {
                throw new InvalidOperationException("Surface reconciliation requires the active export transaction.");
            }

            var manifest = ReadManifestEntries(database, transaction);
            // Only owner ids that the manifest ties to this normalized project key are eligible
            // for removal.
            var ownedSurfaceIds = SurfaceManagerCore.GetOwnedSurfaceIds(projectKey, manifest);
            if (ownedSurfaceIds.Count == 0)
            {
                log?.Info("\nSurface step: reconciliation-skipped. Reason: no surfaces recorded for this project.");
                return 0;
            }

            var removed = new List<string>();
            foreach (ObjectId surfaceId in civilDocument.GetSurfaceIds())
            {
                if (!(transaction.GetObject(surfaceId, OpenMode.ForRead, false) is TinSurface surface))
                {
                    continue;
                }

                var ownerId = TryGetOwnerId(surface.Name);
                // For example, with manifest entries P|A and P|B and active ids {B}, A's surface
                // is erased. B's surface is kept, and so is a surface owned by C from another
                // project.
                if (ownerId == null || activeIds.Contains(ownerId) || !ownedSurfaceIds.Contains(ownerId))
                {
                    continue;
                }

                // The name is captured for the removal record, which has the form
                // "name|handle|owner".
                var surfaceName = surface.Name;
                // The surface was opened for read, so it must be upgraded before Erase.
                surface.UpgradeOpen();
                surface.Erase();
                removed.Add($"{surfaceName}|{surfaceId.Handle}|{ownerId}");
                log?.Info($"\nSurface step: reconciliation-removed. Name: {surfaceName}, Owner: {ownerId}.");
            }

            log?.Info($"\nSurface step: reconciliation-complete. ActiveIds: {activeIds.Count}, Removed: {removed.Count}.");
            Civil3dE2EEventSink.RecordCrashBreadcrumb(
                "surface-reconciliation",
                new Dictionary<string, object>
                {
                    ["projectId"] = projectId ?? string.Empty,
                    ["activeExportIdCount"] = activeIds.Count,
                    ["removedCount"] = removed.Count,
                    ["removedSurfaces"] = removed
                },
                null);
            return removed.Count;
        }

        /// <summary>
        /// Rewrites the manifest: entries of other projects are kept, and this project's entries
        /// are replaced by one per active-owned surface present now.
        /// </summary>
        internal static void Record(
            Database database,
            CivilDocument civilDocument,
            string projectId,
            IEnumerable<string> activeExportIds,
            ISurfaceLogger log)
        {
            // Unlike Reconcile, missing prerequisites make this return without any log message.
            var transaction = database?.TransactionManager?.TopTransaction;
            var projectKey = NormalizeGuid(projectId);
            var activeIds = new HashSet<string>(
                (activeExportIds ?? Enumerable.Empty<string>()).Where(id => Guid.TryParse(id, out _)),
                StringComparer.OrdinalIgnoreCase);
            if (transaction == null || civilDocument == null || projectKey == null || activeIds.Count == 0)
            {
                return;
            }

            // The DRTWRK dictionary is created on demand. If attaching it fails, the unattached
            // object is disposed and the exception rethrown.
            var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary drtwrk;
            if (namedObjects.Contains(DrtwrkKey))
            {
                drtwrk = (DBDictionary)transaction.GetObject(namedObjects.GetAt(DrtwrkKey), OpenMode.ForWrite);
            }
            else
            {
                var newDictionary = new DBDictionary();
                try
                {
                    namedObjects.SetAt(DrtwrkKey, newDictionary);
                    transaction.AddNewlyCreatedDBObject(newDictionary, true);
                    drtwrk = newDictionary;
                }
                catch
                {
                    newDictionary.Dispose();
                    throw;
                }
            }

            var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Xrecord manifest;
            if (drtwrk.Contains(ManifestKey))
            {
                manifest = (Xrecord)transaction.GetObject(drtwrk.GetAt(ManifestKey), OpenMode.ForWrite);
                // Entries that fail to parse are dropped along with this project's old entries.
                foreach (var entry in ReadManifestEntries(manifest).Where(entry =>
                    SurfaceManagerCore.TryParseSurfaceManifestEntry(entry, out var entryProjectId, out _) &&
                    !entryProjectId.Equals(projectKey, StringComparison.OrdinalIgnoreCase)))
                {
                    entries.Add(entry);
                }
            }
            else
            {
                var newManifest = new Xrecord();
                try
                {
                    drtwrk.SetAt(ManifestKey, newManifest);
                    transaction.AddNewlyCreatedDBObject(newManifest, true);
                    manifest = newManifest;
                }
                catch
                {
                    newManifest.Dispose();
                    throw;
                }
            }

            var recorded = 0;
            var surfaceInventory = new List<string>();
            foreach (ObjectId surfaceId in civilDocument.GetSurfaceIds())
            {
                if (!(transaction.GetObject(surfaceId, OpenMode.ForRead, false) is TinSurface surface))
                {
                    continue;
                }

                var ownerId = TryGetOwnerId(surface.Name);
                // Surfaces of inactive owners are left out, so their entries vanish here and the
                // next reconciliation no longer erases them.
                if (ownerId == null || !activeIds.Contains(ownerId))
                {
                    continue;
                }

                var inventoryEntry = $"{surface.Name}|{surfaceId.Handle}|{ownerId}";
                // Entries are deduplicated through the set. A surface and a zone surface with the
                // same uuid make one entry but count as 2 in recorded.
                entries.Add($"{projectKey}|{NormalizeGuid(ownerId)}");
                surfaceInventory.Add(inventoryEntry);
                recorded++;
            }

            // The data is replaced wholesale. Type code 1 is DxfCode.Text, which
            // ReadManifestEntries filters on.
            manifest.Data = new ResultBuffer(entries.Select(entry => new TypedValue(1, entry)).ToArray());
            log?.Info($"\nSurface step: manifest-recorded. Project: {projectId ?? "unknown"}, Surfaces: {recorded}.");
            Civil3dE2EEventSink.RecordCrashBreadcrumb(
                "surface-inventory",
                new Dictionary<string, object>
                {
                    ["projectId"] = projectId ?? string.Empty,
                    ["surfaceCount"] = recorded,
                    ["surfaces"] = surfaceInventory
                },
                null);
        }

        /// <summary>
        /// Opens everything for read only and returns an empty sequence when the dictionary or the
        /// record is absent.
        /// </summary>
        private static IEnumerable<string> ReadManifestEntries(Database database, Transaction transaction)
        {
            if (!(transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead) is DBDictionary namedObjects) ||
                !namedObjects.Contains(DrtwrkKey) ||
                !(transaction.GetObject(namedObjects.GetAt(DrtwrkKey), OpenMode.ForRead) is DBDictionary drtwrk) ||
                !drtwrk.Contains(ManifestKey))
            {
                return Enumerable.Empty<string>();
            }

            return ReadManifestEntries(transaction.GetObject(drtwrk.GetAt(ManifestKey), OpenMode.ForRead) as Xrecord);
        }

        /// <summary>
        /// A null record gives an empty sequence, and non-text values and blank strings are
        /// skipped.
        /// </summary>
        private static IEnumerable<string> ReadManifestEntries(Xrecord record)
        {
            return (record?.Data?.AsArray() ?? Array.Empty<TypedValue>())
                .Where(value => value.TypeCode == (int)DxfCode.Text)
                .Select(value => value.Value as string)
                .Where(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Produces the lowercase hyphenated "D" form, so "{ABC...}" and "abc..." compare equal in
        /// manifest keys. Invalid input gives null.
        /// </summary>
        private static string NormalizeGuid(string value)
        {
            return Guid.TryParse(value, out var guid) ? guid.ToString("D") : null;
        }
    }
}
