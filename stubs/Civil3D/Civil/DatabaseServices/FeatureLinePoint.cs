// Stand-in for the Civil 3D .NET API: a point of a corridor feature line.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>A point of a corridor feature line.</summary>
public sealed class FeatureLinePoint
{
    internal FeatureLinePoint(Point3d xyz) => XYZ = xyz;

    public Point3d XYZ { get; }
}
