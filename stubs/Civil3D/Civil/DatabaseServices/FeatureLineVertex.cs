// Stand-in for the Civil 3D .NET API: one point of a feature line (PI or elevation point).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>A point of a feature line: a PI point or an elevation point.</summary>
internal readonly record struct FeatureLineVertex(double X, double Y, double Z, bool IsPI)
{
    public Point3d Point => new(X, Y, Z);
}
