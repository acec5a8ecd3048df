/*
 * Exposes ZoneStateManager's per-export zone feature lines, COGO points, expected-count
 * adjustments and surfaces as read-only dictionaries, and forwards clearing for one export name.
 * Every getter copies the data on each read, so returned dictionaries and lists do not follow
 * later changes in the manager.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing IZoneStateProvider using EVMENIX.Civil3D.Common.Managers.ZoneStateManager.
/// Translates handles crossing the interface boundary.
/// </summary>
internal sealed class ZoneStateAdapter : IZoneStateProvider
{
    public IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> ZoneFeatureLines =>
        ZoneStateManager.ZoneFeaturelines
            .ToDictionary(
                kv => kv.Key,
                kv => (IReadOnlyList<FeatureLineHandle>)kv.Value.ToList());

    public IReadOnlyDictionary<string, IReadOnlyList<ZonePoint>> ZoneCogoPoints =>
        ZoneStateManager.ZoneCogoPoints
            .ToDictionary(
                kv => kv.Key,
                kv => (IReadOnlyList<ZonePoint>)kv.Value.ToList());

    public IReadOnlyDictionary<string, int> ZoneExpectedCountAdjustments =>
        ZoneStateManager.ZoneExpectedCountAdjustments
            .ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>
    /// Each stored surface's Tag is wrapped in a new CadEntityHandle. The other properties copy
    /// their elements without converting them.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> ZoneSurfaces =>
        ZoneStateManager.ZoneSurfaces
            .ToDictionary(
                kv => kv.Key,
                kv => (IReadOnlyList<CadEntityHandle>)kv.Value.Select(h => new CadEntityHandle(h.Tag)).ToList());

    public void ClearZoneState(string exportName)
    {
        ZoneStateManager.ClearForExport(exportName);
    }
}
