using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Joins two polylines that meet end to end into the first one, keeping the arcs of both.
    /// Callers that only want to know whether a join is possible pass clones.
    /// </summary>
    public class Joiner
    {
        /// <summary>
        /// Appends <paramref name="source"/> to <paramref name="target"/> when one end of each
        /// lies within the tolerance of the other (in plan), reversing either as needed. Returns
        /// false, leaving both unchanged, when they do not meet, when either is closed or not a
        /// polyline, or when both ends meet (the join would be ambiguous).
        /// </summary>
        public static bool TryJoinCurves(Curve target, Curve source, double tolerance)
        {
            if (target is not Polyline first || source is not Polyline second)
            {
                return false;
            }

            if (first.Closed || second.Closed || first.NumberOfVertices < 2 || second.NumberOfVertices < 2)
            {
                return false;
            }

            var firstStart = first.GetPoint2dAt(0);
            var firstEnd = first.GetPoint2dAt(first.NumberOfVertices - 1);
            var secondStart = second.GetPoint2dAt(0);
            var secondEnd = second.GetPoint2dAt(second.NumberOfVertices - 1);

            bool endToStart = firstEnd.GetDistanceTo(secondStart) <= tolerance;
            bool endToEnd = firstEnd.GetDistanceTo(secondEnd) <= tolerance;
            bool startToEnd = firstStart.GetDistanceTo(secondEnd) <= tolerance;
            bool startToStart = firstStart.GetDistanceTo(secondStart) <= tolerance;

            bool firstEndMeets = endToStart || endToEnd;
            bool firstStartMeets = startToEnd || startToStart;
            if (firstEndMeets == firstStartMeets)
            {
                return false;
            }

            // Join at the end of the target; a target that meets at its start is reversed first.
            if (firstStartMeets)
            {
                first.ReverseCurve();
                endToStart = startToStart;
                endToEnd = startToEnd;
            }

            if (!endToStart && endToEnd)
            {
                second.ReverseCurve();
            }

            int joinIndex = first.NumberOfVertices - 1;
            first.SetBulgeAt(joinIndex, second.GetBulgeAt(0));
            for (int i = 1; i < second.NumberOfVertices; i++)
            {
                first.AddVertexAt(
                    first.NumberOfVertices,
                    second.GetPoint2dAt(i),
                    second.GetBulgeAt(i),
                    second.GetStartWidthAt(i),
                    second.GetEndWidthAt(i));
            }

            return true;
        }
    }
}
