// Stand-in for the Civil 3D / AutoCAD .NET API: PointOnCurve3d, a point on a curve with its parameter.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A point found on a curve, with the curve parameter it sits at.</summary>
public sealed class PointOnCurve3d : Entity3d
{
    public PointOnCurve3d(Curve3d curve, double parameter)
    {
        Curve = curve;
        Parameter = parameter;
        Point = curve.EvaluatePoint(parameter);
    }

    public Curve3d Curve { get; }
    public double Parameter { get; }
    public Point3d Point { get; }
}
