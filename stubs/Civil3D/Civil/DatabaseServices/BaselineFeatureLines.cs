// Stand-in for the Civil 3D .NET API: the feature lines of a corridor baseline, grouped by point code.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>The feature lines of a baseline, one collection per point code.</summary>
public sealed class BaselineFeatureLines
{
    internal BaselineFeatureLines(Corridor corridor, IReadOnlyList<(string Code, Point3d[] Points)> featureLines) =>
        FeatureLineCollectionMap = featureLines
            .GroupBy(f => f.Code, StringComparer.Ordinal)
            .Select(g => new FeatureLineCollection(g.Select(f => new CorridorFeatureLine(corridor.ObjectId, f.Code, f.Points)).ToList()))
            .ToList();

    public IReadOnlyList<FeatureLineCollection> FeatureLineCollectionMap { get; }
}
