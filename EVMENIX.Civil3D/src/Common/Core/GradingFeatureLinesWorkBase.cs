using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json.Linq;
using Utils.FeatureLine;
using EVMENIX.Civil3D.Contracts;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Helpers;

namespace EVMENIX.Civil3D.Common.Core
{

    /// <summary>
    /// Base class for grading feature lines work operations providing common functionality.
    /// Implements both command execution and work operation patterns with shared utilities
    /// for site management, layer management, and geometry processing workflows.
    /// </summary>
    public abstract class GradingFeatureLinesWorkBase : IExecuteCommand, IGradingFeatureLinesCommonWorkContract
    {
        #region IFIELDS

        protected readonly Document _document;
        protected readonly List<SettingModel> _settings;
        protected SiteManager _siteManager;
        protected bool _resetMetadata = false;
        protected SurfaceElements _projectionElements;
        protected GradingFeatureLinesPreparationReviewManager _preparationManager;
        protected GradingFeatureLinesLayerManager _gradingFeatureLinesLayerManager;
        protected BlockLotElements _blockLotElementsProcessed;
        protected Dictionary<string, List<GeometryWrapperBase>> _blockLotObjectsDict;
        protected List<SimplifiedEdgeAttributes> Attributes;
        protected readonly GradingFeatureLineFilesOperations _fileOperations;
        protected readonly LayerTableModel _layerTableModel = new LayerTableModel();
        protected readonly GradingFeatureLinesErrorHandler _errorHandler;
        protected readonly LabelManager _labelManager;
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        protected Dictionary<string, List<LayerModel>> _selectedLayers = new Dictionary<string, List<LayerModel>>();
        public string ProjectId { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        public List<string> SelectedSurfaceHandleIds { get; set; } = new List<string>();
        protected Dictionary<string, string> _propertyLineSurfaceHandleIdByLayer =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        protected Dictionary<string, ExistingElevationSurfaceSelection> _existingElevationSurfaceByLayer =
            new Dictionary<string, ExistingElevationSurfaceSelection>(StringComparer.OrdinalIgnoreCase);
        protected JObject _integrityEvidence = new JObject();
        /// <summary>
        /// Gets whether wizard explicitly provided the property-line-surface configuration
        /// (via its dropdown). When true, downstream lot-line placement and flag errors should
        /// honour that explicit intent rather than a fallback to the designated-surface property.
        /// </summary>
        protected bool _wizardProvidedPropertyLineSurfaceConfig = false;

        protected Dictionary<string, List<GeometryWrapperBase>> _initializationSurfaces = null;

        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Creates the managers, label handling and file operations used by the grading feature lines workflow.
        /// </summary>
        protected GradingFeatureLinesWorkBase(Document document, List<SettingModel> settings)
        {
            // The active document is used here, while every manager below is built from the
            // document parameter, so the two can differ.
            _document = DocumentManager.ActiveDocument;
            _settings = settings;
            // The validation manager is constructed but no reference is kept.
            new GradingFeatureLinesValidationManager(document);
            _preparationManager = new GradingFeatureLinesPreparationReviewManager(this, null);
            _gradingFeatureLinesLayerManager = new GradingFeatureLinesLayerManager(this);
            _siteManager = new SiteManager();
            _labelManager = new LabelManager(document.Database, document.Editor);
            _errorHandler = new GradingFeatureLinesErrorHandler(document.Editor, document.Database);
            _errorHandler.SetSyncLabelManager(_labelManager);
            // This reads the LabelManager property, so _labelManager must be assigned first.
            GradingFeatureLinesLogger.Instance.LogMessage(
                $"[GradingFeatureLinesWorkBase] Set sync LabelManager. Work class LabelManager: {LabelManager.GetLabels().Count} labels initially.",
                LogLevel.Info);
            _fileOperations = new GradingFeatureLineFilesOperations(document);
            _blockLotObjectsDict = new Dictionary<string, List<GeometryWrapperBase>>();
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Gets the label manager used for AutoCAD label operations and management.
        /// </summary>
        public LabelManager LabelManager => _labelManager;

        /// <summary>
        /// Gets the site manager responsible for site-related operations and management.
        /// </summary>
        public SiteManager SiteManager => _siteManager;

        /// <summary>
        /// Gets the name of the active document, or null if no document is available.
        /// </summary>
        public string DocumentName => _document?.Name;

        /// <summary>
        /// Gets the dictionary of block lot objects organized by their type for efficient processing.
        /// </summary>
        public Dictionary<string, List<GeometryWrapperBase>> BlockLotObjectsDict => _blockLotObjectsDict;
        internal BlockLotElements BlockLotElementsProcessed => _blockLotElementsProcessed;
        internal SurfaceElements ProjectionElements => _projectionElements;

        /// <summary>
        /// Gets whether the layer manager has determined that the operation can execute.
        /// Used as a guard to check required layers exist and are valid before running operations.
        /// </summary>
        public bool CanExecuteAfterValidation => _gradingFeatureLinesLayerManager?.CanExecute ?? false;

        /// <summary>
        /// Gets or sets whether to open the wizard UI instead of just showing a modal after validation.
        /// When true, opens the full wizard.
        /// When false (default), only opens the layer name review modal for additional changes.
        /// </summary>
        public bool OpenWizardInsteadOfLayerNameReview { get; set; } = false;

        #endregion

        #region ABSTRACT METHODS

        /// <summary>
        /// Executes a batch of grading feature lines operations including flag errors placement and label generation.
        /// Must be implemented by derived classes to provide specific grading feature lines processing logic.
        /// </summary>
        public abstract void RunGradingFeatureLinesOperations();

        /// <summary>
        /// Processes a collection of block-lot elements and converts them to geometry objects of the specified target type.
        /// Must be implemented by derived classes to handle type-specific processing logic.
        /// </summary>
        /// <param name="blockLotElements">The block-lot elements to process (passed by reference).</param>
        /// <param name="geometryProcessor">The geometry processor for creating and manipulating geometry objects.</param>
        /// <param name="selectedSiteModel">The selected site model for site-specific operations.</param>
        public abstract void ProcessBlockLotElements(
            ref BlockLotElements blockLotElements,
            GeometryObjectsProcessor geometryProcessor,
            SiteModel selectedSiteModel);

        #endregion

        #region EMPTY_METHODS

        public virtual void Execute()
        {
            try
            {
                // Failures are logged and swallowed, so Execute never throws to its caller.
                InitializeValues();
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "Execute.Error",
                    "Failed during Execute() method.",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["DocumentName"] = _document?.Name
                    }
                );
            }
        }

        private void InitializeValues()
        {
            _logger.LogOperation("RunGradingFeatureLinesFilePreparationChecker", "Starting grading feature lines processing");

            _logger.LogOperation("ReadFromJson", "Reading previous results from JSON file");
            GradingFeatureLineData previousData = ReadFromJson();

            _logger.LogOperation("ExtractPreviousAttributes", "Extracting attributes from previous data");
            Attributes = ExtractPreviousAttributes(previousData);

            _logger.LogOperation("RunCheckForLayersRequirementsAsync", "Starting layer requirements validation");
            // The returned task is not awaited, so errors raised after it starts do not reach the
            // catch in Execute.
            RunCheckForLayersRequirementsAsync();

        }


        #endregion

        /// <summary>
        /// Checks for layer requirements asynchronously using a modal dialog and UI operations.
        /// Validates that required layers exist in the drawing before proceeding with grading feature lines operations.
        /// </summary>
        public Task RunCheckForLayersRequirementsAsync()
        {
            try
            {
                _logger.LogOperation("RunCheckForLayersRequirementsAsync.Start",
                    "Starting asynchronous layer requirements validation",
                    new Dictionary<string, object>
                    {
                        ["SelectedLayersCount"] = _selectedLayers?.Count ?? 0,
                        ["ResetMetadata"] = _resetMetadata,
                        ["HasLayerManager"] = _gradingFeatureLinesLayerManager != null,
                        ["ExecutionContext"] = "UI Task"
                    });

                var asyncTask = new AsyncTask(CheckForLayersRequirements);

                _logger.LogOperation("RunCheckForLayersRequirementsAsync.TaskCreated",
                    "Layer requirements validation task created",
                    new Dictionary<string, object>
                    {
                        ["TaskType"] = "AsyncTask",
                        ["DelegateMethod"] = "CheckForLayersRequirements",
                        ["ExecutionMode"] = "WithUI"
                    });

                return asyncTask.OnStartOperationWithUIAsync();
            }
            catch (Exception e)
            {
                _logger.LogError("GradingFeatureLines2DWork",
                    "Failed to check for layers requirements for lines processing", e,
                    new Dictionary<string, object>
                    {
                        ["SelectedLayersCount"] = _selectedLayers?.Count ?? 0,
                        ["FailurePoint"] = "RunCheckForLayersRequirementsAsync",
                        ["Exception"] = e.GetType().Name
                    });

                _document?.Editor?.WriteMessage($"\n{"Failed to check for layers requirements for lines processing"}: {e.Message}\n");
                GradingFeatureLinesLogger.Debug("GradingFeatureLines2DWork",
                    "Failed to check for layers requirements for lines processing", e);

                throw;
            }
        }

