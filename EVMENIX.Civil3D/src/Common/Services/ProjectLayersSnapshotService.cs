/*
 * Collects the lists a project setup needs from a drawing: curve layer names, surface names, site
 * names and corridor feature line codes, plus the drawing name and a persistent file id. Each
 * source is read in its own try block, so a failing source is logged and leaves its list at the
 * single empty entry while the others still load. Curve layers are merged from three sources into
 * one case-insensitive set and sorted; the other lists keep their source order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Services
{
    public static class ProjectLayersSnapshotService
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Builds a project layers snapshot (curve layers, surfaces, sites, corridor feature line codes), each list
        /// led by an empty entry. A source that fails to load leaves its list with only the empty entry.
        /// </summary>
        public static ProjectLayers Build(Document doc)
        {
            // curveLayerNames starts as this same list object; the other three lists each get
            // their own single-entry list.
            var emptyList = new List<string> { "" };
            List<string> curveLayerNames = emptyList;
            List<string> surfaceNames = new List<string> { "" };
            List<string> siteNames = new List<string> { "" };
            List<string> corridorFeatureLineCodeNames = new List<string> { "" };

            try
            {
                // A case-insensitive set, so names such as ROAD and road collapse to whichever was
                // added first.
                var curveLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                System.Collections.ObjectModel.ObservableCollection<string> feLayers = LayerManager.GetAllLayerNames();
                if (feLayers != null)
                {
                    foreach (string name in feLayers.Where(n => !string.IsNullOrEmpty(n)))
                        curveLayers.Add(name);
                }

                var blockRefLayers = LayerManager.GetBlockReferenceLayers();
                if (blockRefLayers != null)
                {
                    // Include block/polyline layers plus layers for dynamic block source layers
                    // (e.g. PLANETTCHTYPE4.DWG) even when they do not contain direct polylines.
                    foreach (System.Collections.ObjectModel.ObservableCollection<string> layerGroup in blockRefLayers.Values)
                    {
                        foreach (string name in layerGroup.Where(n => !string.IsNullOrEmpty(n)))
                            curveLayers.Add(name);
                    }
                    // The dictionary keys, which are the source layers, are added as well, not
                    // only the grouped layer names.
                    foreach (string sourceLayer in blockRefLayers.Keys.Where(n => !string.IsNullOrEmpty(n)))
                        curveLayers.Add(sourceLayer);
                }

                // Sorting happens before the empty entry is prepended, so the empty entry stays
                // first: the set {b, A} becomes "", A, b.
                curveLayerNames = curveLayers
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .Prepend("")
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersSnapshotService: failed to get curve layers: {ex.Message}", LogLevel.Info);
            }

            try
            {
                var surfaces = LayerManager.GetSurfaceNames();
                if (surfaces != null)
                {
                    // Surface names are neither sorted nor deduplicated here.
                    surfaceNames = surfaces.Prepend("").ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersSnapshotService: failed to get surface names: {ex.Message}", LogLevel.Info);
            }

            try
            {
                var siteManager = new SiteManager();
                // An empty site list keeps the default, which is the same result prepending to an
                // empty list would give.
                if (siteManager.SiteNames != null && siteManager.SiteNames.Any())
                {
                    siteNames = siteManager.SiteNames.Prepend("").ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersSnapshotService: failed to get sites: {ex.Message}", LogLevel.Info);
            }

            try
            {
                var corridorCodes = LayerManager.GetCorridorFeatureLineCodeNames();
                if (corridorCodes != null)
                {
                    corridorFeatureLineCodeNames = corridorCodes.Prepend("").ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersSnapshotService: failed to get corridor names: {ex.Message}", LogLevel.Info);
            }

            // A separate copy of curveLayerNames, so changing one list in the result does not
            // change the other.
            var projectLayers = new List<string>(curveLayerNames);

            // A null document gives the name drawing. Otherwise the folder and extension are
            // stripped, so a Name of Site.dwg yields Site.
            var documentName = doc?.Name ?? "drawing";
            var drawingName = Path.GetFileNameWithoutExtension(documentName);

            // Ensure the document has a persistent file id (generate new GUID if missing, e.g. eTransmit-copied drawing)
            var persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(doc);
            // The id is read back after GetOrCreatePersistentFileId, so this flag reports whether
            // the document now returns an id by itself, not merely whether one was produced.
            var hasPersistentFileId = !string.IsNullOrEmpty(PersistentFileIdService.GetPersistentFileId(doc));

            return new ProjectLayers(curveLayerNames, surfaceNames, siteNames, corridorFeatureLineCodeNames, drawingName, persistentFileId, hasPersistentFileId, projectLayers);
        }
    }
}
