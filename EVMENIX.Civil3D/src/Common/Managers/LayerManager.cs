using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Alignment = Autodesk.Civil.DatabaseServices.Alignment;
using AcErrors = Autodesk.AutoCAD.Runtime.ErrorStatus;
using RuntimeException = Autodesk.AutoCAD.Runtime.Exception;
using Exception = System.Exception;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Linq;
using System.Threading;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Loggers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using EVMENIX.Civil3D.Common.Models;
using Autodesk.AutoCAD.Geometry;
using System.Data;

namespace EVMENIX.Civil3D.Common.Managers
{
    public class LayerManager
    {

        // Layer pattern constants - now using composable pattern separation for flexible matching
        // Pattern components: separator (start) + layer name + end (optional)
        // This allows matching both well-known layers (via constants) and dynamic layers (runtime-discovered)

        // Separator pattern: matches start of string OR delimiter (dash or underscore)
        public static readonly string separatorPattern = @"(^|[-_])";

        // End pattern: matches end of string OR delimiter (dash or underscore) - optional
        public static readonly string endPattern = @"([-_]|$)";

        // Core layer names (exposed for runtime construction)
        public static readonly string lotLinesLayer = "LL";
        public static string curbLinesLayer = "curb";
        public static string eopLinesLayer = "eop";
        public static string eosLinesLayer = "eos";
        public static string roadCenterLineLayer = "CL";
        public static string rwLinesLayer = "rw";
        public static string roadsComboSurfaceLayer = "road_combo";
        /// <summary>
        /// Empty, so SITE patterns built from it would match only a bare delimiter or an empty
        /// name.
        /// </summary>
        public static string siteLayer = string.Empty;
        public static string corridorCurbLinesLayer = "Back_Curb";  // For corridor curb lines
        public static string corridorEopLinesLayer = "ETW";  // For corridor edge of pavement lines (new layer name)

        // Additional layer properties for the new layers
        public static string sidewalkLayer = "sidewalk";  // For sidewalk lines
        public static string propertyLineLayer = "property_line";  // For property lines
        public static string pondTopOfBankLayer = "pond_top_of_bank";  // For pond top of bank lines
        public static string basinLayer = "basin";  // For basin lines
        public static string limitOfGradeLayer = "limit_of_grade";  // For limit of grade lines
        public static string limitOfExclusionLayer = "limit_of_exclusion";  // For limit of exclusion lines
        public static string wetlandBufferLineLayer = "wetland_buffer_line";  // For wetland buffer lines

        // Composable layer patterns: separator + layer name + optional end
        // Enables fuzzy matching like "_rw_", "-rw-", "^rw$", "^rw-", "-rw$" for comprehensive layer discovery
        public static readonly string LOT_LINES_LAYER_PATTERN = $"(?i){separatorPattern}{lotLinesLayer}{endPattern}";
        public static readonly string CURB_LINES_LAYER_PATTERN = $"(?i){separatorPattern}{curbLinesLayer}{endPattern}";
        public static readonly string EOP_LINES_LAYER_PATTERN = $"(?i){separatorPattern}{eopLinesLayer}{endPattern}";
        public static readonly string EOS_LINES_LAYER_PATTERN = $"(?i){separatorPattern}{eosLinesLayer}{endPattern}";
        public static readonly string RW_LINES_LAYER_PATTERN = $"(?i){separatorPattern}{rwLinesLayer}{endPattern}";
        public static readonly string ROADS_COMBO_LAYER_PATTERN = $"(?i){separatorPattern}{roadsComboSurfaceLayer}{endPattern}";
        public static readonly string ROAD_CENTER_LINE_LAYER_PATTERN = $"(?i){separatorPattern}{roadCenterLineLayer}{endPattern}";

        // Additional layer patterns using composable pattern separation
        public static readonly string SIDEWALK_LAYER_PATTERN = $"(?i){separatorPattern}{sidewalkLayer}{endPattern}";
        public static readonly string PROPERTY_LINE_LAYER_PATTERN = $"(?i){separatorPattern}{propertyLineLayer}{endPattern}";
        public static readonly string POND_TOP_OF_BANK_LAYER_PATTERN = $"(?i){separatorPattern}{pondTopOfBankLayer}{endPattern}";
        public static readonly string BASIN_LAYER_PATTERN = $"(?i){separatorPattern}{basinLayer}{endPattern}";
        public static readonly string LIMIT_OF_GRADE_LAYER_PATTERN = $"(?i){separatorPattern}{limitOfGradeLayer}{endPattern}";
        public static readonly string LIMIT_OF_EXCLUSION_LAYER_PATTERN = $"(?i){separatorPattern}{limitOfExclusionLayer}{endPattern}";
        public static readonly string WETLAND_BUFFER_LINE_LAYER_PATTERN = $"(?i){separatorPattern}{wetlandBufferLineLayer}{endPattern}";

        #region Layer Constants

        public static string InvalidFeatureLineLayerName = "Invalid Grading FL";
        public static Color InvalidFeatureLineLayerColor = Color.FromRgb(255, 192, 203);       // pink


