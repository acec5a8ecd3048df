// Stand-in for the Civil 3D .NET API: a corridor baseline (its alignment, profile, regions and main feature lines).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

public sealed class Baseline
{
    private readonly Corridor _corridor;

    internal Baseline(Corridor corridor, IReadOnlyList<(string Code, Point3d[] Points)> featureLines)
    {
        _corridor = corridor;
        FeatureLines = featureLines;
    }

    internal IReadOnlyList<(string Code, Point3d[] Points)> FeatureLines { get; }

    public ObjectId AlignmentId { get; internal set; }

    public ObjectId ProfileId { get; internal set; }

    public BaselineRegionCollection BaselineRegions { get; } = new();

    public BaselineFeatureLines MainBaselineFeatureLines => new(_corridor, FeatureLines);
}
