/*
 * Links a WebView2 layer-selection page to the grading commands. OnLoaded first restores tolerance
 * values from the drawing's JSON file into DocumentManager, then publishes layer, surface, site
 * and corridor lists, project details, line-work type and ordered process types to script as host
 * objects. OnSave takes the object the page sends back and parses it into layer selections and
 * settings. It pushes tolerances, project details and surface handles into whichever command
 * object is set, builds the LayerTableModel, runs the subclass's 2D or 3D workflow and removes the
 * host objects. Derived classes supply the workflows and set _gradingFeatureLinesWorkBase or
 * _baseGradingCheckCommand, which pick the branch in most helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels.Base
{
    public abstract class BaseLayerNameReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared singleton logger instance; the static Debug calls in LoadSitesFromCivil3D go
        /// through the same logger class.
        /// </summary>
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Holds the final per-key layer models that GetSelectedLayers hands out; both constructors
        /// create it, so code here dereferences it without a null check.
        /// </summary>
        protected LayerTableModel _selectedLayers;
        protected List<LayerModel> _layers;
        protected List<LayerModel> _surfaceLayers;
        protected List<LayerModel> _corridorFeatureLineLayers;
        protected List<LayerModel> _existingBlockReferenceLayers;
        protected List<SiteModel> _sites;
        protected GradingFeatureLinesWorkBase _gradingFeatureLinesWorkBase;
        protected EVMENIX.Civil3D.Common.Commands.Base.BaseGradingCheckCommand _baseGradingCheckCommand;
        /// <summary>
        /// Raw selection map from the page, keyed by layer JSON name, with each value a list of
        /// layer names. Lists can contain empty strings from the blank dropdown entry, which
        /// ProcessLayerSelections filters out.
        /// </summary>
        protected Dictionary<string, List<string>> _selectedLayersFromReact = new();
        protected bool _autoTrimOverhangingLotlines;
        /// <summary>
        /// This initializer skips the setter's clamp, but 1.2 already lies inside the 0 to 1.5
        /// range that TrimTolerance enforces.
        /// </summary>
        protected double _trimTolerance = 1.2; // Default trim tolerance
        protected bool _resetMetadata;

        public Dictionary<string, List<string>> SelectedLayersFromReact
        {
            get => _selectedLayersFromReact;
            set { _selectedLayersFromReact = value; OnPropertyChanged(nameof(SelectedLayersFromReact)); }
        }

        public LayerTableModel SelectedLayers
        {
            get => _selectedLayers;
            set { _selectedLayers = value; OnPropertyChanged(nameof(SelectedLayers)); }
        }

        public List<LayerModel> Layers
        {
            get => _layers;
            set { _layers = value; OnPropertyChanged(nameof(Layers)); }
        }

        public List<LayerModel> SurfaceLayers
        {
            get => _surfaceLayers;
            set { _surfaceLayers = value; OnPropertyChanged(nameof(SurfaceLayers)); }
        }

        public List<LayerModel> CorridorFeatureLineLayers
        {
            get => _corridorFeatureLineLayers;
            set { _corridorFeatureLineLayers = value; OnPropertyChanged(nameof(CorridorFeatureLineLayers)); }
        }

        public List<LayerModel> ExistingBlockReferenceLayers
        {
            get => _existingBlockReferenceLayers;
            set { _existingBlockReferenceLayers = value; OnPropertyChanged(nameof(ExistingBlockReferenceLayers)); }
        }

        public List<SiteModel> Sites
        {
            get => _sites;
            set { _sites = value; OnPropertyChanged(nameof(Sites)); }
        }

        public SiteModel SelectedSite { get; set; }

        [Obsolete("AutoTrimOverhangingLotlines is deprecated")]
        public bool AutoTrimOverhangingLotlines
        {
            get => _autoTrimOverhangingLotlines;
            set { _autoTrimOverhangingLotlines = value; OnPropertyChanged(nameof(AutoTrimOverhangingLotlines)); }
        }

        [Obsolete("TrimTolerance is deprecated")]
        public double TrimTolerance
        {
            get => _trimTolerance;
            set
            {
                // Constrain value between 0 and 1.5
                _trimTolerance = Math.Max(0.0, Math.Min(1.5, value)); OnPropertyChanged(nameof(TrimTolerance));
            }
        }

        /// <summary>
        /// Supplied by each subclass; it sets the "lineWorkType" value shown to the page and picks
        /// Process2DWorkflow or Process3DWorkflow in OnSave.
        /// </summary>
        protected abstract bool _isLineWork2D { get; }

        public bool Reset
        {
            get => _resetMetadata;
            set
            {
                _resetMetadata = value;
                OnPropertyChanged(nameof(Reset));
            }
        }

        // Parameterless constructor for partial initialization (e.g., loading sites early)
        protected BaseLayerNameReviewViewModel()
        {
            // With every list starting empty, _canExecute is false, so OnLoaded and OnSave return
            // at once until a subclass fills _layers or _surfaceLayers.
            _selectedLayers = new LayerTableModel();
            _layers = new List<LayerModel>();
            _surfaceLayers = new List<LayerModel>();
            _corridorFeatureLineLayers = new List<LayerModel>();
            _existingBlockReferenceLayers = new List<LayerModel>();
            _sites = new List<SiteModel>();
        }

        protected BaseLayerNameReviewViewModel(List<LayerModel> layers, List<LayerModel> surfaces, List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers, List<SiteModel> sites)
        {
            _selectedLayers = new LayerTableModel();
            // Null arguments become empty lists, so later Select and Any calls on these fields
            // work without further null handling.
            _layers = layers ?? new List<LayerModel>();
            _surfaceLayers = surfaces ?? new List<LayerModel>();
            _corridorFeatureLineLayers = corridorFeatureLineLayers ?? new List<LayerModel>();
            _existingBlockReferenceLayers = existingBlockReferencesLayers ?? new List<LayerModel>();
            _sites = sites ?? new List<SiteModel>();
        }

        public override void OnLoaded(WebView2 webView)
        {
            // Without any drawing or surface layers there is nothing to review, so nothing is
            // published to the page.
            if (!_canExecute) return;

            try
            {
                // CRITICAL: Restore metadata values from JSON to DocumentManager FIRST
                // This ensures the UI displays stored values (tolerance, length limits) when reopening
                RestoreDocumentManagerFromExistingJson();

                // Convert layer models to strings with empty strings at the beginning
                var layerStrings = _layers?.Select(l => l.Value).ToList() ?? new List<string>();
                // The leading blank lets each dropdown start with no choice; blank picks are
                // dropped again in ProcessLayerSelections.
                layerStrings.Insert(0, ""); // Insert empty string at the beginning

                var surfaceStrings = _surfaceLayers?.Select(l => l.Value).ToList() ?? new List<string>();
                surfaceStrings.Insert(0, ""); // Insert empty string at the beginning

                // Sites are read fresh from the drawing instead of from _sites;
                // LoadSitesFromCivil3D returns an empty list rather than null on failure, so
                // Insert is safe to call.
                var sitesStrings = LoadSitesFromCivil3D().Select(s => s.Name).ToList();
                sitesStrings.Insert(0, ""); // Insert empty string at the beginning

                var corridorFeatureLinesStrings = _corridorFeatureLineLayers?.Select(l => l.Value).ToList() ?? new List<string>();
                corridorFeatureLinesStrings.Insert(0, ""); // Insert empty string at the beginning

                // Get project name - use existing project name if available, otherwise use file name
                string projectName = !string.IsNullOrEmpty(_gradingFeatureLinesWorkBase?.ProjectName)
                    ? _gradingFeatureLinesWorkBase.ProjectName
                    : System.IO.Path.GetFileNameWithoutExtension(DocumentManager.ActiveDocument.Name);

                // Check for existing PersistentFileId before retrieving
                bool persistentFileIdExistedBefore = !string.IsNullOrEmpty(PersistentFileIdService.GetPersistentFileId(DocumentManager.ActiveDocument));

                // Ensure persistent file ID exists
                string persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(DocumentManager.ActiveDocument);

                // Inject layer names and sites into the web view
                var projectLayers = new ProjectLayers(layerStrings, surfaceStrings, sitesStrings, corridorFeatureLinesStrings, projectName, persistentFileId, persistentFileIdExistedBefore, DocumentManager.MaxIssueLengthToFlag, DocumentManager.MinIssueLengthToFlag, DocumentManager.MaxOverlapTolerance);
                // The object goes to script as JSON text, so the page must parse it. Its tolerance
                // values are the DocumentManager values just restored from the file.
                string layersJson = JsonConvert.SerializeObject(projectLayers);
                webView.CoreWebView2.AddHostObjectToScript("layers", layersJson);

                // Inject WebSocket URL for progress updates
                webView.CoreWebView2.AddHostObjectToScript("webSocketUrl", WebSocketServerManager.ListenerUrl);

                // Inject LineWorkType for 2D/3D UI gating
                bool is2D = _isLineWork2D;
                // Sent as the literal string "2D" or "3D" rather than a boolean.
                webView.CoreWebView2.AddHostObjectToScript("lineWorkType", is2D ? "2D" : "3D");

                // Determine which ProcessTypes are available based on the command type
                ProcessType[] availableProcessTypes = null;

                // The check command wins here when set. When only the work base is present, the
                // page gets just the FeatureLines check.
                if (_baseGradingCheckCommand != null)
                {
                    // For BaseGradingCheckCommand (GradingCheck, SurfaceDTM, ProfilesCorridorsQaQc)
                    availableProcessTypes = _baseGradingCheckCommand.ProcessTypes;
                }
                else if (_gradingFeatureLinesWorkBase != null)
                {
                    // For GradingFeatureLinesWorkBase (Work command) - only FeatureLines check available
                    availableProcessTypes = new[] { ProcessType.FeatureLines };
                }

                // When neither command object is set, no "processTypes" host object is added at
                // all.
                if (availableProcessTypes != null)
                {
                    // Use ProcessTypeHelper to get checks in execution order for UI
                    var orderedCheckProcessTypes = ProcessTypeHelper.GetCheckProcessTypesInOrder(availableProcessTypes);

                    // Serialize ProcessTypes as array of integers (enum values)
                    string processTypesJson = JsonConvert.SerializeObject(orderedCheckProcessTypes.Select(pt => (int)pt).ToArray());
                    // The page receives execution-ordered integer enum values, for example
                    // "[1,3]", rather than names.
                    webView.CoreWebView2.AddHostObjectToScript("processTypes", processTypesJson);
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown so the caller that opened the view still sees the failure.
                _logger.LogError("OnLoaded.Error", "Failed to initialize WebView2", ex);
                throw;
            }
        }

        public override void OnSave(object obj, ViewModelBase viewModel = null, WebView2 webView = null)
        {
            // A null payload or an empty layer set makes saving a no-op: no workflow runs and the
            // host objects stay registered.
            if (obj == null || !_canExecute) return;

            try
            {
                // Process layer configuration and selection
                ProcessLayerConfiguration(obj);
                // Order matters: ProcessLayerConfiguration fills _selectedLayersFromReact and the
                // tolerance settings that ProcessLayerSelections and the workflows then read.
                ProcessLayerSelections();

                // Execute the appropriate workflow
                if (_isLineWork2D)
                    Process2DWorkflow();
                else
                    Process3DWorkflow();

                // Clean up WebView2
                CleanupWebView(webView);
            }
            catch (Exception ex)
            {
                // Logged and rethrown. CleanupWebView is skipped on this path.
                _logger.LogError("OnSave.Error", "Failed to save layer selections", ex);
                throw;
            }
        }

        // Abstract methods that derived classes must implement
        protected abstract void Process2DWorkflow();
        protected abstract void Process3DWorkflow();
        /// <summary>
        /// Part of the contract with subclasses; nothing in this class calls it.
        /// </summary>
        public abstract System.Threading.Tasks.Task ExecuteCommandAsync();
        protected abstract string GetWorkflowDescription();

        // Common methods used by all derived classes
        protected List<SiteModel> LoadSitesFromCivil3D()
        {
            try
            {
                var siteManager = new SiteManager();
                var sites = new List<SiteModel>();

                // Names are read only when the manager reports at least one site id; otherwise the
                // list stays empty.
                if (siteManager.SiteIds != null && siteManager.SiteIds.Any())
                {
                    sites = siteManager.SiteNames.Select(name => new SiteModel(name)).ToList();
                }

                GradingFeatureLinesLogger.Debug($"\nLoaded {sites.Count} site(s) from Civil 3D.");
                return sites;
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level and swallowed, so OnLoaded still shows a
                // site dropdown holding only the blank entry.
                GradingFeatureLinesLogger.Debug($"\nError loading sites: {ex.Message}");
                return new List<SiteModel>();
            }
        }

        /// <summary>
        /// Reads existing JSON file (if present) and restores DocumentManager static metadata properties.
        /// This ensures UI shows stored values even if no prior React "save" occurred this session.
        /// </summary>
        protected virtual void RestoreDocumentManagerFromExistingJson()
        {
            try
            {
                var fileOps = new GradingFeatureLineFilesOperations(DocumentManager.ActiveDocument);
                var data = fileOps.ReadFromJson();
                // A missing file or missing Metadata leaves the current DocumentManager values
                // untouched.
                if (data?.Metadata == null) return;

                // MaxIssueLengthToFlag
                if (data.Metadata.TryGetValue("MaxIssueLengthToFlag", out var maxLenObj))
                {
                    DocumentManager.MaxIssueLengthToFlag = Convert.ToDouble(maxLenObj);
                }

                // MinIssueLengthToFlag
                if (data.Metadata.TryGetValue("MinIssueLengthToFlag", out var minLenObj))
                {
                    DocumentManager.MinIssueLengthToFlag = Convert.ToDouble(minLenObj);
                }

                // MaxOverlapTolerance
                if (data.Metadata.TryGetValue("MaxOverlapTolerance", out var tolObj))
                {
                    DocumentManager.MaxOverlapTolerance = Convert.ToDouble(tolObj);
                }
            }
            catch (System.IO.IOException ioEx)
            {
                // Only these four exception types are swallowed. Any other exception propagates to
                // OnLoaded, which logs it and rethrows.
                _logger.LogError("RestoreDocumentManagerFromExistingJson", "Failed to restore metadata from JSON due to an I/O error", ioEx);
            }
            catch (Newtonsoft.Json.JsonException jsonEx)
            {
                _logger.LogError("RestoreDocumentManagerFromExistingJson", "Failed to restore metadata from JSON due to invalid JSON content", jsonEx);
            }
            catch (FormatException fmtEx)
            {
                _logger.LogError("RestoreDocumentManagerFromExistingJson", "Failed to restore metadata from JSON due to an invalid numeric format", fmtEx);
            }
            catch (InvalidCastException castEx)
            {
                _logger.LogError("RestoreDocumentManagerFromExistingJson", "Failed to restore metadata from JSON due to an invalid metadata value type", castEx);
            }
        }

        protected virtual void ProcessLayerConfiguration(object obj)
        {
            // Both deserialization attempts below use these settings with ObjectConverter.
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new ObjectConverter());

            // The payload is serialized back to JSON text so it can be read again as a typed
            // LayerConfiguration.
            string jsonString = JsonConvert.SerializeObject(obj);

            // First try to deserialize as LayerConfiguration to get both layers and surface ID
            LayerConfiguration layerConfig = null;
            try
            {
                // If this returns null, the Layers access throws while layerConfig is still null,
                // so the filtered catch falls back to a plain dictionary. Once layerConfig is
                // assigned, any later exception escapes this method and reaches OnSave.
                layerConfig = JsonConvert.DeserializeObject<LayerConfiguration>(jsonString, settings);
                _selectedLayersFromReact = layerConfig.Layers;

                // Store the AutoTrimOverhangingLotlines setting
                AutoTrimOverhangingLotlines = layerConfig.AutoTrimOverhangingLotlines;

                // Store the TrimTolerance setting
                TrimTolerance = layerConfig.TrimTolerance;

                // Store metadata values in LayerTableModel
                _selectedLayers.AutoTrimOverhangingLotlines = layerConfig.AutoTrimOverhangingLotlines;
                // Both values are copied to the LayerTableModel so they travel with the selected
                // layers. The obsolete properties above hold the same settings for this view
                // model.
                _selectedLayers.TrimTolerance = layerConfig.TrimTolerance;

                // Update DocumentManager with overhang settings
                DocumentManager.MaxIssueLengthToFlag = layerConfig.MaxIssueLengthToFlag;
                // These page values replace the ones restored from the JSON file in OnLoaded, and
                // must be set before SetToleranceValuesInFileOperations is called.
                DocumentManager.MinIssueLengthToFlag = layerConfig.MinIssueLengthToFlag;
                DocumentManager.MaxOverlapTolerance = layerConfig.MaxOverlapTolerance;

                // Set tolerance values in file operations before any work operations
                if (_gradingFeatureLinesWorkBase != null)
                {
                    // Only one command object receives the tolerances; the work base is preferred
                    // when both are set.
                    _gradingFeatureLinesWorkBase.SetToleranceValuesInFileOperations();
                }
                else if (_baseGradingCheckCommand != null)
                {
                    _baseGradingCheckCommand.SetToleranceValuesInFileOperations();
                }

                // Process project ID and name
                ProcessProjectInformation(layerConfig);

                // Store the handle ID for later use in work command execution
                if (layerConfig?.PropertyLineSurfaceHandleId != null && layerConfig.PropertyLineSurfaceHandleId.Count > 0)
                {
                    // Handle ids are forwarded only when the list is non-empty. The work base gets
                    // an extra true argument that the check command's overload does not take.
                    if (_gradingFeatureLinesWorkBase != null)
                    {
                        _gradingFeatureLinesWorkBase.SetPropertyLineSurfaceHandleId(layerConfig.PropertyLineSurfaceHandleId, true);
                    }
                    else if (_baseGradingCheckCommand != null)
                    {
                        _baseGradingCheckCommand.SetPropertyLineSurfaceHandleId(layerConfig.PropertyLineSurfaceHandleId);
                    }
                }
            }
            catch when (layerConfig == null)
            {
                // Fallback to old behavior if deserialization as LayerConfiguration fails
                _selectedLayersFromReact = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(jsonString, settings);
            }
        }

        protected virtual void ProcessProjectInformation(LayerConfiguration layerConfig)
        {
            // An empty ProjectId skips everything below, including the project name and the
            // selected surface handle.
            if (!string.IsNullOrEmpty(layerConfig.ProjectId))
            {
                // Store the project ID in the file's Metadata
                PersistentFileIdService.UpdateProjectId(DocumentManager.ActiveDocument, layerConfig.ProjectId);

                // Migrate existing data files to use the project ID
                DataMigrationService.MigrateExistingData(DocumentManager.ActiveDocument, layerConfig.ProjectId);

                // Handle the appropriate work object type
                if (_gradingFeatureLinesWorkBase != null)
                {
                    // For GradingFeatureLinesWorkBase (used by Grading Work)
                    _gradingFeatureLinesWorkBase.ProjectId = layerConfig.ProjectId;
                    _gradingFeatureLinesWorkBase.ProjectName = layerConfig.ProjectName;
                    // A single selected handle is wrapped in a one-item list; an empty handle
                    // gives an empty list instead of a list holding a blank.
                    _gradingFeatureLinesWorkBase.SelectedSurfaceHandleIds = !string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId)
                        ? new List<string> { layerConfig.SelectedSurfaceHandleId }
                        : new List<string>();
                    // The properties are assigned first because these Set calls run after them and
                    // copy the values into file operations.
                    _gradingFeatureLinesWorkBase.SetProjectIdInFileOperations();
                    _gradingFeatureLinesWorkBase.SetProjectNameInFileOperations();
                    _gradingFeatureLinesWorkBase.SetSelectedSurfaceInfoInFileOperations();
                }
                else if (_baseGradingCheckCommand != null)
                {
                    // For BaseGradingCheckCommand (used by Grading Check, Surface Check, Profiles/Corridors Check)
                    _baseGradingCheckCommand.ProjectId = layerConfig.ProjectId;
                    _baseGradingCheckCommand.ProjectName = layerConfig.ProjectName;
                    _baseGradingCheckCommand.SelectedSurfaceHandleIds = !string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId)
                        ? new List<string> { layerConfig.SelectedSurfaceHandleId }
                        : new List<string>();
                    // Same order as the work-base branch: assign the properties, then copy them
                    // into file operations.
                    _baseGradingCheckCommand.SetProjectIdInFileOperations();
                    _baseGradingCheckCommand.SetProjectNameInFileOperations();
                    _baseGradingCheckCommand.SetSelectedSurfaceInfoInFileOperations();
                }
            }
        }

        protected virtual void ProcessLayerSelections()
        {
            // Register all layers with LayerManager using their direction-dependent JSON names
            LayerManager.RegisterLayerJsonNames(_selectedLayersFromReact);

            // Convert dictionary values to layer models
            var allSelectedLayers = new Dictionary<string, List<LayerModel>>();
            // Example: {"Site": ["", "A"], "Road": [""]} becomes {"Site":
            // [LayerModel("Site","A")]}; keys whose names are all empty or null are omitted
            // entirely.
            foreach (var layerEntry in _selectedLayersFromReact)
            {
                var values = layerEntry.Value?.FindAll(l => !string.IsNullOrEmpty(l))?.ToList() ?? new List<string>();
                if (values.Any())
                {
                    // Each model stores the JSON key as its first argument and the chosen layer
                    // name as its second.
                    allSelectedLayers[layerEntry.Key] = values
                        .Select(value => new LayerModel(layerEntry.Key, value))
                        .ToList();
                }
            }

            // Update the selected layers model
            _selectedLayers.AllSelectedLayers = allSelectedLayers;

            // Process site selection
            if (_selectedLayersFromReact.ContainsKey(LayerManager.SITE_JSON_NAME))
            {
                // If the site key is absent, this block is skipped and SelectedSite keeps whatever
                // value it already had. ProcessLayerSelection applies the same empty-string filter
                // as above.
                var siteLayerNames = ProcessLayerSelection(LayerManager.SITE_JSON_NAME);
                // The first non-empty site name is used. If the site entry holds only empty
                // strings, no site is selected.
                var siteName = siteLayerNames.FirstOrDefault();
                SelectedSite = siteName != null ? new SiteModel(siteName) : null;
            }

            // Add invalid layers for specific commands
            AddInvalidLayers();
        }

        protected virtual List<string> ProcessLayerSelection(string layerName)
        {
            // An unknown key yields an empty list, never null.
            if (!_selectedLayersFromReact.TryGetValue(layerName, out var values))
                return new List<string>();

            var filteredValues = values?.FindAll(l => !string.IsNullOrEmpty(l))?.ToList() ?? new List<string>();
            return filteredValues;
        }

        protected virtual void AddInvalidLayers()
        {
            // Add invalid layers for grading command - use direction-neutral names for JSON
            // Layer names will be resolved at runtime using LayerManager.GetLocalizedInvalidLayerName()
            var invalidLayers = new Dictionary<string, List<LayerModel>>
            {
                [LayerManager.InvalidFeatureLineLayerName] = new List<LayerModel> { new LayerModel(LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName) },
                [LayerManager.InvalidExtendLayerName] = new List<LayerModel> { new LayerModel(LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName) },
                [LayerManager.InvalidSplitLayerName] = new List<LayerModel> { new LayerModel(LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName) },
                [LayerManager.InvalidAdjacentLayerName] = new List<LayerModel> { new LayerModel(LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName) },
                [LayerManager.InvalidOverlapLayerName] = new List<LayerModel> { new LayerModel(LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName) }
            };

            // These entries are added after the user's selections, so they overwrite any selection
            // stored under the same key. Each maps a name to a single model whose key and value
            // are both that name.
            foreach (var invalidLayer in invalidLayers)
            {
                _selectedLayers.AllSelectedLayers[invalidLayer.Key] = invalidLayer.Value;
            }
        }

        protected void UpdateAllSelectedLayers()
        {
            // Copies the current property values into the model. nameof on a member access yields
            // only "AllSelectedLayers", which is the name raised.
            _selectedLayers.AutoTrimOverhangingLotlines = AutoTrimOverhangingLotlines;
            _selectedLayers.TrimTolerance = TrimTolerance;
            OnPropertyChanged(nameof(_selectedLayers.AllSelectedLayers));
        }

        // Common method for running grading commands
        protected void RunGetSiteModel()
        {
            // With no site chosen, neither command object is initialized with a site.
            if (SelectedSite == null) return;

            // The work base takes precedence when both command objects are set.
            if (_gradingFeatureLinesWorkBase != null)
            {
                _gradingFeatureLinesWorkBase.InitializeSiteModel(SelectedSite);
            }
            else if (_baseGradingCheckCommand != null)
            {
                _baseGradingCheckCommand.InitializeSiteModel(SelectedSite);
            }
        }

        protected void RunGradingFeatureLinesCheck()
        {
            // Execute the appropriate ProcessType based on the command type
            if (_baseGradingCheckCommand != null)
            {
                // Only the check command runs a check; a view model with only the work base does
                // nothing here.
                _baseGradingCheckCommand.Check();
            }
        }

        protected void RunGradingFeatureLinesWork()
        {
            if (_gradingFeatureLinesWorkBase != null)
            {
                // Only the work base runs grading operations; check-only view models do nothing
                // here.
                _gradingFeatureLinesWorkBase.RunGradingFeatureLinesOperations();
            }
        }

        protected void RunGradingFeatureLinesPostWorkReview()
        {
            if (_gradingFeatureLinesWorkBase != null)
            {
                // The work base review is preferred; the check review runs only when no work base
                // is set.
                _gradingFeatureLinesWorkBase.RunGradingFeatureLinesReviewAsync();
            }
            else if (_baseGradingCheckCommand != null)
            {
                _baseGradingCheckCommand.RunCheckReviewAsync();
            }
        }

        // Methods to get ProcessType-related information for check commands
        public ProcessType[] GetAvailableProcessTypes()
        {
            // The check command's types come back in execution order. In every other case,
            // including no command at all, the list is just FeatureLines.
            if (_baseGradingCheckCommand != null)
            {
                // Return checks in execution order for UI
                return ProcessTypeHelper.GetCheckProcessTypesInOrder(_baseGradingCheckCommand.ProcessTypes);
            }
            return new[] { ProcessType.FeatureLines }; // Grading Work only has FeatureLines
        }

        public string GetNextCheckCommand(ProcessType currentProcessType)
        {
            var availableTypes = GetAvailableProcessTypes();
            int currentOrder = ProcessTypeHelper.GetCheckExecutionOrder(currentProcessType);
            // The available types are in execution order, so FirstOrDefault finds the nearest
            // later check. When none is later, the enum's default value results and "Grade" is
            // returned.
            var nextType = availableTypes.FirstOrDefault(pt => ProcessTypeHelper.GetCheckExecutionOrder(pt) > currentOrder);

            return nextType == default ? "Grade" : ProcessTypeHelper.GetCheckCommandName(nextType);
        }

        public string GetPreviousCheckCommand(ProcessType currentProcessType)
        {
            var availableTypes = GetAvailableProcessTypes();
            int currentOrder = ProcessTypeHelper.GetCheckExecutionOrder(currentProcessType);
            // LastOrDefault over the ordered list gives the nearest earlier check; with none
            // earlier, the method returns null.
            var previousType = availableTypes.LastOrDefault(pt => ProcessTypeHelper.GetCheckExecutionOrder(pt) < currentOrder);

            return previousType == default ? null : ProcessTypeHelper.GetCheckCommandName(previousType);
        }

        protected virtual void CleanupWebView(WebView2 webView)
        {
            // Removes the three objects added in OnLoaded by these names; the "webSocketUrl"
            // object stays registered.
            webView?.CoreWebView2?.RemoveHostObjectFromScript("layers");
            webView?.CoreWebView2?.RemoveHostObjectFromScript("lineWorkType");
            webView?.CoreWebView2?.RemoveHostObjectFromScript("processTypes");
        }

        public override void GetSelectedLayers(out Dictionary<string, List<LayerModel>> selectedLayers, out bool resetMetadata)
        {
            // When no selections exist, the caller gets a new empty dictionary and resetMetadata
            // is false even if Reset was set.
            if (_selectedLayers?.AllSelectedLayers?.Any() == true)
            {
                selectedLayers = _selectedLayers.AllSelectedLayers;
                resetMetadata = Reset;
            }
            else
            {
                resetMetadata = false;
                selectedLayers = new Dictionary<string, List<LayerModel>>();
            }
        }

        /// <summary>
        /// True when either the drawing layer list or the surface layer list has at least one
        /// entry; corridor and block-reference layers alone do not enable the view.
        /// </summary>
        protected virtual bool _canExecute => (_layers?.Any() == true || _surfaceLayers?.Any() == true);
    }
}
