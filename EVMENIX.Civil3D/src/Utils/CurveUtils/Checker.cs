using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Runtime.CompilerServices;

namespace Utils.CurveUtils;


/// <summary>
/// Static curve checks shared by the grading code; every method takes the curve as given and does
/// not open or lock it.
/// </summary>
public class Checker
{
    // Simple check: Is the entity one of the supported curve types?
    public static bool IsSupportedCurve(Curve curve)
    {
        // Only these eight types pass; a Spline, Ellipse or Ray returns false here, so
        // IsCurveUsable rejects them too.
        return curve is Line ||
                curve is Arc ||
                curve is Circle ||
                curve is Polyline ||
                curve is Polyline2d ||
                curve is Polyline3d ||
                curve is Autodesk.Civil.DatabaseServices.ParcelSegment ||
                curve is Autodesk.Civil.DatabaseServices.FeatureLine;
    }


    /// <summary>
    /// Validates whether the curve geometry can still be read.
    /// Curves without an ObjectId are treated as usable; database-resident curves
    /// must have a valid, non-erased ObjectId.
    /// </summary>
    public static bool IsCurveGeometryUsable(Curve? curve)
    {
        if (curve == null || curve.IsDisposed)
            return false;

        // An in-memory curve with a null ObjectId skips the erase checks, unlike IsCurveUsable,
        // which rejects it.
        if (curve.ObjectId.IsNull)
            return true;

        return curve.ObjectId.IsValid &&
            !curve.IsErased;
    }

    // Helper function to centralize validity checks.
    // It checks for nulls, erased entities, and zero-length segments against the tolerance.
    public static bool IsCurveUsable(Curve? curve)
    {
        // 1. Basic Erasure/Null Check (Check for Erasure or Invalid ObjectId)
        if (curve == null || curve.IsDisposed || curve.IsErased || curve.ObjectId.IsErased || curve.ObjectId.IsNull || !curve.ObjectId.IsValid)
        {
            // This rejects curves with a null ObjectId, so a curve built in memory and never added
            // to a database always fails here.
            return false;
        }

        // 2. Type Support Check
        if (!IsSupportedCurve(curve))
        {
            return false;
        }

        // 3. Zero-Length/Point-like Geometry Check (Crucial for robustness)
        try
        {
            // The same tolerance that matches points also sets the minimum length, so a curve
            // shorter than one point tolerance counts as degenerate.
            double epsilon = EVMENIX.Civil3D.Common.Managers.DocumentManager.GlobalEqualPointTolerance;

            // Check if the curve is degenerate by checking distance between parameters
            // If param start and end are the same, the geometry is a point.
            double startParam = curve.StartParam;
            double endParam = curve.EndParam;

            // Calculate geometric distance for robustness against weird curve definitions
            double geometricDistance = curve.GetDistanceAtParameter(endParam) - curve.GetDistanceAtParameter(startParam);

            // Length along the curve is used, not the chord, so a closed circle of radius 1
            // measures about 6.28 and passes even though its ends meet.
            if (geometricDistance < epsilon)
            {
                // This curve is too short or non-existent to form a valid candidate edge
                return false;
            }
        }
        catch
        {
            // If we fail to query geometry properties, the curve is likely corrupt.
            return false;
        }

        return true;
    }

    // Returns the closest point on the curve and its distance along the curve when the point lies within tolerance.
    public static (Point3d intersection, double parameter)? IsPointOnCurve(
        Curve curve,
        Point3d point,
        bool extendEnds = false, // Defaulting to false for stricter match on segments
        double tolerance = 1e-6)
    {
        if (curve == null) return null;

        try
        {
            // Any failure returns null rather than throwing, so callers read null as both "not on
            // the curve" and "could not be tested".
            if (!IsCurveGeometryUsable(curve))
            {
                return null;
            }

            Point3d closestPoint;
            try
            {
                // The native crash (0xc0000005) is inside this method when encountering an Arc in a main PolySegment.
                closestPoint = curve.GetClosestPointTo(point, extendEnds);
            }
            catch (System.AccessViolationException)
            {
                // If the native crash occurs, treat it as a non-match and move on.
                GradingFeatureLinesLogger.Debug($"\nAccessViolationException in GetClosestPointTo");
                // An access violation from native code is caught and treated as a non-match, so
                // the caller goes on to the next curve.
                return null;
            }
            catch
            {
                // Other general exception, return null.
                return null;
            }

            // 1. Check Tolerance (Geometric Proximity)
            // Ensure the found point is within the tolerance distance.
            if (point.DistanceTo(closestPoint) > tolerance)
            {
                return null;
            }

            // 2. Check Parameterization (Avoid Zero-Span Errors)
            double param;
            try
            {
                // The value returned as "parameter" is distance along the curve, not a curve
                // parameter; callers must not pass it to GetPointAtParameter.
                param = curve.GetDistAtPoint(closestPoint);
            }
            catch
            {
                return null;
            }

            double startDist = curve.GetDistanceAtParameter(curve.StartParam);
            double endDist = curve.GetDistanceAtParameter(curve.EndParam);

            // Check if the intersection point is strictly within the parameter range (If not extending)
            if (!extendEnds)
            {
                // We allow a tiny 1e-8 epsilon and use the distance
                // parameter derived from the extent calculation to ensure robustness
                if (param < startDist - 1e-8 || param > endDist + 1e-8)
                {
                    // The 1e-8 slack is fixed and independent of the tolerance argument; with
                    // extendEnds true a point off the ends may return a distance outside this
                    // range.
                    return null;
                }
            }

            // All points are valid, return the point and distance parameter
            return (closestPoint, param);
        }
        catch
        {
            // Catch errors from accessing StartParam/EndParam on unusual curves
            return null;
        }
    }

