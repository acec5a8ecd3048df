using System;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Closure tests made in plan only, so two ends that differ only in elevation still close.
    /// </summary>
    public static class PlanClosureMath
    {
        /// <summary>
        /// True when the two plan points are no farther apart than the tolerance.
        /// </summary>
        public static bool ArePlanCoincident(double x1, double y1, double x2, double y2, double tolerance)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy) <= Math.Abs(tolerance);
        }
    }
}
