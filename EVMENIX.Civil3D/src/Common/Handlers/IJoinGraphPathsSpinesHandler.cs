/*
 * Graph handler that makes GraphNetwork settable and exposes an UpdatedBlockLotElements property.
 */
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IJoinGraphPathsSpinesHandler : INodeAdjacencyHandler
    {
        GraphWrapper GraphNetwork { get; set; }

        BlockLotElements UpdatedBlockLotElements { get; }
    }
}
