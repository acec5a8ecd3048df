using System.Linq;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing IWallLabelService by delegating to WallLabelManager
/// with no behavior change. This is the command boundary where ObjectId is converted to/from handle.
/// </summary>
internal sealed class WallLabelServiceAdapter : IWallLabelService
{
    public IReadOnlyList<CadEntityHandle> PlaceWallLabels(
        string exportName,
        BlockLots blockLots,
        LotLabelOptions options,
        WallLabelTypes wallLabelTypes)
    {
        var domain = new WallLabelDomain();
        var renderer = new AcadWallRenderer();
        // The manager is built with a new domain and renderer on each call, so no state persists
        // between calls.
        var manager = new WallLabelManager(domain, renderer);

        manager.PlaceWallLabels(exportName, blockLots, options, wallLabelTypes);

        // The result is read from the shared grading state under this export name, not from the
        // manager's return. This returns every wall label stored for the export, and an empty list
        // when the export has no entry.
        if (!global::Commands.Production.GradingStateManager.WallLabels.TryGetValue(exportName, out var ids))
            return [];

        return ids.Select(id => HandleConversions.ToEntityHandle(id)).ToList();
    }
}
