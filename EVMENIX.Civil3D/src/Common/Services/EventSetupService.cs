using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Last step of a grading run: subscribes the final lot line edges to their drawing objects'
    /// events and writes them into the block-lot dictionary under their JSON layer names, so the
    /// review and the export see the processed geometry.
    /// </summary>
    public class EventSetupService
    {
        private readonly IProgressReportingService _progressService;
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        public EventSetupService(IProgressReportingService progressService, IJsonOperationsService jsonService)
        {
            _progressService = progressService;
        }

        public void SetupLotLinesEventsAndUpdateDictionary(ref BlockLotElements blockLotElements, Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            var lotLines = blockLotElements?.LotLines?.Item1;
            if (lotLines == null || blockLotObjectsDict == null)
            {
                _logger.LogOperation("EventSetupService.SetupLotLinesEvents", "No lot lines or dictionary to update");
                return;
            }

            _progressService?.SendProgress("Setting up lot line events", 95);

            int subscribed = 0;
            foreach (var edge in lotLines.OfType<EdgeWrapperBase>())
            {
                // Nested block-definition clones have no per-insert object to listen to.
                if (edge.SkipDatabaseCurveEventSubscription || !edge.ObjectId.IsValid || edge.ObjectId.IsErased)
                    continue;

                edge.SetupEvents();
                subscribed++;
            }

            // Each JSON layer's entry is replaced by the processed lot lines of that layer.
            foreach (var group in lotLines.OfType<EdgeWrapperBase>().Where(edge => !string.IsNullOrEmpty(edge.JsonLayerName)).GroupBy(edge => edge.JsonLayerName))
            {
                blockLotObjectsDict[group.Key] = group.Cast<GeometryWrapperBase>().ToList();
            }

            _logger.LogOperation("EventSetupService.SetupLotLinesEvents", "Lot line events set up and dictionary updated",
                new Dictionary<string, object>
                {
                    ["LotLines"] = lotLines.Count,
                    ["Subscribed"] = subscribed,
                    ["DictionaryKeys"] = blockLotObjectsDict.Count
                });
        }
    }
}
