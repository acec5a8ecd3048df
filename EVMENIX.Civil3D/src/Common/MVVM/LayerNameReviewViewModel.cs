/*
 * Backs a WebView2 page where the user assigns drawing layers, surfaces, sites and corridor
 * feature lines to named roles for grading feature-line work. OnLoaded turns the source lists into
 * name lists, each with a leading empty entry, and adds the project name and persistent file ID.
 * It hands these to the page as host objects. OnSave reads the page's reply into
 * SelectedLayersFromReact and pushes trim and issue settings into DocumentManager. It passes
 * project data to whichever owner is set, a work base or a check command, and rebuilds
 * SelectedLayers.AllSelectedLayers. That dictionary is the shared result that GetSelectedLayers
 * returns. For a check command, ExecuteCommandAsync then runs the site-model, check and review
 * steps in that order.
 */
using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Contracts;
using Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace EVMENIX.Civil3D.Common.MVVM
{
    /// <summary>
    /// The instance has at most one owner in practice: a GradingFeatureLinesWorkBase or a
    /// BaseGradingCheckCommand. Which one is set decides the 2D or 3D flag sent to the page, the
    /// branch OnSave takes, and which object ExecuteCommandAsync, RunGetSiteModel and the review
    /// step call into.
    /// </summary>
    public class LayerNameReviewViewModel : ViewModelBase
    {
        private ObservableCollection<LayerModel> _editableLayers;
        private bool _isHistoricalDataExtractorToolUI;
        /// <summary>
        /// These four source lists feed OnLoaded. Layers and the surface list also decide
        /// _canExecute, which gates both OnLoaded and OnSave.
        /// </summary>
        private List<LayerModel> _layers;
        private List<LayerModel> _surfaceLayers;
        private List<SiteModel> _sites;
        private List<LayerModel> _corridorFeatureLineLayers;
        /// <summary>
        /// Each Selected* field mirrors a property of the same role on the SelectedLayers model,
        /// because every setter below writes to both.
        /// </summary>
        private List<LayerModel> _selectedLotLineLayers;
        private List<LayerModel> _selectedCurbLayer;
        private List<LayerModel> _selectedRightOfWayLayer;
        private List<LayerModel> _selectedEdgeOfPavementLayer;
        private List<LayerModel> _selectedEdgeOfSwaleLayer;
        private List<LayerModel> _selectedCorridorCurbLayer;
        private List<LayerModel> _selectedCorridorEdgeOfPavementLayer;
        private List<LayerModel> _selectedRoadComboSurfaceLayer;
        private List<LayerModel> _selectedRoadCenterLineLayer;
        private List<LayerModel> _selectedInvalidFeatureLineLayers;
        private List<LayerModel> _selectedInvalidExtensionsLayers;
        private List<LayerModel> _selectedInvalidSplitLayers;
        private List<LayerModel> _selectedInvalidAdjacentLayers;
        private List<LayerModel> _selectedInvalidOverlapLayers;
        private List<LayerModel> _existingBlockReferenceLayers;
        private List<LayerModel> _selectedSidewalkLayers;
        private List<LayerModel> _selectedPropertyLineLayers;
        private List<LayerModel> _selectedPondTopOfBankLayers;
        private List<LayerModel> _selectedBasinLayers;
        private List<LayerModel> _selectedLimitOfConstructionLayers;
        private List<LayerModel> _selectedWetlandBufferLineLayers;
        private bool _autoTrimOverhangingLotlines;
        private SiteModel _selectedSiteName;
        private LayerTableModel _selectedLayers;
        private string _newSiteName;
        private string _siteExistsMessage;
        private bool _isSiteNameTextBoxEnabled;
        /// <summary>
        /// Set only by the first constructor. When it is null, 2D or 3D is decided by whether a
        /// check command is present.
        /// </summary>
        private GradingFeatureLinesWorkBase _gradingFeatureLinesWorkBase;
        private bool _allowCreateNewSite;

        /// <summary>
        /// A shared singleton logger, so entries from every instance go to the same log.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Assigned only by the constructor that takes a check command. It is null for every other
        /// constructor.
        /// </summary>
        private readonly BaseGradingCheckCommand _baseGradingCheckCommand;

        /// <summary>
        /// The last selection map read from the page, keyed by role name as sent by the page, with
        /// layer names as values. It starts empty, and OnSave replaces it as a whole on each save.
        /// </summary>
        public Dictionary<string, List<string>> SelectedLayersFromReact = new Dictionary<string, List<string>>();
        /// <summary>
        /// The field starts at 1.2 without passing through the setter. DocumentManager.ErrorOffset
        /// is therefore not written until TrimTolerance is assigned, for example by OnSave.
        /// </summary>
        private double _trimTolerance = 1.2;

        /// <summary>
        /// Used when a work base drives the run. The check command stays null, so the 2D or 3D flag
        /// depends only on whether the work base is a GradingFeatureLines2DWork.
        /// </summary>
        public LayerNameReviewViewModel(GradingFeatureLinesWorkBase gradingFeatureLinesWorkBase, List<LayerModel> layers, List<LayerModel> surfaces, List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers, List<SiteModel> sites)
        {
            // The counts use ?. and ??, so this log entry records 0 for a null list instead of
            // failing.
            _logger.LogOperation("LayerNameReviewViewModel.Constructor", "Initializing LayerNameReviewViewModel with work base", new Dictionary<string, object> { { "LayersCount", layers?.Count ?? 0 }, { "SurfacesCount", surfaces?.Count ?? 0 }, { "CorridorFeatureLineLayersCount", corridorFeatureLineLayers?.Count ?? 0 }, { "ExistingBlockReferencesCount", existingBlockReferencesLayers?.Count ?? 0 }, { "SitesCount", sites?.Count ?? 0 } });

            _gradingFeatureLinesWorkBase = gradingFeatureLinesWorkBase;
            // A fresh model is needed before any Selected* setter runs, because those setters
            // write through to it.
            _selectedLayers = new LayerTableModel();
            // The lists are copied, so later changes by the caller are not seen here. A null
            // argument throws ArgumentNullException, even though the log line above tolerates
            // nulls.
            _layers = new List<LayerModel>(layers);
            _surfaceLayers = new List<LayerModel>(surfaces);
            _corridorFeatureLineLayers = new List<LayerModel>(corridorFeatureLineLayers);
            _existingBlockReferenceLayers = new List<LayerModel>(existingBlockReferencesLayers);
            _sites = new List<SiteModel>(sites);
        }

        /// <summary>
        /// Neither owner is set here, so _isLineWork2D is false and OnLoaded tells the page 3D.
        /// </summary>
        public LayerNameReviewViewModel(List<LayerModel> layers, List<LayerModel> surfaces, List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers, List<SiteModel> sites)
        {
            _logger.LogOperation("LayerNameReviewViewModel.Constructor", "Initializing LayerNameReviewViewModel without work base", new Dictionary<string, object> { { "LayersCount", layers?.Count ?? 0 }, { "SurfacesCount", surfaces?.Count ?? 0 }, { "CorridorFeatureLineLayersCount", corridorFeatureLineLayers?.Count ?? 0 }, { "ExistingBlockReferencesCount", existingBlockReferencesLayers?.Count ?? 0 }, { "SitesCount", sites?.Count ?? 0 } });

            // The lists are copied here as in the first constructor, so the caller's later edits
            // are not seen.
            _selectedLayers = new LayerTableModel();
            _layers = new List<LayerModel>(layers);
            _surfaceLayers = new List<LayerModel>(surfaces);
            _corridorFeatureLineLayers = new List<LayerModel>(corridorFeatureLineLayers);
            _existingBlockReferenceLayers = new List<LayerModel>(existingBlockReferencesLayers);
            _sites = new List<SiteModel>(sites);
        }

        /// <summary>
        /// This constructor sets no selection model. Any Selected* setter would throw until
        /// SelectedLayers is assigned.
        /// </summary>
        public LayerNameReviewViewModel(List<LayerModel> corridorCodeNames)
        {
            // Only Count is read through ?., so a null list is logged as 0.
            _logger.LogOperation("LayerNameReviewViewModel.Constructor", "Initializing LayerNameReviewViewModel with corridor code names", new Dictionary<string, object> { { "CorridorCodeNamesCount", corridorCodeNames?.Count ?? 0 } });

            // for troubleshooting to view the UI 
            CorridorFeatureLineLayers = corridorCodeNames;
        }

        /// <summary>
        /// All lists stay null, so OnLoaded and OnSave both return early until Layers or
        /// SurfaceLayers is given a non-empty list.
        /// </summary>
        public LayerNameReviewViewModel()
        {
            _logger.LogOperation("LayerNameReviewViewModel.Constructor", "Initializing empty LayerNameReviewViewModel", null);
        }

        /// <summary>
        /// Used when a check command drives the run. The work base stays null, so _isLineWork2D is
        /// true and OnSave takes the 2D branch, which starts ExecuteCommandAsync.
        /// </summary>
        public LayerNameReviewViewModel(BaseGradingCheckCommand baseGradingCheckCommand, List<LayerModel> layers, List<LayerModel> surfaces, List<LayerModel> CorridorFeatureLineLayers, List<LayerModel> existingBlockReferenceLayers, List<SiteModel> sites)
        {
            // The model is created first so the Selected* setters have a target to write through
            // to.
            _selectedLayers = new LayerTableModel();
            // Storing the command here makes _isLineWork2D true and routes RunGetSiteModel and the
            // review step to the command.
            _baseGradingCheckCommand = baseGradingCheckCommand;
            // Unlike the other constructors, these lists are kept by reference and are not copied,
            // so the caller and this view model share them.
            _layers = layers;
            _surfaceLayers = surfaces;
            _corridorFeatureLineLayers = CorridorFeatureLineLayers;
            _existingBlockReferenceLayers = existingBlockReferenceLayers;
            _sites = sites;

        }

        /// <summary>
        /// The setter replaces the whole collection and raises one change event. Changes to items
        /// inside the collection go through ObservableCollection's own events.
        /// </summary>
        public ObservableCollection<LayerModel> EditableLayers
        {
            get { return _editableLayers; }
            set
            {
                _editableLayers = value;
                OnPropertyChanged(nameof(EditableLayers));
            }
        }

        /// <summary>
        /// Only this property's change event is raised. IsGradingFeaturelineToolUI is derived from
        /// it on each read.
        /// </summary>
        public bool IsHistoricalDataExtractorToolUI
        {
            get { return _isHistoricalDataExtractorToolUI; }
            set
            {
                _isHistoricalDataExtractorToolUI = value;
                OnPropertyChanged(nameof(IsHistoricalDataExtractorToolUI));
            }
        }

        /// <summary>
        /// Recomputed on every read as the inverse of IsHistoricalDataExtractorToolUI. It has no
        /// backing field to keep in step.
        /// </summary>
        public bool IsGradingFeaturelineToolUI => !IsHistoricalDataExtractorToolUI;

        /// <summary>
        /// _canExecute reads this property. Assigning a non-empty list lets OnLoaded and OnSave
        /// proceed even when the surface list is empty.
        /// </summary>
        public List<LayerModel> Layers
        {
            get { return _layers; }
            set
            {
                _layers = value;
                OnPropertyChanged(nameof(Layers));
            }
        }

        /// <summary>
        /// The setter stores the list by reference. A non-empty list makes _canExecute true on its
        /// own, even with no layers.
        /// </summary>
        public List<LayerModel> SurfaceLayers
        {
            get { return _surfaceLayers; }
            set
            {
                _surfaceLayers = value;
                OnPropertyChanged(nameof(SurfaceLayers));
            }
        }

        /// <summary>
        /// Only each site's Name is sent to the page in OnLoaded, and a site chosen on the page
        /// comes back as a name that is wrapped in a new SiteModel.
        /// </summary>
        public List<SiteModel> Sites
        {
            get { return _sites; }
            set
            {
                _sites = value;
                OnPropertyChanged(nameof(Sites));
            }
        }

        /// <summary>
        /// OnLoaded sends each entry's Value to the page as the corridor feature-line list.
        /// </summary>
        public List<LayerModel> CorridorFeatureLineLayers
        {
            get { return _corridorFeatureLineLayers; }
            set
            {
                _corridorFeatureLineLayers = value;
                OnPropertyChanged(nameof(CorridorFeatureLineLayers));
            }
        }

        public List<LayerModel> SelectedLotLineLayers
        {
            get { return _selectedLotLineLayers; }
            set
            {
                _selectedLotLineLayers = value;
                // Every Selected* setter writes through to SelectedLayers. Replacing
                // SelectedLayers afterwards drops those values from the model but leaves them in
                // the fields here.
                SelectedLayers.SelectedLotLineLayers = value;
                OnPropertyChanged(nameof(SelectedLotLineLayers));
            }
        }

        /// <summary>
        /// As in every Selected* setter, the model is updated before the change event, so a
        /// listener reacting to the event already sees the new value on SelectedLayers too.
        /// </summary>
        public List<LayerModel> SelectedCurbLayers
        {
            get { return _selectedCurbLayer; }
            set
            {
                _selectedCurbLayer = value;
                SelectedLayers.SelectedCurbLayers = value;
                OnPropertyChanged(nameof(SelectedCurbLayers));
            }
        }

        public List<LayerModel> SelectedRightOfWayLayers
        {
            get { return _selectedRightOfWayLayer; }
            set
            {
                _selectedRightOfWayLayer = value;
                SelectedLayers.SelectedRightOfWayLayers = value;
                OnPropertyChanged(nameof(SelectedRightOfWayLayers));
            }
        }

        public List<LayerModel> SelectedEdgeOfPavementLayers
        {
            get { return _selectedEdgeOfPavementLayer; }
            set
            {
                _selectedEdgeOfPavementLayer = value;
                SelectedLayers.SelectedEdgeOfPavementLayers = value;
                OnPropertyChanged(nameof(SelectedEdgeOfPavementLayers));
            }
        }

        public List<LayerModel> SelectedEdgeOfSwaleLayers
        {
            get { return _selectedEdgeOfSwaleLayer; }
            set
            {
                _selectedEdgeOfSwaleLayer = value;
                SelectedLayers.SelectedEdgeOfSwaleLayers = value;
                OnPropertyChanged(nameof(SelectedEdgeOfSwaleLayers));
            }
        }

        public List<LayerModel> SelectedCorridorCurbLayers
        {
            get { return _selectedCorridorCurbLayer; }
            set
            {
                _selectedCorridorCurbLayer = value;
                SelectedLayers.SelectedCorridorCurbLayers = value;
                OnPropertyChanged(nameof(SelectedCorridorCurbLayers));
            }
        }

        public List<LayerModel> SelectedCorridorEdgeOfPavementLayers
        {
            get { return _selectedCorridorEdgeOfPavementLayer; }
            set
            {
                _selectedCorridorEdgeOfPavementLayer = value;
                SelectedLayers.SelectedCorridorEdgeOfPavementLayers = value;
                OnPropertyChanged(nameof(SelectedCorridorEdgeOfPavementLayers));
            }
        }

        public List<LayerModel> SelectedRoadComboSurfaceLayers
        {
            get { return _selectedRoadComboSurfaceLayer; }
            set
            {
                _selectedRoadComboSurfaceLayer = value;
                SelectedLayers.SelectedRoadComboSurfaceLayers = value;
                OnPropertyChanged(nameof(SelectedRoadComboSurfaceLayers));
            }
        }

        public List<LayerModel> SelectedRoadCenterLineLayers
        {
            get { return _selectedRoadCenterLineLayer; }
            set
            {
                _selectedRoadCenterLineLayer = value;
                SelectedLayers.SelectedRoadCenterLineLayers = value;
                OnPropertyChanged(nameof(SelectedRoadCenterLineLayers));
            }
        }

        /// <summary>
        /// AddInvalidLayers fills the invalid-layer entries of AllSelectedLayers directly and does
        /// not use this or the other Invalid* setters. These fields keep whatever was last assigned
        /// here.
        /// </summary>
        public List<LayerModel> SelectedInvalidFeatureLineLayers
        {
            get { return _selectedInvalidFeatureLineLayers; }
            set
            {
                _selectedInvalidFeatureLineLayers = value;
                SelectedLayers.SelectedInvalidFeatureLineLayers = value;
                OnPropertyChanged(nameof(SelectedInvalidFeatureLineLayers));
            }
        }

        public List<LayerModel> SelectedInvalidExtensionsLayers
        {
            get { return _selectedInvalidExtensionsLayers; }
            set
            {
                _selectedInvalidExtensionsLayers = value;
                SelectedLayers.SelectedInvalidExtensionsLayers = value;
                OnPropertyChanged(nameof(SelectedInvalidExtensionsLayers));
            }
        }

        public List<LayerModel> SelectedInvalidSplitLayers
        {
            get { return _selectedInvalidSplitLayers; }
            set
            {
                _selectedInvalidSplitLayers = value;
                SelectedLayers.SelectedInvalidSplitLayers = value;
                OnPropertyChanged(nameof(SelectedInvalidSplitLayers));
            }
        }

        public List<LayerModel> SelectedInvalidAdjacentLayers
        {
            get { return _selectedInvalidAdjacentLayers; }
            set
            {
                _selectedInvalidAdjacentLayers = value;
                SelectedLayers.SelectedInvalidAdjacentLayers = value;
                OnPropertyChanged(nameof(SelectedInvalidAdjacentLayers));
            }
        }

        public List<LayerModel> SelectedInvalidOverlapLayers
        {
            get { return _selectedInvalidOverlapLayers; }
            set
            {
                _selectedInvalidOverlapLayers = value;
                SelectedLayers.SelectedInvalidOverlapLayers = value;
                OnPropertyChanged(nameof(SelectedInvalidOverlapLayers));
            }
        }

        public List<LayerModel> ExistingBlockReferenceLayers
        {
            get { return _existingBlockReferenceLayers; }
            set
            {
                _existingBlockReferenceLayers = value;
                // This assigns the invalid-adjacent slot in SelectedLayers, not a block-reference
                // slot. So setting ExistingBlockReferenceLayers replaces
                // SelectedInvalidAdjacentLayers on the model.
                SelectedLayers.SelectedInvalidAdjacentLayers = value;
                OnPropertyChanged(nameof(ExistingBlockReferenceLayers));
            }
        }

        public List<LayerModel> SelectedSidewalkLayers
        {
            get { return _selectedSidewalkLayers; }
            set
            {
                _selectedSidewalkLayers = value;
                SelectedLayers.SelectedSidewalkLayers = value;
                OnPropertyChanged(nameof(SelectedSidewalkLayers));
            }
        }

        public List<LayerModel> SelectedPropertyLineLayers
        {
            get { return _selectedPropertyLineLayers; }
            set
            {
                _selectedPropertyLineLayers = value;
                SelectedLayers.SelectedPropertyLineLayers = value;
                OnPropertyChanged(nameof(SelectedPropertyLineLayers));
            }
        }

        public List<LayerModel> SelectedPondTopOfBankLayers
        {
            get { return _selectedPondTopOfBankLayers; }
            set
            {
                _selectedPondTopOfBankLayers = value;
                SelectedLayers.SelectedPondTopOfBankLayers = value;
                OnPropertyChanged(nameof(SelectedPondTopOfBankLayers));
            }
        }

        public List<LayerModel> SelectedBasinLayers
        {
            get { return _selectedBasinLayers; }
            set
            {
                _selectedBasinLayers = value;
                SelectedLayers.SelectedBasinLayers = value;
                OnPropertyChanged(nameof(SelectedBasinLayers));
            }
        }

        public List<LayerModel> SelectedLimitOfConstructionLayers
        {
            get { return _selectedLimitOfConstructionLayers; }
            set
            {
                _selectedLimitOfConstructionLayers = value;
                SelectedLayers.SelectedLimitOfConstructionLayers = value;
                OnPropertyChanged(nameof(SelectedLimitOfConstructionLayers));
            }
        }

        public List<LayerModel> SelectedWetlandBufferLineLayers
        {
            get { return _selectedWetlandBufferLineLayers; }
            set
            {
                _selectedWetlandBufferLineLayers = value;
                SelectedLayers.SelectedWetlandBufferLineLayers = value;
                OnPropertyChanged(nameof(SelectedWetlandBufferLineLayers));
            }
        }

        /// <summary>
        /// OnSave still assigns this property, and UpdateAllSelectedLayers still reads it into the
        /// model, so its value continues to reach DocumentManager and SelectedLayers.
        /// </summary>
        [Obsolete("AutoTrimOverhangingLotlines is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public bool AutoTrimOverhangingLotlines
        {
            get => _autoTrimOverhangingLotlines;
            set
            {
                // The field is written before DocumentManager, so the view model's value is
                // already stored if that static write fails.
                _autoTrimOverhangingLotlines = value;
                // This setter also writes a document-wide flag in DocumentManager, not just view
                // state.
                DocumentManager.EVMENIXAutoTrimOverhangingLotlines = value;
                OnPropertyChanged(nameof(AutoTrimOverhangingLotlines));
            }
        }

        /// <summary>
        /// OnSave still assigns this property, so the clamping below applies to every value the
        /// page sends.
        /// </summary>
        [Obsolete("TrimTolerance is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public double TrimTolerance
        {
            get => _trimTolerance;
            set
            {
                // Input is clamped to the range 0 to 1.5 before it is stored. For example, -0.3
                // becomes 0 and 4 becomes 1.5. The same clamped value is also written to
                // DocumentManager.ErrorOffset.
                var clamped = Math.Max(0.0, Math.Min(1.5, value));
                _trimTolerance = clamped;
                DocumentManager.ErrorOffset = clamped;
                OnPropertyChanged(nameof(TrimTolerance));
            }
        }

        /// <summary>
        /// The setter compares with != and raises a change event only when the values differ.
        /// Assigning an equal value is ignored.
        /// </summary>
        public SiteModel SelectedSite
        {
            get
            {
                return _selectedSiteName;
            }
            set
            {
                if (_selectedSiteName != value)
                {
                    _selectedSiteName = value;
                    OnPropertyChanged(nameof(SelectedSite));
                }
            }
        }

        /// <summary>
        /// Replacing the model redirects later Selected* writes to the new instance.
        /// ProcessLayerSelections and GetSelectedLayers also work on whatever instance is current.
        /// </summary>
        public LayerTableModel SelectedLayers
        {
            get { return _selectedLayers; }
            set
            {
                _selectedLayers = value;
                OnPropertyChanged(nameof(SelectedLayers));
            }
        }
        public string NewSiteName
        {
            get { return _newSiteName; }
            set
            {
                _newSiteName = value;
                OnPropertyChanged(nameof(NewSiteName));
            }
        }

        public string SiteExistsMessage
        {
            get { return _siteExistsMessage; }
            set
            {
                _siteExistsMessage = value;
                OnPropertyChanged(nameof(SiteExistsMessage));
            }
        }

        public bool IsSiteNameTextBoxEnabled
        {
            get { return _isSiteNameTextBoxEnabled; }
            set
            {
                _isSiteNameTextBoxEnabled = value;
                OnPropertyChanged(nameof(IsSiteNameTextBoxEnabled));
            }
        }

        /// <summary>
        /// A check command always counts as 2D work, whatever the work base is.
        /// </summary>
        private bool _isLineWork2D => _gradingFeatureLinesWorkBase is GradingFeatureLines2DWork || _baseGradingCheckCommand != null;

        /// <summary>
        /// The setter also drives IsSiteNameTextBoxEnabled, so enabling site creation enables the
        /// text box in the same call.
        /// </summary>
        public bool AllowCreateNewSite
        {
            get
            {
                return _allowCreateNewSite;
            }
            set
            {
                _allowCreateNewSite = value;

                // The text-box flag is set, and raises its own event, before AllowCreateNewSite
                // raises its event.
                IsSiteNameTextBoxEnabled = value;

                OnPropertyChanged(nameof(AllowCreateNewSite));
            }
        }

        /// <summary>
        /// A drawing with only surfaces still counts as runnable, even with no layers.
        /// </summary>
        private bool _canExecute => (Layers != null && Layers.Any()) || (_surfaceLayers != null && _surfaceLayers.Any());

        /// <summary>
        /// Copies the current trim settings from this view model into the model and raises a change
        /// event for "AllSelectedLayers". It does not rebuild the dictionary, so it needs
        /// ProcessLayerSelections to have run first. nameof gives only the last name, so the event
        /// is raised on this view model under "AllSelectedLayers", not on the model.
        /// </summary>
        private void UpdateAllSelectedLayers()
        {
            _logger.LogOperation("UpdateAllSelectedLayers.Start", "Starting update of all selected layers (using dynamic approach)", new Dictionary<string, object>
            {
                { "IsLineWork2D", _isLineWork2D }
            });

            try
            {
                // Sync Auto Trim settings to SelectedLayers model
                _selectedLayers.AutoTrimOverhangingLotlines = this.AutoTrimOverhangingLotlines;
                // This copy overwrites the unclamped value OnSave put on the model. For example, a
                // page value of 4 leaves the model at 4 after OnSave's direct copy, and 1.5 after
                // this line.
                _selectedLayers.TrimTolerance = this.TrimTolerance;

                // Trigger property changed for AllSelectedLayers to ensure UI updates
                OnPropertyChanged(nameof(SelectedLayers.AllSelectedLayers));

                // Example: with page roles of 3 and 1 layers plus five invalid entries under
                // distinct keys, TotalLayerGroups is 7 and TotalLayers is 3 + 1 + 5 × 1 = 9.
                _logger.LogOperation("UpdateAllSelectedLayers.Complete", "Completed update of all selected layers dynamically", new Dictionary<string, object>
                {
                    { "TotalLayerGroups", _selectedLayers.AllSelectedLayers?.Count ?? 0 },
                    { "TotalLayers", _selectedLayers.AllSelectedLayers?.Sum(kvp => kvp.Value.Count) ?? 0 }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("UpdateAllSelectedLayers.Error", "Failed to update selected layers", ex, new Dictionary<string, object>
                {
                    { "IsLineWork2D", _isLineWork2D }
                });
                // The error is logged here and then rethrown, so the caller's own catch logs it
                // again.
                throw;
            }
        }

        /// <summary>
        /// Builds the data the page needs at start-up and exposes it as WebView2 host objects. It
        /// returns before adding any of them when there are neither layers nor surfaces.
        /// </summary>
        public override void OnLoaded(WebView2 webView)
        {
            _logger.LogOperation("OnLoaded.Start", "Starting WebView2 initialization", new Dictionary<string, object>
            {
                { "CanExecute", _canExecute }
            });

            try
            {
                // If this returns early, no host objects are added. The page then finds no
                // "layers", "webSocketUrl" or "lineWorkType".
                if (!_canExecute)
                {
                    _logger.LogOperation("OnLoaded.Skipped", "Skipping WebView2 initialization - cannot execute", null);
                    return;
                }

                // Prepare data for frontend
                var layersNameList = (Layers ?? new List<LayerModel>()).Select(l => l.Value).ToList();
                layersNameList.Insert(0, "");

                var surfaceLayersList = (SurfaceLayers ?? new List<LayerModel>()).Select(l => l.Value).ToList();
                surfaceLayersList.Insert(0, "");

                // Sites are sent by Name. The empty first entry is added here as in the other
                // lists, so every list the page gets starts with "".
                List<string> siteModels = (Sites ?? new List<SiteModel>()).Select(l => l.Name).ToList();
                siteModels.Insert(0, "");

                List<string> corridorFeatureLineList = (CorridorFeatureLineLayers ?? new List<LayerModel>()).Select(l => l.Value).ToList();
                corridorFeatureLineList.Insert(0, "");

                // These counts include the added empty entry, so two layers are logged as
                // CurvesCount 3.
                _logger.LogOperation("OnLoaded.PrepareData", "Prepared data for WebView2", new Dictionary<string, object>
                {
                    { "CurvesCount", layersNameList.Count },
                    { "SurfacesCount", surfaceLayersList.Count },
                    { "SitesCount", siteModels.Count },
                    { "CorridorsCount", corridorFeatureLineList.Count }
                });

                // Get project name and ID information
                string projectName = !string.IsNullOrEmpty(_gradingFeatureLinesWorkBase?.ProjectName)
                    ? _gradingFeatureLinesWorkBase.ProjectName
                    : Path.GetFileNameWithoutExtension(DocumentManager.ActiveDocument.Name);

                // Check if project has an existing ID
                bool hasExistingProject = !string.IsNullOrEmpty(
                    PersistentFileIdService.GetPersistentFileId(DocumentManager.ActiveDocument));

                // The plain lookup above must run before this call. GetOrCreate may create an ID,
                // and the flag would then always read true.
                string projectId = PersistentFileIdService.GetOrCreatePersistentFileId(DocumentManager.ActiveDocument);

                // Logs whether an ID already existed and whether the page will be told 2D.
                _logger.LogOperation("OnLoaded.ProjectId", "Project ID information for frontend", new Dictionary<string, object>
                {
                    { "ProjectId", projectId },
                    { "HasExistingProject", hasExistingProject },
                    { "IsLineWork2D", _isLineWork2D }
                });

                // Include project name and ID in the data sent to frontend
                string jsonData = JsonConvert.SerializeObject(new ProjectLayers(layersNameList, surfaceLayersList, siteModels, corridorFeatureLineList, projectName, projectId, hasExistingProject, null));

                // The payload is passed as a JSON string, not an object graph, so the page has to
                // parse it.
                webView.CoreWebView2.AddHostObjectToScript("layers", jsonData);
                // The WebSocket listener address is handed to the page as a plain host object
                // value, read from WebSocketServerManager at load time.
                webView.CoreWebView2.AddHostObjectToScript("webSocketUrl", WebSocketServerManager.ListenerUrl);
                // The page is told 2D whenever the work base is a 2D work or a check command is
                // present. Otherwise it is told 3D.
                webView.CoreWebView2.AddHostObjectToScript("lineWorkType", _isLineWork2D ? "2D" : "3D");

                // Reached only when all host objects were added without an exception.
                _logger.LogOperation("OnLoaded.Complete", "Completed WebView2 initialization", null);
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so a failure during load reaches the WebView2 host's
                // caller.
                _logger.LogError("OnLoaded.Error", "Failed to initialize WebView2", ex, null);
                throw;
            }
        }

        /// <summary>
        /// Returns false with layers set to null when the role key is missing. A null layerName
        /// throws from Dictionary, first in the ContainsKey call used for logging.
        /// </summary>
        private bool TryGetLayersFromReact(string layerName, out List<string> layers)
        {
            _logger.LogOperation("TryGetLayersFromReact", $"Attempting to get layers for '{layerName}'", new Dictionary<string, object>
            {
                { "LayerName", layerName },
                { "HasLayers", SelectedLayersFromReact.ContainsKey(layerName) }
            });

            return SelectedLayersFromReact.TryGetValue(layerName, out layers);
        }

        /// <summary>
        /// Returns a new list without null and "" entries. Whitespace-only names are kept. Example:
        /// ["", "C1", null, " "] becomes ["C1", " "].
        /// </summary>
        private List<string> FindNoneNull(List<string> layers)
        {
            _logger.LogOperation("FindNoneNull", "Filtering out null or empty layer names", new Dictionary<string, object>
            {
                { "InputLayersCount", layers?.Count ?? 0 }
            });

            // This throws if layers is null. Callers pass dictionary values that came from JSON,
            // so a null value in the payload ends up here.
            var result = layers.FindAll(l => !string.IsNullOrEmpty(l)).ToList();

            _logger.LogOperation("FindNoneNull.Complete", "Completed filtering of null or empty layer names", new Dictionary<string, object>
            {
                { "ResultLayersCount", result.Count }
            });

            // The result is always a new list, so changing it never alters the lists in
            // SelectedLayersFromReact.
            return result;
        }

        /// <summary>
        /// Receives the page's reply, stores the selections and settings, and starts the next step
        /// for the owner. The viewModel parameter is not read. webView is used only at the end of
        /// the 3D path.
        /// </summary>
        public override void OnSave(object obj, ViewModelBase viewModel = null, WebView2 webView = null)
        {
            _logger.LogOperation("OnSave.Start", "Starting save operation", new Dictionary<string, object>
            {
                { "ObjectValid", obj != null },
                { "CanExecute", _canExecute }
            });

            try
            {
                // With no layers and no surfaces the save is dropped without a message. OnLoaded
                // skips setup under the same rule, so the page has no data in that case.
                if (obj == null || !_canExecute)
                {
                    _logger.LogOperation("OnSave.Skipped", "Skipping save operation - invalid state", new Dictionary<string, object>
                    {
                        { "ObjectValid", obj != null },
                        { "CanExecute", _canExecute }
                    });
                    return;
                }

                // The ObjectConverter is registered only in these settings for the deserialization
                // calls. Serialization on the next line uses default settings.
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new ObjectConverter());

                // The incoming object is turned back into a JSON string so it can be read again as
                // a typed LayerConfiguration or as a plain map.
                var responseJson = JsonConvert.SerializeObject(obj);
                GradingFeatureLinesLogger.Debug($"\nOnSave: Raw JSON received = {responseJson}");

                // This must start as null outside the try. The exception filter below tests it to
                // tell a failed parse from a failure in a later step.
                LayerConfiguration layerConfig = null;
                try
                {
                    // If this call throws, layerConfig stays null and control goes to the fallback
                    // parse below.
                    layerConfig = JsonConvert.DeserializeObject<LayerConfiguration>(responseJson, settings);
                    GradingFeatureLinesLogger.Debug($"\nOnSave: LayerConfig.ProjectId = '{layerConfig?.ProjectId}'");
                    GradingFeatureLinesLogger.Debug($"\nOnSave: LayerConfig.ProjectName = '{layerConfig?.ProjectName}'");

                    // This replaces the whole selection map. A key that the page leaves out is
                    // gone after the save, not kept from an earlier call.
                    SelectedLayersFromReact = layerConfig.Layers;
                    // These go through the property setters, so the tolerance is clamped to 0 to
                    // 1.5 and both values are pushed into DocumentManager before the copies below.
                    AutoTrimOverhangingLotlines = layerConfig.AutoTrimOverhangingLotlines;
                    TrimTolerance = layerConfig.TrimTolerance;

                    // Ensure the SelectedLayers object also gets updated
                    SelectedLayers.AutoTrimOverhangingLotlines = layerConfig.AutoTrimOverhangingLotlines;
                    // The model gets the raw page values here. Unlike the property setters above,
                    // the tolerance is not clamped on this line.
                    SelectedLayers.TrimTolerance = layerConfig.TrimTolerance;

                    // Apply Grading Issues Settings
                    DocumentManager.MaxIssueLengthToFlag = layerConfig.MaxIssueLengthToFlag;
                    DocumentManager.MinIssueLengthToFlag = layerConfig.MinIssueLengthToFlag;
                    DocumentManager.MaxOverlapTolerance = layerConfig.MaxOverlapTolerance;

                    // The handle is only logged here. It reaches an owner only inside the
                    // ProjectId branch below, so a handle sent without a project ID is not
                    // applied.
                    if (!string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId))
                    {
                        _logger.LogOperation("OnSave.SurfaceInfo", "Surface handle ID processed from frontend", new Dictionary<string, object>
                        {
                            { "SelectedSurfaceHandleId", layerConfig.SelectedSurfaceHandleId }
                        });
                    }

                    // Process project ID and name if provided
                    if (!string.IsNullOrEmpty(layerConfig.ProjectId))
                    {
                        _logger.LogOperation("OnSave.ProjectId", "Project ID received from frontend", new Dictionary<string, object>
                        {
                            { "ProjectId", layerConfig.ProjectId }
                        });

                        // The ID is written to the active document first, and MigrateExistingData
                        // is then called with the same ID.
                        PersistentFileIdService.UpdateProjectId(
                            DocumentManager.ActiveDocument,
                            layerConfig.ProjectId);

                        DataMigrationService.MigrateExistingData(
                            DocumentManager.ActiveDocument,
                            layerConfig.ProjectId);

                        // Only one owner gets the project info. If both are set, the work base
                        // wins, which matches the order in ExecuteCommandAsync and
                        // RunGetSiteModel.
                        if (_gradingFeatureLinesWorkBase != null)
                        {
                            // ID and name are copied together, so the work base never holds the
                            // new ID with the old name.
                            _gradingFeatureLinesWorkBase.ProjectId = layerConfig.ProjectId;
                            _gradingFeatureLinesWorkBase.ProjectName = layerConfig.ProjectName;
                            // The page sends at most one surface handle. An empty or missing
                            // handle becomes an empty list, never null.
                            _gradingFeatureLinesWorkBase.SelectedSurfaceHandleIds = !string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId)
                                ? new List<string> { layerConfig.SelectedSurfaceHandleId }
                                : new List<string>();

                            // The new ID, name and surface must be assigned before these calls,
                            // which push them into file operations.
                            _gradingFeatureLinesWorkBase.SetProjectIdInFileOperations();
                            _gradingFeatureLinesWorkBase.SetProjectNameInFileOperations();
                            _gradingFeatureLinesWorkBase.SetSelectedSurfaceInfoInFileOperations();
                        }
                        else if (_baseGradingCheckCommand != null)
                        {
                            // The command branch does the same as the work-base branch: ID, name
                            // and surface list first, then the three Set*InFileOperations calls.
                            _baseGradingCheckCommand.ProjectId = layerConfig.ProjectId;
                            _baseGradingCheckCommand.ProjectName = layerConfig.ProjectName;
                            _baseGradingCheckCommand.SelectedSurfaceHandleIds = !string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId)
                                ? new List<string> { layerConfig.SelectedSurfaceHandleId }
                                : new List<string>();

                            // The values assigned above are pushed here in the same order as for
                            // the work base.
                            _baseGradingCheckCommand.SetProjectIdInFileOperations();
                            _baseGradingCheckCommand.SetProjectNameInFileOperations();
                            _baseGradingCheckCommand.SetSelectedSurfaceInfoInFileOperations();
                        }
                    }
                }
                catch when (layerConfig == null)
                {
                    // This is the fallback when the payload is not a LayerConfiguration. It reads
                    // the payload as a flat layer-name-to-values map. Errors from later steps in
                    // the try block are not handled here and reach the outer catch.
                    SelectedLayersFromReact = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(responseJson, settings);
                }

                // Logs the property values, so the tolerance shown is the clamped one. After the
                // fallback parse it is the value from before this save.
                _logger.LogOperation("OnSave.ProcessLayers", "Processing layer selections from React", new Dictionary<string, object>
                {
                    { "SelectedLayersCount", SelectedLayersFromReact?.Count ?? 0 },
                    { "AutoTrimOverhangingLotlines", AutoTrimOverhangingLotlines },
                    { "TrimTolerance", TrimTolerance }
                });

                // This runs the same way for both 2D and 3D. For 3D, Process3DLayerSelections runs
                // it a second time, which rebuilds the same dictionary from the same map.
                ProcessLayerSelections();

                // In the 2D path, the command host collects and then starts execution itself. The
                // work-base host only collects here. Either way the method returns early, so the
                // host objects are left registered.
                if (_isLineWork2D)
                {
                    // The 2D branch uses the dictionary that ProcessLayerSelections just built.
                    _logger.LogOperation("OnSave.2DWork", "Processing 2D line work save", null);

                    // Runs after ProcessLayerSelections, so the change event fires once
                    // AllSelectedLayers already holds this save's selections.
                    UpdateAllSelectedLayers();

                    if (_gradingFeatureLinesWorkBase != null)
                    {
                        // Called after the model is filled, so the work base reads this save's
                        // selections. No run is started from here for a work base.
                        _gradingFeatureLinesWorkBase.CollectSelectedLayersFromViewModal();
                    }
                    else if (_baseGradingCheckCommand != null)
                    {
                        // The command collects first. Only then does ExecuteCommandAsync start, so
                        // the checks run on the new selections.
                        _baseGradingCheckCommand.CollectSelectedLayersFromViewModal();
                        // This is async void, so OnSave returns before the checks finish.
                        // Exceptions from those checks are caught and logged inside
                        // ExecuteCommandAsync and never reach this catch block.
                        ExecuteCommandAsync();
                    }
                    // Both 2D owners leave through this return, so the 3D steps below are skipped.
                    return;
                }

                // Reached only when _isLineWork2D is false, so no check command is set.
                _logger.LogOperation("OnSave.3DWork", "Processing 3D line work save", null);

                // The selections are processed again here before the model change is raised.
                Process3DLayerSelections();

                // Trigger property changed to ensure UI updates
                UpdateAllSelectedLayers();

                // The 3D path expects a work base. A command-only instance always counts as 2D, so
                // it never gets here.
                _gradingFeatureLinesWorkBase.CollectSelectedLayersFromViewModal();

                // AllSelectedLayers holds the page roles plus the invalid-layer entries at this
                // point.
                _logger.LogOperation("OnSave.Complete", "Completed save operation", new Dictionary<string, object>
                {
                    { "SelectedLayersCount", SelectedLayers.AllSelectedLayers?.Count ?? 0 }
                });

                // Clean up host objects
                webView.CoreWebView2.RemoveHostObjectFromScript("layers");
                // Only layers and lineWorkType are removed here.
                webView.CoreWebView2.RemoveHostObjectFromScript("lineWorkType");
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so both the JSON parse errors and the owner call errors from
                // above reach the caller.
                _logger.LogError("OnSave.Error", "Failed to save layer selections", ex, new Dictionary<string, object>
                {
                    { "ObjectValid", obj != null },
                    { "CanExecute", _canExecute }
                });
                throw;
            }
        }

        /// <summary>
        /// Turns SelectedLayersFromReact into a new role-to-LayerModel dictionary on the model,
        /// updates SelectedSite when the site role is present, and then adds the invalid-layer
        /// entries. Example: {"curb": ["", "C1"], "row": [""]} gives "curb" → [LayerModel("curb",
        /// "C1")], no "row" entry, plus the invalid entries.
        /// </summary>
        private void ProcessLayerSelections()
        {
            _logger.LogOperation("ProcessLayerSelections.Start", "Processing all layer selections dynamically", new Dictionary<string, object>
            {
                { "SelectedLayersFromReactCount", SelectedLayersFromReact?.Count ?? 0 }
            });

            try
            {
                // Debug logging to see what layers are received from React
                _logger.LogOperation("ProcessLayerSelections.DebugReceived", "Layers received from React frontend", new Dictionary<string, object>
                {
                    { "LayerKeys", string.Join(", ", SelectedLayersFromReact.Keys) },
                    { "DetailedLayers", SelectedLayersFromReact.ToDictionary(kvp => kvp.Key, kvp => $"[{string.Join(", ", kvp.Value)}]") }
                });

                // Register layer JSON names in the dynamic system
                LayerManager.RegisterLayerJsonNames(SelectedLayersFromReact);

                // Initialize the dynamic layer dictionary
                var allSelectedLayers = new Dictionary<string, List<LayerModel>>();

                // Process each layer selection dynamically
                foreach (var kvp in SelectedLayersFromReact)
                {
                    // Keys are the JSON names sent by the page and are used unchanged as keys in
                    // the selection dictionary.
                    string layerName = kvp.Key; // This is now the JSON name from React
                    var layerValues = FindNoneNull(kvp.Value);

                    // A role whose values are all empty gets no entry at all, rather than an empty
                    // list.
                    if (layerValues.Any())
                    {
                        // Use the JSON name as the dictionary key (no translation needed)
                        allSelectedLayers[layerName] = layerValues.Select(value => new LayerModel(layerName, value)).ToList();
                        // Logged only for roles that produced an entry. Skipped roles leave no log
                        // line.
                        _logger.LogOperation("ProcessLayerSelections.LayerProcessed", $"Processed layer: {layerName}", new Dictionary<string, object>
                        {
                            { "LayerName", layerName },
                            { "ValueCount", layerValues.Count }
                        });
                    }
                }

                // Set the dynamic dictionary
                SelectedLayers.AllSelectedLayers = allSelectedLayers;

                // Handle special cases that need individual properties
                if (SelectedLayersFromReact.ContainsKey(LayerManager.SITE_JSON_NAME))
                {
                    // The site role also gets a normal entry in the dictionary above. Here only
                    // its first non-empty name is used.
                    var siteNames = ProcessLayerSelection(LayerManager.SITE_JSON_NAME);
                    var siteName = siteNames.FirstOrDefault();
                    SelectedSite = siteName != null ? new SiteModel(siteName) : null;
                }

                // Add invalid layers dynamically
                AddInvalidLayers();

                // The count is taken from the local dictionary. Invalid-layer entries that were
                // added under new keys are in the model's dictionary too.
                _logger.LogOperation("ProcessLayerSelections.Complete", "Completed processing all layer selections dynamically", new Dictionary<string, object>
                {
                    { "TotalLayersProcessed", allSelectedLayers.Count }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("ProcessLayerSelections.Error", "Failed to process layer selections", ex, new Dictionary<string, object>
                {
                    { "SelectedLayersFromReactCount", SelectedLayersFromReact?.Count ?? 0 }
                });
                // Logged and rethrown, so OnSave's catch also logs the same failure.
                throw;
            }
        }

        /// <summary>
        /// Writes a fixed set of invalid-layer entries into the model's dictionary, overwriting any
        /// page role with the same key. The dictionary therefore has at least one entry after every
        /// ProcessLayerSelections call, and GetSelectedLayers returns it after any save.
        /// </summary>
        private void AddInvalidLayers()
        {
            // For each invalid layer, the role name and the layer value are the same string.
            var invalidLayers = new Dictionary<string, List<LayerModel>>
            {
                [LayerManager.InvalidFeatureLineLayerName] = new List<LayerModel> { new(LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName) },
                [LayerManager.InvalidExtendLayerName] = new List<LayerModel> { new(LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName) },
                [LayerManager.InvalidSplitLayerName] = new List<LayerModel> { new(LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName) },
                [LayerManager.InvalidAdjacentLayerName] = new List<LayerModel> { new(LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName) },
                [LayerManager.InvalidOverlapLayerName] = new List<LayerModel> { new(LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName) }
            };

            foreach (var kvp in invalidLayers)
            {
                // The indexer adds or replaces, so running this twice leaves the same entries
                // rather than throwing on duplicates.
                SelectedLayers.AllSelectedLayers[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Returns the non-empty names for one role, or an empty list when the role is missing. It
        /// never returns null, so callers can use FirstOrDefault directly.
        /// </summary>
        private List<string> ProcessLayerSelection(string layerName)
        {
            _logger.LogOperation("ProcessLayerSelection", $"Processing layer selection for '{layerName}'", null);

            // A present key leads to FindNoneNull, so a null value list in the payload throws
            // there.
            if (TryGetLayersFromReact(layerName, out var layers))
            {
                var result = FindNoneNull(layers);
                _logger.LogOperation("ProcessLayerSelection.Complete", $"Completed processing for '{layerName}'", new Dictionary<string, object>
                {
                    { "LayerName", layerName },
                    { "ResultCount", result.Count }
                });
                return result;
            }

            // A missing role is logged and treated as "nothing selected".
            _logger.LogOperation("ProcessLayerSelection.NoLayersFound", $"No layers found for '{layerName}'", null);
            return new List<string>();
        }

        /// <summary>
        /// Repeats ProcessLayerSelections inside its own log and error entries. A failure is then
        /// logged by ProcessLayerSelections, again here, and again in OnSave.
        /// </summary>
        private void Process3DLayerSelections()
        {
            _logger.LogOperation("Process3DLayerSelections.Start", "Processing 3D layer selections dynamically", null);

            try
            {
                ProcessLayerSelections();

                _logger.LogOperation("Process3DLayerSelections.Complete", "Completed processing 3D layer selections dynamically", new Dictionary<string, object>
                {
                    { "TotalLayersProcessed", SelectedLayers.AllSelectedLayers?.Count ?? 0 }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("Process3DLayerSelections.Error", "Failed to process 3D layer selections", ex, null);
                throw;
            }
        }

        /// <summary>
        /// async void: callers cannot await it, and the first await returns control to OnSave.
        /// Steps run in order through AsyncTask wrappers. Errors are logged but never rethrown. In
        /// this class it is called only from OnSave's command branch, where the work base is null.
        /// </summary>
        public async void ExecuteCommandAsync()
        {
            _logger.LogOperation("ExecuteCommand.Start", "Starting command execution", new Dictionary<string, object>
            {
                { "WorkBaseValid", _gradingFeatureLinesWorkBase != null || _baseGradingCheckCommand != null }
            });

            // The work base is checked first, so with both owners set the work-base steps run and
            // the command steps do not.
            if (_gradingFeatureLinesWorkBase != null)
            {
                try
                {
                    _logger.LogOperation("ExecuteCommand.RunOperations", "Running grading feature lines operations", null);

                    // The steps are awaited in order: site model, processing, then review. A
                    // failure stops the later steps and is only logged, with no rethrow.
                    await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
                    // Runs only after the site-model step has completed without an exception.
                    await new AsyncTask(RunGradingFeatureLines2DLineWork).OnStartOperationWithUIAsync();
                    // Runs last. Its own review call is not awaited inside it, so completion here
                    // does not mean the review is done.
                    await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();

                    _logger.LogOperation("ExecuteCommand.Complete", "Completed command execution successfully", null);
                }
                catch (Exception ex)
                {
                    // The exception is logged twice: once with context here and once through the
                    // static Debug call below.
                    _logger.LogError("ExecuteCommand.Error", "Failed to execute command", ex, new Dictionary<string, object>
                {
                    { "WorkBaseValid", _gradingFeatureLinesWorkBase != null }
                });
                    string errorMessage = "Failed to Run Grading Feature Lines Operations Checker";
                    GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", errorMessage, ex);
                }
            }
            else if (_baseGradingCheckCommand != null)
            {
                // Reached only when there is no work base, so every step below goes to the
                // command.
                try
                {
                    _logger.LogOperation("ExecuteCommand.RunOperations", "Running grading feature lines operations", null);

                    await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
                    // Runs the command's Check delegate in place of the work base's line-work
                    // step.
                    await new AsyncTask(RunGradingFeatureLinesCheck).OnStartOperationWithUIAsync();
                    // For a command, the review step calls RunCheckReviewAsync.
                    await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();

                    _logger.LogOperation("ExecuteCommand.Complete", "Completed command execution successfully", null);
                }
                catch (Exception ex)
                {
                    // The flag logged here is always false in this branch, because the work base
                    // is null.
                    _logger.LogError("ExecuteCommand.Error", "Failed to execute command", ex, new Dictionary<string, object>
                    {
                        { "WorkBaseValid", _gradingFeatureLinesWorkBase != null }
                    });
                    string errorMessage = "Failed to Run Grading Feature Lines Operations Checker";
                    GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", errorMessage, ex);
                }
            }
        }
        /// <summary>
        /// Invokes the command's Check delegate synchronously, inside the AsyncTask step that wraps
        /// it.
        /// </summary>
        private void RunGradingFeatureLinesCheck()
        {
            _baseGradingCheckCommand.Check.Invoke();
        }
        /// <summary>
        /// Gives the chosen site to whichever owner is set, with the work base taking priority.
        /// </summary>
        private void RunGetSiteModel()
        {
            // With no site selected, the site setup is skipped and processing still continues.
            if (SelectedSite == null)
            {
                _logger.LogOperation("RunGetSiteModel", "No site selected - skipping site model initialization", null);
                return;
            }

            _logger.LogOperation("RunGetSiteModel", "Initializing site model", null);
            if (_gradingFeatureLinesWorkBase != null)
            {
                // The SiteModel passed on is the one built from the page's first non-empty site
                // name in ProcessLayerSelections.
                _gradingFeatureLinesWorkBase.InitializeSiteModel(SelectedSite);
            }
            else
            {
                // When there is no work base, a command is assumed to be present. Calling this
                // with neither set throws.
                _baseGradingCheckCommand.InitializeSiteModel(SelectedSite);
            }
        }

        /// <summary>
        /// Returns the model's selections to the caller, together with whether metadata should be
        /// reset.
        /// </summary>
        public override void GetSelectedLayers(out Dictionary<string, List<LayerModel>> selectedLayers, out bool resetMetadata)
        {
            _logger.LogOperation("GetSelectedLayers", "Getting selected layers", new Dictionary<string, object>
            {
                { "HasSelectedLayers", SelectedLayers.AllSelectedLayers.Any() }
            });

            // This throws if AllSelectedLayers is null, which is the case before any save has
            // filled it, unless LayerTableModel sets it up.
            if (SelectedLayers.AllSelectedLayers.Any())
            {
                // The model's own dictionary is returned, not a copy, so changes made by the
                // caller are visible through SelectedLayers.
                selectedLayers = SelectedLayers.AllSelectedLayers;
                // Reset is only passed through when there are selections. With no selections,
                // metadata is never reset.
                resetMetadata = Reset;
            }
            else
            {
                resetMetadata = false;
                // A new empty dictionary, so the caller never receives null, and adding to it does
                // not touch the model.
                selectedLayers = new Dictionary<string, List<LayerModel>>();
            }
        }

        /// <summary>
        /// Does nothing without a work base. The command path runs RunGradingFeatureLinesCheck in
        /// this position instead.
        /// </summary>
        private void RunGradingFeatureLines2DLineWork()
        {
            _logger.LogOperation("RunGradingFeatureLines2DLineWork", "Running 2D line work operations", null);
            if (_gradingFeatureLinesWorkBase != null)
            {
                // Runs synchronously inside its AsyncTask step, so the review step waits for it.
                _gradingFeatureLinesWorkBase.RunGradingFeatureLinesOperations();
            }
        }

        /// <summary>
        /// Chooses the review for the current owner, with the work base first and the command
        /// otherwise.
        /// </summary>
        private void RunGradingFeatureLinesPostWorkReview()
        {
            _logger.LogOperation("RunGradingFeatureLinesPostWorkReview", "Running post-work review", null);
            if (_gradingFeatureLinesWorkBase != null)
            {
                // The review calls are started but not awaited here, so this step counts as done
                // while the review is still running.
                _gradingFeatureLinesWorkBase.RunGradingFeatureLinesReviewAsync();
            }
            else
            {
                // As in the work-base branch, the returned review is not awaited, so
                // ExecuteCommandAsync logs completion while it may still be running.
                _baseGradingCheckCommand.RunCheckReviewAsync();
            }
        }
    }
}
