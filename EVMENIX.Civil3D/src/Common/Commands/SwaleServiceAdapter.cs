using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing ISwaleService by delegating to SwaleManager
/// with no behavior change. This is the command boundary where ObjectId is converted to/from handle.
/// </summary>
internal sealed class SwaleServiceAdapter : ISwaleService
{
    public IReadOnlyList<FeatureLineHandle> GenerateSwaleFeatureLines(
        string exportName,
        BlockLots blockLots,
        SiteHandle siteId)
    {
        // The site handle is converted right before the call, and the returned ObjectIds go back
        // to handles.
        var siteObjectId = HandleConversions.ToObjectId(siteId);
        var resultObjectIds = SwaleManager.GenerateSwaleFeaturelines(exportName, blockLots, siteObjectId);
        return HandleConversions.ToHandles(resultObjectIds);
    }
}