        /// <summary>
        /// Initializes the layer name review modal asynchronously to display lot line layer information to the user.
        /// Opens a modal for review and allows the user to select layers for plugin processing.
        /// </summary>
        public Task RunInitializeLayerNameReviewAsync()
        {
            try
            {
                // With no successful validation, nothing opens and a completed task is returned.
                if (_gradingFeatureLinesLayerManager.CanExecute)
                {
                    // Clear the flag first since validation already completed
                    _gradingFeatureLinesLayerManager.ValidateFeatureLineToolViewModel = null;

                    var asyncTask = new AsyncTask(InitializeLayerNameReview);
                    return asyncTask.OnStartOperationWithUIAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogError("GradingFeatureLines2DWork",
                    "Failed to initialize selected layers for lines processing", e);

                _document?.Editor?.WriteMessage($"\n{"Failed to initialize selected layers for lines processing"}: {e.Message}\n");
                GradingFeatureLinesLogger.Debug("GradingFeatureLines2DWork",
                    "Failed to initialize selected layers for lines processing", e);

                throw;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Initializes the grading feature lines review modal asynchronously to display processed linework information to the user.
        /// Opens a modal for review of the processed grading feature linework and allows the user to modify processing parameters.
        /// </summary>
        public Task RunGradingFeatureLinesReviewAsync()
        {
            try
            {
                // The review manager is rebuilt on each call so that it sees the current block-lot
                // dictionary; the constructor's instance had none.
                _preparationManager = new GradingFeatureLinesPreparationReviewManager(this, _blockLotObjectsDict);
                var asyncTask = new AsyncTask(_preparationManager.InitializeReviewViewModel);
                return asyncTask.OnStartOperationWithUIAsync();
            }
            catch (Exception e)
            {
                _logger.LogError("GradingFeatureLines2DWork",
                    "Failed to initialize 2d linework review modal", e);

                _document?.Editor?.WriteMessage($"\n{"Failed to initialize 2d linework review modal"}: {e.Message}\n");
                GradingFeatureLinesLogger.Debug("GradingFeatureLines2DWork",
                    "Failed to initialize 2d linework review modal", e);

                throw;
            }
        }


        /// <summary>
        /// Initializes or retrieves the site model and ensures the site manager has a valid site.
        /// Creates a new site if one doesn't exist with the specified name and sets it as the active site.
        /// </summary>
        /// <param name="selectedSiteModel">The selected site model containing site configuration data.</param>
        /// <returns>The initialized site model with object ID populated from the site manager.</returns>
        public SiteModel InitializeSiteModel(SiteModel selectedSiteModel)
        {
            // A null model gives a lookup by null name; any later use of ObjectId on that model
            // would throw.
            var site = _siteManager.GetSite(selectedSiteModel?.Name);

            if (site == null)
                site = _siteManager.CreateSite(selectedSiteModel?.Name);

            var targetSite = site;

            // With no site found or created, the model keeps its old ObjectId and the selected
            // site becomes null.
            if (targetSite != null)
                selectedSiteModel.ObjectId = targetSite.ObjectId;

            _siteManager.SelectedSite = targetSite;

            return selectedSiteModel;
        }

        /// <summary>
        /// Identifies and returns lot lines that are null.
        /// Returns an empty list if no null lot lines are found or if no lot lines exist.
        /// </summary>
        /// <param name="blockLotElements">Block-lot elements containing lot lines to check.</param>
        /// <returns>List of null lot line entries.</returns>
        public List<GeometryWrapperBase> CheckForNulls(BlockLotElements blockLotElements)
        {
            var lotLinesCollection = blockLotElements?.LotLines?.Item1;
            if (lotLinesCollection == null)
                return [];

            return lotLinesCollection.Where(ll => ll == null).ToList();
        }

        /// <summary>
        /// Extracts elevation data from previous grading feature line processing results.
        /// Returns an empty list if no previous data or lot lines are available.
        /// </summary>
        /// <param name="previousData">The previously saved grading feature line data containing elevation information.</param>
        /// <returns>List of elevation data objects extracted from previous processing, or empty list if none found.</returns>
        public List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData)
        {
            _logger.LogOperation("ExtractPreviousAttributes.Start",
                "Starting extraction of attributes from previous data",
                new Dictionary<string, object>
                {
                    ["HasPreviousData"] = previousData != null,
                    ["HasLotBlockElements"] = previousData?.LotBlockElements != null,
                    ["CreatedDate"] = previousData?.CreatedDate ?? DateTime.MinValue,
                    ["UpdatedDate"] = previousData?.UpdatedDate ?? DateTime.MinValue
                });

            // The first registered JSON layer name containing both "lot" and "line" is used, in
            // any case; "lot_line" is the fallback when none matches.
            var lotLineName = LayerManager.GetAllLayerJsonNames()
                .FirstOrDefault(name => name.ToLower().Contains("lot") && name.ToLower().Contains("line")) ?? "lot_line";

            // The lookup uses the key exactly as stored, so a name that differs only in case finds
            // no previous attributes.
            if (previousData?.LotBlockElements != null &&
                previousData.LotBlockElements.ContainsKey(lotLineName) &&
                previousData.LotBlockElements.TryGetValue(lotLineName, out var lotLines))
            {
                var elevationData = lotLines.Select(ll => ll.Attributes).ToList();

                _logger.LogOperation("ExtractPreviousAttributes.Success",
                    "Successfully extracted attributes from previous data",
                    new Dictionary<string, object>
                    {
                        ["LotLineCount"] = lotLines.Count,
                        ["AttributeCount"] = elevationData.Count,
                        ["HasValidAttributes"] = elevationData.Any(),
                        ["LayerTypes"] = string.Join(", ", lotLines.Select(ll => ll.LayerName).Distinct())
                    });

                return elevationData;
            }

            _logger.LogOperation("ExtractPreviousAttributes.Empty",
                "No previous attributes found to extract",
                new Dictionary<string, object>
                {
                    ["Reason"] = previousData == null ? "No previous data" :
                                previousData.LotBlockElements == null ? "No lot block elements" :
                                "No lot lines found"
                });

            return new List<SimplifiedEdgeAttributes>();
        }

        /// <summary>
        /// Logs information about null checks performed on block-lot elements.
        /// Used for debugging and monitoring data quality in block-lot processing operations.
        /// </summary>
        public void LogNullCheck(BlockLotElements blockLotElements)
        {
            var nullLotLines = CheckForNulls(blockLotElements);
            _logger.LogOperation("NullCheck", "Checking for null lot lines",
                new Dictionary<string, object> { ["NullCount"] = nullLotLines.Count });

            GradingFeatureLinesLogger.Debug($"{nullLotLines.Count} null lotLines\n");
        }


        /// <summary>
        /// Validates layer requirements for grading feature lines operations and ensures selected layers are processed.
        /// Checks for required layers independently of and before layer review operations.
        /// </summary>
        public void CheckForLayersRequirements()
        {
            _logger.LogOperation("CheckForLayersRequirements.Start",
                "Starting validation of layer requirements",
                new Dictionary<string, object>
                {
                    ["HasSelectedLayers"] = _selectedLayers != null && _selectedLayers.Any(),
                    ["SelectedLayerCount"] = _selectedLayers?.Count ?? 0,
                    ["DocumentName"] = _document?.Name ?? "Unknown",
                    ["ResetMetadata"] = _resetMetadata
                });

            if (_selectedLayers != null && _selectedLayers.Any())
            {
                var layerTypeBreakdown = new Dictionary<string, object>();
                foreach (var key in _selectedLayers.Keys)
                {
                    layerTypeBreakdown.Add(key, _selectedLayers[key]?.Count ?? 0);
                }

                _logger.LogOperation("CheckForLayersRequirements.LayerBreakdown",
                    "Layer type breakdown before validation", layerTypeBreakdown);
            }

            try
            {
                _logger.LogOperation("CheckForLayersRequirements.ValidityCheck",
                    "Executing layer validity checks through layer manager");
                _gradingFeatureLinesLayerManager.CheckForObjectsLayerValidity();

                _logger.LogOperation("CheckForLayersRequirements.Complete",
                    "Layer requirements validation completed successfully",
                    new Dictionary<string, object>
                    {
                        ["LayerManagerHasViewModel"] = (object)(_gradingFeatureLinesLayerManager.LayerNameReviewViewModel != null),
                        ["ValidationStatus"] = "Success"
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError("CheckForLayersRequirements.Error",
                    "Error during layer requirements validation", ex,
                    new Dictionary<string, object>
                    {
                        ["ErrorLocation"] = "LayerValidity",
                        ["ErrorType"] = ex.GetType().Name,
                        ["ValidationStatus"] = "Failed"
                    });
                throw;
            }
        }



        /// <summary>
        /// Initializes the layer name review modal for user interaction and layer selection.
        /// </summary>
        private void InitializeLayerNameReview()
        {
            _gradingFeatureLinesLayerManager.InitializeLayersReviewModal();
        }

        /// <summary>
        /// Reads previous grading feature line data from JSON file storage.
        /// Delegates to the file operations component for consistent data access.
        /// </summary>
        /// <returns>The deserialized grading feature line data from the JSON file, or null if not found.</returns>
        public GradingFeatureLineData ReadFromJson()
        {
            return _fileOperations.ReadFromJson();
        }

        /// <summary>
        /// Sets the project name in the file operations manager for JSON storage purposes.
        /// </summary>
        public void SetProjectNameInFileOperations()
        {
            if (!string.IsNullOrEmpty(ProjectName))
            {
                _fileOperations.SetProjectName(ProjectName);
            }
        }

        /// <summary>
        /// Persists the wizard-selected project ID into the drawing so tooling can resolve it later.
        /// </summary>
        public void SetProjectIdInFileOperations()
        {
            if (!string.IsNullOrEmpty(ProjectId))
            {
                PersistentFileIdService.SetPersistentFileId(_document, ProjectId);
            }
        }

        /// <summary>
        /// Persists the selected surface handle(s) into the drawing for source tracing.
        /// </summary>
        public void SetSelectedSurfaceInfoInFileOperations()
        {
            if (SelectedSurfaceHandleIds?.Any() == true)
            {
                _fileOperations.SetSelectedSurfaceInfo(SelectedSurfaceHandleIds);
            }
        }

        /// <summary>
        /// Persists tolerance settings into the drawing so CLI can replay exactly the same wizard configuration.
        /// </summary>
        public void SetToleranceValuesInFileOperations()
        {
            _fileOperations.SetToleranceValues(
                DocumentManager.MaxIssueLengthToFlag,
                DocumentManager.MinIssueLengthToFlag,
                DocumentManager.MaxOverlapTolerance);
        }

        /// <summary>
        /// Stores each property-line layer's selected surface. Each entry value may be the surface name or Civil 3D BuiltSurface handle id; both are supported.
        /// Pass empty/whitespace resolved values to clear a layer's property-line-surface configuration.
        /// </summary>
        /// <param name="fromWizard">True when explicitly set by the user via wizard dropdown.
        /// Downstream code uses this flag to skip fallback-only scenarios.</param>
        public void SetPropertyLineSurfaceHandleId(
            Dictionary<string, string> surfaceNameOrHandleByLayer, bool fromWizard = false)
        {
            if (fromWizard)
            {
                _wizardProvidedPropertyLineSurfaceConfig = true;
            }
            // The whole map is replaced, not merged, so layers left out of the input lose their
            // configuration.
            _propertyLineSurfaceHandleIdByLayer =
                PropertyLineSurfaceResolver.ToHandleIdMap(surfaceNameOrHandleByLayer);
            SetPropertyLineSurfaceHandleIdInFileOperations();
        }

        /// <summary>
        /// Persists the property-line layer->BuiltSurface map to the drawing custom property read by lot-line materialisation.
        /// </summary>
        public void SetPropertyLineSurfaceHandleIdInFileOperations()
        {
            _fileOperations.SetPropertyLineSurfaceHandleId(_propertyLineSurfaceHandleIdByLayer);
        }

        /// <summary>
        /// Stores the surface name and handle the user selected for each existing elevation layer.
        /// A null value or empty handle disables the fallback criterion for that layer.
        /// </summary>
        protected void SetExistingElevationSurfaceByLayer(
            Dictionary<string, ExistingElevationSurfaceSelection> selections)
        {
            // Null resets the map to an empty, case-insensitive dictionary so that later lookups
            // need no null check.
            _existingElevationSurfaceByLayer = selections
                ?? new Dictionary<string, ExistingElevationSurfaceSelection>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stores aggregate producer integrity evidence in the drawing provenance file.
        /// </summary>
        protected void SetIntegrityEvidence(JObject evidence)
        {
            // Null becomes an empty object so that DeepClone in the replay context never fails.
            _integrityEvidence = evidence ?? new JObject();
        }

        /// <summary>
        /// Persists the exact per-stage selection context so replayed stages do not inherit later user changes.
        /// </summary>
        protected void SetTestRunReplayContextInFileOperations(string stage)
        {
            _fileOperations.SetTestRunReplayContext(stage, BuildTestRunReplayStageContext());
        }

        private JObject BuildTestRunReplayStageContext()
        {
            var context = new JObject
            {
                ["source"] = "civil3d_plugin",
                ["Layers"] = BuildSelectedLayerReplayJson(),
                ["ProjectName"] = ProjectName ?? string.Empty,
                ["MaxIssueLengthToFlag"] = DocumentManager.MaxIssueLengthToFlag,
                ["MinIssueLengthToFlag"] = DocumentManager.MinIssueLengthToFlag,
                ["MaxOverlapTolerance"] = DocumentManager.MaxOverlapTolerance,
                ["SelectedSurfaceHandleIds"] = new JArray(GetSelectedSurfaceHandles()),
                ["ExistingElevationSurfaceByLayer"] = BuildExistingElevationSurfaceReplayJson(),
                ["integrityEvidence"] = _integrityEvidence.DeepClone()
            };

            if (!string.IsNullOrWhiteSpace(ProjectId))
            {
                context["ProjectId"] = ProjectId;
            }

            if (_siteManager?.SelectedSite != null)
            {
                context["SelectedSite"] = new JObject
                {
                    ["name"] = _siteManager.SelectedSite.Name ?? string.Empty,
                    ["object_id"] = _siteManager.SelectedSite.ObjectId.ToString()
                };
            }

            return context;
        }

        private JObject BuildExistingElevationSurfaceReplayJson()
        {
            var replayObject = new JObject();
            // Keys are sorted case-insensitively so that the same selections always serialize in
            // the same order.
            foreach (var entry in _existingElevationSurfaceByLayer.OrderBy(
                entry => entry.Key, StringComparer.OrdinalIgnoreCase))
            {
                replayObject[entry.Key] = new JObject
                {
                    ["surfaceName"] = entry.Value?.SurfaceName ?? string.Empty,
                    ["surfaceHandleId"] = entry.Value?.SurfaceHandleId ?? string.Empty
                };
            }

            return replayObject;
        }

        private JObject BuildSelectedLayerReplayJson()
        {
            var replayObject = new JObject();
            if (_selectedLayers == null)
            {
                return replayObject;
            }

            // Internal invalid-layer roles, which ApplyWizardPayload always adds, are left out so
            // that replay gets only user selections.
            foreach (var entry in _selectedLayers
                .Where(entry => !IsInternalInvalidLayerRole(entry.Key))
                .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
            {
                // A layer's Value is preferred; its Name is used when the Value is blank.
                // Duplicates that differ only in case collapse to one entry.
                var layerValues = entry.Value?
                    .Select(layer => string.IsNullOrWhiteSpace(layer?.Value) ? layer?.Name : layer.Value)
                    .Where(layerName => !string.IsNullOrWhiteSpace(layerName)
                        && !IsInternalInvalidLayerRole(layerName))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(layerName => layerName, StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();

                // Roles with no usable layer names are left out entirely rather than written as
                // empty arrays.
                if (layerValues.Count > 0)
                {
                    replayObject[entry.Key] = new JArray(layerValues);
                }
            }

            return replayObject;
        }

        private static bool IsInternalInvalidLayerRole(string layerRole)
        {
            if (string.IsNullOrWhiteSpace(layerRole))
            {
                return false;
            }

            return string.Equals(layerRole, LayerManager.InvalidFeatureLineLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layerRole, LayerManager.InvalidExtendLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layerRole, LayerManager.InvalidSplitLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layerRole, LayerManager.InvalidAdjacentLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layerRole, LayerManager.InvalidOverlapLayerName, StringComparison.OrdinalIgnoreCase);
        }

        private List<string> GetSelectedSurfaceHandles()
        {
            // Handles are trimmed and deduplicated case-insensitively, so " A1" and "a1" become
            // one entry.
            return (SelectedSurfaceHandleIds ?? new List<string>())
                .Where(handle => !string.IsNullOrWhiteSpace(handle))
                .Select(handle => handle.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        protected static Dictionary<string, string> ParsePropertyLineSurfaceHandleIdFromMetadata(
            Dictionary<string, object> metadata)
        {
            return PropertyLineRemediationJsonParser.ParseSurfaceHandleIdFromMetadata(
                metadata, "PropertyLineSurfaceHandleId");
        }

        /// <summary>
        /// Collects the layers the user selected in the wizard's layer-selection modal.
        /// Extracts selected layers and metadata reset flag from the review ViewModel.
        /// </summary>
        public void CollectSelectedLayersFromViewModal()
        {
            _gradingFeatureLinesLayerManager.LayerNameReviewViewModel.GetSelectedLayers(out _selectedLayers, out _resetMetadata);
        }

        /// <summary>
        /// Maps a <see cref="LayerConfiguration"/> submitted by the wizard UI into the work object's runtime
        /// state (selected layers, project metadata, tolerance settings) for execution via CLI.
        /// </summary>
        public void ApplyWizardPayload(LayerConfiguration layerConfig)
        {
            if (layerConfig == null)
                return;

            if (layerConfig.Layers != null)
            {
                // The JSON names are registered before layers are built, so that later name
                // lookups such as the lot-line match see them.
                LayerManager.RegisterLayerJsonNames(layerConfig.Layers);
                var selectedLayersDict = new Dictionary<string, List<LayerModel>>();
                foreach (var layerEntry in layerConfig.Layers)
                {
                    // Blank names are dropped, and a role with no names is left out of the
                    // selection.
                    var nonEmptyLayerNames = layerEntry.Value?.FindAll(l => !string.IsNullOrEmpty(l))?.ToList()
                        ?? new List<string>();
                    if (nonEmptyLayerNames.Any())
                    {
                        selectedLayersDict[layerEntry.Key] = nonEmptyLayerNames
                            .Select(value => new LayerModel(layerEntry.Key, value))
                            .ToList();
                    }
                }

                var invalidLayers = new Dictionary<string, List<LayerModel>>
                {
                    [LayerManager.InvalidFeatureLineLayerName] = new List<LayerModel>
                    {
                        new LayerModel(LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName)
                    },
                    [LayerManager.InvalidExtendLayerName] = new List<LayerModel>
                    {
                        new LayerModel(LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName)
                    },
                    [LayerManager.InvalidSplitLayerName] = new List<LayerModel>
                    {
                        new LayerModel(LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName)
                    },
                    [LayerManager.InvalidAdjacentLayerName] = new List<LayerModel>
                    {
                        new LayerModel(LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName)
                    },
                    [LayerManager.InvalidOverlapLayerName] = new List<LayerModel>
                    {
                        new LayerModel(LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName)
                    }
                };

                // The invalid-error layers are always added, overwriting any wizard entry with the
                // same key.
                foreach (var invalidLayer in invalidLayers)
                {
                    selectedLayersDict[invalidLayer.Key] = invalidLayer.Value;
                }

                _selectedLayers = selectedLayersDict;
                _layerTableModel.AllSelectedLayers = _selectedLayers;
            }

            if (!string.IsNullOrEmpty(layerConfig.ProjectId))
            {
                ProjectId = layerConfig.ProjectId;
                SetProjectIdInFileOperations();
            }

            if (!string.IsNullOrEmpty(layerConfig.ProjectName))
            {
                ProjectName = layerConfig.ProjectName;
                SetProjectNameInFileOperations();
            }

            // The tolerances are always overwritten, including with default values when the
            // payload leaves them unset.
            DocumentManager.MaxIssueLengthToFlag = layerConfig.MaxIssueLengthToFlag;
            DocumentManager.MinIssueLengthToFlag = layerConfig.MinIssueLengthToFlag;
            DocumentManager.MaxOverlapTolerance = layerConfig.MaxOverlapTolerance;
            SetToleranceValuesInFileOperations();

            // Only the first site name is used; any further entries are ignored.
            if (layerConfig.Layers != null
                && layerConfig.Layers.TryGetValue(LayerManager.SITE_JSON_NAME, out var siteNames)
                && siteNames != null && siteNames.Count > 0 && !string.IsNullOrEmpty(siteNames[0]))
            {
                var selectedSiteModel = new SiteModel(siteNames[0]);
                InitializeSiteModel(selectedSiteModel);
            }

            if (!string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId))
            {
                SelectedSurfaceHandleIds = new List<string> { layerConfig.SelectedSurfaceHandleId };
                SetSelectedSurfaceInfoInFileOperations();
            }

            // An empty map still counts as a wizard choice, so it clears configuration and sets
            // the wizard flag.
            if (layerConfig.PropertyLineSurfaceHandleId != null)
            {
                // Explicit wizard choice wins, even if all values are empty.
                SetPropertyLineSurfaceHandleId(layerConfig.PropertyLineSurfaceHandleId, fromWizard: true);
            }
        }

        /// <summary>
        /// Removes Error ProcessAttributes that don't have associated flag points (FlagHandleId is empty)
        /// from lot lines before they are returned from ProcessBlockLotElements.
        /// This prevents spurious errors from appearing in the JSON output.
        /// </summary>
        /// <param name="blockLotElements">Reference to block-lot elements to clean up.</param>
        protected void RemoveProcessAttributesWithoutFlagId(ref global::Dtos.BlockLotElementsStructure blockLotElements)
        {
            if (blockLotElements.Item1 == null)
            {
                return;
            }

            _logger.LogOperation("RemoveProcessAttributesWithoutFlagId", "Removing process attributes without flagid before highlight error handlers");

            int totalRemoved = 0;
            int removedNodesValueCount = 0;
            int removedOverlapsValueCount = 0;

            // Process each lot line
            foreach (var lotLine in blockLotElements.Item1.OfType<EdgeWrapperBase>().Where(edge => edge?.Attributes != null))
            {
                // Clear invalid FlagHandleIds from child ProcessAttributes (but preserve valid ones)
                if (lotLine.Attributes.ProcessAttributes != null)
                {
                    // Only clear FlagHandleIds that no longer resolve to an object in the database
                    // This preserves PiPoints children that have valid FlagHandleIds pointing to real flags
                    var invalidAttrsWithInvalidFlagIds = lotLine.Attributes.ProcessAttributes
                        .Where(attr =>
                            !string.IsNullOrEmpty(attr.FlagHandleId) &&
                            attr.ActionResultType == ActionResultType.Invalid)
                        .ToList();

                    foreach (var attr in invalidAttrsWithInvalidFlagIds)
                    {
                        // Only invalid entries whose flag handle no longer resolves are cleared,
                        // so entries pointing at real flags survive the removal step below.
                        if (!ObjectHelpers.TryGetObjectIdFromHandle(attr.FlagHandleId, out var objectId, null, null, null))
                        {
                            string oldFlagId = attr.FlagHandleId;
                            attr.FlagHandleId = string.Empty;
                            _logger.LogOperation(
                                "RemoveProcessAttributesWithoutFlagId.ClearInvalidFlagId",
                                "Cleared invalid FlagHandleId from ProcessAttribute that doesn't exist in database",
                                new Dictionary<string, object>
                                {
                                    ["EdgeId"] = lotLine.ObjectId.Handle.Value.ToString(),
                                    ["ProcessType"] = attr.ProcessType.ToString(),
                                    ["OldFlagHandleId"] = oldFlagId
                                });
                        }
                    }

                    // Also clear FlagHandleId from ElevationResult's child EdgeElevation entries
                    // The ElevationResult.Value may be List<EdgeElevation> after deserialization from JSON
                    if (lotLine.Attributes.ElevationResult != null)
                    {
                        var elevationChildren = lotLine.Attributes.ElevationResult.Value as List<EdgeElevation>;
                        if (elevationChildren != null)
                        {
                            var invalidElevationEntriesWithInvalidFlagIds = elevationChildren
                                .Where(e =>
                                    !string.IsNullOrEmpty(e.FlagHandleId) &&
                                    e.ActionResultType == ActionResultType.Invalid)
                                .ToList();

                            foreach (var entry in invalidElevationEntriesWithInvalidFlagIds)
                            {
                                if (!ObjectHelpers.TryGetObjectIdFromHandle(entry.FlagHandleId, out var objectId, null, null, null))
                                {
                                    string oldFlagId = entry.FlagHandleId;
                                    entry.FlagHandleId = string.Empty;
                                    _logger.LogOperation(
                                        "RemoveProcessAttributesWithoutFlagId.ClearInvalidElevationFlagId",
                                        "Cleared invalid FlagHandleId from EdgeElevation child that doesn't exist in database",
                                        new Dictionary<string, object>
                                        {
                                            ["EdgeId"] = lotLine.ObjectId.Handle.Value.ToString(),
                                            ["OldFlagHandleId"] = oldFlagId
                                        });
                                }
                            }
                        }
                    }

                    // Find invalid ProcessAttributes without flagids after clearing
                    var invalidAttrsWithoutFlagIds = lotLine.Attributes.ProcessAttributes
                        .Where(attr =>
                            string.IsNullOrEmpty(attr.FlagHandleId) &&
                            attr.ActionResultType == ActionResultType.Invalid)
                        .ToList();
                    // Remove from child ProcessAttributes list
                    if (invalidAttrsWithoutFlagIds.Any())
                    {
                        foreach (var attr in invalidAttrsWithoutFlagIds)
                        {
                            lotLine.Attributes.ProcessAttributes.Remove(attr);
                            totalRemoved++;
                        }
                    }

                    // Also clean up Value lists within remaining ProcessAttributes
                    foreach (var attr in lotLine.Attributes.ProcessAttributes.ToList())
                    {
                        int removedCount = CleanupOperationResultValueList(attr, lotLine.ObjectId.Handle.Value.ToString());
                        if (removedCount > 0)
                        {
                            totalRemoved += removedCount;
                            // Track per-type counts for accuracy
                            if (attr.ProcessType == ProcessType.Nodes)
                                removedNodesValueCount += removedCount;
                            else if (attr.ProcessType == ProcessType.Overlaps || attr.ProcessType == ProcessType.RightOfWaysOverlaps)
                                removedOverlapsValueCount += removedCount;
                        }
                    }
                }

                // Also cleanup top-level specialized results' Value lists
                if (lotLine.Attributes.NodesResult != null)
                {
                    int removedCount = CleanupOperationResultValueList(lotLine.Attributes.NodesResult, lotLine.ObjectId.Handle.Value.ToString());
                    if (removedCount > 0)
                        removedNodesValueCount += removedCount;
                }
                if (lotLine.Attributes.OverlapResult != null)
                {
                    int removedCount = CleanupOperationResultValueList(lotLine.Attributes.OverlapResult, lotLine.ObjectId.Handle.Value.ToString());
                    if (removedCount > 0)
                        removedOverlapsValueCount += removedCount;
                }

                // Cleanup other top-level specialized results
                foreach (var result in new[] { lotLine.Attributes.SplitResult, lotLine.Attributes.FeatureLineResult,
                                               lotLine.Attributes.PiPointsResult, lotLine.Attributes.SiteResult }
                                         .Where(pr => pr != null))
                {
                    int removedCount = CleanupOperationResultValueList(result, lotLine.ObjectId.Handle.Value.ToString());
                    if (removedCount > 0)
                        totalRemoved += removedCount;
                }

                // ElevationResult and ExtendResult hold List<EdgeElevation> and List<EdgeExtension>;
                // their parent status is synced with their children
                if (lotLine.Attributes.ElevationResult != null)
                {
                    List<EdgeElevation> edgeElevations = null;

                    // Try List<EdgeElevation> first (after JSON deserialization)
                    var elevationList = lotLine.Attributes.ElevationResult.Value as List<EdgeElevation>;
                    if (elevationList != null)
                    {
                        edgeElevations = elevationList;
                    }
                    else
                    {
                        // Fallback to IEnumerable<EdgeElevation> (before JSON deserialization)
                        var elevationEnumerable = lotLine.Attributes.ElevationResult.Value as IEnumerable<EdgeElevation>;
                        if (elevationEnumerable != null)
                        {
                            // This copy is used only to compute the status; it is not written
                            // back.
                            edgeElevations = elevationEnumerable.ToList();
                        }
                    }

                    if (edgeElevations != null && edgeElevations.Any())
                    {
                        ActionResultType calculatedStatus = CalculateParentStatusFromEdgeElevations(edgeElevations);
                        if (lotLine.Attributes.ElevationResult.ActionResultType != calculatedStatus)
                        {
                            _logger.LogOperation(
                                "RemoveProcessAttributesWithoutFlagId.SyncElevationStatus",
                                $"Syncing ElevationResult parent status from {lotLine.Attributes.ElevationResult.ActionResultType} to {calculatedStatus}",
                                new Dictionary<string, object>
                                {
                                    ["EdgeId"] = lotLine.ObjectId.Handle.Value,
                                    ["OldStatus"] = lotLine.Attributes.ElevationResult.ActionResultType.ToString(),
                                    ["NewStatus"] = calculatedStatus.ToString(),
                                    ["ChildrenCount"] = edgeElevations.Count
                                });
                            lotLine.Attributes.ElevationResult.ActionResultType = calculatedStatus;
                        }
                    }
                }
                if (lotLine.Attributes.ExtendResult != null)
                {
                    List<EdgeExtension> edgeExtensions = null;

                    // Try List<EdgeExtension> first (after JSON deserialization)
                    var extendList = lotLine.Attributes.ExtendResult.Value as List<EdgeExtension>;
                    if (extendList != null)
                    {
                        edgeExtensions = extendList;
                    }
                    else
                    {
                        // Fallback to IEnumerable<EdgeExtension> (before JSON deserialization)
                        var extendEnumerable = lotLine.Attributes.ExtendResult.Value as IEnumerable<EdgeExtension>;
                        if (extendEnumerable != null)
                        {
                            edgeExtensions = extendEnumerable.ToList();
                        }
                    }

                    if (edgeExtensions != null && edgeExtensions.Any())
                    {
                        ActionResultType calculatedStatus = CalculateParentStatusFromEdgeExtensions(edgeExtensions);
                        if (lotLine.Attributes.ExtendResult.ActionResultType != calculatedStatus)
                        {
                            _logger.LogOperation(
                                "RemoveProcessAttributesWithoutFlagId.SyncExtendStatus",
                                $"Syncing ExtendResult parent status from {lotLine.Attributes.ExtendResult.ActionResultType} to {calculatedStatus}",
                                new Dictionary<string, object>
                                {
                                    ["EdgeId"] = lotLine.ObjectId.Handle.Value,
                                    ["OldStatus"] = lotLine.Attributes.ExtendResult.ActionResultType.ToString(),
                                    ["NewStatus"] = calculatedStatus.ToString(),
                                    ["ChildrenCount"] = edgeExtensions.Count
                                });
                            lotLine.Attributes.ExtendResult.ActionResultType = calculatedStatus;
                        }
                    }
                }
            }

            _logger.LogOperation("RemoveProcessAttributesWithoutFlagId.Complete",
                $"Removed {totalRemoved} process attributes, {removedNodesValueCount} nodes from Value list, and {removedOverlapsValueCount} overlaps from Value list without flagid",
                new Dictionary<string, object>
                {
                    ["TotalRemoved"] = totalRemoved,
                    ["NodesValueRemoved"] = removedNodesValueCount,
                    ["OverlapsValueRemoved"] = removedOverlapsValueCount
                });
        }

        /// <summary>
        /// Removes ProcessAttributes without FlagId from a dictionary collection of geometry objects.
        /// Used for processing dictionaries before JSON export or other processing.
        /// </summary>
        /// <param name="blockLotObjectsDict">Dictionary collection of geometry objects grouped by category.</param>
        protected void RemoveProcessAttributesWithoutFlagIdFromDictionary(
            Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            if (blockLotObjectsDict == null)
            {
                return;
            }

            _logger.LogOperation("RemoveProcessAttributesWithoutFlagIdFromDictionary", "Removing process attributes without flagid from dictionary before JSON export");

            int totalRemoved = 0;
            int removedNodesValueCount = 0;
            int removedOverlapsValueCount = 0;

            // Process each category's geometry objects
            foreach (var geometryCategory in blockLotObjectsDict.Values.Where(category => category != null))
            {
                // Process each lot line
                foreach (var lotLine in geometryCategory.OfType<EdgeWrapperBase>().Where(edge => edge?.Attributes != null))
                {
                    // Find invalid ProcessAttributes without flagids
                    if (lotLine.Attributes.ProcessAttributes != null)
                    {
                        // Unlike the ref overload, this pass does not first clear stale handles
                        // here. Only entries whose handle is already empty are removed, though
                        // CleanupOperationResultValueList still clears stale handles inside Value
                        // lists.
                        var invalidAttrsWithoutFlagIds = lotLine.Attributes.ProcessAttributes
                            .Where(attr =>
                                string.IsNullOrEmpty(attr.FlagHandleId) &&
                                attr.ActionResultType == ActionResultType.Invalid)
                            .ToList();
                        // Remove from child ProcessAttributes list
                        if (invalidAttrsWithoutFlagIds.Any())
                        {
                            foreach (var attr in invalidAttrsWithoutFlagIds)
                            {
                                lotLine.Attributes.ProcessAttributes.Remove(attr);
                                totalRemoved++;
                            }
                        }

                        // Also clean up Value lists within remaining ProcessAttributes
                        foreach (var attr in lotLine.Attributes.ProcessAttributes.ToList())
                        {
                            int removedCount = CleanupOperationResultValueList(attr, lotLine.ObjectId.Handle.Value.ToString());
                            if (removedCount > 0)
                            {
                                totalRemoved += removedCount;
                                // Track per-type counts for accuracy
                                if (attr.ProcessType == ProcessType.Nodes)
                                    removedNodesValueCount += removedCount;
                                else if (attr.ProcessType == ProcessType.Overlaps || attr.ProcessType == ProcessType.RightOfWaysOverlaps)
                                    removedOverlapsValueCount += removedCount;
                            }
                        }
                    }

                    // Also cleanup top-level specialized results' Value lists
                    if (lotLine.Attributes.NodesResult != null)
                    {
                        int removedCount = CleanupOperationResultValueList(lotLine.Attributes.NodesResult, lotLine.ObjectId.Handle.Value.ToString());
                        if (removedCount > 0)
                            removedNodesValueCount += removedCount;
                    }
                    if (lotLine.Attributes.OverlapResult != null)
                    {
                        int removedCount = CleanupOperationResultValueList(lotLine.Attributes.OverlapResult, lotLine.ObjectId.Handle.Value.ToString());
                        if (removedCount > 0)
                            removedOverlapsValueCount += removedCount;
                    }

                    // Cleanup other top-level specialized results
                    foreach (var result in new[] { lotLine.Attributes.SplitResult, lotLine.Attributes.FeatureLineResult,
                                                   lotLine.Attributes.PiPointsResult, lotLine.Attributes.SiteResult }
                                             .Where(pr => pr != null))
                    {
                        int removedCount = CleanupOperationResultValueList(result, lotLine.ObjectId.Handle.Value.ToString());
                        if (removedCount > 0)
                            totalRemoved += removedCount;
                    }

                    // Clean ElevationResult and ExtendResult collections
                    // ElevationResult contains edge elevation data
                    if (lotLine.Attributes.ElevationResult != null)
                    {
                        List<EdgeElevation> edgeElevations = null;

                        // Try List<EdgeElevation> first (after JSON deserialization)
                        var elevationList = lotLine.Attributes.ElevationResult.Value as List<EdgeElevation>;
                        if (elevationList != null)
                        {
                            edgeElevations = elevationList;
                        }
                        else
                        {
                            // Fallback to IEnumerable<EdgeElevation> (before JSON deserialization)
                            var elevationEnumerable = lotLine.Attributes.ElevationResult.Value as IEnumerable<EdgeElevation>;
                            if (elevationEnumerable != null)
                            {
                                edgeElevations = elevationEnumerable.ToList();
                            }
                        }

                        if (edgeElevations != null && edgeElevations.Any())
                        {
                            ActionResultType calculatedStatus = CalculateParentStatusFromEdgeElevations(edgeElevations);
                            if (lotLine.Attributes.ElevationResult.ActionResultType != calculatedStatus)
                            {
                                lotLine.Attributes.ElevationResult.ActionResultType = calculatedStatus;
                            }
                        }
                    }
                    // ExtendResult contains extension data
                    if (lotLine.Attributes.ExtendResult != null)
                    {
                        List<EdgeExtension> edgeExtensions = null;

                        // Try List<EdgeExtension> first (after JSON deserialization)
                        var extendList = lotLine.Attributes.ExtendResult.Value as List<EdgeExtension>;
                        if (extendList != null)
                        {
                            edgeExtensions = extendList;
                        }
                        else
                        {
                            // Fallback to IEnumerable<EdgeExtension> (before JSON deserialization)
                            var extendEnumerable = lotLine.Attributes.ExtendResult.Value as IEnumerable<EdgeExtension>;
                            if (extendEnumerable != null)
                            {
                                edgeExtensions = extendEnumerable.ToList();
                            }
                        }

                        if (edgeExtensions != null && edgeExtensions.Any())
                        {
                            ActionResultType calculatedStatus = CalculateParentStatusFromEdgeExtensions(edgeExtensions);
                            if (lotLine.Attributes.ExtendResult.ActionResultType != calculatedStatus)
                            {
                                lotLine.Attributes.ExtendResult.ActionResultType = calculatedStatus;
                            }
                        }
                    }
                }
            }

            _logger.LogOperation("RemoveProcessAttributesWithoutFlagIdFromDictionary.Complete",
                $"Removed {totalRemoved} process attributes, {removedNodesValueCount} nodes from Value list, and {removedOverlapsValueCount} overlaps from Value list without flagid",
                new Dictionary<string, object>
                {
                    ["TotalRemoved"] = totalRemoved,
                    ["NodesValueRemoved"] = removedNodesValueCount,
                    ["OverlapsValueRemoved"] = removedOverlapsValueCount
                });
        }

        /// <summary>
        /// Removes invalid items without FlagHandleId from OperationResult.Value list.
        /// FlagHandleIds that no longer resolve to a database object are cleared first.
        /// </summary>
        private int CleanupOperationResultValueList(OperationResult operationResult, string edgeId)
        {
            if (operationResult == null)
                return 0;

            List<OperationResult> children = null;
            var valueList = operationResult.Value as List<OperationResult>;
            if (valueList != null)
            {
                children = valueList;
            }
            else
            {
                var valueEnumerable = operationResult.Value as IEnumerable<OperationResult>;
                if (valueEnumerable != null)
                {
                    children = valueEnumerable.ToList();
                }
            }

            if (children == null)
                return 0;

            // First, clear invalid FlagHandleIds from items in the Value list (but keep the items!)
            int clearedCount = 0;
            // Only Invalid items with a handle are checked; a handle that no longer resolves to a
            // database object is cleared, but the item is kept for the removal step below.
            foreach (var item in children.Where(item => !string.IsNullOrEmpty(item.FlagHandleId) && item.ActionResultType == ActionResultType.Invalid))
            {
                if (!ObjectHelpers.TryGetObjectIdFromHandle(item.FlagHandleId, out var objectId, null, null, null))
                {
                    string oldFlagId = item.FlagHandleId;
                    item.FlagHandleId = string.Empty;
                    clearedCount++;
                    _logger.LogOperation(
                        "RemoveProcessAttributesWithoutFlagId.CleanupValueList.ClearInvalidFlagId",
                        "Cleared invalid FlagHandleId that doesn't exist in database",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeId,
                            ["ProcessType"] = operationResult.ProcessType.ToString(),
                            ["OldFlagHandleId"] = oldFlagId
                        });
                }
            }

            // Now remove only items that have NO FlagHandleId AND are Invalid
            var itemsToRemove = children.Where(item =>
                string.IsNullOrEmpty(item.FlagHandleId) &&
                item.ActionResultType == ActionResultType.Invalid &&
                !(item.Value is global::Dtos.OverlapSegmentDto)
            ).ToList();

            if (itemsToRemove.Any())
            {
                _logger.LogOperation(
                    "RemoveProcessAttributesWithoutFlagId.CleanupValueList",
                    $"Removing {itemsToRemove.Count} Invalid items without FlagHandleId from {operationResult.ProcessType} Value list on edge {edgeId} (cleared {clearedCount} invalid FlagHandleIds)",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeId,
                        ["ProcessType"] = operationResult.ProcessType.ToString(),
                        ["ItemsToRemove"] = itemsToRemove.Count,
                        ["InvalidFlagIdsCleared"] = clearedCount,
                        ["TotalItemsBefore"] = children.Count
                    });

                foreach (var item in itemsToRemove)
                {
                    children.Remove(item);
                }

                // Update the Value list with remaining items and sync status
                operationResult.Value = children;
                // An empty list resets the parent to None rather than deriving a status from
                // nothing.
                operationResult.ActionResultType = children.Count == 0 ? ActionResultType.None : CalculateParentStatusFromChildren(children);

                // The count reports removed items only; cleared handles are not counted.
                return itemsToRemove.Count; // Return count of items removed, not invalid FlagHandleIds cleared
            }

            return 0; // No items removed
        }

        /// <summary>
        /// Calculates the parent OperationResult's ActionResultType from its child items.
        /// Invalid takes precedence, otherwise the most common status wins.
        /// </summary>
        private ActionResultType CalculateParentStatusFromChildren(List<OperationResult> children)
        {
            if (children == null || !children.Any())
                return ActionResultType.None;

            // A single Invalid child makes the parent Invalid. Otherwise the most frequent status
            // wins, and ties go to whichever group GroupBy produced first.
            if (children.Any(c => c.ActionResultType == ActionResultType.Invalid))
                return ActionResultType.Invalid;

            var statusCounts = children
                .GroupBy(c => c.ActionResultType)
                .ToDictionary(g => g.Key, g => g.Count());

            if (!statusCounts.Any())
                return ActionResultType.None;

            // Example: children None, Valid, Valid give Valid.
            return statusCounts.OrderByDescending(kvp => kvp.Value).First().Key;
        }

        private ActionResultType CalculateParentStatusFromEdgeElevations(List<EdgeElevation> children)
        {
            if (children == null || !children.Any())
                return ActionResultType.None;

            if (children.Any(c => c.ActionResultType == ActionResultType.Invalid))
                return ActionResultType.Invalid;

            var statusCounts = children
                .GroupBy(c => c.ActionResultType)
                .ToDictionary(g => g.Key, g => g.Count());

            if (!statusCounts.Any())
                return ActionResultType.None;

            return statusCounts.OrderByDescending(kvp => kvp.Value).First().Key;
        }

        private ActionResultType CalculateParentStatusFromEdgeExtensions(List<EdgeExtension> children)
        {
            if (children == null || !children.Any())
                return ActionResultType.None;

            if (children.Any(c => c.ActionResultType == ActionResultType.Invalid))
                return ActionResultType.Invalid;

            var statusCounts = children
                .GroupBy(c => c.ActionResultType)
                .ToDictionary(g => g.Key, g => g.Count());

            if (!statusCounts.Any())
                return ActionResultType.None;

            return statusCounts.OrderByDescending(kvp => kvp.Value).First().Key;
        }

        /// <summary>
        /// Removes lot lines that run entirely along the limit of grade and cuts back lot lines that only partly follow it,
        /// so later matching works from lot lines that no longer duplicate the limit.
        /// </summary>
        /// <param name="blockLotElements">The prepared lot lines, edited in place; survivors are re-collected when lot lines are removed.</param>
        protected void TrimLotLinesOffLimitOfGrade(ref BlockLotElements blockLotElements)
        {
            var lotLineCollection = blockLotElements?.LotLines?.Item1;
            if (lotLineCollection == null || lotLineCollection.Count == 0)
            {
                return;
            }

            // With no limit-of-grade edges, nothing can be trimmed.
            var limitRings = SnapshotLimitOfGradeRings(blockLotElements);
            if (limitRings.Count == 0)
            {
                return;
            }

            // Plan distance, in drawing units, within which a lot line counts as running along the
            // limit of grade; trims shorter than 100 times this value (0.1 here) are refused by
            // TryTrimEdgeToSpan.
            double tolerance = 0.001;
            var survivors = new List<GeometryWrapperBase>(lotLineCollection.Count);
            var removed = new List<GeometryWrapperBase>();
            var removedPositions = new List<Point3dWrapper>();
            var trimmedHandles = new List<string>();
            var removedHandles = new List<string>();
            int interiorDuplicatesKept = 0;

            foreach (var geometry in lotLineCollection)
            {
                // Geometry that is not an edge has no node chain to compare, so it passes through
                // unchanged.
                if (!(geometry is EdgeWrapperBase lotLine))
                {
                    survivors.Add(geometry);
                    continue;
                }

                var springPoints = ToPlanPoints(lotLine);
                double springLength = LotLineBoundaryOverlapMath.ChainLength(springPoints);
                // A zero-length chain (fewer than two positioned nodes, or coincident nodes)
                // cannot be measured against the limit, so it is kept as is.
                if (springLength <= 0d)
                {
                    survivors.Add(geometry);
                    continue;
                }

                var coveredSpans = new List<LotLineBoundaryOverlapMath.Span>();
                foreach ((List<LotLineBoundaryOverlapMath.PlanPoint> limitRing, bool limitIsClosed) in limitRings)
                {
                    coveredSpans.AddRange(LotLineBoundaryOverlapMath.OnBoundarySpans(
                        springPoints, limitRing, limitIsClosed, tolerance));
                }

                // Spans from several rings may overlap, so they are merged before summing.
                // Otherwise shared stretches would be counted twice.
                coveredSpans = LotLineBoundaryOverlapMath.MergeSpans(coveredSpans, tolerance);
                if (coveredSpans.Count == 0)
                {
                    survivors.Add(geometry);
                    continue;
                }

                double coveredLength = coveredSpans.Sum(span => span.Length);
                // Example: handle AB with 4 of 10 units covered at 0 to 4 is described as
                // "AB=0.4[0-4]".
                string spanDescription = lotLine.HandleId + "="
                    + (coveredLength / springLength).ToString("0.###") + "["
                    + string.Join(",", coveredSpans.Select(span => span.Start.ToString("0.##") + "-" + span.End.ToString("0.##")))
                    + "]";

                // No kept span means the whole length lies on the limit of grade, so the lot line
                // is dropped instead of trimmed.
                var keptSpans = LotLineBoundaryOverlapMath.ComplementSpans(coveredSpans, springLength, tolerance);
                if (keptSpans.Count == 0)
                {
                    removed.Add(geometry);
                    removedHandles.Add(spanDescription);
                    continue;
                }

                survivors.Add(geometry);
                interiorDuplicatesKept += keptSpans.Count - 1;

                // Only the outer extent of the kept spans survives, so covered stretches between
                // two kept spans stay in the line. Example: on a 10-unit line with kept spans 0-3
                // and 6-10, the survivor is 0-10, the line is left whole, and one interior
                // duplicate is counted.
                var survivor = new LotLineBoundaryOverlapMath.Span(keptSpans[0].Start, keptSpans[keptSpans.Count - 1].End);
                // A survivor that still reaches both ends within tolerance needs no cut, so the
                // edge keeps its geometry untouched.
                if (survivor.Start <= tolerance && survivor.End >= springLength - tolerance)
                {
                    continue;
                }

                // Positions of the nodes cut away are collected so that endpoints of trimmed and
                // removed lines can be indexed together below.
                if (TryTrimEdgeToSpan(lotLine, survivor, tolerance, out var dropped))
                {
                    removedPositions.AddRange(dropped);
                    trimmedHandles.Add(spanDescription);
                }
                else
                {
                    _logger.LogMessage($"TrimLotLinesOffLimitOfGrade: lot line {lotLine.HandleId} runs along the limit of grade "
                        + $"for {coveredLength:F3} of {springLength:F3} but could not be cut back; it stays whole.",
                        LogLevel.Info);
                }
            }

            // Nothing changed, so the collection and the log stay untouched.
            if (removed.Count == 0 && trimmedHandles.Count == 0)
            {
                return;
            }

            var removedPositionIndex = FullyEnclosedEndpointIndex.CaptureRemoved(removed, removedPositions);

            // The lot line collection is rebuilt only when a line was removed; trimmed lines were
            // already edited in place.
            if (removed.Count > 0)
            {
                var rebuilt = blockLotElements.LotLines.Value;
                rebuilt.SetGeometry(survivors);
                blockLotElements.LotLines = rebuilt;
            }

            _logger.LogOperation("TrimLotLinesOffLimitOfGrade",
                "Took the stretches duplicating the limit of grade out of the lot lines before any consumer saw them",
                new Dictionary<string, object>
                {
                    ["RemovedCount"] = removed.Count,
                    ["TrimmedCount"] = trimmedHandles.Count,
                    ["RemainingCount"] = survivors.Count,
                    ["PlanTolerance"] = tolerance,
                    ["MinimumRun"] = 100d * tolerance,
                    ["RemovedHandles"] = string.Join(",", removedHandles),
                    ["TrimmedHandles"] = string.Join(",", trimmedHandles),
                    ["InteriorDuplicatesKept"] = interiorDuplicatesKept,
                    ["DuplicateEndpointsIndexed"] = removedPositionIndex.Count
                });
        }

        /// <summary>
        /// The limit-of-grade edges as plan point rings, each with a flag telling whether it is closed.
        /// </summary>
        private static List<(List<LotLineBoundaryOverlapMath.PlanPoint> Points, bool IsClosed)> SnapshotLimitOfGradeRings(BlockLotElements blockLotElements)
        {
            var rings = new List<(List<LotLineBoundaryOverlapMath.PlanPoint>, bool)>();
            var limitEdges = BoundaryLayer3DProfile.LimitOfGrade.GetEdges(blockLotElements)?
                .OfType<EdgeWrapperBase>().ToList();
            if (limitEdges == null)
            {
                return rings;
            }

            foreach (var edge in limitEdges)
            {
                var points = ToPlanPoints(edge);
                // A single point cannot form a boundary segment, so it is skipped.
                if (points.Count >= 2)
                {
                    // Only closed polyline edges are treated as rings that wrap from the last
                    // point back to the first; every other edge is an open chain.
                    rings.Add((points, edge is PolyEdgeWrapperClosed));
                }
            }
            return rings;
        }

        /// <summary>
        /// Rebuilds the lot line's node list - and, where it has sub-segments, those too - so it covers only the surviving span.
        /// Returns false when the edge cannot be cut back consistently.
        /// </summary>
        private static bool TryTrimEdgeToSpan(EdgeWrapperBase edge, LotLineBoundaryOverlapMath.Span survivor, double tolerance, out List<Point3dWrapper> droppedPositions)
        {
            droppedPositions = new List<Point3dWrapper>();
            var nodes = edge?.Nodes;
            if (nodes == null || nodes.Count < 2)
            {
                return false;
            }
            // Survivors shorter than 100 times the tolerance are not worth a cut; the caller keeps
            // the line whole and logs it.
            if (survivor.Length < 100d * tolerance)
            {
                return false;
            }

            var nodeDistances = new double[nodes.Count];
            // nodeDistances[i] is the running plan length up to node i, with Z ignored. Example:
            // nodes (0,0), (3,4), (3,10) give 0, 5, 11.
            for (int i = 1; i < nodes.Count; i++)
            {
                var previousPosition = nodes[i - 1]?.OriginalPosition;
                var nodePosition = nodes[i]?.OriginalPosition;
                // A node without a position breaks the distance chain, so the trim is abandoned
                // and the line stays whole.
                if (previousPosition == null || nodePosition == null)
                {
                    return false;
                }
                double dx = nodePosition.X - previousPosition.X;
                double dy = nodePosition.Y - previousPosition.Y;
                nodeDistances[i] = nodeDistances[i - 1] + System.Math.Sqrt(dx * dx + dy * dy);
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                // Nodes outside the survivor by more than the tolerance are reported as dropped.
                // Nodes inside it are kept, even when they sit exactly on the trim point.
                if (nodeDistances[i] < survivor.Start - tolerance || nodeDistances[i] > survivor.End + tolerance)
                {
                    droppedPositions.Add(nodes[i].OriginalPosition);
                }
            }

            if (edge is IPolySubEdgeContainer polyEdge)
            {
                // The sub-segments only line up one-to-one with the node list when the run is placed as-is; a densified elevation run interleaves its own nodes between them, and re-matching would mean guessing.
                if (polyEdge.HasDenseFeatureLineNodes || polyEdge.SubEdgeWrappers == null
                    || polyEdge.SubEdgeWrappers.Count != nodes.Count - 1)
                {
                    return false;
                }

                var survivingSubSegments = new List<EdgeWrapperBase>();
                for (int i = 0; i < polyEdge.SubEdgeWrappers.Count; i++)
                {
                    var subSegment = polyEdge.SubEdgeWrappers[i];
                    if (subSegment == null)
                    {
                        continue;
                    }
                    double subStart = nodeDistances[i];
                    double subEnd = nodeDistances[i + 1];
                    // The sub-segment lies wholly outside the survivor, apart from a touch within
                    // tolerance, so it is dropped.
                    if (subEnd <= survivor.Start + tolerance || subStart >= survivor.End - tolerance)
                    {
                        continue;
                    }
                    // Sub-segments wholly inside are reused as is; those that straddle a trim
                    // point are replaced by a new straight segment between the resolved cut nodes.
                    if (subStart >= survivor.Start - tolerance && subEnd <= survivor.End + tolerance)
                    {
                        survivingSubSegments.Add(subSegment);
                    }
                    else
                    {
                        var trimmedStartNode = ResolveNodeAtDistance(nodes, nodeDistances, System.Math.Max(subStart, survivor.Start), tolerance);
                        var trimmedEndNode = ResolveNodeAtDistance(nodes, nodeDistances, System.Math.Min(subEnd, survivor.End), tolerance);
                        if (trimmedStartNode == null || trimmedEndNode == null)
                        {
                            return false;
                        }
                        survivingSubSegments.Add(new LineEdgeWrapper(
                            trimmedStartNode, trimmedEndNode, edge.ObjectId, edge.LayerName, edge.JsonLayerName, edge.CodeName));
                    }
                }

                // When nothing survives, the edge would have no geometry, so it is reported as not
                // trimmable.
                if (survivingSubSegments.Count == 0)
                {
                    return false;
                }
                // The sub-segment list is cleared first so AddSubSegments rebuilds it from the survivors only.
                polyEdge.SubEdgeWrappers = new List<EdgeWrapperBase>();
                polyEdge.AddSubSegments(survivingSubSegments);
                // The node list is derived from the sub-segments, so its cache is invalidated
                // before the start and end nodes are read back.
                edge.InvalidateNodeCache();
                edge.StartNode = survivingSubSegments[0].StartNode;
                edge.EndNode = survivingSubSegments[survivingSubSegments.Count - 1].EndNode;
            }
            else
            {
                var startNode = ResolveNodeAtDistance(nodes, nodeDistances, survivor.Start, tolerance);
                var endNode = ResolveNodeAtDistance(nodes, nodeDistances, survivor.End, tolerance);
                if (startNode == null || endNode == null)
                {
                    return false;
                }
                edge.StartNode = startNode;
                edge.EndNode = endNode;
                // A plain edge is reduced to a two-node line between the cut points, and any
                // interior vertices are lost. This matches a straight edge, which has only the two
                // nodes.
                edge.Nodes = new List<NodeWrapper> { startNode, endNode };
            }

            edge.StartPoint = edge.StartNode?.OriginalPosition;
            edge.EndPoint = edge.EndNode?.OriginalPosition;

            var trimmedPositions = new List<Point3dWrapper>();
            foreach (var node in edge.Nodes)
            {
                if (node?.OriginalPosition != null)
                {
                    trimmedPositions.Add(node.OriginalPosition);
                }
            }
            // Fewer than two positioned nodes cannot form geometry, so the edge is left as is and
            // false is returned. The node and sub-segment changes made above are not rolled back.
            if (trimmedPositions.Count < 2)
            {
                return false;
            }
            edge.ApplyTrimmedGeometry(trimmedPositions);
            return true;
        }

        /// <summary>
        /// Returns an existing node at the distance when one is within tolerance, otherwise interpolates a new node along the chain.
        /// </summary>
        private static NodeWrapper ResolveNodeAtDistance(List<NodeWrapper> nodes, double[] distances, double at, double tolerance)
        {
            // An existing node within tolerance is reused first, so trims at a vertex share that
            // vertex instead of creating a near-duplicate.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (System.Math.Abs(distances[i] - at) <= tolerance)
                {
                    return nodes[i];
                }
            }
            for (int i = 0; i + 1 < nodes.Count; i++)
            {
                double segmentStart = distances[i];
                double segmentEnd = distances[i + 1];
                // Zero-length segments are skipped to avoid dividing by zero when computing the
                // ratio.
                if (segmentEnd <= segmentStart || at < segmentStart || at > segmentEnd)
                {
                    continue;
                }
                // Linear interpolation, with Z carried along. Example: at distance 7 on a segment
                // spanning 5 to 11, the ratio is 2/6, about 0.333 of the way from the first node
                // to the second.
                double ratio = (at - segmentStart) / (segmentEnd - segmentStart);
                var fromPosition = nodes[i].OriginalPosition;
                var toPosition = nodes[i + 1].OriginalPosition;
                return new NodeWrapper(new Point3dWrapper(
                    fromPosition.X + (toPosition.X - fromPosition.X) * ratio,
                    fromPosition.Y + (toPosition.Y - fromPosition.Y) * ratio,
                    fromPosition.Z + (toPosition.Z - fromPosition.Z) * ratio));
            }
            // A distance beyond the chain returns null, which makes the caller abandon the trim.
            return null;
        }

        private static List<LotLineBoundaryOverlapMath.PlanPoint> ToPlanPoints(EdgeWrapperBase edge)
        {
            var points = new List<LotLineBoundaryOverlapMath.PlanPoint>();
            var nodes = edge?.Nodes;
            if (nodes == null)
            {
                return points;
            }
            foreach (var node in nodes)
            {
                var position = node?.OriginalPosition;
                if (position != null)
                {
                    points.Add(new LotLineBoundaryOverlapMath.PlanPoint(position.X, position.Y));
                }
            }
            return points;
        }

        /// <summary>
        /// Checks the lot lines against the elements of every other layer and lets
        /// <c>CrossLayerOverlapErrorHandler</c> flag lot lines that duplicate geometry on another layer.
        /// Failures are logged and do not stop the run.
        /// </summary>
        protected void HighlightCrossLayerLotLineOverlaps(ref BlockLotElements blockLotElements, bool displayFlags)
        {
            var primaryEdges = (blockLotElements?.LotLines)?.Item1;
            if (primaryEdges == null || primaryEdges.Count == 0)
            {
                return;
            }

            var secondaryEdges = new List<GeometryWrapperBase>();
            foreach (var layerEntry in blockLotElements.GetAllLayerElements())
            {
                // Lot lines are compared only against other layers; overlaps within the lot line
                // layer are not part of this pass.
                if (string.Equals(layerEntry.Key, LayerManager.LOTLINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var layerEdges = layerEntry.Value?.Item1;
                if (layerEdges != null && layerEdges.Count > 0)
                {
                    secondaryEdges.AddRange(layerEdges);
                }
            }
            if (secondaryEdges.Count == 0)
            {
                return;
            }

            try
            {
                var layerManager = new EVMENIX.Civil3D.Common.Managers.LayerManager(_document?.Database, _document?.Editor);
                var handler = new CrossLayerOverlapErrorHandler(_document?.Editor, layerManager, _labelManager,
                    primaryEdges, secondaryEdges, displayFlags);
                if (!handler.CanRun())
                {
                    return;
                }
                handler.Execute();
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesWorkBase.HighlightCrossLayerLotLineOverlaps",
                    "Cross-layer lot-line overlap pass failed",
                    ex,
                    new Dictionary<string, object> { ["DocumentName"] = _document?.Name });
            }
        }

        /// <summary>
        /// Resets the Overlaps <see cref="OperationResult"/> and clears the overlap-segment collection on every lot line,
        /// so the overlap check recomputes each run against the current canvas rather than carrying
        /// results forward from a previous run.
        /// </summary>
        protected void ResetOverlapAttributesAndOperations(List<GeometryWrapperBase> lotLines)
        {
            if (lotLines == null)
            {
                return;
            }

            _logger.LogOperation("ResetOverlapAttributesAndOperations", "Resetting overlap attributes and operations before the overlap check");

            foreach (var lotLine in lotLines.OfType<EdgeWrapperBase>())
            {
                if (lotLine?.Attributes != null)
                {
                    // A fresh result replaces the old one, so an overlap status from a previous
                    // run cannot carry forward.
                    lotLine.Attributes.OverlapResult = new OperationResult(ProcessType.Overlaps);
                }
                if (lotLine != null)
                {
                    if (lotLine.OverlappingSegments != null)
                    {
                        lotLine.OverlappingSegments.Clear();
                    }
                    else
                    {
                        lotLine.OverlappingSegments = new List<global::Dtos.OverlapSegmentDto>();
                    }
                }
            }
        }

    }
}
