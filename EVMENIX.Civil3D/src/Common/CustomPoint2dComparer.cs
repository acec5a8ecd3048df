using System;
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Treats two plan points as equal when they lie within a tolerance of each other. Used to
    /// match nodes and intersections in plan and to key point sets and dictionaries.
    /// </summary>
    public class CustomPoint2dComparer : IEqualityComparer<Point2dWrapper>
    {
        /// <summary>
        /// The distance within which two points count as equal.
        /// </summary>
        public double Tolerance { get; }

        public CustomPoint2dComparer(double tolerance)
        {
            Tolerance = Math.Abs(tolerance);
        }

        /// <summary>
        /// Two nulls are equal; a null and a point are not.
        /// </summary>
        public bool Equals(Point2dWrapper a, Point2dWrapper b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;

            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy) <= Tolerance;
        }

        /// <summary>
        /// Equality within a tolerance cannot be hashed consistently, so every point shares one
        /// hash code and sets and dictionaries fall back to Equals.
        /// </summary>
        public int GetHashCode(Point2dWrapper obj) => 0;
    }
}
