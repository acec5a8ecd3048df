/*
 * Turns the handle-based deletion groups from the interface into the dictionaries
 * ExportCleanupManager accepts, keeping each group's key and element order, then hands them over
 * under one export name. Feature line and label handles become ObjectIds, while COGO point groups
 * are only copied into lists.
 */
using System.Linq;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing IExportCleanupService using ExportCleanupManager.
/// Converts handles to ObjectIds before delegating to the legacy API.
/// Does not change cleanup behavior.
/// </summary>
internal sealed class ExportCleanupAdapter : IExportCleanupService
{
    public void DeleteFeatureLines(string exportName, IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> groups)
    {
        // Handles that convert to a null ObjectId are dropped, so a group whose handles all fail
        // still reaches the manager, but as an empty list.
        var objectIdGroups = groups.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Select(h => HandleConversions.ToObjectId(h))
                .Where(id => !id.IsNull)
                .ToList());

        ExportCleanupManager.DeleteFeatureLines(exportName, objectIdGroups);
    }

    public void DeleteCogoPoints(string exportName, IReadOnlyDictionary<string, IReadOnlyList<ZonePoint>> groups)
    {
        var listGroups = groups.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.ToList());

        ExportCleanupManager.DeleteCogoPoints(exportName, listGroups);
    }

    public void DeleteLabels(string exportName, IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> groups)
    {
        // Labels have no null filter, so each list holds one ObjectId for every handle in its
        // input group.
        var objectIdGroups = groups.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Select(h => HandleConversions.ToObjectId(h)).ToList());

        ExportCleanupManager.DeleteLabels(exportName, objectIdGroups);
    }
}
