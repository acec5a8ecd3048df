using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;

using Dtos;

using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Defines per-layer (edge/road) 3D geometry access for the block-lot export pipeline so that
    /// each road layer's edges can be read and replaced individually.
    /// </summary>
    public sealed class RoadLayer3DProfile
    {
        /// <summary>
        /// Gets the AutoCAD layer base name (without parent prefix) that this profile applies to.
        /// </summary>
        public string LayerName { get; }

        /// <summary>
        /// Gets the layer name used in the JSON snapshot format.
        /// </summary>
        public string JsonLayerName { get; }

        /// <summary>
        /// Function to retrieve the edge wrappers from BlockLotElements for this layer.
        /// </summary>
        public Func<BlockLotElements, List<GeometryWrapperBase>> GetEdges { get; }

        /// <summary>
        /// Action to set the edge wrappers on BlockLotElements for this layer.
        /// </summary>
        public Action<BlockLotElements, List<GeometryWrapperBase>> SetEdges { get; }

        /// <summary>
        /// The constructor is private, so the four static profiles below are the only instances and
        /// callers compare them by reference.
        /// </summary>
        private RoadLayer3DProfile(
            string layerName,
            string jsonLayerName,
            Func<BlockLotElements, List<GeometryWrapperBase>> getEdges,
            Action<BlockLotElements, List<GeometryWrapperBase>> setEdges)
        {
            LayerName = layerName;
            JsonLayerName = jsonLayerName;
            GetEdges = getEdges;
            SetEdges = setEdges;
        }

        /// <summary>
        /// Builds a setter for a nullable structure property: it reads the structure, replaces its
        /// geometry and writes it back.
        /// </summary>
        private static Action<BlockLotElements, List<GeometryWrapperBase>> CreateSetter(
            Func<BlockLotElements, BlockLotElementsStructure?> getStructure,
            Action<BlockLotElements, BlockLotElementsStructure?> setStructure)
        {
            return (elements, edges) =>
            {
                // When the structure is null the edges are dropped silently; no empty structure is
                // created to hold them.
                if (getStructure(elements) == null)
                    return;
                // The structure is a value type, so the copy must be written back through
                // setStructure or the new geometry is lost.
                var structure = getStructure(elements)!.Value;
                structure.SetGeometry(edges);
                setStructure(elements, structure);
            };
        }

        /// <summary>
        /// Right of way layer profile (RW).
        /// </summary>
        public static readonly RoadLayer3DProfile RightOfWay = new(
            "RW",
            LayerManager.RIGHT_OF_WAY_JSON_NAME,
            elements => elements.RightOfWays?.Item1,
            CreateSetter(e => e.RightOfWays, (e, s) => e.RightOfWays = s));

        /// <summary>
        /// Sidewalk layer profile.
        /// </summary>
        public static readonly RoadLayer3DProfile Sidewalk = new(
            "Sidewalk",
            LayerManager.SIDEWALK_JSON_NAME,
            elements => elements.Sidewalks?.Item1,
            CreateSetter(e => e.Sidewalks, (e, s) => e.Sidewalks = s));

        /// <summary>
        /// Curb layer profile.
        /// </summary>
        public static readonly RoadLayer3DProfile Curb = new(
            "Curb",
            LayerManager.CURB_JSON_NAME,
            elements => elements.Curbs?.Item1,
            CreateSetter(e => e.Curbs, (e, s) => e.Curbs = s));

        /// <summary>
        /// Edge of pavement layer profile (EOP).
        /// </summary>
        public static readonly RoadLayer3DProfile EdgeOfPavement = new(
            "EOP",
            LayerManager.EDGE_OF_PAVEMENT_JSON_NAME,
            elements => elements.EdgeOfPavements?.Item1,
            CreateSetter(e => e.EdgeOfPavements, (e, s) => e.EdgeOfPavements = s));
    }

    /// <summary>
    /// Registry for the ordered list of known per-layer 3D profiles.
    /// </summary>
    public static class RoadLayer3DProfiles
    {
        /// <summary>
        /// Gets the ordered list of supported road layer profiles.
        /// </summary>
        public static readonly IReadOnlyList<RoadLayer3DProfile> All = new List<RoadLayer3DProfile>
        {
            RoadLayer3DProfile.RightOfWay,
            RoadLayer3DProfile.Sidewalk,
            RoadLayer3DProfile.Curb,
            RoadLayer3DProfile.EdgeOfPavement
        };

        /// <summary>
        /// Finds the profile whose base layer name matches the supplied AutoCAD layer (case-insensitive).
        /// </summary>
        public static RoadLayer3DProfile? FindByLayerName(string layerName)
        {
            // A null or empty name returns null instead of matching any profile.
            if (string.IsNullOrEmpty(layerName))
                return null;

            // Only the base name is compared, ordinal and case-insensitive, so "rw" and "RW" both
            // resolve to RightOfWay; a name that still carries a parent prefix finds nothing.
            return All.FirstOrDefault(profile =>
                string.Equals(profile.LayerName, layerName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
