using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace Utils
{
    public class BulgeUtils
    {
        /// <summary>
        /// Bulge is tan(sweep/4), for example a quarter circle, with a sweep of π/2, gives a bulge
        /// of about 0.414; a curve that is not an Arc gives 0, which means a straight segment.
        /// </summary>
        public static double CalculateBulgeForArcSegment(Curve curve, Point3d startPoint, Point3d endPoint)
        {
            if (curve is Arc arc)
            {
                double startParam = arc.GetParameterAtPoint(startPoint);
                double endParam = arc.GetParameterAtPoint(endPoint);

                // Calculate the angle of the start and end points
                double startAngle = AngleUtils.CalculateAngleAtParameter(arc, startParam);
                double endAngle = AngleUtils.CalculateAngleAtParameter(arc, endParam);

                // Determine the angle span of the arc segment
                double angleSpan = endAngle - startAngle;
                // Wrapping follows the arc from start to end: the sweep is positive when the end lies
                // further along the arc and negative when it lies before the start, so sweeps over 180° keep their size.
                if (endParam < startParam && angleSpan > 0)
                {
                    angleSpan -= 2 * Math.PI;
                }
                else if (endParam >= startParam && angleSpan < 0)
                {
                    angleSpan += 2 * Math.PI;
                }

                // Bulge is the tangent of a quarter of the angle span
                return Math.Tan(angleSpan / 4.0);
            }
            return 0.0; // Return 0 if the curve is not an arc
        }
    }
}
