/*
 * Gathers the drawing entities that sit on the user's selected layers, wraps them through a
 * GeometryObjectsProcessor, and turns the resulting category-keyed edge lists into a
 * BlockLotElements object. Entity ids come from three sources merged without duplicates: the
 * editor selection filtered by layer, block references whose inner entities sit on selected
 * layers, and live external references. InitializeBlockLotElementsWithAttributes runs the full
 * path, while WrapSelectedGeometryEdges runs the same collect, construct and execute steps inside
 * a read-only drawing scope and returns only the edges. Both report progress at 10, 20 and 30 to
 * 60 percent and yield to the UI after every report. The collection step replaces the caller's
 * layer dictionary by reference with its surface-to-layer converted form, so every later step
 * works with the converted names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Service responsible for initializing block lot elements for the grading process.
    /// Handles the collection, processing, and initialization of geometry data from the drawing.
    /// </summary>
    public class BlockLotElementsInitializationService
    {
        private readonly Editor _editor;
        private readonly Document _document;
        /// <summary>
        /// Taken from the shared GradingFeatureLinesLogger singleton rather than passed in, so
        /// every instance logs to the same sink.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger;
        private readonly IProgressReportingService _progressService;
        private LayerTableModel _layerTableModel;

        /// <summary>
        /// Only stores its collaborators; no drawing access happens until one of the public methods
        /// runs.
        /// </summary>
        public BlockLotElementsInitializationService(
            Editor editor,
            Document document,
            IProgressReportingService progressService)
        {
            _editor = editor;
            _document = document;
            _logger = GradingFeatureLinesLogger.Instance;
            _progressService = progressService;
            _layerTableModel = new LayerTableModel();
        }

        /// <summary>
        /// Initializes block lot elements with extracted attributes from InitializeUserControlProperties.
        /// This method directly accepts the attributes instead of relying on module properties,
        /// making the data flow more explicit and testable.
        /// </summary>
        /// <param name="selectedLayers">Dictionary of selected layers by category.</param>
        /// <param name="attributes">Edge attributes extracted from user interface properties.</param>
        /// <param name="resetMetadata">Whether to reset metadata during initialization.</param>
        /// <param name="siteManager">Site manager for regulatory context.</param>
        /// <param name="layerTableModel">Layer table model for layer operations.</param>
        /// <returns>Block lot elements, edges, surfaces and geometry processor; the block lot elements are null if initialization fails.</returns>
        public (BlockLotElements blockLotElements, Dictionary<string, List<GeometryWrapperBase>> edges, Dictionary<string, List<GeometryWrapperBase>> surfaces, GeometryObjectsProcessor geometryProcessor) InitializeBlockLotElementsWithAttributes(
            Dictionary<string, List<LayerModel>> selectedLayers,
            List<SimplifiedEdgeAttributes> attributes,
            bool resetMetadata,
            SiteManager siteManager,
            LayerTableModel layerTableModel,
            bool deferCorridorProcessing = false,
            Action<string, string> onEntityWrapped = null)
        {
            // Every exception raised below is logged, the progress bar is driven to 100 with
            // "Initialization Failed", and the same exception is rethrown with its stack intact.
            try
            {
                _logger.LogOperation(
                    "BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.Start",
                    "Starting block lot elements initialization with extracted attributes",
                    null);

                GradingFeatureLinesLogger.Debug($"\n=== Collecting Block Lot Elements ===\n");
                _progressService.SendProgress("Collecting Elements", 10);
                ProgressUiHelper.YieldToUi();

                // Collect block lot elements from the drawing
                var blockLotElementsObjectIds = CollectBlockLotElementsObjectIds(ref selectedLayers);
                // The collector turns a null prompt result into an empty list, so in practice the
                // empty test decides this branch; all four tuple members come back null.
                if (blockLotElementsObjectIds == null || blockLotElementsObjectIds.Count == 0)
                {
                    GradingFeatureLinesLogger.Debug($"\nNo block lot elements found in the drawing.\n");
                    _logger.LogWarning(
                        "PreFileCheck.Diag | InitializeBlockLotElements: selection filters matched zero ObjectIds | " +
                        "selectedLayerKeys=" + (selectedLayers?.Count ?? 0),
                        string.Empty,
                        null);
                    _logger.LogOperation(
                        "BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.NoElements",
                        "No block lot elements found",
                        null);
                    // Progress jumps straight to 100 so the UI ends in a finished state even on
                    // this early return.
                    _progressService.SendProgress("No Elements Found", 100);
                    ProgressUiHelper.YieldToUi();
                    return (null, null, null, null);
                }

                GradingFeatureLinesLogger.Debug($"\nCollected {blockLotElementsObjectIds.Count} elements\n");

                GradingFeatureLinesLogger.Debug($"\n=== Initializing Geometry Processor ===\n");
                _progressService.SendProgress("Initializing Processor", 20);
                ProgressUiHelper.YieldToUi();

                // Use the extracted attributes directly
                var simplifiedEdgeAttributes = attributes ?? new List<SimplifiedEdgeAttributes>();

                // Initialize geometry processor
                var geometryProcessor = InitializeGeometryProcessor(
                    blockLotElementsObjectIds,
                    simplifiedEdgeAttributes,
                    selectedLayers,
                    siteManager,
                    resetMetadata,
                    deferCorridorProcessing);

                // Hook the bounded foreground-yield seam (null by default = no behavior
                // change for non-wrap callers). Preview wraps supply a throttled callback.
                geometryProcessor.OnEntityWrapped = onEntityWrapped;

                if (geometryProcessor == null)
                {
                    GradingFeatureLinesLogger.Debug($"\nFailed to initialize geometry processor.\n");
                    _logger.LogOperation(
                        "BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.ProcessorFailed",
                        "Geometry processor initialization failed",
                        null);
                    _progressService.SendProgress("Processor Failed", 100);
                    ProgressUiHelper.YieldToUi();
                    return (null, null, null, null);
                }

                GradingFeatureLinesLogger.Debug($"\n=== Processing Geometry ===\n");
                _progressService.SendProgress("Processing Geometry", 30);
                ProgressUiHelper.YieldToUi();

                // Runs synchronously; Edges and Surfaces are only populated once this returns, and
                // here each progress event is forwarded without throttling.
                RunGeometryProcessing(geometryProcessor);

                // Keyed by category name, with each entry a list of wrapped geometry; this same
                // dictionary is handed to BlockLotElements and returned as the edges member of the
                // tuple.
                var bLElementsLookupDict = geometryProcessor.Edges;
                if (bLElementsLookupDict == null || bLElementsLookupDict.Count == 0)
                {
                    GradingFeatureLinesLogger.Debug($"\nNo geometry edges found after processing.\n");
                    _logger.LogWarning(
                        "PreFileCheck.Diag | InitializeBlockLotElements: collected ObjectIds but geometry processing produced zero edges | " +
                        "collectedObjectIds=" + blockLotElementsObjectIds.Count,
                        string.Empty,
                        null);
                    _logger.LogOperation(
                        "BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.NoEdges",
                        "No geometry edges found",
                        null);
                    _progressService.SendProgress("No Edges Found", 100);
                    ProgressUiHelper.YieldToUi();
                    // Unlike the earlier failure exits, the processor is still returned so the
                    // caller can inspect what processing produced.
                    return (null, null, null, geometryProcessor);
                }

                GradingFeatureLinesLogger.Debug($"\nProcessed {bLElementsLookupDict.Count} geometry categories\n");

                _progressService.SendProgress("Processing Error Labels", 40);
                ProgressUiHelper.YieldToUi();

                // Get existing error labels
                var errorLabels = GetExistingLabelErrors(bLElementsLookupDict);
                if (errorLabels.Any())
                {
                    _logger.LogOperation(
                        "BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.AddErrorLabels",
                        "Adding existing error labels",
                        new Dictionary<string, object> { { "ErrorLabelsCount", errorLabels.Count } });
                }

                GradingFeatureLinesLogger.Debug($"\n=== Initializing Block Lot Elements ===\n");
                _progressService.SendProgress("Initializing Elements", 50);
                ProgressUiHelper.YieldToUi();

                // Passes the converted selectedLayers written back by the collection step, so
                // layer patterns are looked up under layer names rather than surface names.
                var allCategoryLayers = GetBlockLotElementsLayers(selectedLayers, layerTableModel);
                var blockLotElements = new BlockLotElements(bLElementsLookupDict, allCategoryLayers);

                // This success path is the only place in this file that sets CanExecute.
                blockLotElements.CanExecute = true;

                GradingFeatureLinesLogger.Debug($"\nBlock lot elements initialized successfully\n");
                _logger.LogOperation(
                    "BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.Success",
                    "Block lot elements initialized successfully",
                    new Dictionary<string, object> {
                        { "LotLinesCount", blockLotElements?.LotLines?.Item1?.Count ?? 0 },
                        { "RightOfWaysCount", blockLotElements?.RightOfWays?.Item1?.Count ?? 0 }
                    });

                _progressService.SendProgress("Initialization Complete", 60);
                ProgressUiHelper.YieldToUi();

                // A missing surface dictionary becomes an empty one, so the count and key lookup
                // below, and callers, never meet null.
                var _surfaces = geometryProcessor.Surfaces ?? new Dictionary<string, List<GeometryWrapperBase>>();

                _logger.LogOperation(
                    "BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.SurfacesExtracted",
                    "Surface data extracted from geometry processor",
                    new Dictionary<string, object> {
                        { "SurfacesCount", _surfaces.Count },
                        { "HasRoadCombo", _surfaces.ContainsKey(Managers.LayerManager.ROAD_COMBO_JSON_NAME) }
                    });

                return (blockLotElements, bLElementsLookupDict, _surfaces, geometryProcessor);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.Error",
                    "Failed to initialize block lot elements with attributes",
                    ex,
                    null);

                GradingFeatureLinesLogger.Debug($"\nError initializing block lot elements: {ex.Message}\n");
                _progressService.SendProgress("Initialization Failed", 100);
                ProgressUiHelper.YieldToUi();
                // A bare throw keeps the original exception type and stack for the caller.
                throw;
            }
        }

        /// <summary>
        /// Layer-preview only: collects block-lot geometry without elevation grading, error
        /// labels, site/logging DTO hydration, JSON metadata, or shape serialization.
        /// </summary>
        public Dictionary<string, List<GeometryWrapperBase>> WrapSelectedGeometryEdges(
            Dictionary<string, List<LayerModel>> selectedLayers,
            List<SimplifiedEdgeAttributes> attributes,
            bool resetMetadata,
            SiteManager siteManager,
            bool deferCorridorProcessing = false,
            Action<string, string> onEntityWrapped = null)
        {
            _logger.LogOperation(
                "BlockLotElementsInitializationService.WrapSelectedGeometryEdges.Start",
                "Wrapping selected geometry (edges only) for layer preview",
                null);

            // The using disposes the read-only scope on every exit, including the early null
            // return.
            using (DrawingMutationScope.EnterReadOnly())
            {
                _progressService.SendProgress("Collecting Elements", 10);
                ProgressUiHelper.YieldToUi();

                var blockLotElementsObjectIds = CollectBlockLotElementsObjectIds(ref selectedLayers);
                if (blockLotElementsObjectIds == null || blockLotElementsObjectIds.Count == 0)
                {
                    _progressService.SendProgress("No Elements Found", 100);
                    ProgressUiHelper.YieldToUi();
                    // Returns null rather than an empty dictionary, so callers have one test for
                    // "nothing to preview".
                    return null;
                }

                _progressService.SendProgress("Initializing Processor", 20);
                ProgressUiHelper.YieldToUi();

                var simplifiedEdgeAttributes = attributes ?? new List<SimplifiedEdgeAttributes>();
                var geometryProcessor = InitializeGeometryProcessor(
                    blockLotElementsObjectIds,
                    simplifiedEdgeAttributes,
                    selectedLayers,
                    siteManager,
                    resetMetadata,
                    deferCorridorProcessing);

                // Wire the (already-throttled) foreground-yield callback into the
                // entity-construction seam, and enable preview mode (batched tolerance attach).
                geometryProcessor.OnEntityWrapped = onEntityWrapped;
                // Set before RunGeometryProcessing, because ExecuteAction is what reads it.
                geometryProcessor.PreviewMode = true;

                _progressService.SendProgress("Processing Geometry", 30);
                ProgressUiHelper.YieldToUi();

                // Throttle the forwarded per-edge progress through a wall-clock gate so the
                // foreground callback (YieldToUi above) is bounded regardless of element count.
                RunGeometryProcessing(geometryProcessor, throttleUiProgress: true);

                var edges = geometryProcessor.Edges;
                // An empty edge dictionary is also reported as null.
                return edges != null && edges.Count > 0 ? edges : null;
            }
        }

        /// <summary>
        /// Subscribes a progress handler, runs the processor, and always unsubscribes, even if
        /// ExecuteAction throws. With throttleUiProgress one WrapProgressThrottle with a 100 ms
        /// window is shared by every event of this run.
        /// </summary>
        private void RunGeometryProcessing(GeometryObjectsProcessor geometryProcessor, bool throttleUiProgress = false)
        {
            var throttle = throttleUiProgress ? new WrapProgressThrottle(TimeSpan.FromMilliseconds(100), null) : null;
            LongProcessingProgressed handler = (_, e) =>
            {
                // Events the throttle rejects are dropped completely, with no progress report and
                // no UI yield.
                if (throttle != null && !throttle.ShouldEmit("geometry"))
                    return;

                // Map 0–100% within-step progress into the 30–60% band:
                // large blocks can hold the long processing action open well past the initial
                // 2s notify delay while entities accumulate, which previously left the
                // "Processing Geometry" label static at 30% with only the scrolling detail
                // line animating — indistinguishable from a hang.
                int geometryPct = 30;
                // A null event or description becomes an empty string, which fails the regex and
                // leaves the percentage at 30.
                string detail = e?.ProgressDescription ?? "";
                // Observed Civil 3D format: "Processing 1 of 35 Alignments".
                var match = Regex.Match(detail, @"(\d+)\s+of\s+(\d+)", RegexOptions.IgnoreCase);
                // The total must parse and be positive, so a "0 of 0" text cannot divide by zero.
                // Example: "Processing 12 of 35 Alignments" gives 30 + (int)(30.0 * 12 / 35) = 30
                // + 10 = 40; "35 of 35" gives 60; "1 of 35" stays at 30 because 0.857 truncates to
                // 0.
                if (match.Success
                    && int.TryParse(match.Groups[2].Value, out int total) && total > 0
                    && int.TryParse(match.Groups[1].Value, out int current))
                    geometryPct = 30 + (int)(30.0 * current / total);

                _progressService.SendProgress("Processing Geometry", geometryPct, new Dictionary<string, object>
                {
                    { "detail", detail }
                });
                ProgressUiHelper.YieldToUi();
            };

            // Attached just before execution so only this run's progress is forwarded.
            geometryProcessor.ProcessingProgressed += handler;
            try
            {
                geometryProcessor.ExecuteAction();
            }
            finally
            {
                // Detaching in finally keeps a reused processor from firing this closure, and its
                // captured throttle, on later runs.
                geometryProcessor.ProcessingProgressed -= handler;
            }
        }

        /// <summary>
        /// Returns a non-null list in the order selection results, then inner-block references,
        /// then external references, with no duplicates. On return the caller's selectedLayers
        /// variable holds the converted dictionary, not the one passed in.
        /// </summary>
        private List<ObjectId> CollectBlockLotElementsObjectIds(ref Dictionary<string, List<LayerModel>> selectedLayers)
        {
            // Surface names in the selection are converted to layer names first; both the filters
            // and the inner-block lookup use this converted form.
            var convertedSelectedLayers = Managers.LayerManager.ConvertSurfaceNamesToLayerNames(selectedLayers);
            var blockLotObjectFilters = ConstructBlockObjectsSelectionFilters(convertedSelectedLayers);

            // The prompt receives the layer-based selection filters built from the converted
            // dictionary.
            var selector = new EditorPrompt<List<ObjectId>>(
                "Collecting block lot elements (e.g., curb, RW, lot lines...)",
                "",
                false,
                blockLotObjectFilters);

            // EditorPrompt returns null on filter errors / user Escape. Downstream callers
            // (PreFileCheckService in particular) need a safe list to .Count rather than NPE.
            var result = selector.GetValue() ?? new List<ObjectId>();

            // Defense in depth: layer-based native filters should win, but block references whose
            // inner entities sit on selected layers also need to enter the geometry processor.
            var seenObjectIds = new HashSet<ObjectId>(result);
            // HashSet.Add returns false for an id already present, so the Where clause lets
            // through only references the selection did not already contain, and records each one
            // it passes.
            var innerBlockReferenceIds = Managers.LayerManager.GetBlockReferenceObjectIdsMatchingInnerLayers(
                Managers.LayerManager.GetUniqueSelectedLayerNames(convertedSelectedLayers));
            result.AddRange(innerBlockReferenceIds.Where(oid => seenObjectIds.Add(oid)));
            
            // Add External Reference ObjectIds to the collection
            var xrefObjectIds = Managers.LayerManager.GetAllExternalReferenceObjectIds();
            // A null or empty xref list skips this block and its logging.
            if (xrefObjectIds != null && xrefObjectIds.Count > 0)
            {
                _logger.LogOperation(
                    "BlockLotElementsInitializationService.CollectBlockLotElementsObjectIds.AddXrefs",
                    "Adding external reference ObjectIds to collection",
                    new Dictionary<string, object> { 
                        { "XrefCount", xrefObjectIds.Count },
                        { "ExistingObjectCount", result?.Count ?? 0 }
                    });

                int addedCount = 0;
                // The validity and erase checks come before seenObjectIds.Add in the short-circuit
                // chain, so ids that fail them are never recorded as seen and never added.
                foreach (var xrefId in xrefObjectIds.Where(xrefId =>
                    xrefId.IsValid &&
                    !xrefId.IsNull &&
                    !xrefId.IsErased &&
                    !xrefId.IsEffectivelyErased &&
                    seenObjectIds.Add(xrefId)))
                {
                    result.Add(xrefId);
                    addedCount++;
                }

                GradingFeatureLinesLogger.Debug($"\nAdded {addedCount} external reference(s) to collection\n");
            }

            // Writing the converted dictionary back through ref is what lets both public callers
            // give the processor the same layer names that were used for selection.
            selectedLayers = convertedSelectedLayers;
            return result;
        }

        /// <summary>
        /// Delegates filter building to LayerManager and wraps it with start, completion and error
        /// logging; a failure is logged with the layer count and rethrown unchanged.
        /// </summary>
        private List<SelectionFilter> ConstructBlockObjectsSelectionFilters(
            Dictionary<string, List<LayerModel>> selectedLayers)
        {
            _logger.LogOperation(
                "BlockLotElementsInitializationService.ConstructBlockObjectsSelectionFilters.Start",
                "Starting construction of block objects selection filters",
                new Dictionary<string, object> { { "SelectedLayersCount", selectedLayers?.Count ?? 0 } });

            try
            {
                var filters = Managers.LayerManager.CreateBlockLotLayerSelectionFilters(selectedLayers);

                _logger.LogOperation(
                    "BlockLotElementsInitializationService.ConstructBlockObjectsSelectionFilters.Complete",
                    "Completed construction of block objects selection filters",
                    new Dictionary<string, object> { { "FiltersCount", filters.Count } });

                return filters;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "BlockLotElementsInitializationService.ConstructBlockObjectsSelectionFilters.Error",
                    "Failed to construct block objects selection filters",
                    ex,
                    new Dictionary<string, object> { { "SelectedLayersCount", selectedLayers?.Count ?? 0 } });
                throw;
            }
        }

        /// <summary>
        /// Only constructs the processor; nothing is processed until ExecuteAction runs.
        /// siteManager must be non-null because its SelectedSite is read here.
        /// </summary>
        private GeometryObjectsProcessor InitializeGeometryProcessor(
            List<ObjectId> blockLotElements,
            List<SimplifiedEdgeAttributes> attributes,
            Dictionary<string, List<LayerModel>> selectedLayers,
            SiteManager siteManager,
            bool resetMetadata,
            bool deferCorridorProcessing = false)
        {
            return new GeometryObjectsProcessor(
                _document,
                selectedLayers,
                siteManager.SelectedSite,
                blockLotElements,
                resetMetadata,
                false,
                attributes,
                deferCorridorProcessing);
        }

        /// <summary>
        /// Walks every category and every wrapped item, keeping ids that are not ObjectId.Null and
        /// report IsValid. Duplicates are kept, and the order follows the dictionary's enumeration.
        /// </summary>
        private List<ObjectId> GetExistingLabelErrors(Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            List<ObjectId> errLabels = new List<ObjectId>();
            foreach (var kvp in blockLotObjectsDict)
            {
                foreach (var item in kvp.Value)
                {
                    if (item.ObjectId != ObjectId.Null)
                    {
                        if (item.ObjectId.IsValid)
                        {
                            errLabels.Add(item.ObjectId);
                        }
                    }
                }
            }
            return errLabels;
        }

        /// <summary>
        /// Builds one layer-pattern dictionary per category that matched something, so list
        /// positions do not line up with the fixed category order once a category is skipped.
        /// </summary>
        private List<Dictionary<string, List<string>>> GetBlockLotElementsLayers(
            Dictionary<string, List<LayerModel>> selectedLayers, 
            LayerTableModel layerTableModel)
        {
            List<Dictionary<string,List<string>>> layers = new List<Dictionary<string, List<string>>>();

            // Thirteen fixed category keys are checked, in this order.
            var allCategories = new string[]
            {
                "lot_line",
                "right_of_way",
                "road_center_line",
                "curb",
                "edge_of_pavement",
                "edge_of_swale",
                "sidewalk",
                "property_line",
                "pond_top_of_bank",
                "basin",
                "limit_of_grade",
                "limit_of_exclusion",
                "wetland_buffer_line"
            };

            // Any category whose name equals one of these LayerManager names is skipped before any
            // layer lookup.
            var problemCategories = new HashSet<string>
            {
                LayerManager.InvalidFeatureLineLayerName,
                LayerManager.InvalidExtendLayerName,
                LayerManager.InvalidSplitLayerName,
                LayerManager.InvalidAdjacentLayerName,
                LayerManager.InvalidOverlapLayerName,
                LayerManager.SITE_JSON_NAME,
                LayerManager.ROAD_COMBO_JSON_NAME,
                LayerManager.BLOCK_REFERENCE_NAME
            };

            foreach (var category in allCategories)
            {
                if (!problemCategories.Contains(category))
                {
                    var categoryLayers = layerTableModel.TryGetLayerPatternsByElementType(selectedLayers, category);
                    // Categories with no matching patterns are left out instead of being added as
                    // empty entries.
                    if (categoryLayers.Any())
                    {
                        layers.Add(categoryLayers);
                    }
                }
            }

            return layers;
        }
    }
}
