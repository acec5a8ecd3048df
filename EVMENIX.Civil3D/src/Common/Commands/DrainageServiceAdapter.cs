using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing IDrainageService by delegating to DrainageManager
/// with no behavior change. Returns the number of saved drainage points.
/// </summary>
internal sealed class DrainageServiceAdapter : IDrainageService
{
    public int SaveDrainagePoints(
        string exportName,
        BlockLots blockLots)
    {
        var drainagePoints = DrainageManager.SaveDrainagePoints(exportName, blockLots);
        // A null result from the manager is reported as zero saved points.
        return drainagePoints?.Count ?? 0;
    }
}