        public static string ValidFeatureLineLayerName = "Z_Grading FL";
        public static Color ValidFeatureLineLayerColor = Color.FromRgb(0, 255, 255); // Cyan


        public static string InvalidSiteLayerName = "Invalid Site";
        public static Color InvalidSiteLineLayerColor = Color.FromRgb(0, 0, 255);             // Blue

        public static string InvalidExtendLayerName = "Invalid Extender";
        public static Color InvalidExtendLayerColor = Color.FromRgb(0, 0, 255);               // Blue

        public static string InvalidElevationLayerName = "Invalid Elevation";
        public static Color InvalidElevationLayerColor = Color.FromRgb(128, 0, 128);          // Purple

        public static string InvalidSplitLayerName = "Invalid Split";
        public static Color InvalidSplitLayerColor = Color.FromRgb(255, 250, 205);            // Lemon Chiffon
        public static string InvalidAdjacentLayerName = "Invalid Adjacent";
        public static Color InvalidAdjacentLayerColor = Color.FromRgb(255, 0, 0);             // Red
        
        public static string InvalidOverlapLayerName = "Overlapping Curves";
        public static Color OverlappingCurvesLayerColor = Color.FromRgb(255, 165, 0);        // Orange
        public static LineWeight OverlappingCurvesLayerWeight = LineWeight.LineWeight100;    // Thick line weight for visibility


        // Registry to store actual JSON file names (preserving Pascal case like "TopSoil", "POND_TOP_OF_BANK")
        // Key: JSON file name, Value: Same JSON file name (for now - can be extended with metadata later)
        public static Dictionary<string, string> LayerJsonNames = new Dictionary<string, string>();

        public static string ROAD_COMBO_JSON_NAME = "surfaces";
        public static string SITE_JSON_NAME = "site";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string CURB_JSON_NAME = "curb";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string LOTLINE_JSON_NAME = "lot_line";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string EDGE_OF_PAVEMENT_JSON_NAME = "edge_of_pavement";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string EDGE_OF_SWALE_JSON_NAME = "edge_of_road_side_swale";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string RIGHT_OF_WAY_JSON_NAME = "right_of_way";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string CORRIDOR_CURB_JSON_NAME = "corridor_curb";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string CORRIDOR_EDGE_OF_PAVEMENT_JSON_NAME = "corridor_edge_of_pavement";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string ROAD_CENTER_LINE_JSON_NAME = "road_center_line";

        // New layer JSON names for the additional layers
        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string SIDEWALK_JSON_NAME = "sidewalk";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string PROPERTY_LINE_JSON_NAME = "property_line";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string POND_TOP_OF_BANK_JSON_NAME = "pond_top_of_bank";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string BASIN_JSON_NAME = "basin";

        public static string LIMIT_OF_GRADE_JSON_NAME = "limit_of_grade";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string LIMIT_OF_EXCLUSION_JSON_NAME = "limit_of_exclusion";

