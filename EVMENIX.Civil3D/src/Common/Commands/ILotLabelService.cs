using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// The caller owns the returned handles, for example so it can delete them if the export is
    /// cancelled.
    /// </summary>
    public interface ILotLabelService
    {
        /// <summary>
        /// Places lot labels. Returns the list of created entity handles.
        /// </summary>
        IReadOnlyList<CadEntityHandle> PlaceLotLabels(string exportName, BlockLots blockLots, LotLabelOptions options);
    }
}
