// Stand-in for the Civil 3D .NET API: the baselines of a corridor (Corridor.Baselines).
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

public sealed class BaselineCollection : IEnumerable<Baseline>
{
    private readonly Corridor _corridor;
    private readonly List<Baseline> _baselines;

    internal BaselineCollection(Corridor corridor, List<Baseline> baselines)
    {
        _corridor = corridor;
        _baselines = baselines;
    }

    /// <summary>Adds a baseline on the alignment and profile (its name is not kept); it has no feature lines.</summary>
    public Baseline Add(string baselineName, ObjectId alignmentId, ObjectId profileId)
    {
        _corridor.AssertWriteEnabled();
        var baseline = new Baseline(_corridor, Array.Empty<(string, Point3d[])>()) { AlignmentId = alignmentId, ProfileId = profileId };
        _baselines.Add(baseline);
        return baseline;
    }

    public IEnumerator<Baseline> GetEnumerator() => _baselines.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
