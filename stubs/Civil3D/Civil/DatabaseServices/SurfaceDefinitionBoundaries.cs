// Stand-in for the Civil 3D .NET API: a TIN surface's boundary definition (TinSurface.BoundariesDefinition).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>Kinds of surface boundary.</summary>
public enum SurfaceBoundaryType
{
    Outer,
    Hide,
}

/// <summary>Records boundaries on the surface; the stand-in keeps them but does not clip the triangulation.</summary>
public sealed class SurfaceDefinitionBoundaries
{
    private readonly TinSurface _surface;

    internal SurfaceDefinitionBoundaries(TinSurface surface) => _surface = surface;

    public void AddBoundaries(Point3dCollection points, double midOrdinateDistance, SurfaceBoundaryType type, bool useNonDestructiveBreakline)
    {
        _surface.AssertWriteEnabled();
        if (points.Count >= 3)
        {
            _surface.Boundaries.Add((points.Cast<Point3d>().ToArray(), type));
        }
    }
}
