using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing ISetbackService by delegating to SetbackManager
/// with no behavior change. This is the command boundary where ObjectId is converted to/from handle.
/// </summary>
internal sealed class SetbackServiceAdapter : ISetbackService
{
    public IReadOnlyList<FeatureLineHandle> GenerateSetbackFeatureLines(
        string exportName,
        BlockLots blockLots,
        SiteHandle siteId)
    {
        // The site handle is converted right before the call, and the returned ObjectIds go back
        // to handles.
        var siteObjectId = HandleConversions.ToObjectId(siteId);
        var resultObjectIds = SetbackManager.GenerateSetbackFeaturelines(exportName, blockLots, siteObjectId);
        return HandleConversions.ToHandles(resultObjectIds);
    }
}
