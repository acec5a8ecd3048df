using EVMENIX.Civil3D.Common.Managers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Core.FileCheck
{
    /// <summary>
    /// The FileCheck-scope DRTWRK layer vocabulary: the 13 line-like layer types
    /// FileCheck collects — lot lines, right-of-way lines, road center lines,
    /// curbs, edge of pavement lines, edge of swale lines, sidewalks, property
    /// lines, pond top of bank, basins, limit of grade, limit of exclusion and
    /// wetland buffer lines.
    /// </summary>
    internal static class FileCheckLayerVocabulary
    {
        /// <summary>
        /// The full FileCheck-scope layer vocabulary.
        /// </summary>
        public static IReadOnlyList<(string DrtwrkJsonName, string LayerNumericPattern)> All
            => AllLayers;

        /// <summary>
        /// The drawing-wide line-like layer vocabulary, used by FileCheck's
        /// whole-file collection. Two of these have asymmetric
        /// DrtwrkJsonName/LayerNumericPattern pairs: RW_LINES_LAYER_PATTERN
        /// under RIGHT_OF_WAY_JSON_NAME, and SIDEWALK_LAYER_PATTERN (singular)
        /// under SIDEWALK_JSON_NAME.
        /// </summary>
        private static readonly IReadOnlyList<(string DrtwrkJsonName, string LayerNumericPattern)> AllLayers =
            new List<(string DrtwrkJsonName, string LayerNumericPattern)>
            {
                (LayerManager.LOTLINE_JSON_NAME,             LayerManager.LOT_LINES_LAYER_PATTERN),
                (LayerManager.RIGHT_OF_WAY_JSON_NAME,        LayerManager.RW_LINES_LAYER_PATTERN),
                (LayerManager.ROAD_CENTER_LINE_JSON_NAME,    LayerManager.ROAD_CENTER_LINE_LAYER_PATTERN),
                (LayerManager.CURB_JSON_NAME,                LayerManager.CURB_LINES_LAYER_PATTERN),
                (LayerManager.EDGE_OF_PAVEMENT_JSON_NAME,    LayerManager.EOP_LINES_LAYER_PATTERN),
                (LayerManager.EDGE_OF_SWALE_JSON_NAME,       LayerManager.EOS_LINES_LAYER_PATTERN),
                (LayerManager.SIDEWALK_JSON_NAME,            LayerManager.SIDEWALK_LAYER_PATTERN),
                (LayerManager.PROPERTY_LINE_JSON_NAME,       LayerManager.PROPERTY_LINE_LAYER_PATTERN),
                (LayerManager.POND_TOP_OF_BANK_JSON_NAME,    LayerManager.POND_TOP_OF_BANK_LAYER_PATTERN),
                (LayerManager.BASIN_JSON_NAME,               LayerManager.BASIN_LAYER_PATTERN),
                (LayerManager.LIMIT_OF_GRADE_JSON_NAME,      LayerManager.LIMIT_OF_GRADE_LAYER_PATTERN),
                (LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME,  LayerManager.LIMIT_OF_EXCLUSION_LAYER_PATTERN),
                (LayerManager.WETLAND_BUFFER_LINE_JSON_NAME, LayerManager.WETLAND_BUFFER_LINE_LAYER_PATTERN)
            };
    }
}
