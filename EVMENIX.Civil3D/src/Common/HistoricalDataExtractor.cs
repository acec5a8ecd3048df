using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Classes;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Writes the line work of an already graded drawing to a JSON file: it collects the drawing's
    /// objects, has <see cref="GeometryHistoricalDataProcessor"/> wrap those on the grading layers
    /// under their JSON layer names, and serializes the result the way the drawing JSON is written.
    /// </summary>
    internal class HistoricalDataExtractor
    {
        private readonly Document _doc;
        private readonly string _jsonPath;

        /// <param name="doc">The graded drawing to read.</param>
        /// <param name="jsonPath">Full path of the JSON file to write; an existing file is overwritten.</param>
        public HistoricalDataExtractor(Document doc, string jsonPath)
        {
            _doc = doc;
            _jsonPath = jsonPath;
        }

        /// <summary>
        /// Runs the extraction in one read-only transaction, which the processor needs open for
        /// both collection and processing. Nothing in the drawing changes.
        /// </summary>
        public void Execute()
        {
            try
            {
                using var context = TransactionContext.StartReadOnlyTransaction(_doc, "HistoricalDataExtractor.Execute");

                var selectedLayers = SelectLayersByPattern(context.Transaction);
                PromptSelectionResult selection = _doc.Editor.SelectAll();
                if (selectedLayers.Count == 0 || selection.Status != PromptStatus.OK || selection.Value == null)
                {
                    _doc.Editor.WriteMessage("\nNo objects on grading layers were found; nothing was extracted.\n");
                    return;
                }

                using var processor = new GeometryHistoricalDataProcessor(_doc, selectedLayers, null, selection.Value.GetObjectIds());
                if (!processor.CanExtract)
                {
                    _doc.Editor.WriteMessage("\nNo objects on grading layers were found; nothing was extracted.\n");
                    return;
                }

                processor.ProcessGeometryHistoricalData(() => WriteJson(processor.Edges));
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError extracting historical data: {ex.Message}\n");
                _doc?.Editor?.WriteMessage($"\nError extracting historical data: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Maps every drawing layer whose name matches a grading layer pattern to the JSON layer
        /// names it stands for, keyed by the drawing layer name as the processor expects.
        /// </summary>
        private Dictionary<string, List<LayerModel>> SelectLayersByPattern(Transaction transaction)
        {
            var selected = new Dictionary<string, List<LayerModel>>(StringComparer.OrdinalIgnoreCase);
            var layerTable = (LayerTable)transaction.GetObject(_doc.Database.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId layerId in layerTable)
            {
                var layerName = ((LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForRead)).Name;
                var layerModels = PreFileCheckLayerVocabulary.All
                    .Where(entry => Regex.IsMatch(layerName, entry.Pattern))
                    .Select(entry => new LayerModel(entry.JsonName, layerName))
                    .ToList();
                if (layerModels.Count > 0)
                {
                    selected[layerName] = layerModels;
                }
            }

            return selected;
        }

        private void WriteJson(Dictionary<string, List<GeometryWrapperBase>> edges)
        {
            using var writer = new JsonServices<GradingFeatureLineData>(
                _doc.Editor,
                Path.GetFileName(_jsonPath),
                Path.GetDirectoryName(_jsonPath),
                edges,
                new GradingFeatureLineData(),
                JsonServiceProcessType.Serialize);
            writer.ExecuteAction();
            _doc.Editor.WriteMessage($"\nHistorical data extracted to: {_jsonPath}\n");
        }
    }
}
