using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Contracts;
using Dtos;

namespace EVMENIX.Civil3D.Common.Commands.Base
{
    /// <summary>
    /// Base of the standalone grading checks (feature lines, overlaps, extensions and elevations,
    /// nodes). InitializeValues binds the check to a drawing, reads the previous results and opens
    /// the layer review; once the user has chosen the layers, Check runs the derived ExecuteAction
    /// on the drawing's line work and RunCheckReviewAsync opens the review of what it found. The
    /// shared steps (initialise the elements, build the graph, flag errors, set up events and
    /// export) are offered to ExecuteAction here.
    /// </summary>
    public abstract class BaseGradingCheckCommand : IBaseGradingCheckCommand
    {
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        protected readonly LayerTableModel _layerTableModel = new LayerTableModel();
        protected readonly IProgressReportingService _progressService = new ProgressReportingService();
        protected Document _document;
        protected SiteManager _siteManager;
        protected bool _resetMetadata = false;
        protected Dictionary<string, List<LayerModel>> _selectedLayers = new Dictionary<string, List<LayerModel>>();
        protected List<SimplifiedEdgeAttributes> Attributes = new List<SimplifiedEdgeAttributes>();
        protected Dictionary<string, List<GeometryWrapperBase>> _blockLotObjectsDict = new Dictionary<string, List<GeometryWrapperBase>>();
        protected GradingFeatureLinesLayerManager _gradingFeatureLinesLayerManager;
        protected GradingFeatureLinesPreparationReviewManager _preparationManager;
        protected GradingFeatureLineFilesOperations _fileOperations;
        protected LabelManager _labelManager;
        protected GradingFeatureLinesErrorHandler _errorHandler;
        protected ValidationService _validationService;
        protected EventSetupService _eventSetupService;
        protected BlockLotElementsInitializationService _initializationService;

        public string ProjectId { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        public List<string> SelectedSurfaceHandleIds { get; set; } = new List<string>();

        /// <summary>
        /// The error kinds this check flags; the layer review shows them and decides 2D or 3D
        /// layers from them.
        /// </summary>
        public abstract ProcessType[] ProcessTypes { get; }

        /// <summary>
        /// The check itself, run on the selected layers by Check.
        /// </summary>
        public abstract void ExecuteAction();

        /// <summary>
        /// Runs the check: clears an earlier cancel, then runs ExecuteAction; a failure is logged
        /// and reported to the progress UI rather than thrown to the review modal.
        /// </summary>
        public Action Check => RunCheck;

        public LabelManager LabelManager => _labelManager;

        /// <summary>
        /// Binds the check to a document, reads the previous results and starts the layer
        /// requirement check, which opens the layer review.
        /// </summary>
        public virtual void InitializeValues(Document doc)
        {
            Bind(doc);

            try
            {
                _logger.LogOperation($"{GetType().Name}.InitializeValues", "Reading previous results and checking layer requirements");
                GradingFeatureLineData previousData = ReadFromJson();
                Attributes = ExtractPreviousAttributes(previousData);
                RunCheckForLayersRequirementsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError($"{GetType().Name}.InitializeValues", "Failed to initialize the check", ex,
                    new Dictionary<string, object> { ["DocumentName"] = doc?.Name });
            }
        }

        /// <summary>
        /// Creates the drawing-bound managers and services for doc.
        /// </summary>
        protected void Bind(Document doc)
        {
            _document = doc ?? DocumentManager.ActiveDocument;
            _siteManager = new SiteManager();
            _labelManager = new LabelManager(_document.Database, _document.Editor);
            _errorHandler = new GradingFeatureLinesErrorHandler(_document.Editor, _document.Database);
            _errorHandler.SetSyncLabelManager(_labelManager);
            _fileOperations = new GradingFeatureLineFilesOperations(_document);
            _gradingFeatureLinesLayerManager = new GradingFeatureLinesLayerManager(this);
            _validationService = new ValidationService(_progressService);
            _eventSetupService = new EventSetupService(_progressService, new JsonOperationsService(_document));
            _initializationService = new BlockLotElementsInitializationService(_document.Editor, _document, _progressService);
        }

        public GradingFeatureLineData ReadFromJson()
        {
            return _fileOperations.ReadFromJson();
        }

        /// <summary>
        /// The attributes of the previous run's lot lines; empty when there are none.
        /// </summary>
        public List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData)
        {
            var lotLineName = LayerManager.GetAllLayerJsonNames()
                .FirstOrDefault(name => name.ToLower().Contains("lot") && name.ToLower().Contains("line")) ?? "lot_line";

            if (previousData?.LotBlockElements != null &&
                previousData.LotBlockElements.TryGetValue(lotLineName, out var lotLines) &&
                lotLines != null)
            {
                return lotLines.Select(ll => ll.Attributes).ToList();
            }

            return new List<SimplifiedEdgeAttributes>();
        }

