/*
 * Holds the user's layer choices for each design element type, each as a list property that raises
 * PropertyChanged through OnPropertyChanged when the whole list is replaced. A second store, the
 * AllSelectedLayers dictionary keyed by element type name, is what IsEmpty and
 * AllSelectedLayerNames read. Setting a per-type list does not change that dictionary, and
 * changing the dictionary does not change the lists. TryGetLayerPatternsByElementType works on a
 * dictionary passed in rather than on the instance map. It turns the layers stored under one type
 * into their Value strings and logs each step through GradingFeatureLinesLogger. Two obsolete trim
 * settings are still stored and notified, and the tolerance is clamped on write.
 */
using EVMENIX.Civil3D.Common.Loggers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.MVVM.Models
{
    /// <summary>
    /// The user's layer choices for each design element type, together with the combined map in
    /// AllSelectedLayers.
    /// </summary>
    public class LayerTableModel: ViewModelBase
    {
        /// <summary>
        /// The per-type backing fields start null because the constructor sets only the map, so
        /// code reading a per-type property must handle null until its setter has run.
        /// </summary>
        private List<LayerModel> _selectedLotLineLayer;
        private List<LayerModel> _selectedCurbLayer;
        private List<LayerModel> _selectedRightOfWayLayer;
        private List<LayerModel> _selectedEdgeOfPavementLayer;
        private List<LayerModel> _selectedCorridorCurbLayer;
        private List<LayerModel> _selectedCorridorEdgeOfPavementLayer;
        private List<LayerModel> _selectedRoadComboSurfaceLayer;
        private List<LayerModel> _selectedEdgeOfSwaleLayer;
        private List<LayerModel> _selectedRoadCenterLineLayer;
        /// <summary>
        /// Backing store for AllSelectedLayers, which the constructor sets to an empty dictionary.
        /// </summary>
        private Dictionary<string, List<LayerModel>> _allSelectedLayers;
        private List<LayerModel> _selectedInvalidFeatureLineLayers;
        /// <summary>
        /// Backs SelectedInvalidExtensionsLayers, and the field and property names differ, so
        /// search by the property name when tracing uses.
        /// </summary>
        private List<LayerModel> _selectedInvalidExtendLayer;
        private List<LayerModel> _selectedInvalidSplitLayer;
        private List<LayerModel> _selectedInvalidAdjacentLayer;
        private List<LayerModel> _selectedInvalidOverlapLayers;
        /// <summary>
        /// Backs ExistingBlockReferenceLayers, the only per-type list whose property name has no
        /// Selected prefix.
        /// </summary>
        private List<LayerModel> _existingBlockReferenceLayers;
        private List<LayerModel> _selectedSidewalkLayers;
        private List<LayerModel> _selectedPropertyLineLayers;
        private List<LayerModel> _selectedPondTopOfBankLayers;
        private List<LayerModel> _selectedBasinLayers;
        private List<LayerModel> _selectedLimitOfConstructionLayers;
        private List<LayerModel> _selectedWetlandBufferLineLayers;
        /// <summary>
        /// Overwritten on every read of AllSelectedLayerNames, so it only ever holds the list
        /// returned last.
        /// </summary>
        private List<string> _allSelectedLayerNames;

        /// <summary>
        /// Empty means AllSelectedLayers has no keys, whatever the separate per-type lists contain.
        /// </summary>
        public bool IsEmpty => !HasAny();
        /// <summary>
        /// Each per-type setter replaces the whole list and notifies. Adding to the list in place
        /// does not notify.
        /// </summary>
        public List<LayerModel> SelectedLotLineLayers
        {
            get => _selectedLotLineLayer;
            set
            {
                // There is no equality check, so assigning the same list again still raises
                // PropertyChanged, and so does every other setter in this class.
                _selectedLotLineLayer = value;
                OnPropertyChanged(nameof(SelectedLotLineLayers));
            }
        }


        public List<LayerModel> SelectedCurbLayers
        {
            get => _selectedCurbLayer;
            set
            {
                _selectedCurbLayer = value;
                OnPropertyChanged(nameof(SelectedCurbLayers));
            }
        }

        public List<LayerModel> SelectedRightOfWayLayers
        {
            get => _selectedRightOfWayLayer;
            set
            {
                _selectedRightOfWayLayer = value;
                OnPropertyChanged(nameof(SelectedRightOfWayLayers));
            }
        }

        public List<LayerModel> SelectedEdgeOfPavementLayers
        {
            get => _selectedEdgeOfPavementLayer;
            set
            {
                _selectedEdgeOfPavementLayer = value;
                OnPropertyChanged(nameof(SelectedEdgeOfPavementLayers));
            }
        }

        public List<LayerModel> SelectedCorridorCurbLayers
        {
            get => _selectedCorridorCurbLayer;
            set
            {
                _selectedCorridorCurbLayer = value;
                OnPropertyChanged(nameof(SelectedCorridorCurbLayers));
            }
        }

        public List<LayerModel> SelectedCorridorEdgeOfPavementLayers
        {
            get => _selectedCorridorEdgeOfPavementLayer;
            set
            {
                _selectedCorridorEdgeOfPavementLayer = value;
                OnPropertyChanged(nameof(SelectedCorridorEdgeOfPavementLayers));
            }
        }

        public List<LayerModel> SelectedRoadComboSurfaceLayers
        {
            get => _selectedRoadComboSurfaceLayer;
            set
            {
                _selectedRoadComboSurfaceLayer = value;
                OnPropertyChanged(nameof(SelectedRoadComboSurfaceLayers));
            }
        }

        public List<LayerModel> SelectedEdgeOfSwaleLayers
        {
            get => _selectedEdgeOfSwaleLayer;
            set
            {
                _selectedEdgeOfSwaleLayer = value;
                OnPropertyChanged(nameof(SelectedEdgeOfSwaleLayers));
            }
        }

        public List<LayerModel> SelectedRoadCenterLineLayers
        {
            get => _selectedRoadCenterLineLayer;
            set
            {
                _selectedRoadCenterLineLayer = value;
                OnPropertyChanged(nameof(SelectedRoadCenterLineLayers));
            }
        }

        /// <summary>
        /// Keys are element type names and values are the layers chosen for that type.
        /// </summary>
        public Dictionary<string, List<LayerModel>> AllSelectedLayers
        {
            get => _allSelectedLayers;
            set
            {
                // Only replacing the map notifies. Adding or removing keys in the existing
                // dictionary raises nothing, and no notification is ever raised for IsEmpty or
                // AllSelectedLayerNames, so views bound to them refresh only when they read again.
                _allSelectedLayers = value;
                OnPropertyChanged(nameof(AllSelectedLayers));
            }
        }

        public List<LayerModel> SelectedInvalidFeatureLineLayers
        {
            get => _selectedInvalidFeatureLineLayers;
            set
            {
                _selectedInvalidFeatureLineLayers = value;
                OnPropertyChanged(nameof(SelectedInvalidFeatureLineLayers));
            }
        }

        /// <summary>
        /// Each setter from here down follows the same replace-and-notify pattern as the lists
        /// above, with the property name passed through nameof.
        /// </summary>
        public List<LayerModel> SelectedInvalidExtensionsLayers
        {
            get => _selectedInvalidExtendLayer;
            set
            {
                _selectedInvalidExtendLayer = value;
                OnPropertyChanged(nameof(SelectedInvalidExtensionsLayers));
            }
        }

        public List<LayerModel> SelectedInvalidSplitLayers
        {
            get => _selectedInvalidSplitLayer;
            set
            {
                _selectedInvalidSplitLayer = value;
                OnPropertyChanged(nameof(SelectedInvalidSplitLayers));
            }
        }

        public List<LayerModel> SelectedInvalidAdjacentLayers
        {
            get => _selectedInvalidAdjacentLayer;
            set
            {
                _selectedInvalidAdjacentLayer = value;
                OnPropertyChanged(nameof(SelectedInvalidAdjacentLayers));
            }
        }

        public List<LayerModel> SelectedInvalidOverlapLayers
        {
            get => _selectedInvalidOverlapLayers;
            set
            {
                _selectedInvalidOverlapLayers = value;
                OnPropertyChanged(nameof(SelectedInvalidOverlapLayers));
            }
        }

        public List<LayerModel> ExistingBlockReferenceLayers
        {
            get => _existingBlockReferenceLayers;
            set
            {
                _existingBlockReferenceLayers = value;
                OnPropertyChanged(nameof(ExistingBlockReferenceLayers));
            }
        }

        public List<LayerModel> SelectedSidewalkLayers
        {
            get => _selectedSidewalkLayers;
            set
            {
                _selectedSidewalkLayers = value;
                OnPropertyChanged(nameof(SelectedSidewalkLayers));
            }
        }

        public List<LayerModel> SelectedPropertyLineLayers
        {
            get => _selectedPropertyLineLayers;
            set
            {
                _selectedPropertyLineLayers = value;
                OnPropertyChanged(nameof(SelectedPropertyLineLayers));
            }
        }

        public List<LayerModel> SelectedPondTopOfBankLayers
        {
            get => _selectedPondTopOfBankLayers;
            set
            {
                _selectedPondTopOfBankLayers = value;
                OnPropertyChanged(nameof(SelectedPondTopOfBankLayers));
            }
        }

        public List<LayerModel> SelectedBasinLayers
        {
            get => _selectedBasinLayers;
            set
            {
                _selectedBasinLayers = value;
                OnPropertyChanged(nameof(SelectedBasinLayers));
            }
        }

        public List<LayerModel> SelectedLimitOfConstructionLayers
        {
            get => _selectedLimitOfConstructionLayers;
            set
            {
                _selectedLimitOfConstructionLayers = value;
                OnPropertyChanged(nameof(SelectedLimitOfConstructionLayers));
            }
        }

        public List<LayerModel> SelectedWetlandBufferLineLayers
        {
            get => _selectedWetlandBufferLineLayers;
            set
            {
                _selectedWetlandBufferLineLayers = value;
                OnPropertyChanged(nameof(SelectedWetlandBufferLineLayers));
            }
        }

        public List<string> AllSelectedLayerNames
        {
            // Builds a fresh list of the map's keys on each read, in the order the dictionary
            // enumerates them. For keys Curb and Lot the result holds those two names, and editing
            // that list leaves the map unchanged. AllSelectedLayers must not be null here.
            get
            {
                _allSelectedLayerNames = new List<string>();
                foreach (var layer in AllSelectedLayers.Keys)
                {
                    _allSelectedLayerNames.Add(layer);
                }
                return (_allSelectedLayerNames);
            }
        }

        /// <summary>
        /// Backing field for the obsolete flag, which defaults to false.
        /// </summary>
        private bool _autoTrimOverhangingLotlines;
        /// <summary>
        /// The Obsolete attribute only makes the compiler warn at each use, and the property still
        /// stores and notifies like the others.
        /// </summary>
        [Obsolete("AutoTrimOverhangingLotlines is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public bool AutoTrimOverhangingLotlines
        {
            get => _autoTrimOverhangingLotlines;
            set
            {
                _autoTrimOverhangingLotlines = value;
                OnPropertyChanged(nameof(AutoTrimOverhangingLotlines));
            }
        }

        /// <summary>
        /// The default of 1.2 lies inside the 0 to 1.5 range that the setter enforces.
        /// </summary>
        private double _trimTolerance = 1.2; // Default value

        [Obsolete("TrimTolerance is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public double TrimTolerance
        {
            get => _trimTolerance;
            set
            {
                // Clamped to 0 to 1.5: for example, 2.0 becomes 1.5 and -0.3 becomes 0.0.
                var boundedValue = Math.Max(0.0, Math.Min(1.5, value));
                // The clamped value is stored and announced, so a binding that wrote 2.0 reads
                // back 1.5 once the notification arrives.
                _trimTolerance = boundedValue;
                OnPropertyChanged(nameof(TrimTolerance));
            }
        }

        /// <summary>
        /// Starts with an empty dictionary, so IsEmpty is true and HasAny does not meet a null.
        /// </summary>
        public LayerTableModel()
        {
            // Assigning through the property raises PropertyChanged during construction, before
            // any handler can be attached.
            AllSelectedLayers = new Dictionary<string, List<LayerModel>>();
        }

        /// <summary>
        /// The map must not be null. The constructor sets it, but a later assignment can replace
        /// it.
        /// </summary>
        private bool HasAny()
        {
            // Any() is true as soon as one key exists, even when the list under that key is empty
            // or null. A map holding only empty lists is therefore not IsEmpty.
            return AllSelectedLayers.Any();
        }

        /// <summary>
        /// Returns a dictionary with one entry, the given type mapped to its non-empty Values. It
        /// returns an empty dictionary when the type is missing or has no values.
        /// </summary>
        public Dictionary<string, List<string>> TryGetLayerPatternsByElementType(Dictionary<string, List<LayerModel>> selectedLayers, string layerType)
        {
            // Logged before any lookup, so every call leaves a trace even when the type is
            // missing.
            GradingFeatureLinesLogger.Instance.LogOperation("TryGetLayerPatternsByElementType",
                "Getting layer patterns for element type: " + layerType,
                new Dictionary<string, object>
                {
                    { "LayerType", layerType },
                    { "SelectedLayersCount", selectedLayers?.Count ?? 0 }
                });

            // A new dictionary is returned on every path, so the result is never null and never
            // shared with the input.
            var result = new Dictionary<string, List<string>>();

            // selectedLayers must not be null. The log call above uses ?. on it, but this lookup
            // does not.
            if (selectedLayers.TryGetValue(layerType, out List<LayerModel> layerModels))
            {
                // The list stored under the key must not be null, because Count here and the
                // foreach below read it directly.
                GradingFeatureLinesLogger.Instance.LogOperation("LayerTypeFound",
                    $"Found {layerModels.Count} layers for type: {layerType}");

                // Patterns keep list order and duplicates. For Values L1, an empty string and L1,
                // the result is L1 and L1.
                var layerPatterns = new List<string>();
                foreach (var layerModel in layerModels)
                {
                    // Layers with a null or empty Value are skipped, so they never produce a
                    // pattern.
                    if (!string.IsNullOrEmpty(layerModel.Value))
                    {
                        // Values are added as they are, with no trimming, so a Value made only of
                        // spaces passes IsNullOrEmpty and becomes a pattern.
                        layerPatterns.Add(layerModel.Value);
                    }
                }

                // Types left with no patterns are not added as keys, and callers can test for the
                // key to see whether patterns exist.
                if (layerPatterns.Count > 0)
                {
                    // layerType is the only key ever written, so the result has either zero
                    // entries or one.
                    result[layerType] = layerPatterns;
                    // The patterns are joined into one comma-separated string so the log entry
                    // shows them all in a single field.
                    GradingFeatureLinesLogger.Instance.LogOperation("LayerPatternsCollected",
                        $"Collected {layerPatterns.Count} layer patterns for type: {layerType}",
                        new Dictionary<string, object>
                        {
                            { "Patterns", string.Join(", ", layerPatterns) }
                        });
                }
                else
                {
                    // The empty result returned in this case looks the same to a caller as the
                    // missing-type case below. Only the log tells them apart.
                    GradingFeatureLinesLogger.Instance.LogOperation("NoLayerPatternsFound",
                        "No valid layer patterns found for type: " + layerType);
                }
            }
            else
            {
                // Reached when the key is absent, which includes a type name that differs only in
                // letter case under a case-sensitive comparer.
                GradingFeatureLinesLogger.Instance.LogOperation("LayerTypeNotFound",
                    "Layer type not found in the selected layers: " + layerType);
            }

            // The caller owns the returned dictionary and its list, and changing them does not
            // affect selectedLayers.
            return result;
        }
    }
}
