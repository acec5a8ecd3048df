// Stand-in for the Civil 3D .NET API: the regions of a corridor baseline (Baseline.BaselineRegions).
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices;

public sealed class BaselineRegionCollection : IEnumerable<BaselineRegion>
{
    private readonly List<BaselineRegion> _regions = new();

    /// <summary>Adds a region that applies the assembly along the whole baseline (its name is not kept).</summary>
    public BaselineRegion Add(string regionName, ObjectId assemblyId)
    {
        var region = new BaselineRegion(assemblyId);
        _regions.Add(region);
        return region;
    }

    public IEnumerator<BaselineRegion> GetEnumerator() => _regions.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
