using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The line work of a site grouped by layer type (lot lines, right of way, road center line,
    /// curbs, edges of pavement, sidewalks, limits of grade...), as the checks and the handler
    /// chain read and replace it. Each group is keyed by its JSON layer name; a group exists for
    /// every layer type a layer was selected for or geometry was found on.
    /// </summary>
    public class BlockLotElements : ProjectWrappers
    {
        private readonly Dictionary<string, BlockLotElementsStructure?> _layerElements =
            new Dictionary<string, BlockLotElementsStructure?>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the groups from the wrapped geometry of each JSON layer name and the selected
        /// layer patterns of each layer type. The geometry lists are held as given, not copied.
        /// </summary>
        /// <param name="elements">Wrapped geometry keyed by JSON layer name.</param>
        /// <param name="layers">Per layer type, the JSON layer name and its selected layer patterns.</param>
        public BlockLotElements(
            Dictionary<string, List<GeometryWrapperBase>> elements,
            List<Dictionary<string, List<string>>> layers)
        {
            elements ??= new Dictionary<string, List<GeometryWrapperBase>>();

            foreach (var layerPatterns in layers ?? new List<Dictionary<string, List<string>>>())
            {
                if (layerPatterns == null)
                    continue;

                foreach (var entry in layerPatterns)
                {
                    if (string.IsNullOrEmpty(entry.Key) || _layerElements.ContainsKey(entry.Key))
                        continue;

                    elements.TryGetValue(entry.Key, out var geometry);
                    string layerName = entry.Value != null && entry.Value.Count > 0
                        ? string.Join(", ", entry.Value)
                        : LayerNamesOf(geometry);
                    _layerElements[entry.Key] = new BlockLotElementsStructure(
                        geometry ?? new List<GeometryWrapperBase>(), layerName);
                }
            }

            // Geometry found under a JSON layer name no pattern was given for still forms a group.
            foreach (var entry in elements)
            {
                if (string.IsNullOrEmpty(entry.Key) || _layerElements.ContainsKey(entry.Key))
                    continue;

                _layerElements[entry.Key] = new BlockLotElementsStructure(
                    entry.Value ?? new List<GeometryWrapperBase>(), LayerNamesOf(entry.Value));
            }
        }

        /// <summary>
        /// True once the elements are recognised and the grading steps may run on them.
        /// </summary>
        public bool CanExecute { get; set; }

        public BlockLotElementsStructure? LotLines
        {
            get => GetLayerElement(LayerManager.LOTLINE_JSON_NAME);
            set => SetLayerElement(LayerManager.LOTLINE_JSON_NAME, value);
        }

        public BlockLotElementsStructure? RightOfWays
        {
            get => GetLayerElement(LayerManager.RIGHT_OF_WAY_JSON_NAME);
            set => SetLayerElement(LayerManager.RIGHT_OF_WAY_JSON_NAME, value);
        }

        public BlockLotElementsStructure? RoadCL
        {
            get => GetLayerElement(LayerManager.ROAD_CENTER_LINE_JSON_NAME);
            set => SetLayerElement(LayerManager.ROAD_CENTER_LINE_JSON_NAME, value);
        }

        public BlockLotElementsStructure? Curbs
        {
            get => GetLayerElement(LayerManager.CURB_JSON_NAME);
            set => SetLayerElement(LayerManager.CURB_JSON_NAME, value);
        }

        public BlockLotElementsStructure? EdgeOfPavements
        {
            get => GetLayerElement(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME);
            set => SetLayerElement(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, value);
        }

        public BlockLotElementsStructure? EdgeOfSwale
        {
            get => GetLayerElement(LayerManager.EDGE_OF_SWALE_JSON_NAME);
            set => SetLayerElement(LayerManager.EDGE_OF_SWALE_JSON_NAME, value);
        }

        public BlockLotElementsStructure? Sidewalks
        {
            get => GetLayerElement(LayerManager.SIDEWALK_JSON_NAME);
            set => SetLayerElement(LayerManager.SIDEWALK_JSON_NAME, value);
        }

        public BlockLotElementsStructure? PropertyLines
        {
            get => GetLayerElement(LayerManager.PROPERTY_LINE_JSON_NAME);
            set => SetLayerElement(LayerManager.PROPERTY_LINE_JSON_NAME, value);
        }

        public BlockLotElementsStructure? PondTopOfBanks
        {
            get => GetLayerElement(LayerManager.POND_TOP_OF_BANK_JSON_NAME);
            set => SetLayerElement(LayerManager.POND_TOP_OF_BANK_JSON_NAME, value);
        }

        public BlockLotElementsStructure? Basins
        {
            get => GetLayerElement(LayerManager.BASIN_JSON_NAME);
            set => SetLayerElement(LayerManager.BASIN_JSON_NAME, value);
        }

        public BlockLotElementsStructure? LimitOfGrades
        {
            get => GetLayerElement(LayerManager.LIMIT_OF_GRADE_JSON_NAME);
            set => SetLayerElement(LayerManager.LIMIT_OF_GRADE_JSON_NAME, value);
        }

        public BlockLotElementsStructure? LimitOfExclusions
        {
            get => GetLayerElement(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME);
            set => SetLayerElement(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, value);
        }

        /// <summary>
        /// The group of the given JSON layer name (case-insensitive), or null when there is none.
        /// </summary>
        public BlockLotElementsStructure? GetLayerElement(string jsonLayerName)
        {
            if (string.IsNullOrEmpty(jsonLayerName))
                return null;

            return _layerElements.TryGetValue(jsonLayerName, out var structure) ? structure : null;
        }

        /// <summary>
        /// Every group with its JSON layer name, in the order they were built. The list is a
        /// snapshot: groups replaced afterwards are not reflected in it.
        /// </summary>
        public List<KeyValuePair<string, BlockLotElementsStructure?>> GetAllLayerElements()
        {
            return _layerElements.ToList();
        }

        private void SetLayerElement(string jsonLayerName, BlockLotElementsStructure? structure)
        {
            _layerElements[jsonLayerName] = structure;
        }

        private static string LayerNamesOf(List<GeometryWrapperBase> geometry)
        {
            if (geometry == null || geometry.Count == 0)
                return null;

            var names = geometry
                .Where(g => g != null && !string.IsNullOrEmpty(g.LayerName))
                .Select(g => g.LayerName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return names.Count > 0 ? string.Join(", ", names) : null;
        }
    }
}
