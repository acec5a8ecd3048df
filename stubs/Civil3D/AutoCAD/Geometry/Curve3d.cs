// Stand-in for the Civil 3D / AutoCAD .NET API: Curve3d, the base of the parametric 3D curves.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A bounded parametric 3D curve: a point for every parameter in <see cref="GetInterval"/>.</summary>
public abstract class Curve3d : Entity3d
{
    /// <summary>The parameter range of the curve.</summary>
    public abstract Interval GetInterval();

    /// <summary>The point at <paramref name="parameter"/>.</summary>
    public abstract Point3d EvaluatePoint(double parameter);

    /// <summary>The parameter of the curve point closest to <paramref name="point"/>.</summary>
    public abstract double GetParameterOf(Point3d point);

    public virtual Point3d StartPoint
    {
        get
        {
            using var interval = GetInterval();
            return EvaluatePoint(interval.LowerBound);
        }
    }

    public virtual Point3d EndPoint
    {
        get
        {
            using var interval = GetInterval();
            return EvaluatePoint(interval.UpperBound);
        }
    }

    /// <summary>The closest point on the curve (its ends included) to <paramref name="point"/>.</summary>
    public PointOnCurve3d GetClosestPointTo(Point3d point) => new PointOnCurve3d(this, GetParameterOf(point));
}
