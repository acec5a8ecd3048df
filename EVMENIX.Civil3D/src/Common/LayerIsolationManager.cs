/*
 * Turns off every layer of a drawing except a requested set, and later turns the earlier on and
 * off states back on. IsolateLayers normalises the names and widens the set with the display-style
 * layers of model-space feature lines that sit on a kept layer. The first time it runs for a
 * database it snapshots every layer's visibility, then switches each layer on or off, regenerates
 * the view and records an event. UnisolateLayer writes that snapshot back and discards it. The
 * snapshots live in a static dictionary keyed by Database that both methods share, so a restore
 * always returns to the state before the first isolation.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Services;
using DatabaseServices = Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Manages layer isolation by turning off all layers except the specified ones
    /// </summary>
    internal static class LayerIsolationManager
    {
        /// <summary>
        /// Turn off all layers except the specified ones in the given document
        /// </summary>
        /// <param name="doc">The AutoCAD document</param>
        /// <param name="layerNames">The names of layers to keep visible (all others will be turned off)</param>
        internal static void IsolateLayers(Document doc, IEnumerable<string> layerNames)
        {
            // Null input, or a list with no non-blank names, leaves every layer untouched and
            // records no event.
            if (doc == null || layerNames == null)
                return;

            // Names are trimmed and de-duplicated without regard to case, matching how AutoCAD
            // compares layer names; [" Road", "road", ""] becomes ["Road"].
            var requestedLayers = layerNames
                .Where(layerName => !string.IsNullOrWhiteSpace(layerName))
                .Select(layerName => layerName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (requestedLayers.Count == 0)
                return;

            // The same case-insensitive comparer lets layer.Name match whatever casing the caller
            // used; the set starts as the requested names and grows with display-style layers.
            var layersToKeepVisible = new HashSet<string>(
                requestedLayers,
                StringComparer.OrdinalIgnoreCase);

            var matchedLayers = new List<string>();
            var hiddenLayerCount = 0;
            var database = doc.Database;
            var editor = doc.Editor;

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);

                // Feature-line display layers are styled. A layer-named display style
                // must remain visible even if the user only requested the feature-line layer.
                IncludeFeatureLineDisplayLayers(database, transaction, layersToKeepVisible);

                // Store original state for potential restoration
                if (!_docLayerStates.ContainsKey(database))
                {
                    // A snapshot is taken only once per database, so a second isolation without a
                    // restore in between keeps the first snapshot.
                    _docLayerStates[database] = new Dictionary<string, bool>();

                    foreach (ObjectId layerId in layerTable)
                    {
                        var layer = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForWrite);
                        // True means the layer was on; layers created after the snapshot have no
                        // entry and are later left as they are.
                        _docLayerStates[database][layer.Name] = !layer.IsOff; // Store if layer was visible
                    }
                }

                // Loop through all layers and turn off everything except the specified layers
                foreach (ObjectId layerId in layerTable)
                {
                    var layer = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForWrite);
                    bool shouldKeepVisible = layersToKeepVisible.Contains(layer.Name);

                    // Every layer is written, so a requested layer that was off is turned on and
                    // every other layer is turned off.
                    layer.IsOff = !shouldKeepVisible;
                    if (shouldKeepVisible)
                        matchedLayers.Add(layer.Name);
                    else
                        hiddenLayerCount++;
                }

                // The commit applies the IsOff changes; disposing without it would roll them back.
                transaction.Commit();
            }

            // Update the view to reflect changes
            editor.Regen();

            // Log the action
            GradingFeatureLinesLogger.Debug($"\nLayers isolated: {string.Join(", ", requestedLayers)}");

            // missingLayers holds requested names that matched no layer: requesting "Road" and
            // "Lots" when only "ROAD" exists gives matchedLayers ["ROAD"] and missingLayers
            // ["Lots"]. Display-style layers added automatically can appear in matchedLayers but
            // are never reported as missing.
            Civil3dE2EEventSink.Record(
                "layer-isolation-applied",
                doc,
                new Dictionary<string, object>
                {
                    ["requestedLayers"] = requestedLayers,
                    ["matchedLayers"] = matchedLayers,
                    ["missingLayers"] = requestedLayers
                        .Where(layer => !matchedLayers.Contains(layer, StringComparer.OrdinalIgnoreCase))
                        .ToList(),
                    ["hiddenLayerCount"] = hiddenLayerCount
                });
        }

        /// <summary>
        /// Adds to the target set the layers named by the plan and model display styles of each
        /// model-space feature line on a target layer; the test runs against the set as it grows
        /// during the scan.
        /// </summary>
        private static void IncludeFeatureLineDisplayLayers(
            Database database,
            Transaction transaction,
            HashSet<string> targetLayers)
        {
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(
                blockTable[BlockTableRecord.ModelSpace],
                OpenMode.ForRead);

            foreach (ObjectId entityId in modelSpace)
            {
                // Every model-space entity is opened, and the "as" cast drops anything that is not
                // a feature line.
                var featureLine = transaction.GetObject(entityId, OpenMode.ForRead, false) as FeatureLine;
                if (featureLine == null || !targetLayers.Contains(featureLine.Layer))
                    continue;

                // A feature line without a style adds nothing.
                if (featureLine.StyleId.IsNull)
                    continue;

                var style = transaction.GetObject(featureLine.StyleId, OpenMode.ForRead, false) as FeatureLineStyle;
                if (style == null)
                    continue;

                // The layers of both the plan and the model display styles are kept visible.
                AddDisplayLayer(style.GetFeatureLineDisplayStylePlan(), targetLayers);
                AddDisplayLayer(style.GetFeatureLineDisplayStyleModel(), targetLayers);
            }
        }

        private static void AddDisplayLayer(DisplayStyle displayStyle, HashSet<string> targetLayers)
        {
            // Blank display layers are skipped; the name is trimmed the same way the requested
            // names were.
            if (displayStyle != null && !string.IsNullOrWhiteSpace(displayStyle.Layer))
                targetLayers.Add(displayStyle.Layer.Trim());
        }

        /// <summary>
        /// Restore previous layer visibility state
        /// </summary>
        internal static void UnisolateLayer(Document doc)
        {
            // Nothing happens unless IsolateLayers saved a snapshot for this database.
            if (doc == null || !_docLayerStates.ContainsKey(doc.Database))
                return;

            var database = doc.Database;
            var editor = doc.Editor;

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                var originalStates = _docLayerStates[database];

                // Restore original layer states
                foreach (ObjectId layerId in layerTable)
                {
                    var layer = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForWrite);
                    // Layers without a snapshot entry keep their current state.
                    if (originalStates.TryGetValue(layer.Name, out bool wasVisible))
                    {
                        layer.IsOff = !wasVisible;
                    }
                }

                transaction.Commit();
            }

            // Update the view to reflect changes
            editor.Regen();

            // Log the action
            GradingFeatureLinesLogger.Debug("\nLayers restored to previous state.");

            // The count is the number of layers in the snapshot, not of layers changed; removing
            // the snapshot afterwards makes the next IsolateLayers call take a fresh one.
            Civil3dE2EEventSink.Record(
                "layer-isolation-restored",
                doc,
                new Dictionary<string, object>
                {
                    ["restoredLayerCount"] = _docLayerStates[database].Count
                });

            // Remove the saved state
            _docLayerStates.Remove(database);
        }

        // Store original layer visibility states per document
        private static Dictionary<Database, Dictionary<string, bool>> _docLayerStates = new Dictionary<Database, Dictionary<string, bool>>();
    }
}
