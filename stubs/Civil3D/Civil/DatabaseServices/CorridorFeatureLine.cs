// Stand-in for the Civil 3D .NET API: a feature line of a corridor (a point code and its points).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

public sealed class CorridorFeatureLine : IDisposable
{
    internal CorridorFeatureLine(ObjectId corridorId, string codeName, IEnumerable<Point3d> points)
    {
        CorridorId = corridorId;
        CodeName = codeName;
        FeatureLinePoints = points.Select(p => new FeatureLinePoint(p)).ToList();
    }

    public ObjectId CorridorId { get; }

    public string CodeName { get; }

    public IReadOnlyList<FeatureLinePoint> FeatureLinePoints { get; }

    public void Dispose() { }
}
