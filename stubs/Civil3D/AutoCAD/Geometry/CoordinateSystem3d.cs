// Stand-in for the Civil 3D / AutoCAD .NET API: CoordinateSystem3d, an origin with three axes.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>An origin and X/Y axes; the Z axis is their cross product.</summary>
public readonly struct CoordinateSystem3d
{
    public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
    {
        Origin = origin;
        Xaxis = xAxis;
        Yaxis = yAxis;
    }

    public Point3d Origin { get; }
    public Vector3d Xaxis { get; }
    public Vector3d Yaxis { get; }
    public Vector3d Zaxis => Xaxis.CrossProduct(Yaxis);
}
