using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Managers;
using System;

namespace EVMENIX.Civil3D.Common.Resolvers
{
    /// <summary>
    /// Decides which side of a hanging curve a trim or an extend works on: whether a split point
    /// is really inside the curve, which piece survives a trim, which end an extend moves, and
    /// snapping a computed meeting point onto a node of the other curve lying a hair away.
    /// </summary>
    public static class HangSideResolver
    {
        /// <summary>
        /// True when the parameter lies on (within the endpoint tolerance of) either end of the
        /// curve, so splitting there would leave a zero-length piece. A parameter that cannot be
        /// evaluated counts as an end.
        /// </summary>
        public static bool IsSplitParameterAtCurveEnd(Curve curve, double parameter)
        {
            if (curve == null)
                return true;

            double tolerance = DocumentManager.EndpointMatchTolerance;
            try
            {
                if (parameter <= curve.StartParam || parameter >= curve.EndParam)
                    return true;

                double distance = curve.GetDistanceAtParameter(parameter);
                double startDistance = curve.GetDistanceAtParameter(curve.StartParam);
                double endDistance = curve.GetDistanceAtParameter(curve.EndParam);
                if (distance - startDistance <= tolerance || endDistance - distance <= tolerance)
                    return true;

                Point3d point = curve.GetPointAtParameter(parameter);
                return point.DistanceTo(curve.StartPoint) <= tolerance
                    || point.DistanceTo(curve.EndPoint) <= tolerance;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return true;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        /// <summary>
        /// Of the two pieces of a trimmed curve, the one to keep. With the hanging end given, the
        /// piece holding it is the overhang and the other one is kept; otherwise the longer piece
        /// is kept. When only one piece exists it is returned.
        /// </summary>
        public static Curve PickSegmentToKeepAfterSplit(Curve first, Curve second, Point3d? hangNodeReference)
        {
            if (first == null)
                return second;
            if (second == null)
                return first;

            if (hangNodeReference.HasValue)
            {
                double firstDistance = DistanceToCurve(first, hangNodeReference.Value);
                double secondDistance = DistanceToCurve(second, hangNodeReference.Value);
                if (Math.Abs(firstDistance - secondDistance) > DocumentManager.EndpointMatchTolerance)
                    return firstDistance < secondDistance ? second : first;
            }

            return Length(first) >= Length(second) ? first : second;
        }

        /// <summary>
        /// True when the curve is to be extended from its start, false from its end. With the
        /// hanging end given, the curve end nearer to it moves. Otherwise the end the meeting
        /// point lies beyond (along the curve's outward direction) moves; when both or neither
        /// do, the end nearer to the meeting point (judged on the edge's own end points when
        /// given) moves.
        /// </summary>
        public static bool ResolveExtendFromStart(
            Curve curve,
            Point3d intersectionPoint,
            Point3d? hangNodeReference,
            Point3d? edgeStartPoint,
            Point3d? edgeEndPoint)
        {
            if (curve == null)
                return false;

            Point3d start = curve.StartPoint;
            Point3d end = curve.EndPoint;

            if (hangNodeReference.HasValue)
                return hangNodeReference.Value.DistanceTo(start) <= hangNodeReference.Value.DistanceTo(end);

            bool beyondStart = IsBeyondEnd(curve, intersectionPoint, fromStart: true);
            bool beyondEnd = IsBeyondEnd(curve, intersectionPoint, fromStart: false);
            if (beyondStart != beyondEnd)
                return beyondStart;

            if (edgeStartPoint.HasValue && edgeEndPoint.HasValue)
            {
                bool edgeStartNearer = intersectionPoint.DistanceTo(edgeStartPoint.Value)
                    <= intersectionPoint.DistanceTo(edgeEndPoint.Value);
                Point3d edgeEnd = edgeStartNearer ? edgeStartPoint.Value : edgeEndPoint.Value;
                return edgeEnd.DistanceTo(start) <= edgeEnd.DistanceTo(end);
            }

            return intersectionPoint.DistanceTo(start) <= intersectionPoint.DistanceTo(end);
        }

        /// <summary>
        /// The end point of the other curve when the point lies within the endpoint tolerance of
        /// it, otherwise the point unchanged.
        /// </summary>
        public static Point3d SnapToNearbyEndpoint(Point3d point, Curve curve)
        {
            if (curve == null)
                return point;

            double tolerance = DocumentManager.EndpointMatchTolerance;
            try
            {
                double toStart = point.DistanceTo(curve.StartPoint);
                double toEnd = point.DistanceTo(curve.EndPoint);
                if (toStart <= tolerance && toStart <= toEnd)
                    return curve.StartPoint;
                if (toEnd <= tolerance)
                    return curve.EndPoint;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Unreadable curve: the point is used as computed.
            }

            return point;
        }

        private static bool IsBeyondEnd(Curve curve, Point3d point, bool fromStart)
        {
            try
            {
                Point3d endPoint = fromStart ? curve.StartPoint : curve.EndPoint;
                Vector3d tangent = curve.GetFirstDerivative(fromStart ? curve.StartParam : curve.EndParam);
                if (tangent.Length <= DocumentManager.GlobalEqualPointTolerance)
                    return false;

                Vector3d outward = fromStart ? tangent.Negate() : tangent;
                return (point - endPoint).DotProduct(outward) > 0.0;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        private static double DistanceToCurve(Curve curve, Point3d point)
        {
            try
            {
                return curve.GetClosestPointTo(point, false).DistanceTo(point);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return Math.Min(point.DistanceTo(curve.StartPoint), point.DistanceTo(curve.EndPoint));
            }
        }

        private static double Length(Curve curve)
        {
            try
            {
                return Math.Abs(curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return curve.StartPoint.DistanceTo(curve.EndPoint);
            }
        }
    }
}
