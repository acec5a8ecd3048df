/*
 * For each end of an edge, finds where a straight plan extension along the end tangent first meets
 * another curve from a given set, or falls back to the nearest plan point on those curves.
 * ExtendToShortest opens the edge and target curves in the caller's top transaction and builds an
 * outward direction for each end. It then hands that direction to FindNearest, which casts a
 * bounded line at each target and keeps the shortest hit through Consider.
 * SupplementWithNearestLayerPoints can take that two-entry list and fill only the ends still
 * invalid. Every distance ignores Z through PlanDistance.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Extends an edge's two ends in plan, along their end tangents, to the nearest crossing with
    /// the edges of a layer. The result always holds two entries: index 0 for the start of the
    /// edge and index 1 for its end.
    /// </summary>
    public static class Extender
    {
        /// <summary>
        /// For each end of the edge, finds the nearest point where the end (already touching, or
        /// extended straight along its end tangent) meets one of the limiting edges. The distance
        /// is measured along the extension. An end already on a limiting edge gives a
        /// BeginIntersection at distance 0. When a bound is given for an end (a valid entry of
        /// <paramref name="bounds"/>, such as the centre-line extension), crossings beyond the
        /// bound's distance are not taken. An extension is valid only when its average extension
        /// (the mean of the distance along the extension and the straight distance to the nearest
        /// point of the crossed edge) is within <paramref name="extensionAverageLimit"/>.
        /// Works in the caller's transaction; without one both entries stay invalid.
        /// </summary>
        public static List<ExtensionInfo> ExtendToShortest(
            EdgeWrapperBase edge,
            List<GeometryWrapperBase> edgesExtendLimit,
            List<ExtensionInfo> bounds,
            double extensionAverageLimit)
        {
            // Both entries exist before any early return, so callers can index 0 and 1 even when
            // nothing is found. IsNaked falls back to false when the edge or its node is null.
            var result = new List<ExtensionInfo>
            {
                new ExtensionInfo { EdgeWrapperBase = edge, IsNaked = edge?.StartNode?.IsNaked ?? false },
                new ExtensionInfo { EdgeWrapperBase = edge, IsNaked = edge?.EndNode?.IsNaked ?? false }
            };

            if (edge == null || edgesExtendLimit == null || edgesExtendLimit.Count == 0)
            {
                return result;
            }

            // Curves opened below belong to this transaction and are not disposed here.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null)
            {
                return result;
            }

            var curve = OpenCurve(transaction, edge.ObjectId);
            if (curve == null)
            {
                return result;
            }

            // The cached trimmed polyline supplies the ends and tangents when present; a null
            // cache leaves the database curve in use.
            if (edge.HasTrimmedGeometry)
            {
                curve = edge.GetCachedPolyline() ?? curve;
            }

            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            // Targets are opened once and reused for both ends. The edge itself is skipped, so an
            // end is never found lying on its own curve at distance 0.
            var targets = new List<(GeometryWrapperBase Wrapper, Curve Curve)>();
            foreach (var wrapper in edgesExtendLimit)
            {
                if (wrapper == null || wrapper.ObjectId == edge.ObjectId)
                {
                    continue;
                }

                var targetCurve = OpenCurve(transaction, wrapper.ObjectId);
                if (targetCurve != null)
                {
                    targets.Add((wrapper, targetCurve));
                }
            }

            for (int end = 0; end < 2; end++)
            {
                bool atStart = end == 0;
                Point3d endPoint;
                Vector3d direction;
                try
                {
                    endPoint = atStart ? curve.StartPoint : curve.EndPoint;
                    var tangent = curve.GetFirstDerivative(atStart ? curve.StartParam : curve.EndParam);
                    // The first derivative follows the curve's parameter direction, so the start
                    // tangent is negated to point outward, and Z is dropped to keep the extension
                    // in plan. Example: a line from (0,0) to (10,0) gives (-10,0) at the start and
                    // (10,0) at the end.
                    direction = new Vector3d(atStart ? -tangent.X : tangent.X, atStart ? -tangent.Y : tangent.Y, 0.0);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nExtender: no end tangent for {edge.ObjectId.Handle}: {ex.Message}\n");
                    // That end keeps its invalid entry; the other end is still tried.
                    continue;
                }

                double maxDistance = double.MaxValue;
                var bound = bounds != null && bounds.Count > end ? bounds[end] : null;
                if (bound != null && bound.IsValid && bound.ClosestIntersection != null)
                {
                    // Tolerance is added so a crossing at exactly the bound's distance still
                    // counts. Example: bound 5 and tolerance 0.001 accept crossings up to 5.001.
                    maxDistance = bound.ClosestDistance + tolerance;
                }

                var best = FindNearest(endPoint, direction, targets, maxDistance, extensionAverageLimit, tolerance);
                if (best == null)
                {
                    continue;
                }

                var info = result[end];
                var hit = best.Value;
                info.ClosestIntersection = new NodeWrapper(new Point3dWrapper(hit.Point.X, hit.Point.Y, hit.Point.Z));
                info.ClosestDistance = hit.Distance;
                info.AverageExtension = hit.Average;
                info.ClosestIntersectionEdgeWrapper = hit.Target as EdgeWrapperBase;
                info.ClosestIntersectionObjectId = hit.Target.ObjectId;
                // FindNearest reports an end already on a target with distance 0, which lands here
                // as BeginIntersection.
                info.PointType = hit.Distance <= tolerance ? IntersectionPointType.BeginIntersection : IntersectionPointType.ExtendedIntersection;
                // The hit and its average are stored even when the average exceeds the limit; only
                // IsValid marks it. The hit was chosen by shortest distance, not by smallest
                // average.
                info.IsValid = hit.Average <= extensionAverageLimit;
                info.ToggleIsValid(info.IsValid ? ActionResultType.Valid : ActionResultType.Invalid);
            }

            return result;
        }

        /// <summary>
        /// Fills each end that found no valid extension with the nearest point of the layer's
        /// edges (the straight distance from the end, not along a tangent), valid when that
        /// distance is within <paramref name="extensionAverageLimit"/>. Ends that already have a
        /// valid extension are kept. Works in the caller's transaction; the list is returned as
        /// given when there is none.
        /// </summary>
        public static List<ExtensionInfo> SupplementWithNearestLayerPoints(
            EdgeWrapperBase edge,
            List<ExtensionInfo> extensions,
            List<GeometryWrapperBase> layerEdges,
            double extensionAverageLimit)
        {
            extensions ??= new List<ExtensionInfo>();
            // Padding to two entries keeps indices 0 and 1 usable; a null entry is replaced inside
            // the loop.
            while (extensions.Count < 2)
            {
                extensions.Add(new ExtensionInfo { EdgeWrapperBase = edge });
            }

            if (edge == null || layerEdges == null || layerEdges.Count == 0)
            {
                return extensions;
            }

            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            // Without a transaction no curve opens and the list comes back unchanged.
            var curve = transaction == null ? null : OpenCurve(transaction, edge.ObjectId);
            if (curve == null)
            {
                return extensions;
            }

            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            for (int end = 0; end < 2; end++)
            {
                var info = extensions[end] ?? (extensions[end] = new ExtensionInfo { EdgeWrapperBase = edge });
                // Skipping valid entries keeps results from an earlier ExtendToShortest call.
                if (info.IsValid)
                {
                    continue;
                }

                var endPoint = end == 0 ? curve.StartPoint : curve.EndPoint;
                GeometryWrapperBase nearestTarget = null;
                Point3d nearestPoint = default;
                double nearestDistance = double.MaxValue;
                foreach (var wrapper in layerEdges)
                {
                    if (wrapper == null || wrapper.ObjectId == edge.ObjectId)
                    {
                        continue;
                    }

                    // Unlike ExtendToShortest, targets are reopened for each end.
                    var target = OpenCurve(transaction, wrapper.ObjectId);
                    if (target == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Projecting along Z with extend false gives the nearest point on the
                        // target itself in plan, never on its extension.
                        var point = target.GetClosestPointTo(endPoint, Vector3d.ZAxis, false);
                        double distance = PlanDistance(endPoint, point);
                        // Strict less-than keeps the first edge in list order on a tie.
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearestPoint = point;
                            nearestTarget = wrapper;
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // A curve the host cannot project onto is left out of the search.
                    }
                }

                // Here the limit applies to the straight distance alone. An end past it is left as
                // it was.
                if (nearestTarget == null || nearestDistance > extensionAverageLimit)
                {
                    continue;
                }

                info.EdgeWrapperBase = edge;
                info.ClosestIntersection = new NodeWrapper(new Point3dWrapper(nearestPoint.X, nearestPoint.Y, nearestPoint.Z));
                info.ClosestDistance = nearestDistance;
                // With no extension leg, the straight distance stands in for the average.
                info.AverageExtension = nearestDistance;
                info.ClosestIntersectionEdgeWrapper = nearestTarget as EdgeWrapperBase;
                info.ClosestIntersectionObjectId = nearestTarget.ObjectId;
                info.PointType = nearestDistance <= tolerance ? IntersectionPointType.BeginIntersection : IntersectionPointType.ExtendedIntersection;
                // IsNaked is set here because entries padded above were created without it.
                info.IsNaked = (end == 0 ? edge.StartNode : edge.EndNode)?.IsNaked ?? false;
                info.IsValid = true;
                info.ToggleIsValid(ActionResultType.Valid);
            }

            return extensions;
        }

        private static (Point3d Point, double Distance, double Average, GeometryWrapperBase Target)? FindNearest(
            Point3d endPoint,
            Vector3d direction,
            List<(GeometryWrapperBase Wrapper, Curve Curve)> targets,
            double maxDistance,
            double extensionAverageLimit,
            double tolerance)
        {
            (Point3d Point, double Distance, double Average, GeometryWrapperBase Target)? best = null;
            // A near-zero tangent gives no usable direction, so only ends already lying on a
            // target can be found.
            bool hasDirection = direction.Length > tolerance;
            var unit = hasDirection ? direction.GetNormal() : direction;
            // Intersections are taken projected onto the XY plane, so crossings are found in plan
            // whatever the curves' elevations.
            var plane = new Plane(Point3d.Origin, Vector3d.ZAxis);

            foreach (var (wrapper, target) in targets)
            {
                try
                {
                    // The end already lies on the target.
                    var projected = target.GetClosestPointTo(endPoint, Vector3d.ZAxis, false);
                    double directDistance = PlanDistance(endPoint, projected);
                    // An end on the target counts at distance 0, which beats any extended crossing
                    // on a tie or otherwise.
                    if (directDistance <= tolerance)
                    {
                        Consider(ref best, (projected, 0.0, 0.0, wrapper));
                        continue;
                    }

                    if (!hasDirection)
                    {
                        continue;
                    }

                    // The extension cannot usefully reach past twice the average limit, a bound,
                    // or the far side of the target.
                    var extents = target.GeometricExtents;
                    // The ray reaches the farthest corner of the target's extents plus 1, long
                    // enough to cross the whole target. Example: end (0,0), extents (3,4)–(6,8):
                    // corners give 5, 10, 8.54 and 7.21, so reach is 11.
                    double reach = Math.Max(
                        PlanDistance(endPoint, extents.MinPoint),
                        Math.Max(PlanDistance(endPoint, extents.MaxPoint),
                            Math.Max(PlanDistance(endPoint, new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0.0)),
                                     PlanDistance(endPoint, new Point3d(extents.MaxPoint.X, extents.MinPoint.Y, 0.0))))) + 1.0;
                    // An average within the limit needs the extension leg to be at most twice the
                    // limit, so farther crossings can never be valid. Example: limit 10 caps reach
                    // at 20 plus tolerance. The guard skips this cap when the limit is huge and
                    // doubling it would overflow.
                    if (extensionAverageLimit < double.MaxValue / 4)
                    {
                        reach = Math.Min(reach, 2.0 * extensionAverageLimit + tolerance);
                    }
                    // A bound from the caller can shorten the ray further.
                    reach = Math.Min(reach, maxDistance);
                    if (reach <= tolerance)
                    {
                        continue;
                    }

                    // The ray and collection are temporary, not in the database, so they are
                    // disposed here.
                    using (var ray = new Line(endPoint, endPoint + unit * reach))
                    using (var points = new Point3dCollection())
                    {
                        // OnBothOperands returns only points lying on both the ray segment and the
                        // target, not on their extensions.
                        ray.IntersectWith(target, Intersect.OnBothOperands, plane, points, IntPtr.Zero, IntPtr.Zero);
                        foreach (Point3d point in points)
                        {
                            double distance = PlanDistance(endPoint, point);
                            // Points at the end itself were handled by the direct case above.
                            // Points past maxDistance are outside the bound.
                            if (distance <= tolerance || distance > maxDistance)
                            {
                                continue;
                            }

                            Point3d onTarget;
                            try
                            {
                                // The crossing is snapped onto the target at the end's elevation;
                                // if the host cannot project, the raw intersection point is kept.
                                onTarget = target.GetClosestPointTo(new Point3d(point.X, point.Y, endPoint.Z), Vector3d.ZAxis, false);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                onTarget = point;
                            }

                            // The average mixes extension length and straight distance to the
                            // target. Example: crossing 6 along the ray with the target 4 away
                            // directly gives 5.
                            Consider(ref best, (onTarget, distance, (distance + directDistance) / 2.0, wrapper));
                        }
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // A target the host fails on is skipped and the remaining targets are still
                    // tried.
                    GradingFeatureLinesLogger.Debug($"\nExtender: skipped target {wrapper.ObjectId.Handle}: {ex.Message}\n");
                }
            }

            return best;
        }

        private static void Consider(
            ref (Point3d Point, double Distance, double Average, GeometryWrapperBase Target)? best,
            (Point3d Point, double Distance, double Average, GeometryWrapperBase Target) candidate)
        {
            // Strict less-than means the earlier target wins a tie in distance.
            if (best == null || candidate.Distance < best.Value.Distance)
            {
                best = candidate;
            }
        }

        private static Curve OpenCurve(Transaction transaction, ObjectId objectId)
        {
            // Null, invalid or erased ids return null without asking the transaction.
            if (objectId.IsNull || !objectId.IsValid || objectId.IsErased)
            {
                return null;
            }

            try
            {
                // Erased objects are not opened, and an object that is not a curve comes back as
                // null through the cast.
                return transaction.GetObject(objectId, OpenMode.ForRead, false) as Curve;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Z is ignored, so points stacked at different elevations are 0 apart.
        /// </summary>
        private static double PlanDistance(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
