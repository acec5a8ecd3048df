/*
 * Keeps the layer selection for each element type and runs the layer checks that come before
 * grading feature-line processing. A validity check builds a ValidateFeatureLineToolViewModel. If
 * it cannot execute, its web view is shown in the progress palette; if it can, the execute flag is
 * set. A requirements-change event handler then asks the owning work base or command to run its
 * layer-name review once layers, and surfaces for 3D work, are present. The _executed flag limits
 * this to once per validity check. InitializeLayersReviewModal builds a 2D or 3D review from the
 * validation view model's layer lists, so it does nothing until that view model exists. Pattern
 * lookups pass the selected-layer map to a LayerTableModel.
 */
using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.MVVM.ViewModels;
using Commands.Production;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EVMENIX.Civil3D.Common.Core
{
    /// <summary>
    /// Owned by either a work base or a command, depending on the constructor used; most methods
    /// branch on which of the two fields is non-null.
    /// </summary>
    public class GradingFeatureLinesLayerManager
    {
        #region Private Fields
        /// <summary>
        /// Created in both constructors and never replaced; every pattern lookup goes through it.
        /// </summary>
        private readonly LayerTableModel _layerTableModel;
        /// <summary>
        /// Element-type key to chosen layers; starts empty in both constructors and is read at call
        /// time by GetLayerPatterns.
        /// </summary>
        private Dictionary<string, List<LayerModel>> _selectedLayers;
        private bool _resetMetadata = false;
        /// <summary>
        /// Replaced on each validity check; InitializeLayersReviewModal reads its CanExecute flag
        /// and its layer, surface-layer and block-reference-layer lists.
        /// </summary>
        private ValidateFeatureLineToolViewModel _validateFeatureLineToolViewModel;
        /// <summary>
        /// Holds whichever web view was shown last, the validation view or the layer review; its
        /// ViewModel's IsClosed and Cancelled state decides whether a new review modal may open.
        /// </summary>
        private Web2ViewControl _webView2View;
        /// <summary>
        /// Set only by the work-base constructor; stays null when a command owns the instance.
        /// </summary>
        private GradingFeatureLinesWorkBase _gradingFeatureLinesBase;
        /// <summary>
        /// Set only by the command constructor; stays null when a work base owns the instance.
        /// </summary>
        private BaseGradingCheckCommand _baseCommand;
        /// <summary>
        /// Cleared at the start of each validity check and set true by a passing check or by met
        /// requirements in the change handler.
        /// </summary>
        private bool _canExecute = false;
        /// <summary>
        /// Stops the requirements handler from starting a second review; set only after a review
        /// call completes, and cleared by each validity check.
        /// </summary>
        private bool _executed = false;

        #endregion

        #region Public Properties
        /// <summary>
        /// A caller can supply the view model here; it stays in use until the next validity check
        /// replaces it.
        /// </summary>
        public ValidateFeatureLineToolViewModel ValidateFeatureLineToolViewModel
        {
            get => _validateFeatureLineToolViewModel;
            set => _validateFeatureLineToolViewModel = value;
        }

        /// <summary>
        /// Assigned by InitializeLayersReviewModal to the result of the 2D or 3D factory and passed
        /// to the review web view.
        /// </summary>
        public ViewModelBase LayerNameReviewViewModel { get; set; }
        /// <summary>
        /// Replacing the map changes what later GetLayerPatterns calls see, since nothing copies
        /// it.
        /// </summary>
        public Dictionary<string, List<LayerModel>> SelectedLayers
        {
            get => _selectedLayers;
            set => _selectedLayers = value;
        }

        public bool ResetMetadata
        {
            get => _resetMetadata;
        }

        /// <summary>
        /// Also writable from outside, so a caller can force or clear the flag between checks.
        /// </summary>
        public bool CanExecute
        {
            get => _canExecute;
            set => _canExecute = value;
        }

        /// <summary>
        /// Work-base owner: the 2D/3D choice comes from whether this object is a
        /// GradingFeatureLines2DWork.
        /// </summary>
        public GradingFeatureLinesLayerManager(GradingFeatureLinesWorkBase gradingFeatureLinesBase)
        {
            _layerTableModel = new LayerTableModel();
            _selectedLayers = new Dictionary<string, List<LayerModel>>();
            _gradingFeatureLinesBase = gradingFeatureLinesBase;
        }

        /// <summary>
        /// Command owner: the 2D/3D choice comes from the command's ProcessTypes where a method
        /// reads them.
        /// </summary>
        public GradingFeatureLinesLayerManager(BaseGradingCheckCommand gradingFeatureLinesBase)
        {
            _layerTableModel = new LayerTableModel();
            _selectedLayers = new Dictionary<string, List<LayerModel>>();
            _baseCommand = gradingFeatureLinesBase;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initializes the layers review modal for feature line processing.
        /// This method determines if layer review is required and sets up the necessary view models
        /// and UI components for users to review and confirm layer assignments.
        /// </summary>
        public void InitializeLayersReviewModal()
        {
            GradingFeatureLinesLogger.Instance.LogOperation("InitializeLayersReviewModal", "Starting layers review modal initialization");

            // Determine if we need to show the layer review modal
            // Show if: the tool view model can execute AND (no view exists OR it was closed without being cancelled)
            bool viewModelNullCheck = _webView2View == null
                                   || (_webView2View.ViewModel.IsClosed && !_webView2View.ViewModel.Cancelled);
            // The null test on the validation view model comes first, so calling this before any
            // validity check simply logs "Not Met". A validation view closed normally passes the
            // view check; one still open, or closed by cancel, blocks a new modal.
            bool conditionsMet = (_validateFeatureLineToolViewModel != null && _validateFeatureLineToolViewModel.CanExecute)
                              && viewModelNullCheck;

            GradingFeatureLinesLogger.Instance.LogOperation("LayerReviewConditionCheck",
                $"Layer review conditions evaluation: {(conditionsMet ? "Met" : "Not Met")}",
                new Dictionary<string, object> { { "ConditionsMet", conditionsMet } });

            if (conditionsMet)
            {
                GradingFeatureLinesLogger.Instance.LogOperation("CreateLayerNameReviewViewModel",
                    "Creating LayerNameReviewViewModel with selected layers");

                // Determine 2D vs 3D workflow using the correct process types
                bool is2DWork = true;
                // Default is 2D. For a command, a 3D process type such as Pond or Corridor
                // switches it to 3D, and an empty ProcessTypes list leaves it 2D because Any
                // returns false.
                if (_baseCommand != null)
                {
                    // For commands, check process types for 3D (Pond, Corridor)
                    is2DWork = !_baseCommand.ProcessTypes.Any(pt => ProcessTypeHelper.Is3D(pt));
                }
                else if (_gradingFeatureLinesBase != null)
                {
                    // For WorkBase classes, use type checking as before  
                    is2DWork = _gradingFeatureLinesBase is global::Core.GradingFeatureLines2DWork;
                }

                // Create appropriate ViewModel based on work type
                if (_gradingFeatureLinesBase != null)
                {
                    // Both factories get the same inputs: three layer lists from the validation
                    // view model, plus new empty lists for the fourth argument and for sites.
                    LayerNameReviewViewModel = is2DWork
                        ? LayerNameReviewViewModelFactory.Create2D(
                            _gradingFeatureLinesBase,
                            _validateFeatureLineToolViewModel.Layers,
                            _validateFeatureLineToolViewModel.SurfaceLayers,
                            new List<LayerModel>(),
                            _validateFeatureLineToolViewModel.ExistingBlockReferenceLayers,
                            new List<SiteModel>())
                        : LayerNameReviewViewModelFactory.Create3D(
                            _gradingFeatureLinesBase,
                            _validateFeatureLineToolViewModel.Layers,
                            _validateFeatureLineToolViewModel.SurfaceLayers,
                            new List<LayerModel>(),
                            _validateFeatureLineToolViewModel.ExistingBlockReferenceLayers,
                            new List<SiteModel>());
                }
                else if (_baseCommand != null)
                {
                    // Same arguments as the work-base branch; only the owner object passed first
                    // differs.
                    LayerNameReviewViewModel = is2DWork
                        ? LayerNameReviewViewModelFactory.Create2D(
                            _baseCommand,
                            _validateFeatureLineToolViewModel.Layers,
                            _validateFeatureLineToolViewModel.SurfaceLayers,
                            new List<LayerModel>(),
                            _validateFeatureLineToolViewModel.ExistingBlockReferenceLayers,
                            new List<SiteModel>())
                        : LayerNameReviewViewModelFactory.Create3D(
                            _baseCommand,
                            _validateFeatureLineToolViewModel.Layers,
                            _validateFeatureLineToolViewModel.SurfaceLayers,
                            new List<LayerModel>(),
                            _validateFeatureLineToolViewModel.ExistingBlockReferenceLayers,
                            new List<SiteModel>());
                }

                GradingFeatureLinesLogger.Instance.LogOperation("InitializeLayerReviewWebView",
                    "Creating WebView2View for layer review modal");

                // Overwrites the stored view, so the next call's IsClosed/Cancelled check applies
                // to this review modal.
                _webView2View = new Web2ViewControl(
                    LayerNameReviewViewModel,
                    ModalManager.LayerReview.Path
                );

                GradingFeatureLinesLogger.Instance.LogOperation("ShowLayerReviewModal", "Displaying layer review modal to user");
                // Shown under the stored form title, as the validation view is.
                string fileName = WindowFocusHelper.GetC3DFileName();
                // The title lookup is keyed by the current drawing file name; a missing or empty
                // stored title falls back to the shared FormTitle.
                PaletteSetServices.ShowProgressPalette(
                    GradingStateManager.FormTitlesByFile.TryGetValue(fileName, out string storedTitle) && !string.IsNullOrEmpty(storedTitle)
                        ? storedTitle
                        : GradingStateManager.FormTitle,
                    _webView2View);
            }
        }

        /// <summary>
        /// Reads SiteManager from the work base without a null check, so this path needs the
        /// work-base owner; a command-owned instance has no work base here.
        /// </summary>
        public void CheckForObjectsLayerValidity()
        {
            GradingFeatureLinesLogger.Instance.LogOperation("CheckForObjectsLayerValidity", "Starting layer validation process");

            // Clearing both flags starts a fresh cycle, so the requirements handler can run the
            // review again after this check.
            _canExecute = false;
            _executed = false;

            // Determine if this is 2D work or 3D work based on the type
            bool is2DWork = _gradingFeatureLinesBase is global::Core.GradingFeatureLines2DWork;
            // Any command owner is labelled 2D here, whatever its process types. Only a work base
            // that is not GradingFeatureLines2DWork gives "3D".
            string workflowType = is2DWork || _baseCommand != null ? "2D" : "3D";

            GradingFeatureLinesLogger.Instance.LogOperation("CreateViewModel",
                $"Creating ValidateFeatureLineToolViewModel for {workflowType} workflow",
                new Dictionary<string, object> { { "WorkflowType", workflowType }, { "Is2D", is2DWork } });

            // The view model gets the work base's site manager plus this manager, and its
            // CanExecute is read just after the work type is set.
            _validateFeatureLineToolViewModel = new ValidateFeatureLineToolViewModel(_gradingFeatureLinesBase.SiteManager, this);

            _validateFeatureLineToolViewModel.SetLineWorkType(workflowType);

            // Validate layers using specific work type
            bool canExecute = _validateFeatureLineToolViewModel.CanExecute;

            GradingFeatureLinesLogger.Instance.LogOperation("ValidateFeatureLine",
                $"Layer validation result: {(canExecute ? "Valid" : "Invalid")}",
                new Dictionary<string, object> { { "CanExecute", canExecute } });

            // On failure the validation view is shown and _canExecute stays false; callers learn
            // the result through CanExecute, not a return value.
            if (!canExecute)
            {
                _webView2View = new Web2ViewControl(
                    _validateFeatureLineToolViewModel,
                    ModalManager.ValidateFeatureLine.Path);

                GradingFeatureLinesLogger.Instance.LogOperation("ShowValidationView", "Showing validation view due to invalid layers");
                // Use stored form title from feature lines creation
                string fileName = WindowFocusHelper.GetC3DFileName();
                // Same title choice as the review modal: stored per-file title if non-empty,
                // otherwise the shared FormTitle.
                if (GradingStateManager.FormTitlesByFile.TryGetValue(fileName, out string storedTitle) && !string.IsNullOrEmpty(storedTitle))
                {
                    PaletteSetServices.ShowProgressPalette(storedTitle, _webView2View);
                }
                else
                {
                    PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, _webView2View);
                }
                _canExecute = false;
                return;
            }
            else
            {
                GradingFeatureLinesLogger.Instance.LogOperation("ValidationSuccess", "Layers validated successfully, processing can continue");
                // No UI is shown on success; review is left to the requirements-change handler or
                // InitializeLayersReviewModal.
                _canExecute = true;
            }
        }

        /// <summary>
        /// Same flow as CheckForObjectsLayerValidity, but builds the view model without a site
        /// manager, so it also works for a command owner.
        /// </summary>
        public void CheckForLayerValidity()
        {
            GradingFeatureLinesLogger.Instance.LogOperation("CheckForObjectsLayerValidity", "Starting layer validation process");

            _canExecute = false;
            _executed = false;

            // Determine if this is 2D work for backward compatibility
            bool is2DWork = _gradingFeatureLinesBase is global::Core.GradingFeatureLines2DWork;
            // Process types override the type check only when the list is non-null and non-empty.
            // Then any single 2D type makes the run 2D, so a mix of 2D and 3D types counts as 2D.
            // With a command owner and no process types, the type check on the null work base
            // gives false, so the run is 3D.
            if (_baseCommand != null && _baseCommand.ProcessTypes != null && _baseCommand.ProcessTypes.Any())
            {
                is2DWork = _baseCommand.ProcessTypes.Any(ProcessTypeHelper.Is2D);
            }

            GradingFeatureLinesLogger.Instance.LogOperation("CreateViewModel",
                $"Creating ValidateFeatureLineToolViewModel",
                new Dictionary<string, object> { { "Is2D", is2DWork } });

            _validateFeatureLineToolViewModel = new ValidateFeatureLineToolViewModel(this);
            _validateFeatureLineToolViewModel.SetLineWorkType(is2DWork ? "2D" : "3D");

            // Validate layers using appropriate method
            bool canExecute = _validateFeatureLineToolViewModel.CanExecute;

            GradingFeatureLinesLogger.Instance.LogOperation("ValidateFeatureLine",
                $"Layer validation result: {(canExecute ? "Valid" : "Invalid")}",
                new Dictionary<string, object> { { "CanExecute", canExecute } });

            // A failing check shows the validation view under the per-file title and returns with
            // _canExecute false.
            if (!canExecute)
            {
                _webView2View = new Web2ViewControl(
                    _validateFeatureLineToolViewModel,
                    ModalManager.ValidateFeatureLine.Path);

                GradingFeatureLinesLogger.Instance.LogOperation("ShowValidationView", "Showing validation view due to invalid layers");
                // Use stored form title from feature lines creation
                string fileName = WindowFocusHelper.GetC3DFileName();
                if (GradingStateManager.FormTitlesByFile.TryGetValue(fileName, out string storedTitle) && !string.IsNullOrEmpty(storedTitle))
                {
                    PaletteSetServices.ShowProgressPalette(storedTitle, _webView2View);
                }
                else
                {
                    PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, _webView2View);
                }
                _canExecute = false;
                return;
            }
            else
            {
                GradingFeatureLinesLogger.Instance.LogOperation("ValidationSuccess", "Layers validated successfully, processing can continue");
                _canExecute = true;
            }
        }

        /// <summary>
        /// Reads _selectedLayers at call time; what comes back for an unknown element type or an
        /// empty map is decided by LayerTableModel.
        /// </summary>
        public Dictionary<string, List<string>> GetLayerPatterns(string elementType)
        {
            return _layerTableModel.TryGetLayerPatternsByElementType(_selectedLayers, elementType);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Maps each of sixteen element-type keys to a one-item list holding a LayerModel for the
        /// matching LayerManager layer. Dictionary.Add throws on a key that is already present.
        /// Running this on a map that already holds any of these keys stops at that key and keeps
        /// the entries added before it.
        /// </summary>
        private void InitializeDefaultLayers()
        {
            // Initialize default layers
            _selectedLayers.Add(LayerManager.LOTLINE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.LOTLINE_JSON_NAME, LayerManager.lotLinesLayer) });
            _selectedLayers.Add(LayerManager.CURB_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.CURB_JSON_NAME, LayerManager.curbLinesLayer) });
            _selectedLayers.Add(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, LayerManager.eopLinesLayer) });
            _selectedLayers.Add(LayerManager.RIGHT_OF_WAY_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.RIGHT_OF_WAY_JSON_NAME, LayerManager.rwLinesLayer) });
            _selectedLayers.Add(LayerManager.EDGE_OF_SWALE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.EDGE_OF_SWALE_JSON_NAME, LayerManager.eosLinesLayer) });
            _selectedLayers.Add(LayerManager.ROAD_CENTER_LINE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.ROAD_CENTER_LINE_JSON_NAME, LayerManager.roadCenterLineLayer) });
            _selectedLayers.Add(LayerManager.CORRIDOR_CURB_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.CORRIDOR_CURB_JSON_NAME, LayerManager.corridorCurbLinesLayer) });
            _selectedLayers.Add(LayerManager.CORRIDOR_EDGE_OF_PAVEMENT_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.CORRIDOR_EDGE_OF_PAVEMENT_JSON_NAME, LayerManager.corridorEopLinesLayer) });
            _selectedLayers.Add(LayerManager.ROAD_COMBO_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.ROAD_COMBO_JSON_NAME, LayerManager.roadsComboSurfaceLayer) });
            _selectedLayers.Add(LayerManager.SIDEWALK_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.SIDEWALK_JSON_NAME, LayerManager.sidewalkLayer) });
            _selectedLayers.Add(LayerManager.PROPERTY_LINE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.PROPERTY_LINE_JSON_NAME, LayerManager.propertyLineLayer) });
            _selectedLayers.Add(LayerManager.POND_TOP_OF_BANK_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.POND_TOP_OF_BANK_JSON_NAME, LayerManager.pondTopOfBankLayer) });
            _selectedLayers.Add(LayerManager.BASIN_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.BASIN_JSON_NAME, LayerManager.basinLayer) });
            _selectedLayers.Add(LayerManager.LIMIT_OF_GRADE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.LIMIT_OF_GRADE_JSON_NAME, LayerManager.limitOfGradeLayer) });
            _selectedLayers.Add(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, LayerManager.limitOfExclusionLayer) });
            _selectedLayers.Add(LayerManager.WETLAND_BUFFER_LINE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.WETLAND_BUFFER_LINE_JSON_NAME, LayerManager.wetlandBufferLineLayer) });
        }

        /// <summary>
        /// Returns five lookups in a fixed order: invalid feature line, extend, split, adjacent,
        /// overlap. Callers that read by index depend on this order.
        /// </summary>
        public List<Dictionary<string, List<string>>> GetErrorLayerPatterns()
        {
            return new List<Dictionary<string, List<string>>>
            {
                GetLayerPatterns(LayerManager.InvalidFeatureLineLayerName),
                GetLayerPatterns(LayerManager.InvalidExtendLayerName),
                GetLayerPatterns(LayerManager.InvalidSplitLayerName),
                GetLayerPatterns(LayerManager.InvalidAdjacentLayerName),
                GetLayerPatterns(LayerManager.InvalidOverlapLayerName)
            };
        }

        /// <summary>
        /// Returns fifteen lookups in fixed order; it covers the keys InitializeDefaultLayers adds
        /// except the road combo key.
        /// </summary>
        public List<Dictionary<string, List<string>>> GetBlockLotElementsLayerPatterns()
        {
            return new List<Dictionary<string, List<string>>>
            {
                GetLayerPatterns(LayerManager.LOTLINE_JSON_NAME),
                GetLayerPatterns(LayerManager.RIGHT_OF_WAY_JSON_NAME),
                GetLayerPatterns(LayerManager.CURB_JSON_NAME),
                GetLayerPatterns(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME),
                GetLayerPatterns(LayerManager.ROAD_CENTER_LINE_JSON_NAME),
                GetLayerPatterns(LayerManager.EDGE_OF_SWALE_JSON_NAME),
                GetLayerPatterns(LayerManager.CORRIDOR_CURB_JSON_NAME),
                GetLayerPatterns(LayerManager.CORRIDOR_EDGE_OF_PAVEMENT_JSON_NAME),
                GetLayerPatterns(LayerManager.SIDEWALK_JSON_NAME),
                GetLayerPatterns(LayerManager.PROPERTY_LINE_JSON_NAME),
                GetLayerPatterns(LayerManager.POND_TOP_OF_BANK_JSON_NAME),
                GetLayerPatterns(LayerManager.BASIN_JSON_NAME),
                GetLayerPatterns(LayerManager.LIMIT_OF_GRADE_JSON_NAME),
                GetLayerPatterns(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME),
                GetLayerPatterns(LayerManager.WETLAND_BUFFER_LINE_JSON_NAME)
            };
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// As an async void handler, the caller does not wait for the review. Control goes back to
        /// the raiser at the first await, and only exceptions inside the try block are caught and
        /// logged.
        /// </summary>
        internal async void On_FeatureLinesRequirementsChangeAsync(object sender, EventArgs e)
        {
            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsChange",
                "Received feature lines requirements change event",
                new Dictionary<string, object>
                {
                    { "SenderType", sender?.GetType().Name },
                    { "SenderNull", sender == null },
                    { "EventArgsType", e?.GetType().Name },
                    { "ThreadId", Thread.CurrentThread.ManagedThreadId },
                    { "HasWorkBase", _gradingFeatureLinesBase != null }
                });

            // Other sender types are only logged; no flag changes for them.
            bool senderIsFeatureLinesValidity = sender is FeatureLinesValidity;
            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsChange_TypeCheck",
                $"Sender is FeatureLinesValidity: {senderIsFeatureLinesValidity}");

            if (senderIsFeatureLinesValidity)
            {
                FeatureLinesValidity hasRequirements = sender as FeatureLinesValidity;
                // Determine if this is 2D work for backward compatibility
                bool is2DWork = _gradingFeatureLinesBase is global::Core.GradingFeatureLines2DWork;
                // Same 2D rule as CheckForLayerValidity: non-empty process types decide, and any
                // 2D type makes the run 2D.
                if (_baseCommand != null && _baseCommand.ProcessTypes != null && _baseCommand.ProcessTypes.Any())
                {
                    is2DWork = _baseCommand.ProcessTypes.Any(ProcessTypeHelper.Is2D);
                }

                // For 2D, HasSurfaces is ignored. For 3D, layers without surfaces give "Not Met".
                // Once _executed is true, later events do nothing until a validity check clears
                // it. HasSites and HasCorridors are only logged.
                bool requirementsMet = hasRequirements.HasLayers && (is2DWork || hasRequirements.HasSurfaces) && !_executed;

                GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsCheck",
                    $"Feature lines requirements check: {(requirementsMet ? "Met" : "Not Met")}",
                    new Dictionary<string, object>
                    {
                        { "Is2DWork", is2DWork },
                        { "HasLayers", hasRequirements.HasLayers },
                        { "HasSurfaces", hasRequirements.HasSurfaces },
                        { "HasSites", hasRequirements.HasSites },
                        { "HasCorridors", hasRequirements.HasCorridors },
                        { "AlreadyExecuted", _executed },
                        { "CurrentCanExecute", _canExecute },
                        { "RequirementsMet", requirementsMet }
                    });

                if (requirementsMet)
                {
                    try
                    {
                        GradingFeatureLinesLogger.Instance.LogOperation("EnableExecution",
                            "Setting canExecute to true based on met requirements");
                        // Set before the wizard check, so the wizard path also leaves execution
                        // enabled.
                        _canExecute = true;

                        // New feature lines path can defer layer review to explicitly opened wizard.
                        GradingFeatureLinesWorkBase workBase = _gradingFeatureLinesBase;
                        // Returning here leaves _executed false, so each later event takes this
                        // same path and only sets _canExecute again.
                        if (workBase != null && workBase.OpenWizardInsteadOfLayerNameReview)
                        {
                            return;
                        }

                        GradingFeatureLinesLogger.Instance.LogOperation("InitializeLayerNameReview",
                            "Starting layer name review initialization",
                            new Dictionary<string, object>
                            {
                                { "GradingFeatureLinesBaseIsNull", _gradingFeatureLinesBase == null }
                            });

                        // The work base wins if both owners are set. _executed is set only after
                        // the awaited review returns, so a review that throws leaves it false and
                        // a later event can try again.
                        if (_gradingFeatureLinesBase != null)
                        {
                            await _gradingFeatureLinesBase.RunInitializeLayerNameReviewAsync();
                            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsProcessComplete",
                                "Feature lines requirements processing completed");
                            _executed = true;
                        }
                        else if (_baseCommand != null)
                        {
                            await _baseCommand.RunInitializeLayerNameReviewAsync();
                            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsProcessComplete",
                                "Feature lines requirements processing completed");
                            _executed = true;
                        }
                        else
                        {
                            // With neither owner set, no review runs and _executed stays false,
                            // though _canExecute was already set true above.
                            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsProcessFailed",
                                "Cannot initialize layer name review - gradingFeatureLinesBase is null");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from either review call end here and are logged, not
                        // rethrown.
                        GradingFeatureLinesLogger.Instance.LogError("FeatureLinesRequirementsProcessException",
                            "Exception occurred during feature lines requirements processing",
                            ex,
                            new Dictionary<string, object>
                            {
                                { "ExceptionType", ex.GetType().Name },
                                { "ExceptionMessage", ex.Message }
                            });
                    }
                }
            }
            else
            {
                // Logs only the expected type name, not the actual sender type, which the first
                // log entry already recorded.
                GradingFeatureLinesLogger.Instance.LogOperation("InvalidFeatureLinesRequirementsSender",
                    "Received invalid sender type for feature lines requirements change event",
                    new Dictionary<string, object>
                    {
                        { "ExpectedType", typeof(FeatureLinesValidity).Name }
                    });
            }
        }
        #endregion
    }
}
