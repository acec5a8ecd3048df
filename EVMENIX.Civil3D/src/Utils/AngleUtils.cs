using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace Utils
{
public class AngleUtils
{
    /// <summary>
    /// The sign of the 2D cross product of center-to-start and center-to-end shows the turn
    /// direction, but it measures only the chord angle, so for an arc sweeping more than 180° the
    /// sign is read the other way round.
    /// </summary>
    public static bool IsClockwise(Arc arc)
    {
        Vector3d vectorStart = arc.Center.GetVectorTo(arc.StartPoint);
        Vector3d vectorEnd = arc.Center.GetVectorTo(arc.EndPoint);

        // Calculate the cross product of the vectors in the XOY plane (ignores Z component)
        double crossProduct = vectorStart.X * vectorEnd.Y - vectorStart.Y * vectorEnd.X;

        return arc.TotalAngle > Math.PI ? crossProduct > 0 : crossProduct < 0;
    }

    /// <summary>
    /// Maps any angle into [0, 2π), for example -π/2 becomes 3π/2; it loops once per full turn, so
    /// very large inputs take many iterations.
    /// </summary>
    public static double NormalizeAngle(double angle)
    {
        while (angle < 0) angle += 2 * Math.PI;
        while (angle >= 2 * Math.PI) angle -= 2 * Math.PI;
        return angle;
    }

    public static double CalculateAngleAtParameter(Arc arc, double param)
    {
        // Both terms are scaled by Radius, so the result matches param (as an angle in (-π, π])
        // for any Radius.
        return Math.Atan2(arc.Radius * Math.Sin(param), arc.Radius * Math.Cos(param));
    }
}
}
