// Stand-in for the Civil 3D .NET API: a corridor baseline (its main feature lines).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

public sealed class Baseline
{
    internal Baseline(Corridor corridor, IReadOnlyList<(string Code, Point3d[] Points)> featureLines) =>
        MainBaselineFeatureLines = new BaselineFeatureLines(corridor, featureLines);

    public BaselineFeatureLines MainBaselineFeatureLines { get; }
}
