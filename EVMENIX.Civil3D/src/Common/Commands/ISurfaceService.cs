using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Returns the handle of the created surface.
    /// </summary>
    public interface ISurfaceService
    {
        /// <summary>
        /// Orchestrates the surface export, creation and label placement on CAD thread.
        /// IMPORTANT: This method is expected to be executed INSIDE an active Civil3D transaction
        /// managed by the D2CThreadDispatcher.
        /// </summary>
        CadEntityHandle CreateSurfaceAndApplyLabels(string exportName, IReadOnlyList<FeatureLineHandle> featureLines,
            BlockLots blockLots, SiteHandle siteId, IReadOnlyList<CadEntityHandle> selectedSurfaceObjectIds = null);
    }
}
