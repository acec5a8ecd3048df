using System.Linq;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing ILotLabelService by delegating to LotLabelPlacer
/// with no behavior change. This is the command boundary where ObjectId is converted to/from handle.
/// </summary>
internal sealed class LotLabelServiceAdapter : ILotLabelService
{
    public IReadOnlyList<CadEntityHandle> PlaceLotLabels(
        string exportName,
        BlockLots blockLots,
        LotLabelOptions options)
    {
        // Only the ids that PlaceLotLabels returns are converted to handles.
        var result = LotLabelPlacer.PlaceLotLabels(exportName, blockLots, options);
        return result.Select(id => HandleConversions.ToEntityHandle(id)).ToList();
    }
}