        [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
        public static string WETLAND_BUFFER_LINE_JSON_NAME = "wetland_buffer_line";

        public static string BLOCK_REFERENCE_NAME = "BlockReference";

        public static string GRADED_FEATURELINES_STYLE_NAME = "Z_GFL";


        #endregion

        /// <summary>
        /// Registers layer names discovered from the frontend into the LayerJsonNames registry.
        /// Preserves original casing (e.g., "TopSoil", "POND_TOP_OF_BANK", "WetlandBuffer").
        /// </summary>
        /// <param name="layersFromFrontend">Dictionary of layer names from JSON configuration</param>
        public static void RegisterLayerJsonNames(Dictionary<string, List<string>> layersFromFrontend)
        {
            // Registration replaces the previous set; a call with an empty dictionary leaves the
            // registry empty.
            LayerJsonNames.Clear();

            foreach (var layerGroup in layersFromFrontend)
            {
                var layerName = layerGroup.Key;
                // A group is registered only when it has a name, is not a system name and has at
                // least one selection.
                if (!string.IsNullOrEmpty(layerName) && !IsSystemLayer(layerName) &&
                    layerGroup.Value != null && layerGroup.Value.Any())
                {
                    // Preserve the original casing from frontend exactly as received
                    LayerJsonNames[layerName] = layerName;
                    GradingFeatureLinesLogger.Debug($"\nRegistered dynamic layer: {layerName}");
                }
            }
        }

        /// <summary>
        /// Gets all JSON layer names registered in the LayerJsonNames registry.
        /// </summary>
        public static IEnumerable<string> GetAllLayerJsonNames()
        {
            return LayerJsonNames.Keys;
        }

        private static HashSet<string> _systemLayers;

        /// <summary>
        /// Checks if a layer is a system layer that should be excluded from dynamic registration.
        /// </summary>
        public static bool IsSystemLayer(string layerName)
        {
            // Built once on first use from the name fields as they are at that moment; later
            // changes to those static fields do not affect it.
            _systemLayers ??= new HashSet<string>
            {
                InvalidFeatureLineLayerName,
                InvalidExtendLayerName,
                InvalidSplitLayerName,
                InvalidAdjacentLayerName,
                InvalidOverlapLayerName,
                SITE_JSON_NAME,
                ROAD_COMBO_JSON_NAME,
                BLOCK_REFERENCE_NAME
            };

            // The set uses default ordinal comparison, so matching is case-sensitive: "Site" is
            // not treated as "site".
            return _systemLayers.Contains(layerName);
        }

        /// <summary>
        /// Generates a composed regex pattern by adding start delimiter boundary components before and delimiter after
        /// the given layer name. This allows matching layers with dash or underscore delimiters like "rw_center",
        /// "168-rw-center", "arc_stk_rw_rpt" etc. View Layer Pattern section in Constants Class. The pattern allows
        /// matching on first or last segment of layer name. eg layer = "_CL" will have the resulting regex 
        /// "(?i)(^|[-_])CL([-_]|$)" or layer ="_Prop-Line" will have resulting regex "(?i)(^|[-_])Prop-Line([-_]|$)".
        /// </summary>
        /// <param name="layerName">Layer name to embed in the composed pattern</param>
        /// <returns>Complete regex pattern with delimiter boundary logic</returns>
        public static string GetComposedLayerPattern(string layerName)
        {
            // The name is inserted without escaping, so regex characters in it act as pattern
            // syntax. With "rw", "168-rw-center" and "RW" match but "crwd" does not.
            return $"(?i){separatorPattern}{layerName}{endPattern}";
        }



        private readonly Database _database;
        private readonly Editor _editor;

        public LayerManager(Database database, Editor editor)
        {
            _database = database;
            _editor = editor;
        }

        /// <summary>
        /// Ensures a layer exists in the database, creating it if necessary
        /// </summary>
        /// <param name="transaction">The transaction to use</param>
        /// <param name="layerName">Name of the layer</param>
        /// <param name="color">Color for the layer</param>
        public void EnsureLayerExists(Transaction transaction, string layerName, Color color, LineWeight lineWeight)
        {
            using LayerTable layerTable = (LayerTable)transaction.GetObject(_database.LayerTableId, OpenMode.ForRead);
            // Existing layers are left as they are; color and line weight apply only when the
            // layer is first created.
            if (!layerTable.Has(layerName))
            {
                // Upgraded to write only when a record must be added, so the common case stays
                // read-only.
                layerTable.UpgradeOpen();
                LayerTableRecord layerTableRecord = new LayerTableRecord
                {
                    Name = layerName,
                    Color = color,
                    LineWeight = lineWeight
                };
                layerTable.Add(layerTableRecord);
                // Registers the new record with the transaction so it is committed or discarded
                // with it.
                transaction.AddNewlyCreatedDBObject(layerTableRecord, true);
            }
        }

        public void AddCurveToLayer(Transaction transaction, ObjectId curveId, string layerName, Color color)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            // Ids that are not curves are ignored without error.
            if (transaction.GetObject(curveId, OpenMode.ForWrite) is not Curve curve)
            {
                return;
            }

            // Ensure the layer exists and set its color
            EnsureLayerExists(transaction, layerName, color, LineWeight.ByLineWeightDefault);

            // Check if the curve is already on the specified layer
            if (curve.Layer != layerName)
            {
                curve.Layer = layerName;
            }
            else
            {
                GradingFeatureLinesLogger.Debug($"\nThe curve is already on the specified layer.\n");
            }
        }





        public static ObservableCollection<string> GetAllLayerNames()
        {
            using TransactionContext tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(GetAllLayerNames));
            // The transaction is completed before the processor call; the collection is built
            // after it.
            tc.Complete();
            return new ObservableCollection<string>(CurveProcessor.GetActiveLayersNames());
        }

