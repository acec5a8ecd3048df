using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// The returned handles belong to the given site and are grouped under exportName for cleanup.
    /// </summary>
    public interface ISetbackService
    {
        /// <summary>
        /// Generates setback feature lines and returns the list of created feature line entity handles.
        /// </summary>
        IReadOnlyList<FeatureLineHandle> GenerateSetbackFeatureLines(string exportName, BlockLots blockLots, SiteHandle siteId);
    }
}
