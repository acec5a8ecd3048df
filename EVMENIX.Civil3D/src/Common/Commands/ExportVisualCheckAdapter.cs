/*
 * Compares the drawing's surface count before and after an export and probes the main surface at
 * the zone boundary points, reporting in plain text whether the export left a usable surface.
 * CaptureBeforeExport must run for the same export name before VerifyAfterExport, because the
 * stored count is looked up by that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// The export's visual check, on only when <see cref="ExportVisualCheckOptions.Enabled"/> is
    /// set: before the export it counts the drawing's surfaces, afterwards it checks that the main
    /// surface exists and answers an elevation at the zone boundary points, and writes what it
    /// found to the command line and the log.
    /// </summary>
    internal sealed class ExportVisualCheckAdapter : IExportVisualCheckService
    {
        /// <summary>
        /// Keyed by export name, with a null name stored under the empty string; entries are
        /// overwritten on each capture and never removed.
        /// </summary>
        private readonly Dictionary<string, int> _surfaceCountsBefore = new Dictionary<string, int>();

        public void CaptureBeforeExport(string exportName, BlockLots blockLots)
        {
            if (!ExportVisualCheckOptions.Enabled)
            {
                return;
            }

            _surfaceCountsBefore[exportName ?? string.Empty] = CivilApplication.ActiveDocument?.GetSurfaceIds().Count ?? 0;
        }

        public void VerifyAfterExport(string exportName, BlockLots blockLots, CadEntityHandle mainSurfaceId, bool expectMainSurface)
        {
            if (!ExportVisualCheckOptions.Enabled)
            {
                return;
            }

            try
            {
                // If nothing was captured for this name, the before count is 0.
                int before = _surfaceCountsBefore.TryGetValue(exportName ?? string.Empty, out int count) ? count : 0;
                int after = CivilApplication.ActiveDocument?.GetSurfaceIds().Count ?? 0;
                var lines = new List<string>
                {
                    $"[ExportVisualCheck] export={exportName ?? "unknown"} surfacesBefore={before} surfacesAfter={after}"
                };

                ObjectId surfaceId = HandleConversions.ToObjectId(mainSurfaceId);
                // A null or erased main surface is reported as missing only when the caller
                // expected one.
                if (surfaceId.IsNull || surfaceId.IsErased)
                {
                    lines.Add(expectMainSurface
                        ? "[ExportVisualCheck] main surface missing"
                        : "[ExportVisualCheck] no main surface expected");
                }
                else
                {
                    var database = DocumentManager.ActiveDocument?.Database;
                    // Uses its own transaction instead of a caller's, and commits it even though
                    // it only reads.
                    using (Transaction transaction = database!.TransactionManager.StartTransaction())
                    {
                        if (transaction.GetObject(surfaceId, OpenMode.ForRead) is TinSurface surface)
                        {
                            // Samples every boundary point that has at least X and Y; a point
                            // counts as answered when the elevation lookup does not throw.
                            var samples = (blockLots?.ZoneBoundaries ?? new List<ZoneBoundaryEntry>())
                                .SelectMany(b => b?.Points ?? new List<List<double>>())
                                .Where(p => p != null && p.Count >= 2)
                                .ToList();
                            int answered = 0;
                            foreach (List<double> point in samples)
                            {
                                try
                                {
                                    surface.FindElevationAtXY(point[0], point[1]);
                                    answered++;
                                }
                                catch (ArgumentException)
                                {
                                    // Outside the surface.
                                }
                            }

                            lines.Add($"[ExportVisualCheck] main surface '{surface.Name}' answers {answered} of {samples.Count} zone boundary points");
                        }

                        transaction.Commit();
                    }
                }

                // Each line goes both to the command line and to the log.
                foreach (string line in lines)
                {
                    DocumentManager.ActiveDocument?.Editor?.WriteMessage("\n" + line);
                    WebView2InitLogger.Instance.LogMessage(line);
                }
            }
            catch (Exception ex) when (!Helpers.ExceptionHelper.IsCriticalException(ex))
            {
                // Any non-critical failure is logged at debug level and swallowed, so the check
                // cannot end the export with an exception.
                GradingFeatureLinesLogger.Debug($"\n[ExportVisualCheck] failed: {ex.Message}");
            }
        }
    }
}
