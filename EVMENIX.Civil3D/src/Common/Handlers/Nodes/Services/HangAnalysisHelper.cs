/*
 * Post-processes hang results, each an edge paired with an OperationResult. The two collectors
 * pull positions out of results whose Value is a PointDistanceError, AddHangsToValid groups
 * results by edge, and the rest compare an edge's direction at a point and classify element types.
 */
namespace EVMENIX.Civil3D.Common.Handlers.Nodes.Services;

using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

using global::Dtos;
using global::Utils.CurveUtils;

public class HangAnalysisHelper
{
    /// <summary>
    /// Points come back in input order, duplicates included.
    /// </summary>
    public List<Point3dWrapper> GetNakedNodePointsFromHangs(List<(EdgeWrapperBase, OperationResult)> hangs, CustomPoint3dComparer comparor)
    {
        List<Point3dWrapper> points = new();
        foreach ((_, OperationResult result) in hangs)
        {
            // Only values whose runtime type is exactly PointDistanceError are read; any other
            // value is skipped.
            if (result.Value != null && result.Value.GetType() == typeof(PointDistanceError))
            {
                PointDistanceError error = (PointDistanceError)result.Value;
                if (error.NakedNode != null && error.NakedNode.OriginalPosition != null)
                {
                    points.Add(error.NakedNode.OriginalPosition);
                }
            }
        }
        return points;
    }

    /// <summary>
    /// Same filtering as the naked-node collector, but takes each error's Point instead.
    /// </summary>
    public List<Point3dWrapper> GetCenterPointsFromHangs(List<(EdgeWrapperBase, OperationResult)> hangs)
    {
        List<Point3dWrapper> centerPoints = new();
        foreach ((_, OperationResult result) in hangs)
        {
            if (result.Value != null && result.Value.GetType() == typeof(PointDistanceError))
            {
                PointDistanceError error = (PointDistanceError)result.Value;
                if (error.Point != null)
                {
                    centerPoints.Add(error.Point);
                }
            }
        }
        return centerPoints;
    }

    public void AddHangsToValid(
        List<(EdgeWrapperBase, OperationResult)> hangs,
        Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs)
    {
        // Appends rather than replaces, so an edge listed several times keeps all its results in
        // order; validHangs is changed in place.
        foreach ((EdgeWrapperBase edge, OperationResult operationResult) in hangs)
        {
            if (!validHangs.ContainsKey(edge))
            {
                validHangs[edge] = new List<OperationResult>();
            }

            validHangs[edge].Add(operationResult);
        }
    }

    /// <summary>
    /// Returns the unit first derivative of the edge's curve at the point nearest center, or null
    /// when there is no top transaction, the object is invalid, erased, not a curve or not usable,
    /// the derivative is near zero, or AutoCAD throws.
    /// </summary>
    public Vector3d? GetTangentDirectionAtCenter(EdgeWrapperBase edge, Point3dWrapper center)
    {
        if (edge is null || center is null)
        {
            return null;
        }

        // Uses the already open top transaction; it neither starts nor commits one.
        Autodesk.AutoCAD.DatabaseServices.Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
        if (tr is null || !edge.ObjectId.IsValid || edge.ObjectId.IsErased)
        {
            return null;
        }

        try
        {
            if (tr.GetObject(edge.ObjectId, OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Curve curve)
            {
                return null;
            }

            if (!Checker.IsCurveUsable(curve))
            {
                return null;
            }

            Autodesk.AutoCAD.Geometry.Point3d cp = center.GetAutocadPoint3d();
            // false keeps the search on the curve itself, so a center beyond an end maps to that
            // end.
            Autodesk.AutoCAD.Geometry.Point3d closestPoint = curve.GetClosestPointTo(cp, false);
            double param = curve.GetParameterAtPoint(closestPoint);
            Autodesk.AutoCAD.Geometry.Vector3d deriv = curve.GetFirstDerivative(param);

            // A near-zero derivative gives no reliable direction to normalize.
            if (deriv.Length <= DocumentManager.GlobalEqualPointTolerance)
            {
                return null;
            }

            return deriv.GetNormal();
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // Only AutoCAD runtime exceptions become null; others reach the caller.
            return null;
        }
    }

    /// <summary>
    /// Ignores sense: the absolute dot product must reach parallelTolerance. For unit vectors it is
    /// the cosine of their angle, so opposite vectors give 1 and match, while vectors 15° apart
    /// give about 0.966 and do not match the default.
    /// </summary>
    public static bool AreDirectionsSame(Vector3d? dirA, Vector3d? dirB, double parallelTolerance = 0.984807753012208)
    {
        if (dirA == null || dirB == null)
        {
            return false;
        }

        double dot = Math.Abs(dirA.Value.DotProduct(dirB.Value));
        return dot >= parallelTolerance;
    }

    public static bool IsBoundaryTestingElement(ElementType elementType)
    {
        // Membership test over thirteen fixed element types; every other type returns false.
        return elementType is ElementType.RoadSurface or ElementType.RightOfWay or ElementType.PropertyLine or ElementType.RoadCenterLine or ElementType.PropertyROW or ElementType.RoadExtension or ElementType.RightOfWayExtension or ElementType.PropertyLineExtension or ElementType.Drainage or ElementType.PondTopOfBank or ElementType.Channel or ElementType.LimitOfGrade or ElementType.LimitOfExclusion
            ;
    }
}
