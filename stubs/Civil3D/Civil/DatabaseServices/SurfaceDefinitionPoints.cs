// Stand-in for the Civil 3D .NET API: a TIN surface's point definition (TinSurface.PointsDefinition).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>Adds points to the surface.</summary>
public sealed class SurfaceDefinitionPoints
{
    private readonly TinSurface _surface;

    internal SurfaceDefinitionPoints(TinSurface surface) => _surface = surface;

    public void AddPoints(Point3dCollection points) => _surface.AddPoints(points.Cast<Point3d>());
}
