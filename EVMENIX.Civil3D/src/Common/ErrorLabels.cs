using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The error labels already in a drawing, grouped by kind the way BlockLotElements groups the
    /// line work: feature line, extension, split and adjacency labels, each read from the geometry
    /// wrapped on its error layer.
    /// </summary>
    public class ErrorLabels : ProjectWrappers
    {
        /// <summary>
        /// Groups the wrapped geometry of the four error layers. A group takes the geometry under
        /// its error layer's name, or under any key whose layer patterns name that layer.
        /// </summary>
        /// <param name="elements">Wrapped geometry keyed by JSON layer name.</param>
        /// <param name="layers">Per layer type, the key and its layer name patterns.</param>
        public ErrorLabels(
            Dictionary<string, List<GeometryWrapperBase>> elements,
            List<Dictionary<string, List<string>>> layers)
        {
            elements ??= new Dictionary<string, List<GeometryWrapperBase>>();
            layers ??= new List<Dictionary<string, List<string>>>();

            FeatureLines = Group(elements, layers, LayerManager.InvalidFeatureLineLayerName);
            Extends = Group(elements, layers, LayerManager.InvalidExtendLayerName);
            Splits = Group(elements, layers, LayerManager.InvalidSplitLayerName);
            Adjacents = Group(elements, layers, LayerManager.InvalidAdjacentLayerName);
        }

        /// <summary>
        /// Labels of failed feature lines.
        /// </summary>
        public BlockLotElementsStructure FeatureLines { get; }

        /// <summary>
        /// Labels of failed extensions.
        /// </summary>
        public BlockLotElementsStructure Extends { get; }

        /// <summary>
        /// Labels of failed splits.
        /// </summary>
        public BlockLotElementsStructure Splits { get; }

        /// <summary>
        /// Labels of ends with no adjacent edge.
        /// </summary>
        public BlockLotElementsStructure Adjacents { get; }

        private static BlockLotElementsStructure Group(
            Dictionary<string, List<GeometryWrapperBase>> elements,
            List<Dictionary<string, List<string>>> layers,
            string errorLayerName)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { errorLayerName };
            foreach (var entry in layers.Where(l => l != null).SelectMany(l => l))
            {
                if (entry.Value != null && entry.Value.Any(name => string.Equals(name, errorLayerName, StringComparison.OrdinalIgnoreCase)))
                    keys.Add(entry.Key);
            }

            var geometry = elements
                .Where(entry => entry.Key != null && keys.Contains(entry.Key) && entry.Value != null)
                .SelectMany(entry => entry.Value)
                .ToList();

            return new BlockLotElementsStructure(geometry.Count > 0 ? geometry : null, errorLayerName);
        }
    }
}
