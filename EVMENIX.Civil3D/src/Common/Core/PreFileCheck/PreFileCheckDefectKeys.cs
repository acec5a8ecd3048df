using System;
using System.Globalization;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Builds the stable per-defect identity (<see cref="PreFileCheckDefect.Key"/>) that a
    /// dismissal is recorded under, so the same defect found again by a later run keeps its
    /// dismissal.
    /// </summary>
    internal static class PreFileCheckDefectKeys
    {
        /// <summary>
        /// Coordinates are written with three decimals in the invariant culture, so float noise
        /// below a thousandth of a unit does not change a key.
        /// </summary>
        private const string CoordinateFormat = "F3";

        /// <summary>
        /// Key of one overlap between two curves. The two handles and the two span ends are put in
        /// ordinal order first, so the overlap gets the same key whichever of its curves recorded
        /// it; two separate overlaps between the same pair of curves differ by their ends.
        /// </summary>
        public static string Overlap(
            string currentHandle,
            string testingHandle,
            double startX,
            double startY,
            double startZ,
            double endX,
            double endY,
            double endZ)
        {
            string first = currentHandle ?? string.Empty;
            string second = testingHandle ?? string.Empty;
            if (string.CompareOrdinal(first, second) > 0)
            {
                (first, second) = (second, first);
            }

            string start = Point(startX, startY, startZ);
            string end = Point(endX, endY, endZ);
            if (string.CompareOrdinal(start, end) > 0)
            {
                (start, end) = (end, start);
            }

            return string.Join("|", "overlap", first, second, start, end);
        }

        /// <summary>
        /// Key of a defect its rule gave no key of its own: rule, handle, error type and the
        /// defect's pin in plan.
        /// </summary>
        public static string ForDefect(PreFileCheckDefect defect)
        {
            if (defect == null)
            {
                return string.Empty;
            }

            return string.Join(
                "|",
                defect.RuleId ?? string.Empty,
                defect.Handle ?? string.Empty,
                defect.ErrorType.ToString(),
                Coordinate(defect.X),
                Coordinate(defect.Y));
        }

        private static string Point(double x, double y, double z)
        {
            return Coordinate(x) + "," + Coordinate(y) + "," + Coordinate(z);
        }

        private static string Coordinate(double value)
        {
            // Rounding can give "-0.000"; it is written as "0.000" so the sign of a zero never
            // changes a key.
            string text = value.ToString(CoordinateFormat, CultureInfo.InvariantCulture);
            return text == "-0.000" ? "0.000" : text;
        }
    }
}
