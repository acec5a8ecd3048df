/*
 * Forwards grading JSON reads and exports to one file-operations object built for the given
 * document. Surface and project-name setters pass values on only when they are non-empty.
 * ExtractPreviousAttributes picks the lot-line entries out of already-read data.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Reads and writes a drawing's grading JSON through its GradingFeatureLineFilesOperations.
    /// </summary>
    public class JsonOperationsService : IJsonOperationsService
    {
        /// <summary>
        /// Built once in the constructor from the document, and used for every read, export and
        /// setter call.
        /// </summary>
        private readonly GradingFeatureLineFilesOperations _fileOperations;
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        public JsonOperationsService(Document document)
        {
            _fileOperations = new GradingFeatureLineFilesOperations(document);
        }

        public GradingFeatureLineData ReadFromJson()
        {
            return _fileOperations.ReadFromJson();
        }

        /// <summary>
        /// The attributes of the previous run's lot lines: the first registered JSON layer whose
        /// name holds both "lot" and "line" ("lot_line" when none does). Empty when there are none.
        /// </summary>
        public List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData)
        {
            // Both checks run on a lowercased copy, so a layer named "Lot_Line_Main" matches. The
            // layer order from LayerManager decides which match wins.
            var lotLineName = LayerManager.GetAllLayerJsonNames()
                .FirstOrDefault(name => name.ToLower().Contains("lot") && name.ToLower().Contains("line")) ?? "lot_line";

            // A null previousData, a null dictionary, a missing key or a null list all fall
            // through to the empty list instead of throwing.
            if (previousData?.LotBlockElements != null &&
                previousData.LotBlockElements.TryGetValue(lotLineName, out var lotLines) &&
                lotLines != null)
            {
                _logger.LogOperation("JsonOperationsService.ExtractPreviousAttributes", "Extracted attributes from previous data",
                    new Dictionary<string, object> { ["LotLineCount"] = lotLines.Count });
                return lotLines.Select(ll => ll.Attributes).ToList();
            }

            return new List<SimplifiedEdgeAttributes>();
        }

        public void ExportToJson(Dictionary<string?, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            // The null-forgiving operator only silences the nullable warning; the dictionary and
            // its keys pass on unchanged.
            _fileOperations.ExportToJson(blockLotObjectsDict!);
        }

        public void SetSelectedSurfaceInfo(string selectedSurfaceHandleId)
        {
            // A null or empty handle makes no call; otherwise the single handle is wrapped in a
            // one-element list.
            if (!string.IsNullOrEmpty(selectedSurfaceHandleId))
            {
                _fileOperations.SetSelectedSurfaceInfo(new List<string> { selectedSurfaceHandleId });
            }
        }

        public void SetProjectName(string projectName)
        {
            // A null or empty name makes no call to the file operations.
            if (!string.IsNullOrEmpty(projectName))
            {
                _fileOperations.SetProjectName(projectName);
            }
        }
    }
}
