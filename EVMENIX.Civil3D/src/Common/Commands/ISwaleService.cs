using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// The returned handles are grouped under exportName so they can be deleted if the export is
    /// cancelled.
    /// </summary>
    public interface ISwaleService
    {
        /// <summary>
        /// Creates swale feature lines for all blocks and returns the list of created feature line entity handles.
        /// </summary>
        IReadOnlyList<FeatureLineHandle> GenerateSwaleFeatureLines(string exportName, BlockLots blockLots, SiteHandle siteId);
    }
}
