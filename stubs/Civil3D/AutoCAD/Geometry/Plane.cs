// Stand-in for the Civil 3D / AutoCAD .NET API: Plane, an infinite plane through a point with a normal.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>An infinite plane. The parameterless constructor gives the world XY plane.</summary>
public sealed class Plane : Entity3d
{
    public Plane(Point3d origin, Vector3d normal)
    {
        if (normal.Length <= Tolerance.Global.EqualVector)
            throw new ArgumentException("A plane needs a non-zero normal.", nameof(normal));
        PointOnPlane = origin;
        Normal = normal.GetNormal();
    }

    /// <summary>Unit normal.</summary>
    public Vector3d Normal { get; }

    /// <summary>The point the plane was built through (its origin).</summary>
    public Point3d PointOnPlane { get; }

    /// <summary>In-plane X and Y axes for a unit normal, by the arbitrary-axis rule (world Y × N when N is near world Z, else world Z × N).</summary>
    internal static void ArbitraryAxes(Vector3d unitNormal, out Vector3d xAxis, out Vector3d yAxis)
    {
        const double limit = 1.0 / 64.0;
        xAxis = (Math.Abs(unitNormal.X) < limit && Math.Abs(unitNormal.Y) < limit
            ? Vector3d.YAxis.CrossProduct(unitNormal)
            : Vector3d.ZAxis.CrossProduct(unitNormal)).GetNormal();
        yAxis = unitNormal.CrossProduct(xAxis).GetNormal();
    }
}
