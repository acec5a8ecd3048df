using System;
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Treats two points as equal when they lie within a tolerance of each other, in 3D or, when
    /// asked, in plan (X and Y only). Used for point sets and node dictionaries keyed by position.
    /// </summary>
    public class CustomPoint3dComparer : IEqualityComparer<Point3dWrapper>
    {
        /// <summary>
        /// Smallest tolerance used when the comparer is not tight, the same floor as
        /// DocumentManager.EndpointMatchTolerance.
        /// </summary>
        private const double LooseToleranceFloor = 1e-6;

        private readonly bool _planOnly;

        /// <summary>
        /// The distance within which two points count as equal. A loose comparer never uses less
        /// than 1e-6.
        /// </summary>
        public double Tolerance { get; }

        /// <param name="tolerance">Largest distance between two equal points.</param>
        /// <param name="is2d">Compare in plan only, ignoring Z.</param>
        /// <param name="enforceTight">Use the tolerance as given; when false it is raised to at least 1e-6.</param>
        /// <param name="useXY">Same as <paramref name="is2d"/>; either flag makes the comparison plan only.</param>
        public CustomPoint3dComparer(double tolerance, bool is2d = false, bool enforceTight = true, bool useXY = false)
        {
            var absolute = Math.Abs(tolerance);
            Tolerance = enforceTight ? absolute : Math.Max(absolute, LooseToleranceFloor);
            _planOnly = is2d || useXY;
        }

        /// <summary>
        /// Two nulls are equal; a null and a point are not.
        /// </summary>
        public bool Equals(Point3dWrapper a, Point3dWrapper b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;

            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = _planOnly ? 0.0 : a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) <= Tolerance;
        }

        /// <summary>
        /// Equality within a tolerance is not transitive and cannot be hashed consistently, so
        /// every point shares one hash code and sets and dictionaries fall back to Equals.
        /// </summary>
        public int GetHashCode(Point3dWrapper obj) => 0;
    }
}