        public static ObservableCollection<string> GetCorridorFeatureLineCodeNames()
        {
            using TransactionContext tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(GetCorridorFeatureLineCodeNames));
            tc.Complete(); // Read-only operation
            return new ObservableCollection<string>(CorridorProcessor.GetAllUniqueFeatureLineCodeNames());
        }

        /// <summary>
        /// Gets surface names as ObservableCollection of strings (surface names only)
        /// </summary>
        /// <returns>ObservableCollection of unique surface names</returns>
        public static ObservableCollection<string> GetSurfaceNames()
        {
            using TransactionContext tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(GetSurfaceNames));
            tc.Complete();
            return new ObservableCollection<string>(SurfaceProcessor.GetAllSurfacesLayerNames().Select(lm => lm.Value));
        }
        /// <summary>
        /// Compares a frontend-selected layer value to a CAD layer name for matching, supporting both full and nested (sub) layer names.
        /// 
        /// This method is used to determine if a selected layer from the UI (which may be the full layer path, e.g. "STORM$0$STORM-INLET",
        /// or just the sub-layer, e.g. "STORM-INLET") matches the actual CAD layer name (which may also be nested or not).
        /// 
        /// Matching logic:
        /// 1. Performs a case-insensitive match on the full layer name.
        /// 2. If no match, attempts to match against the sub-layer (the part after the last '|') in the CAD layer name.
        /// 3. If still no match, attempts to match the selected value as a sub-layer against the CAD layer name.
        /// 
        /// This ensures compatibility with both top-level and nested layer naming conventions.
        /// </summary>
        /// <param name="selectedLayerValue">The layer value as selected in the UI (may be full or sub-layer name).</param>
        /// <param name="cadLayerName">The actual layer name from the CAD entity (may be full or sub-layer name).</param>
        /// <returns>True if the selected value matches the CAD layer name (either directly or as a sub-layer); otherwise, false.</returns>
        public static bool LayerNameMatchesSelection(string selectedLayerValue, string cadLayerName)
        {
            // Null, empty or whitespace on either side never matches, even when both are blank.
            if (string.IsNullOrWhiteSpace(selectedLayerValue) || string.IsNullOrWhiteSpace(cadLayerName))
                return false;

            // 1. Direct match
            if (string.Equals(selectedLayerValue, cadLayerName, StringComparison.OrdinalIgnoreCase))
                return true;

            // 2. Check if CAD layer is nested and matches the sub-layer
            int lastPipeIndex = cadLayerName.LastIndexOf('|');
            // A trailing '|' leaves no sub-layer, so the index must be before the last character
            // before taking the substring.
            if (lastPipeIndex >= 0 && lastPipeIndex < cadLayerName.Length - 1)
            {
                string subLayerName = cadLayerName.Substring(lastPipeIndex + 1);
                if (string.Equals(selectedLayerValue, subLayerName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // 3. Optionally, check if selectedLayerValue is sub-layer and cadLayerName is nested
            lastPipeIndex = selectedLayerValue.LastIndexOf('|');
            // The reverse case: a selected value of "A|B" matches a CAD layer named just "B".
            if (lastPipeIndex >= 0 && lastPipeIndex < selectedLayerValue.Length - 1)
            {
                string selectedSubLayer = selectedLayerValue.Substring(lastPipeIndex + 1);
                if (string.Equals(selectedSubLayer, cadLayerName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the JSON file name that contains the specified object's layer.
        /// </summary>
        /// <typeparam name="T">Object type (TinSurface, CorridorFeatureLine, Corridor, Curve)</typeparam>
        /// <param name="layerNames">Dictionary of layer names</param>
        /// <param name="tempObj">Object to get JSON file name for</param>
        /// <returns>JSON file name or empty string if not found</returns>
        public static string GetJsonFileNameByObjectType<T>(Dictionary<string, List<LayerModel>> layerNames, T tempObj)
        {
            var jsonLayerNames = GetJsonLayerNamesForObject(layerNames, tempObj);
            // Only the first matching group is returned, so when a layer is selected in several
            // groups the result follows dictionary enumeration order.
            return jsonLayerNames.Count > 0 ? jsonLayerNames[0] : string.Empty;
        }

        /// <summary>
        /// Gets ALL JSON layer names that contain the specified object's CAD layer across all processors.
        /// </summary>
        /// <typeparam name="T">Object type (TinSurface, CorridorFeatureLine, Corridor, Curve)</typeparam>
        /// <param name="layerNames">Dictionary of layer names</param>
        /// <param name="tempObj">Object to get JSON layer names for</param>
        /// <returns>List of JSON layer names (empty list if not found)</returns>
        public static List<string> GetJsonLayerNamesForObject<T>(Dictionary<string, List<LayerModel>> layerNames, T tempObj)
        {
            List<string> jsonLayerNames = new List<string>();

            if (tempObj == null || layerNames == null)
                return jsonLayerNames;

            // Determine the CAD layer name and object type
            string nameToMatch = null;

            if (tempObj is TinSurface tinSurface)
            {
                nameToMatch = tinSurface.Name;
            }
            else if (tempObj is CorridorFeatureLine featureLine)
            {
                nameToMatch = featureLine.CodeName;
            }
            else if (tempObj is Corridor corridor)
            {
                nameToMatch = corridor.Layer;
            }
            else if (tempObj is Curve curve)
            {
                nameToMatch = curve.Layer;
            }
            else if (tempObj is Alignment alignment)
            {
                nameToMatch = alignment.Layer;
            }
            else if (tempObj is FeatureLine featureline)
            {
                nameToMatch = featureline.Layer;
            }

            if (string.IsNullOrEmpty(nameToMatch))
                return jsonLayerNames;

            // Surfaces may still match the road combo (surfaces) group, although it is a system layer.
            bool tinBelongsToRoadsComboBucket = tempObj is TinSurface;

            foreach (var entry in layerNames)
            {
                // System groups are skipped, except that a TinSurface may still match the road
                // combo group, whose key is itself a system name.
                if (IsSystemLayer(entry.Key) && !(tinBelongsToRoadsComboBucket && string.Equals(entry.Key, ROAD_COMBO_JSON_NAME, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // An object may match several groups; every matching key is returned in dictionary
                // enumeration order.
                if (entry.Value == null || !entry.Value.Any(ln => LayerNameMatchesSelection(ln.Value, nameToMatch)))
                    continue;

                jsonLayerNames.Add(entry.Key);
            }

            return jsonLayerNames;
        }


        /// <summary>
        /// Filters layer names to return only those that have items in the surface names list.
        /// Uses existing GetAllLayerNames() and GetSurfaceLayers() methods for composition.
        /// </summary>
        /// <returns>ObservableCollection of layer names that are also surface names</returns>
        /// <exception cref="Exception">Propagates exceptions from called methods</exception>
        public static ObservableCollection<string> FilterNoSurfaceLayerNames()
        {
            // Get all available layer names using existing method
            var allLayers = GetAllLayerNames();

            // Create result collection for matching layers
            var noSurfaceLayers = new ObservableCollection<string>();

            // Get surface names using existing method
            var surfaceNames = GetSurfaceNames();


            // Filter layer names that exist in surface list

            foreach (string layerName in allLayers)
            {
                // Exact, case-sensitive comparison against surface names; layers differing only in
                // case are kept.
                if (!surfaceNames.Contains(layerName))
                {
                    noSurfaceLayers.Add(layerName);
                }
            }


            return noSurfaceLayers;
        }

        /// <summary>
        /// Collects distinct layer names from entities inside a BlockTableRecord (model space etc. or block definition),
        /// recursing into nested block definitions once per definition per call via the cache.
        /// Includes the layers of nested inserts and of the definition's entities.
        /// </summary>
        private static HashSet<string> GetOrCollectBlockDefinitionLayerNames(
            Transaction transaction,
            ObjectId blockTableRecordId,
            Dictionary<ObjectId, HashSet<string>> definitionLayerCache,
            HashSet<ObjectId> visiting)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (blockTableRecordId.IsNull || blockTableRecordId.IsErased || !blockTableRecordId.IsValid)
                return result;

            // Cached sets are shared between callers, so the caller must treat the returned set as
            // read-only; adding to it would change the result for every later reference to that
            // definition.
            if (definitionLayerCache != null && definitionLayerCache.TryGetValue(blockTableRecordId, out var cached))
                return cached;

            // A definition already on the current recursion path returns an empty set instead of
            // recursing, so a block that contains itself directly or indirectly cannot loop
            // forever.
            if (!visiting.Add(blockTableRecordId))
                return result; // recursion guard for nested/circular references

            var recursionCollected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (transaction.GetObject(blockTableRecordId, OpenMode.ForRead) is BlockTableRecord btr)
            {
                // Each child is guarded separately so one unreadable entity only loses its own
                // layer, not the rest of the definition.
                foreach (ObjectId childId in btr)
                {
                    try
                    {
                        DBObject obj = transaction.GetObject(childId, OpenMode.ForRead);

                        // A nested insert contributes both the layers inside its definition and
                        // the layer the insert itself sits on.
                        if (obj is BlockReference nestedRef)
                        {
                            foreach (string nested in GetOrCollectBlockDefinitionLayerNames(
                                transaction, nestedRef.BlockTableRecord, definitionLayerCache, visiting))
                            {
                                recursionCollected.Add(nested);
                            }

                            // insert entity's own layer
                            if (!string.IsNullOrEmpty(nestedRef.Layer))
                                recursionCollected.Add(nestedRef.Layer);
                        }
                        else if (obj is Autodesk.AutoCAD.DatabaseServices.Entity entity)
                        {
                            if (!string.IsNullOrEmpty(entity.Layer))
                                recursionCollected.Add(entity.Layer);
                        }
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException
                                                  && ex is not StackOverflowException
                                                  && ex is not AccessViolationException
                                                  && ex is not ThreadAbortException)
                    {
                        // Skip problematic entities inside nested block definitions; do not abort the parent scan.
                        GradingFeatureLinesLogger.Instance.LogMessage(
                            $"Skipped entity in nested BlockTableRecord: {ex.Message}", LogLevel.Warning);
                    }
                }
            }

            // Removed from the path once finished so a sibling insert of the same definition is
            // not mistaken for a cycle; it is served from the cache instead.
            visiting.Remove(blockTableRecordId);

            // Add rather than indexer assignment: a definition is cached only after its scan
            // completes, and the early cache lookup keeps the same id from being added twice in
            // one call.
            definitionLayerCache?.Add(blockTableRecordId, recursionCollected);
            return recursionCollected;
        }



        public static List<SelectionFilter> CreateBlockLotLayerSelectionFilters(Dictionary<string, List<LayerModel>> selectedLayersAfterSurfaceConversion)
        {
            return GetUniqueSelectedLayerNames(selectedLayersAfterSurfaceConversion)
                .Select(layerName => new SelectionFilter(SelectionFilterTypedValues.LayerTypedValues(layerName)))
                .ToList();

        }

        /// <summary>
        /// Retrieves block reference layers and their associated sublayers from the active AutoCAD document.
        /// This method identifies all block references in the active model space and maps their layers
        /// to the unique sublayers contained within each block reference's definition.
        /// </summary>
        /// <returns>Dictionary containing the main layer name as key and a collection of associated sublayer names as value</returns>
        public static Dictionary<string, ObservableCollection<string>> GetBlockReferenceLayers()
        {
            Dictionary<string, ObservableCollection<string>> blockReferenceLayers = new Dictionary<string, ObservableCollection<string>>();

            // Collected in its own transaction before this method's transaction starts.
            var xrefObjectIds = GetAllExternalReferenceObjectIds();
            var xrefObjectIdSet = xrefObjectIds != null ? new HashSet<ObjectId>(xrefObjectIds) : new HashSet<ObjectId>();

            using TransactionContext tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(GetBlockReferenceLayers));
            // The transaction in use is the top transaction started by the context above, not a
            // handle from the context itself.
            Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            Database db = DocumentManager.DocumentDatabase;

            // tr is not checked for null here, unlike the sibling methods.
            if (tr.GetObject(db.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
            {
                tc.Complete();
                return blockReferenceLayers;
            }

            ObjectId modelSpaceId = blockTable[BlockTableRecord.ModelSpace];
            if (tr.GetObject(modelSpaceId, OpenMode.ForRead) is not BlockTableRecord modelSpace)
            {
                tc.Complete();
                return blockReferenceLayers;
            }

            RXClass blockRefClass = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(BlockReference));

            var definitionLayerCache = new Dictionary<ObjectId, HashSet<string>>();

            void ProcessBlockReferenceWithLayer(ObjectId blockRefId)
            {
                try
                {
                    if (tr.GetObject(blockRefId, OpenMode.ForRead) is not BlockReference blockRef)
                        return;

                    string bLayer = blockRef.Layer;
                    if (tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) is not BlockTableRecord blockRecord)
                        return;

                    // The host entry is created before collecting, so a reference whose definition
                    // yields no layers still lists its own layer with an empty collection.
                    if (!blockReferenceLayers.ContainsKey(bLayer))
                        blockReferenceLayers[bLayer] = new ObservableCollection<string>();

                    // A fresh recursion-path set per reference, while the definition cache is
                    // shared across all references in this call.
                    var allInnerLayers = GetOrCollectBlockDefinitionLayerNames(
                        tr,
                        blockRecord.ObjectId,
                        definitionLayerCache,
                        new HashSet<ObjectId>());

                    // Merge into the host layer's collection (nested layers are accumulated, not replaced).
                    var hostCollection = blockReferenceLayers[bLayer];
                    // Several references on the same host layer merge their inner layers into one
                    // list without duplicates.
                    foreach (string innerLayer in allInnerLayers)
                    {
                        if (!hostCollection.Contains(innerLayer))
                            hostCollection.Add(innerLayer);
                    }
                }
                catch (RuntimeException) { }
                catch (Exception ex) when (ex is not OutOfMemoryException
                                              && ex is not StackOverflowException
                                              && ex is not AccessViolationException
                                              && ex is not ThreadAbortException)
                {
                    GradingFeatureLinesLogger.Instance.LogMessage($"Skipped BlockReference (System.Exception): {ex.Message}", LogLevel.Warning);
                }
            }

            var validXrefRefs = xrefObjectIdSet.Where(xrefId =>
                xrefId.IsValid && !xrefId.IsNull && !xrefId.IsErased && !xrefId.IsEffectivelyErased);

            foreach (ObjectId xrefId in validXrefRefs)
            {
                ProcessBlockReferenceWithLayer(xrefId);
            }

            // Plain block references in model space; external references were already handled
            // above and are skipped here.
            foreach (ObjectId blockRefId in modelSpace)
            {
                if (blockRefId.IsNull || blockRefId.IsErased || blockRefId.IsEffectivelyErased || !blockRefId.IsValid ||
                    blockRefId.ObjectClass != blockRefClass || xrefObjectIdSet.Contains(blockRefId))
                    continue;

                ProcessBlockReferenceWithLayer(blockRefId);
            }

            tc.Complete();
            
            return blockReferenceLayers;
        }




        public static Dictionary<string, List<LayerModel>> ConvertSurfaceNamesToLayerNames(Dictionary<string, List<LayerModel>> selectedLayers)
        {
            if (selectedLayers == null) return null;
            
            // A shallow copy: the lists for non-surface groups are shared with the input, not
            // duplicated.
            var convertedLayers = new Dictionary<string, List<LayerModel>>(selectedLayers);
            var logger = GradingFeatureLinesLogger.Instance;

            using TransactionContext tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(ConvertSurfaceNamesToLayerNames));
            
            foreach (var kvp in selectedLayers)
            {
                if (kvp.Key == LayerManager.ROAD_COMBO_JSON_NAME)
                {
                    try
                    {
                        // Only the road combo group is rewritten; its selections are replaced by
                        // the actual surface layer models whose value matches any selected value.
                        var actualSurfaceLayers = SurfaceProcessor.GetAllSurfacesLayerNames();

                        // With no surfaces in the drawing, the untouched input dictionary is
                        // returned for all groups, not the copy.
                        if (!actualSurfaceLayers.Any())
                        {
                            tc.Complete();
                            return selectedLayers;
                        }

                        // Build a case-insensitive HashSet of the selected values once, then do a
                        // single pass over the actual surface layers.
                        var selectedLayerValues = selectedLayers
                            .SelectMany(kv => kv.Value)
                            .Where(layer => !string.IsNullOrEmpty(layer.Value))
                            .Select(layer => layer.Value)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

                        var actuallist = actualSurfaceLayers
                            .Where(layerModel => layerModel.Value != null &&
                                                 selectedLayerValues.Contains(layerModel.Value))
                            .ToList();

                        convertedLayers[kvp.Key] = actuallist;

                        logger.LogOperation("LayerManager.ConvertSurfaceNamesToLayerNames.Converted",
                            "Converted surface names to layer names",
                            new Dictionary<string, object> {
                                {"OriginalCount", kvp.Value.Count},
                                {"ConvertedCount", actuallist.Count},
                                {"FilteredFromCount", actualSurfaceLayers.Count}
                            });
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("LayerManager.ConvertSurfaceNamesToLayerNames.Error",
                            "Failed to convert surface names to layer names", ex);

                        // On failure the group keeps its original selections so the rest of the
                        // conversion continues.
                        convertedLayers[kvp.Key] = kvp.Value;
                    }
                }
                else
                {
                    convertedLayers[kvp.Key] = kvp.Value;
                }
            }

            tc.Complete();
            return convertedLayers;
        }



        /// <summary>
        /// Collects all unique layer names in the selected layers dictionary.
        /// </summary>
        /// <param name="selectedLayers">Layers selected by the user, organized by JSON layer names.</param>
        /// <returns>A HashSet showing the unique layer names from the values in the dictionary.</returns>
        public static HashSet<string> GetUniqueSelectedLayerNames(Dictionary<string, List<LayerModel>> selectedLayers)
        {
            HashSet<string> uniqueLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (selectedLayers == null)
            {
                return uniqueLayerNames;
            }

            // Handle surfaces specially - for selected surfaces, use the names of their layer models
            if (selectedLayers.TryGetValue(LayerManager.ROAD_COMBO_JSON_NAME, out var surfacesSelections))
            {
                foreach (var surfaceSelection in surfacesSelections.Where(sl => !string.IsNullOrEmpty(sl.Name)))
                {
                    uniqueLayerNames.Add(surfaceSelection.Name);
                }
            }

            // Get layer names from other categories (excluding surfaces)
            foreach (var kvp in selectedLayers
                .Where(kvp => kvp.Key != LayerManager.ROAD_COMBO_JSON_NAME))
            {
                // Comparison is case-insensitive, so "ROW" and "row" from different groups count
                // once.
                foreach (var selectedLayer in kvp.Value.Where(l => !string.IsNullOrEmpty(l.Value)))
                {
                    uniqueLayerNames.Add(selectedLayer.Value);
                }
            }

            return uniqueLayerNames;
        }

        /// <summary>
        /// Gets block reference ObjectIds whose definition includes any of the target inner layer names (from filtered entities).
        /// Used for pointFilter to limit selection to relevant external reference blocks.
        /// </summary>
        public static List<ObjectId> GetBlockReferenceObjectIdsMatchingInnerLayers(IEnumerable<string> targetLayerNames)
        {
            var target = new HashSet<string>(
                (targetLayerNames ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)),
                StringComparer.OrdinalIgnoreCase);
            if (target.Count == 0)
                return new List<ObjectId>();

            var result = new List<ObjectId>();
            var seen = new HashSet<ObjectId>();

            var xrefObjectIds = GetAllExternalReferenceObjectIds();
            var xrefObjectIdSet = xrefObjectIds != null ? new HashSet<ObjectId>(xrefObjectIds) : new HashSet<ObjectId>();

            using TransactionContext tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(GetBlockReferenceObjectIdsMatchingInnerLayers));
            Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            Database db = DocumentManager.DocumentDatabase;

            if (tr == null || db == null)
            {
                tc.Complete();
                return result;
            }

            if (tr.GetObject(db.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
            {
                tc.Complete();
                return result;
            }

            ObjectId modelSpaceId = blockTable[BlockTableRecord.ModelSpace];
            if (tr.GetObject(modelSpaceId, OpenMode.ForRead) is not BlockTableRecord modelSpace)
            {
                tc.Complete();
                return result;
            }

            RXClass blockReferenceClass = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(BlockReference));
            var cache = new Dictionary<ObjectId, HashSet<string>>();

            void Consume(ObjectId blockRefId)
            {
                try
                {
                    if (tr.GetObject(blockRefId, OpenMode.ForRead) is not BlockReference br)
                        return;
                    if (tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) is not BlockTableRecord blockRecord)
                        return;
                    var layersInRef = GetOrCollectBlockDefinitionLayerNames(
                        tr,
                        blockRecord.ObjectId,
                        cache,
                        new HashSet<ObjectId>());
                    // Each inner layer is tested against every target with the nested-name rules,
                    // so "X|STORM" inside an external reference matches a target of "STORM".
                    bool containsTarget = layersInRef.Any(l => l != null && target.Any(t => LayerNameMatchesSelection(t, l)));
                    if (!containsTarget)
                        return;
                    // The seen set keeps an id from being added twice if it is reached by both
                    // loops.
                    if (seen.Add(blockRefId))
                        result.Add(blockRefId);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    GradingFeatureLinesLogger.Instance.LogMessage($"GetBlockReferenceObjectIdsMatchingInnerLayers: AutoCAD exception ignored: {ex.Message}", LogLevel.Warning);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException
                                              && ex is not StackOverflowException
                                              && ex is not AccessViolationException
                                              && ex is not ThreadAbortException)
                {
                    GradingFeatureLinesLogger.Instance.LogMessage($"GetBlockReferenceObjectIdsMatchingInnerLayers: skipped {ex.Message}", LogLevel.Warning);
                }
            }

            // External references are consumed first; the model space loop then skips them so each
            // reference is checked only once.
            foreach (ObjectId xrefId in xrefObjectIdSet.Where(id =>
                         id.IsValid && !id.IsNull && !id.IsErased && !id.IsEffectivelyErased))
                Consume(xrefId);

            foreach (ObjectId id in modelSpace)
            {
                if (id.IsNull || id.IsErased || id.IsEffectivelyErased || !id.IsValid ||
                    id.ObjectClass != blockReferenceClass || xrefObjectIdSet.Contains(id))
                    continue;

                Consume(id);
            }

            tc.Complete();
            return result;
        }


        public static string GetCurveJSONLayerName(Dictionary<string, List<LayerModel>> layerNames, Curve curve)
        {
            string layerName = string.Empty;
            // Find the JSON layer group whose layer models contain the curve's layer

            foreach (var layerModelList in layerNames)
            {
      
                // The curve layer is escaped and anchored, so this is an exact, case-sensitive
                // whole-name match; nested '|' names are not split here.
                string pattern = $"^{Regex.Escape(curve.Layer)}$";
                if (layerModelList.Value.Find
                        (ln => Regex.IsMatch(ln.Value, pattern)) != null)
                {
                    layerName = layerModelList.Key;
                    return layerName;
                }
            }

            // Return empty string if layer not found
            return layerName;
        }

        /// <summary>
        /// Gets the ObjectIds of all block references in the active model space that are from external references.
        /// This method checks each BlockReference to determine if its block table record is from an external reference
        /// by examining the IsFromExternalReference property.
        /// </summary>
        /// <returns>List of ObjectIds for block references that are from external references</returns>
        public static List<ObjectId> GetAllExternalReferenceObjectIds()
        {
            var externalReferenceIds = new List<ObjectId>();
            
            using TransactionContext tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(GetAllExternalReferenceObjectIds));
            
            Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            Database db = DocumentManager.DocumentDatabase;

            if (tr == null || db == null)
            {
                tc.Complete();
                return externalReferenceIds;
            }

            // Get the block table
            if (tr.GetObject(db.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
            {
                tc.Complete();
                return externalReferenceIds;
            }

            // Get the model space block table record
            ObjectId modelSpaceId = blockTable[BlockTableRecord.ModelSpace];
            if (tr.GetObject(modelSpaceId, OpenMode.ForRead) is not BlockTableRecord modelSpace)
            {
                tc.Complete();
                return externalReferenceIds;
            }

            // Iterate through all entities in model space
            RXClass blockRefClass = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(BlockReference));
            
            foreach (ObjectId entityId in modelSpace)
            {
                if (entityId.IsNull || entityId.IsErased || entityId.IsEffectivelyErased || !entityId.IsValid || 
                    entityId.ObjectClass != blockRefClass)
                    continue;

                try
                {
                    BlockReference blockRef = tr.GetObject(entityId, OpenMode.ForRead) as BlockReference;
                    if (blockRef == null)
                        continue;

                    // Check if this block table record is from an external reference
                    BlockTableRecord blockTableRecord = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (blockTableRecord == null)
                        continue;

                    // Only references whose definition comes from an external drawing are kept;
                    // plain blocks are skipped.
                    if (!blockTableRecord.IsFromExternalReference)
                        continue;

                    externalReferenceIds.Add(entityId);
                }
                catch (RuntimeException)
                {
                    // Skip problematic block references
                    continue;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException
                                              && ex is not StackOverflowException
                                              && ex is not AccessViolationException
                                              && ex is not ThreadAbortException)
                {
                    // Skip any other unexpected errors
                    GradingFeatureLinesLogger.Instance.LogMessage($"Unexpected Exception on BlockReference ObjectId {entityId}: {ex.Message}", LogLevel.Warning);
                    continue;
                }
            }

            tc.Complete();
            return externalReferenceIds;
        }

    }
}
