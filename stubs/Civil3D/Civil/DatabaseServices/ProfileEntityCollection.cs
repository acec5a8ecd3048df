// Stand-in for the Civil 3D .NET API: the entities of a layout profile (kept as the tangents added to it).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>The fixed tangents of a profile, each from a (station, elevation) point to another.</summary>
public sealed class ProfileEntityCollection
{
    private readonly List<(Point2d Start, Point2d End)> _tangents = new();

    public int Count => _tangents.Count;

    public void AddFixedTangent(Point2d startPoint, Point2d endPoint) => _tangents.Add((startPoint, endPoint));
}
