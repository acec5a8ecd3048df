// Stand-in for the Civil 3D .NET API: which points of a feature line GetPoints returns.
namespace Autodesk.Civil;

public enum FeatureLinePointType
{
    /// <summary>The vertices that shape the line in plan.</summary>
    PIPoint,
    /// <summary>The points on a span between two PI points that only carry an elevation.</summary>
    ElevationPoint,
    /// <summary>PI and elevation points, in order along the line.</summary>
    AllPoints,
}
