using EVMENIX.Civil3D.Common.Dtos;
using Dtos;

namespace EVMENIX.Civil3D.Common.Handlers;

/// <summary>
/// Syncs lot-line connection-point elevations from the matched pond top-of-bank boundary edge.
/// </summary>
public class SyncPropertyLineConnectionElevationsHandler : SyncBoundaryConnectionElevationsHandler
{
    /// <summary>
    /// The profile is fixed to pond top of bank; all other behaviour comes from the base handler.
    /// </summary>
    public SyncPropertyLineConnectionElevationsHandler(BlockLotElements blockLotElements)
        : base(blockLotElements, BoundaryLayer3DProfile.PondTopOfBank)
    {
    }
}
