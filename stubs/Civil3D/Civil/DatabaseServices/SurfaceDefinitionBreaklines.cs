// Stand-in for the Civil 3D .NET API: a TIN surface's breakline definition (TinSurface.BreaklinesDefinition).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>Adds standard breaklines: the vertices of curves (feature lines, polylines, lines) or point lists.</summary>
public sealed class SurfaceDefinitionBreaklines
{
    private readonly TinSurface _surface;

    internal SurfaceDefinitionBreaklines(TinSurface surface) => _surface = surface;

    /// <summary>Each entity's vertices (feature line points, 2D polyline vertices, line ends) become one breakline; other entities are skipped.</summary>
    public void AddStandardBreaklines(ObjectIdCollection entities, double midOrdinateDistance, double maximumDistance, double weedingDistance, double weedingAngle)
    {
        foreach (ObjectId id in entities)
        {
            switch (id.Resolve())
            {
                case FeatureLine featureLine when !featureLine.IsErased:
                    _surface.AddBreakline(featureLine.GetPoints(FeatureLinePointType.AllPoints).Cast<Point3d>());
                    break;
                case Polyline polyline when !polyline.IsErased:
                    _surface.AddBreakline(Enumerable.Range(0, polyline.NumberOfVertices).Select(i => polyline.GetPoint3dAt(i)));
                    break;
                case Line line when !line.IsErased:
                    _surface.AddBreakline(new[] { line.StartPoint, line.EndPoint });
                    break;
            }
        }
    }

    /// <summary>The points, in order, become one breakline.</summary>
    public void AddStandardBreaklines(Point3dCollection points, double midOrdinateDistance, double maximumDistance, double weedingDistance)
    {
        _surface.AddBreakline(points.Cast<Point3d>());
    }
}
