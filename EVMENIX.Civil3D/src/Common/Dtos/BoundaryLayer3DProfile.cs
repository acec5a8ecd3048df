using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;

using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Defines, for one closed boundary layer that keeps its elevations (pond top of bank, limit
    /// of grade, limit of exclusion), how the 3D pipeline reads its edges from BlockLotElements,
    /// which lot line extensions reach it, and how lot line connection elevations are written on
    /// its feature lines.
    /// </summary>
    public sealed class BoundaryLayer3DProfile
    {
        /// <summary>
        /// Gets the layer name used in the JSON snapshot format.
        /// </summary>
        public string JsonLayerName { get; }

        /// <summary>
        /// Function to retrieve the edge wrappers of this layer from BlockLotElements; null when
        /// the layer has no group.
        /// </summary>
        public Func<BlockLotElements, List<GeometryWrapperBase>> GetEdges { get; }

        /// <summary>
        /// Function to retrieve a lot line's extensions that end on this layer.
        /// </summary>
        public Func<EdgeWrapperBase, List<ExtensionInfo>> GetExtensionInfo { get; }

        /// <summary>
        /// True when connection elevations are written as elevation points on the feature lines;
        /// false when a PI point is inserted instead.
        /// </summary>
        public bool UsesElevationPointsAtConnections { get; }

        /// <summary>
        /// The constructor is private, so the static profiles below are the only instances and
        /// callers compare them by reference.
        /// </summary>
        private BoundaryLayer3DProfile(
            string jsonLayerName,
            Func<BlockLotElements, List<GeometryWrapperBase>> getEdges,
            Func<EdgeWrapperBase, List<ExtensionInfo>> getExtensionInfo,
            bool usesElevationPointsAtConnections)
        {
            JsonLayerName = jsonLayerName;
            GetEdges = getEdges;
            GetExtensionInfo = getExtensionInfo;
            UsesElevationPointsAtConnections = usesElevationPointsAtConnections;
        }

        /// <summary>
        /// Pond top of bank profile; connections get PI points.
        /// </summary>
        public static readonly BoundaryLayer3DProfile PondTopOfBank = new(
            LayerManager.POND_TOP_OF_BANK_JSON_NAME,
            elements => elements?.PondTopOfBanks?.Item1,
            edge => edge?.PondTopOfBankExtensionInfo,
            usesElevationPointsAtConnections: false);

        /// <summary>
        /// Limit of grade profile; connections get elevation points, so the closed site boundary
        /// keeps its PIs.
        /// </summary>
        public static readonly BoundaryLayer3DProfile LimitOfGrade = new(
            LayerManager.LIMIT_OF_GRADE_JSON_NAME,
            elements => elements?.LimitOfGrades?.Item1,
            edge => edge?.LimitOfGradeExtensionInfo,
            usesElevationPointsAtConnections: true);

        /// <summary>
        /// Limit of exclusion profile; connections get elevation points.
        /// </summary>
        public static readonly BoundaryLayer3DProfile LimitOfExclusion = new(
            LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME,
            elements => elements?.LimitOfExclusions?.Item1,
            edge => edge?.LimitOfExclusionExtensionInfo,
            usesElevationPointsAtConnections: true);
    }
}
