using EVMENIX.Civil3D.Common.Commands;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Strategy for preparing a zone's geometry before surface operations.
    /// Allows swapping between COGO-points-only and FeatureLine-based approaches.
    /// </summary>
    public interface IZonePreparationStrategy
    {
        /// <summary>
        /// Execute the zone preparation strategy.
        /// </summary>
        /// <param name="blockLots">Block data including lots, centerlines, etc.</param>
        /// <returns>List of FeatureLineHandles representing the prepared boundaries/breaklines</returns>
        List<FeatureLineHandle> Execute(BlockLots blockLots);
    }
}
