/*
 * Exposes GradingStateManager's per-export collections of setback, swale and curb feature lines
 * and setback and wall labels as read-only dictionaries of handles, and lets callers empty the
 * drainage points. Each property getter builds a fresh snapshot through ToHandleDict on every
 * read. A dictionary that was already returned therefore does not follow later changes to the
 * manager's lists, and every read repeats the conversion.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using global::Commands.Production;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing IGradingStateProvider using GradingStateManager.
/// Translates handles crossing the interface boundary.
/// </summary>
internal sealed class GradingStateAdapter : IGradingStateProvider
{
    public IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> SetbackFeatureLines =>
        ToHandleDict(GradingStateManager.SetbackFeatureline, fl => HandleConversions.ToFeatureLineHandle(fl));

    public IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> SetbackLabels =>
        ToHandleDict(GradingStateManager.SetbackLabels, id => HandleConversions.ToEntityHandle(id));

    public IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> SwalesFeatureLines =>
        ToHandleDict(GradingStateManager.SwalesFeatureline, fl => HandleConversions.ToFeatureLineHandle(fl));

    public IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> WallLabels =>
        ToHandleDict(GradingStateManager.WallLabels, id => HandleConversions.ToEntityHandle(id));

    public IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> CurbFeatureLines =>
        ToHandleDict(GradingStateManager.CurbsFeatureline, fl => HandleConversions.ToFeatureLineHandle(fl));

    public void ClearDrainagePoints()
    {
        // The null-conditional makes this do nothing when no drainage point collection exists.
        GradingStateManager.DrainagePoints?.Clear();
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<THandle>> ToHandleDict<TSource, THandle>(
        IDictionary<string, List<TSource>> source,
        Func<TSource, THandle> convert)
    {
        // Keys are copied as they are, and each list is converted in its original order. The cast
        // lets the new List match the declared read-only value type.
        return source.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<THandle>)kv.Value.Select(convert).ToList());
    }
}
