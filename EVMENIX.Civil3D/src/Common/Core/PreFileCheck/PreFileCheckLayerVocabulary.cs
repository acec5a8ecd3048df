/*
 * Pairs each layer-configuration JsonName with its layer name pattern in a fixed, read-only list
 * of thirteen entries. Both values come from LayerManager constants, so this file only fixes which
 * layers belong together and in what order.
 */
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    internal static class PreFileCheckLayerVocabulary
    {
        /// <summary>
        /// Hands out the same list instance on every read. Callers can iterate it but cannot add to
        /// it through this type.
        /// </summary>
        public static IReadOnlyList<(string JsonName, string Pattern)> All => AllLayers;

        /// <summary>
        /// Entries keep the declaration order below. Editing a pattern in LayerManager changes it
        /// here without touching this list.
        /// </summary>
        private static readonly IReadOnlyList<(string JsonName, string Pattern)> AllLayers = new List<(string JsonName, string Pattern)>
        {
            (LayerManager.LOTLINE_JSON_NAME, LayerManager.LOT_LINES_LAYER_PATTERN),
            (LayerManager.RIGHT_OF_WAY_JSON_NAME, LayerManager.RW_LINES_LAYER_PATTERN),
            (LayerManager.ROAD_CENTER_LINE_JSON_NAME, LayerManager.ROAD_CENTER_LINE_LAYER_PATTERN),
            (LayerManager.CURB_JSON_NAME, LayerManager.CURB_LINES_LAYER_PATTERN),
            (LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, LayerManager.EOP_LINES_LAYER_PATTERN),
            (LayerManager.EDGE_OF_SWALE_JSON_NAME, LayerManager.EOS_LINES_LAYER_PATTERN),
            (LayerManager.SIDEWALK_JSON_NAME, LayerManager.SIDEWALK_LAYER_PATTERN),
            (LayerManager.PROPERTY_LINE_JSON_NAME, LayerManager.PROPERTY_LINE_LAYER_PATTERN),
            (LayerManager.POND_TOP_OF_BANK_JSON_NAME, LayerManager.POND_TOP_OF_BANK_LAYER_PATTERN),
            (LayerManager.BASIN_JSON_NAME, LayerManager.BASIN_LAYER_PATTERN),
            (LayerManager.LIMIT_OF_GRADE_JSON_NAME, LayerManager.LIMIT_OF_GRADE_LAYER_PATTERN),
            (LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, LayerManager.LIMIT_OF_EXCLUSION_LAYER_PATTERN),
            (LayerManager.WETLAND_BUFFER_LINE_JSON_NAME, LayerManager.WETLAND_BUFFER_LINE_LAYER_PATTERN)
        };
    }
}