    // Checks if poly2 can logically join poly1 at one of its ends.
    // Ensures poly2 shares exactly one endpoint with poly1 and has no other shared vertices.
    public static bool PolylineCanJoin(Polyline poly1, Polyline poly2, double tolerance)
    {
        // The comparer uses tolerance for every endpoint and vertex match below, so
        // near-coincident vertices count as shared.
        var customComparer = new CustomPoint3dComparer(tolerance, false);

        // Convert endpoints to Point3dWrapper
        var poly1StartWrapper = new Point3dWrapper(poly1.StartPoint.X, poly1.StartPoint.Y, poly1.StartPoint.Z);
        var poly1EndWrapper = new Point3dWrapper(poly1.EndPoint.X, poly1.EndPoint.Y, poly1.EndPoint.Z);
        var poly2StartWrapper = new Point3dWrapper(poly2.StartPoint.X, poly2.StartPoint.Y, poly2.StartPoint.Z);
        var poly2EndWrapper = new Point3dWrapper(poly2.EndPoint.X, poly2.EndPoint.Y, poly2.EndPoint.Z);

        // Check for at least one endpoint match
        bool canJoin = customComparer.Equals(poly1StartWrapper, poly2StartWrapper) ||
                       customComparer.Equals(poly1StartWrapper, poly2EndWrapper) ||
                       customComparer.Equals(poly1EndWrapper, poly2StartWrapper) ||
                       customComparer.Equals(poly1EndWrapper, poly2EndWrapper);

        // Count how many vertices of poly2 match any vertices of poly1
        int matchCount = 0;
        // Only poly2's two ends are tested against poly1's vertices; poly2's interior vertices are
        // not checked.
        for (int i = 0; i < poly1.NumberOfVertices; i++)
        {
            var point1 = poly1.GetPoint3dAt(i);
            var poly1VertexWrapper = new Point3dWrapper(point1.X, point1.Y, point1.Z);

            if (customComparer.Equals(poly1VertexWrapper, poly2StartWrapper) ||
                customComparer.Equals(poly1VertexWrapper, poly2EndWrapper))
            {
                // If poly2's ends touch two vertices of poly1, for example both ends of poly1 for
                // a closing segment, matchCount reaches 2 and the join is refused.
                matchCount++;
            }
        }

        // Only one connection point is allowed
        return canJoin && matchCount < 2;
    }

    // Internal helper for quick bounding box check
    internal static bool DoExtentsOverlap(Extents3d extents1, Extents3d extents2)
    {
        // Boxes are padded by the point tolerance, so boxes touching or gapped by less than it
        // count as overlapping.
        double epsilon = EVMENIX.Civil3D.Common.Managers.DocumentManager.GlobalEqualPointTolerance;

        return extents1.MinPoint.X <= extents2.MaxPoint.X + epsilon &&
               extents1.MaxPoint.X >= extents2.MinPoint.X - epsilon &&
               extents1.MinPoint.Y <= extents2.MaxPoint.Y + epsilon &&
               extents1.MaxPoint.Y >= extents2.MinPoint.Y - epsilon &&
               extents1.MinPoint.Z <= extents2.MaxPoint.Z + epsilon &&
               extents1.MaxPoint.Z >= extents2.MinPoint.Z - epsilon;
    }


}
