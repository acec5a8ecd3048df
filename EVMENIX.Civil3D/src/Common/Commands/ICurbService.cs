/*
 * Declares curb FeatureLine generation for one export from its block data, a set of selected
 * surfaces and a site.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    internal interface ICurbService
    {
        /// <summary>
        /// When no mode is given, the RoadBoundarySegments mode is used.
        /// </summary>
        IReadOnlyList<FeatureLineHandle> GenerateCurbsFeatureLines(
            string exportName,
            BlockLots blockLots,
            IReadOnlyList<CadEntityHandle> selectedSurfaceObjectIds,
            SiteHandle siteId,
            CurbMode mode = CurbMode.RoadBoundarySegments);
    }
}
