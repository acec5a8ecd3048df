using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The surfaces of a site used for projections: the road (combined pavement) surfaces and the
    /// layers they were recognised on.
    /// </summary>
    public class SurfaceElements : ProjectWrappers
    {
        /// <summary>
        /// The road surfaces (Item1) and their layer recognition (Item2). A field, so its list can
        /// be replaced in place.
        /// </summary>
        public BlockLotElementsStructure Roads;

        /// <summary>
        /// Takes the road surfaces from the wrapped surfaces keyed by JSON layer name, and their
        /// layer name(s) from the selected surface layer patterns. The road list is a copy, so
        /// replacing its surfaces leaves the given dictionary unchanged.
        /// </summary>
        public SurfaceElements(
            Dictionary<string, List<GeometryWrapperBase>> surfaces,
            List<Dictionary<string, List<string>>> surfaceLayerPatterns)
        {
            string roadsKey = LayerManager.ROAD_COMBO_JSON_NAME;
            List<GeometryWrapperBase> roads = null;
            if (surfaces != null && surfaces.TryGetValue(roadsKey, out var roadSurfaces) && roadSurfaces != null)
            {
                roads = new List<GeometryWrapperBase>(roadSurfaces);
            }

            var patterns = surfaceLayerPatterns?
                .Where(p => p != null && p.TryGetValue(roadsKey, out var list) && list != null)
                .SelectMany(p => p[roadsKey])
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            string layerName = patterns != null && patterns.Count > 0
                ? string.Join(", ", patterns)
                : null;

            Roads = new BlockLotElementsStructure(roads ?? new List<GeometryWrapperBase>(), layerName);
        }
    }
}