        /// <summary>
        /// Checks that the drawing has the layers the check needs, then opens the layer review.
        /// </summary>
        public Task RunCheckForLayersRequirementsAsync()
        {
            try
            {
                var asyncTask = new AsyncTask(CheckForLayersRequirements);
                return asyncTask.OnStartOperationWithUIAsync();
            }
            catch (Exception e)
            {
                _logger.LogError($"{GetType().Name}.RunCheckForLayersRequirementsAsync", "Failed to check for layers requirements", e);
                _document?.Editor?.WriteMessage($"\nFailed to check for layers requirements: {e.Message}\n");
                throw;
            }
        }

        public void CheckForLayersRequirements()
        {
            _gradingFeatureLinesLayerManager.CheckForLayerValidity();
        }

        /// <summary>
        /// Opens the layer name review once the layer check has passed; otherwise does nothing.
        /// </summary>
        public Task RunInitializeLayerNameReviewAsync()
        {
            try
            {
                if (_gradingFeatureLinesLayerManager.CanExecute)
                {
                    _gradingFeatureLinesLayerManager.ValidateFeatureLineToolViewModel = null;
                    var asyncTask = new AsyncTask(_gradingFeatureLinesLayerManager.InitializeLayersReviewModal);
                    return asyncTask.OnStartOperationWithUIAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"{GetType().Name}.RunInitializeLayerNameReviewAsync", "Failed to initialize the layer name review", e);
                _document?.Editor?.WriteMessage($"\nFailed to initialize selected layers for lines processing: {e.Message}\n");
                throw;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the review of the issues the check found in the last run.
        /// </summary>
        public Task RunCheckReviewAsync()
        {
            try
            {
                _preparationManager = new GradingFeatureLinesPreparationReviewManager(this, _blockLotObjectsDict);
                var asyncTask = new AsyncTask(_preparationManager.InitializeReviewViewModel);
                return asyncTask.OnStartOperationWithUIAsync();
            }
            catch (Exception e)
            {
                _logger.LogError($"{GetType().Name}.RunCheckReviewAsync", "Failed to open the check review", e);
                _document?.Editor?.WriteMessage($"\nFailed to open the check review: {e.Message}\n");
                throw;
            }
        }

        /// <summary>
        /// Takes the layers the user selected in the layer review.
        /// </summary>
        public void CollectSelectedLayersFromViewModal()
        {
            _gradingFeatureLinesLayerManager.LayerNameReviewViewModel.GetSelectedLayers(out _selectedLayers, out _resetMetadata);
        }

        /// <summary>
        /// Finds or creates the selected site and makes it the site manager's selected site.
        /// </summary>
        public SiteModel InitializeSiteModel(SiteModel selectedSiteModel)
        {
            var site = _siteManager.GetSite(selectedSiteModel?.Name) ?? _siteManager.CreateSite(selectedSiteModel?.Name);

            if (site != null && selectedSiteModel != null)
                selectedSiteModel.ObjectId = site.ObjectId;

            _siteManager.SelectedSite = site;
            return selectedSiteModel;
        }

        public void SetProjectNameInFileOperations()
        {
            if (!string.IsNullOrEmpty(ProjectName))
                _fileOperations.SetProjectName(ProjectName);
        }

        public void SetProjectIdInFileOperations()
        {
            if (!string.IsNullOrEmpty(ProjectId))
                PersistentFileIdService.SetPersistentFileId(_document, ProjectId);
        }

        public void SetSelectedSurfaceInfoInFileOperations()
        {
            if (SelectedSurfaceHandleIds?.Any() == true)
                _fileOperations.SetSelectedSurfaceInfo(SelectedSurfaceHandleIds);
        }

        public void SetToleranceValuesInFileOperations()
        {
            _fileOperations.SetToleranceValues(
                DocumentManager.MaxIssueLengthToFlag,
                DocumentManager.MinIssueLengthToFlag,
                DocumentManager.MaxOverlapTolerance);
        }

        /// <summary>
        /// Stores each property-line layer's surface (name or handle) in the drawing.
        /// </summary>
        public void SetPropertyLineSurfaceHandleId(Dictionary<string, string> surfaceNameOrHandleByLayer)
        {
            _fileOperations.SetPropertyLineSurfaceHandleId(surfaceNameOrHandleByLayer);
        }

        /// <summary>
        /// Sends a progress step of the check to the web UI.
        /// </summary>
        protected void SendProgress(string taskName, int percentage, Dictionary<string, object> payload = null)
        {
            _progressService.SendProgress(taskName, percentage, payload);
        }

        /// <summary>
        /// Wraps the selected layers' line work into block-lot elements carrying the previous
        /// run's attributes. Returns nulls when nothing could be wrapped.
        /// </summary>
        protected (BlockLotElements blockLotElements, Dictionary<string, List<GeometryWrapperBase>> edges, Dictionary<string, List<GeometryWrapperBase>> surfaces, GeometryObjectsProcessor geometryProcessor) InitializeBlockLotElementsWithAttributes()
        {
            var result = _initializationService.InitializeBlockLotElementsWithAttributes(
                _selectedLayers,
                Attributes,
                _resetMetadata,
                _siteManager,
                _layerTableModel);

            if (result.edges != null)
                _blockLotObjectsDict = result.edges;

            return result;
        }

        /// <summary>
        /// Builds the node adjacency graph of the lot lines; null when cancelled.
        /// </summary>
        protected GraphWrapper ComputeNodeAdjacency(ref BlockLotElements blockLotElements)
        {
            return _validationService.ComputeNodeAdjacency(ref blockLotElements);
        }

        /// <summary>
        /// Flags the errors of one kind on a layer group; the group is updated in place.
        /// </summary>
        protected void HighlightErrors(ref BlockLotElementsStructure elements, ProcessType errorType, bool displayFlags = true)
        {
            _validationService.HighlightErrors(ref elements, errorType, displayFlags, _errorHandler);
        }

        /// <summary>
        /// Subscribes the final lot lines to their drawing objects' events, writes them into the
        /// block-lot dictionary and exports the dictionary to the drawing's JSON.
        /// </summary>
        protected void SetupLotLinesEventsAndUpdateDictionary(ref BlockLotElements blockLotElements, Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            if (blockLotObjectsDict != null)
                _blockLotObjectsDict = blockLotObjectsDict;

            _eventSetupService.SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, _blockLotObjectsDict);
            _fileOperations.ExportToJson(_blockLotObjectsDict);
        }

        private void RunCheck()
        {
            ProgressCancellationHelper.ResetToken();
            try
            {
                _logger.LogOperation($"{GetType().Name}.Check", "Running check", new Dictionary<string, object>
                {
                    ["ProcessTypes"] = string.Join(", ", ProcessTypes ?? Array.Empty<ProcessType>()),
                    ["SelectedLayerTypes"] = _selectedLayers?.Count ?? 0
                });
                ExecuteAction();
            }
            catch (Exception ex)
            {
                _logger.LogError($"{GetType().Name}.Check", "Check failed", ex);
                _document?.Editor?.WriteMessage($"\n{GetType().Name} failed: {ex.Message}\n");
            }
        }
    }
}
