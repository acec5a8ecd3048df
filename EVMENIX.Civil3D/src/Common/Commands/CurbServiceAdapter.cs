using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing ICurbService using CurbManager.
/// Converts stable CadEntityHandle values to ObjectIds at the command boundary,
/// then converts returned curb FeatureLine ObjectIds back to stable handles.
/// No subset decisions, no surface work, no label work.
/// </summary>
internal sealed class CurbServiceAdapter : ICurbService
{
    /// <summary>
    /// Generates offset FeatureLines along block lot boundaries.
    /// </summary>
    public IReadOnlyList<FeatureLineHandle> GenerateCurbsFeatureLines(
        string exportName,
        BlockLots blockLots,
        IReadOnlyList<CadEntityHandle> selectedSurfaceObjectIds,
        SiteHandle siteId,
        CurbMode mode = CurbMode.RoadBoundarySegments)
    {
        // Surface and site handles are turned into ObjectIds just before the call, and the
        // manager's returned ids are turned back into handles so that no ObjectId leaves the
        // adapter.
        var selectedObjectIds = HandleConversions.ToObjectIds(selectedSurfaceObjectIds);
        var siteObjectId = HandleConversions.ToObjectId(siteId);
        var resultObjectIds = CurbManager.GenerateCurbsFeaturelines(
            exportName, blockLots, selectedObjectIds, siteObjectId, mode);

        return HandleConversions.ToHandles(resultObjectIds);
    }
}
