/*
 * Reads the global settings JSON into a LayerConfiguration or, when the dictionary type is
 * requested, into just its layer map. The layer map is keyed by JSON name. It is filled from the
 * Curves groups, then from fixed entries for surfaces, sites, corridor curbs, edges of pavement
 * and boundaries. Numeric and text settings fall back to defaults when absent, some of them taken
 * from DocumentManager. A failure while reading is reported to the active editor and logged, and
 * whatever was gathered before it is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Frontend;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Converters
{
    internal class ObjectConverter : JsonConverter
    {
        /// <summary>
        /// Only these two target types use this converter. ReadJson shapes its return value by
        /// which one was asked for.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(LayerConfiguration) || objectType == typeof(Dictionary<string, List<string>>);
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            // These defaults apply when the JSON omits a setting or cannot be read. When the JSON
            // loads but lacks a key, some are replaced by DocumentManager values. A missing
            // MaxIssueLengthToFlag therefore gives DocumentManager.MaxIssueLengthToFlag, while a
            // failed load leaves 1.5.
            var objectLayers = new Dictionary<string, List<string>>();
            var autoTrimOverhangingLotlines = false;
            var trimTolerance = 1.2;
            var projectId = string.Empty;
            var projectName = string.Empty;
            var maxIssueLengthToFlag = 1.5;
            var minIssueLengthToFlag = DocumentManager.MinIssueLengthToFlag;
            var maxOverlapTolerance = 1.0;
            var selectedSurfaceHandleId = string.Empty;
            // Lookups in the property-line surface map ignore the case of the key.
            var propertyLineSurfaceHandleId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Property lookups on the loaded object are case-sensitive, so each key must match
                // the casing used below exactly. Only the property-line surface map accepts both
                // camelCase and PascalCase.
                var jObject = JObject.Load(reader);

                // Extract ProjectId and ProjectName from JSON at top level
                projectId = jObject["ProjectId"]?.ToObject<string>() ?? string.Empty;
                projectName = jObject["ProjectName"]?.ToObject<string>() ?? string.Empty;
                selectedSurfaceHandleId = jObject["SelectedSurfaceHandleId"]?.ToObject<string>() ?? string.Empty;

                GradingFeatureLinesLogger.Debug($"\nObjectConverter: ProjectId extracted = '{projectId}'");
                GradingFeatureLinesLogger.Debug($"\nObjectConverter: SelectedSurfaceHandleId extracted = '{selectedSurfaceHandleId}'");
                GradingFeatureLinesLogger.Debug($"\nObjectConverter: ProjectName extracted = '{projectName}'");

                // Debug: Log raw JToken value
                GradingFeatureLinesLogger.Debug($"\nObjectConverter: Raw ProjectId from JSON = '{jObject["ProjectId"]}'");
                // A key that is present but holds a value that cannot convert throws. Reading then
                // stops, and every setting not yet read keeps its default.
                autoTrimOverhangingLotlines = jObject["autoTrimOverhangingLotlines"]?.ToObject<bool>() ?? false;
                trimTolerance = jObject["trimTolerance"]?.ToObject<double>() ?? 1.2;
                maxIssueLengthToFlag = jObject["MaxIssueLengthToFlag"]?.ToObject<double>() ?? DocumentManager.MaxIssueLengthToFlag;
                // The minimum issue length is never read from the JSON; it always comes from
                // DocumentManager.
                minIssueLengthToFlag = DocumentManager.MinIssueLengthToFlag;
                maxOverlapTolerance = jObject["MaxOverlapTolerance"]?.ToObject<double>() ?? DocumentManager.MaxOverlapTolerance;
                propertyLineSurfaceHandleId = PropertyLineRemediationJsonParser.ParseSurfaceHandleIdMap(jObject["propertyLineSurfaceHandleId"] ?? jObject["PropertyLineSurfaceHandleId"]);
                // Each list is optional. A missing key leaves it null, which the steps below treat
                // as absent or empty.
                var curveLayers = jObject["Curves"]?.ToObject<List<Layers>>();
                var surfaceLayers = jObject["Surfaces"]?.ToObject<List<string>>();
                var siteLayers = jObject["Sites"]?.ToObject<List<string>>();
                var corridorCurbLayers = jObject["CorridorCurb"]?.ToObject<List<string>>();
                var corridorEopLayers = jObject["CorridorEdgeOfPavement"]?.ToObject<List<string>>();
                var boundaryLayerNames = jObject["BoundaryLayerNames"]?.ToObject<List<string>>();

                if (curveLayers != null)
                {
                    GradingFeatureLinesLogger.Debug($"\nObjectConverter: Processing {curveLayers.Count} layer groups from frontend");

                    // Groups are applied in order, and each one replaces any earlier list under
                    // the same key. When two groups resolve to one key, the later group wins.
                    foreach (var layerItem in curveLayers)
                    {
                        if (layerItem?.LayerType == null || layerItem.LayerNames == null)
                        {
                            GradingFeatureLinesLogger.Debug("\nObjectConverter: Skipping null layer item");
                            continue;
                        }

                        // Handle both name formats: snake_case and PascalCase
                        var layerTypeName = layerItem.LayerType.Name;
                        // The key is the type's Value when non-empty, otherwise its Name. Example:
                        // Value "curb_line" with Name "Curb Line" gives "curb_line", and an empty
                        // Value with Name "curb_line" gives the same key.
                        var layerTypeValue = layerItem.LayerType.Value;

                        // Debug: Log name format (snake_case vs PascalCase)
                        if (!string.IsNullOrEmpty(layerTypeName))
                        {
                            var hasSnakeCase = layerTypeName.Contains("_");
                            GradingFeatureLinesLogger.Debug($"\nLayerType.Name format - Key: {layerTypeName}, Contains Snake Case: {hasSnakeCase}");
                        }

                        if (!string.IsNullOrEmpty(layerTypeValue))
                        {
                            var hasSnakeCase = layerTypeValue.Contains("_");
                            GradingFeatureLinesLogger.Debug($"\nLayerType.Value format - Key: {layerTypeValue}, Contains Snake Case: {hasSnakeCase}");
                        }

                        // Prefer Value as key, fall back to Name
                        var key = !string.IsNullOrEmpty(layerTypeValue)
                            ? layerTypeValue
                            : layerTypeName;

                        // The construction-limit value, in any casing, is filed under the
                        // limit-of-exclusion JSON name. The boundary step below then finds that
                        // key already set.
                        if (string.Equals(key, "limit_of_construction", StringComparison.OrdinalIgnoreCase))
                        {
                            key = LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME;
                        }

                        if (string.IsNullOrEmpty(key))
                        {
                            GradingFeatureLinesLogger.Debug("\nObjectConverter: Skipping layer with empty key");
                            continue;
                        }

                        GradingFeatureLinesLogger.Debug($"\nObjectConverter: Processing layer - Name: '{layerTypeName}', Value: '{layerTypeValue}', Using Key: '{key}', LayerNames: [{string.Join(", ", layerItem.LayerNames)}]");

                        // Add/update layer names for this layer type
                        var nonEmptyNames = layerItem.LayerNames
                            .Where(n => !string.IsNullOrWhiteSpace(n))
                            .ToList();

                        // Blank and whitespace-only names are dropped. A group whose names are all
                        // blank still sets its key, to an empty list.
                        objectLayers[key] = nonEmptyNames;
                        GradingFeatureLinesLogger.Debug($"\nObjectConverter: Set layer '{key}' with {nonEmptyNames.Count} layer name(s)");
                    }
                }

                // Ensure all required layer types are present
                objectLayers[LayerManager.ROAD_COMBO_JSON_NAME] = surfaceLayers ?? new List<string>();
                // The surface key above and this site key are always set when reading gets this
                // far, as empty lists if absent from the JSON. Both replace any list a Curves
                // group gave the same key.
                objectLayers[LayerManager.SITE_JSON_NAME] = siteLayers ?? new List<string>();
                // The corridor keys are set only when their lists contain names, and they replace
                // any Curves group with the same key. An empty or missing list leaves whatever was
                // there.
                if (corridorCurbLayers != null && corridorCurbLayers.Any())
                {
                    objectLayers["corridor_curb"] = corridorCurbLayers;
                }
                if (corridorEopLayers != null && corridorEopLayers.Any())
                {
                    objectLayers["corridor_edge_of_pavement"] = corridorEopLayers;
                }
                // Boundary names fill the limit-of-exclusion key only when no Curves group has
                // already set it, including through the construction-limit remap. Blank names are
                // removed here, which is not done for the surface, site and corridor lists.
                if (boundaryLayerNames != null && boundaryLayerNames.Any())
                {
                    var boundaryKey = LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME;
                    if (!objectLayers.ContainsKey(boundaryKey))
                    {
                        MergeLayerNames(objectLayers, boundaryKey, boundaryLayerNames);
                    }
                }
            }
            catch (Exception ex)
            {
                // No exception leaves the converter. The message goes to the active document's
                // editor when there is one, and the partly filled map and remaining defaults are
                // returned. If the failure came before the fixed entries, the surface and site
                // keys are missing.
                DocumentManager.ActiveDocument?.Editor?.WriteMessage($"\nCould not parse global settings: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"Could not parse global settings: {ex.Message}");
            }

            // Return LayerConfiguration with layers and other settings
            if (objectType == typeof(LayerConfiguration))
            {
                return new LayerConfiguration
                {
                    Layers = objectLayers,
                    AutoTrimOverhangingLotlines = autoTrimOverhangingLotlines,
                    TrimTolerance = trimTolerance,
                    ProjectId = projectId,
                    ProjectName = projectName,
                    MaxIssueLengthToFlag = maxIssueLengthToFlag,
                    MinIssueLengthToFlag = minIssueLengthToFlag,
                    MaxOverlapTolerance = maxOverlapTolerance,
                    SelectedSurfaceHandleId = selectedSurfaceHandleId,
                    PropertyLineSurfaceHandleId = propertyLineSurfaceHandleId
                };
            }

            // Return Dictionary<string, List<string>> for backward compatibility
            return objectLayers;
        }

        /// <summary>
        /// Writing passes the value straight to the serializer. None of the reading rules are
        /// reversed.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        /// <summary>
        /// Replaces the list under the key rather than appending to it, after dropping blank names.
        /// A null name list stores an empty list.
        /// </summary>
        private static void MergeLayerNames(Dictionary<string, List<string>> objectLayers, string key, IEnumerable<string> names)
        {
            var list = names?
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList() ?? new List<string>();

            objectLayers[key] = list;
        }
    }
}
