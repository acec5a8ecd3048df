using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// LotLabelOptions is the same options type that lot labels use; wallLabelTypes picks which
    /// wall labels are placed.
    /// </summary>
    public interface IWallLabelService
    {
        /// <summary>
        /// Places wall labels with collision avoidance. Returns the list of created entity handles.
        /// </summary>
        IReadOnlyList<CadEntityHandle> PlaceWallLabels(string exportName, BlockLots blockLots, LotLabelOptions options, WallLabelTypes wallLabelTypes);
    }
}
