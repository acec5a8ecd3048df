/*
 * Applies deferred requests to split road edges where lot lines meet them, and carries lot-line
 * elevations onto the road nodes at those crossings. Apply groups the requests by road edge handle
 * and resolves each group to a road edge through its layer profile. It then either splits the edge
 * at the interior crossing points or, when no split point is found, only writes lot-line
 * elevations onto existing road nodes. After a split, the new edge replaces the old one in both
 * the profile's edge list and the optional wrapper dictionary. Road endpoint elevations are
 * captured before the split and written back afterwards, except at endpoints that coincide with a
 * lot-line crossing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Types = EVMENIX.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Stateless helper; apart from the shared logger, all state lives in the arguments and in the
    /// edges and nodes it changes in place.
    /// </summary>
    public static class RoadElementSplitApplicator
    {
        private static readonly GradingFeatureLinesLogger Logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Returns true when there is nothing to do or when every group was resolved. Returns false
        /// when any group stayed unresolved or an AutoCAD or invalid-operation exception stopped
        /// the run. appliedRequests stays an empty array on the early exits; otherwise it holds the
        /// requests handled so far, including on error.
        /// </summary>
        public static bool Apply(
            ref BlockLotElements blockLotElements,
            IReadOnlyList<RoadElementSplitRequest> pending,
            Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict,
            out IReadOnlyList<RoadElementSplitRequest> appliedRequests)
        {
            appliedRequests = Array.Empty<RoadElementSplitRequest>();

            // A null element set, a null list or an empty list counts as success with nothing
            // applied.
            if (blockLotElements == null || pending == null || pending.Count == 0)
                return true;

            // Requests with a null or empty road handle are dropped. Handles are grouped
            // case-insensitively, so "2A" and "2a" form one group that splits one edge.
            var groupedByRoad = pending
                .Where(request => request != null && !string.IsNullOrEmpty(request.RoadEdgeHandleId))
                .GroupBy(request => request.RoadEdgeHandleId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // When every request was filtered out, this also counts as success.
            if (groupedByRoad.Count == 0)
                return true;

            // These three counters feed only the final log entries; unresolvedGroupCount alone
            // decides the return value.
            int roadEdgesSplit = 0;
            int connectionPointsSynced = 0;
            int unresolvedGroupCount = 0;
            var applied = new List<RoadElementSplitRequest>();

            try
            {
                // All edits for every group run inside one transaction context; Complete is
                // reached only if the loop finishes without throwing.
                using (var tc = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument,
                    nameof(Apply)))
                {
                    // Read after the context is started, so curves are opened through the
                    // transaction active inside this using block.
                    var transaction = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

                    foreach (var group in groupedByRoad)
                    {
                        // The layer name of the first request in a group picks the profile for the
                        // whole group.
                        var requests = group.ToList();
                        var profile = RoadLayer3DProfiles.FindByLayerName(requests[0].LayerName);
                        // A group whose profile, edge list or road edge cannot be found is counted
                        // as unresolved, and its requests are not added to applied.
                        if (profile == null)
                        {
                            unresolvedGroupCount++;
                            continue;
                        }

                        var roadEdges = profile.GetEdges(blockLotElements);
                        if (roadEdges == null || roadEdges.Count == 0)
                        {
                            unresolvedGroupCount++;
                            continue;
                        }

                        var roadEdge = FindRoadEdge(roadEdges, group.Key);
                        if (roadEdge == null)
                        {
                            unresolvedGroupCount++;
                            continue;
                        }

                        // Taken before the split so the pre-split endpoint elevations can be
                        // written back onto the new edge later.
                        var roadEndpointSnapshot = CaptureRoadEndpointElevations(roadEdge);
                        // Only requests that carry an intersection point take part in splitting
                        // and elevation syncing; the rest are still marked applied with their
                        // group.
                        var intersectionRequests = group
                            .Where(request => request.IntersectionPoint != null)
                            .ToList();
                        var intersectionPoints = intersectionRequests
                            .Select(request => request.IntersectionPoint)
                            .ToList();

                        // No usable interior split point, for example when every crossing lies on
                        // a road endpoint. In that case only elevations are synced on the existing
                        // edge, and requests whose elevation was written are added to applied by
                        // the sync itself.
                        if (!TryBuildSplitInfo(roadEdge, intersectionPoints, transaction, out var splitInfo, out _))
                        {
                            int appliedBeforePartial = applied.Count;
                            connectionPointsSynced += SyncLotLineElevationsAtRoadIntersections(
                                roadEdge,
                                blockLotElements,
                                intersectionRequests,
                                applied);

                            // The group counts as unresolved only when it had crossings, none of
                            // them was synced, and at least one had a known lot-line elevation to
                            // carry over.
                            if (intersectionRequests.Count > 0 &&
                                applied.Count == appliedBeforePartial &&
                                HasAnyLotLineConnectionElevation(blockLotElements, intersectionRequests))
                            {
                                unresolvedGroupCount++;
                            }

                            // Every request of the group is then marked applied, so a caller that
                            // drops applied requests does not retry this group.
                            applied.AddRange(requests);
                            continue;
                        }

                        // The split info is attached to the edge before Splitter reads it; addToDb
                        // false keeps the new edge out of the database here.
                        roadEdge.SplitInfo = splitInfo;
                        Splitter.ProcessSplitPoints(out var newRoadEdge, roadEdge, addToDb: false);
                        // When the splitter produced no edge, the split info is cleared so the old
                        // edge is left without a pending split. Elevations are still synced on it,
                        // but the group counts as unresolved.
                        if (newRoadEdge == null)
                        {
                            roadEdge.SplitInfo = null;
                            connectionPointsSynced += SyncLotLineElevationsAtRoadIntersections(
                                roadEdge,
                                blockLotElements,
                                intersectionRequests,
                                null);
                            unresolvedGroupCount++;
                            applied.AddRange(requests);
                            continue;
                        }

                        // After a successful split, lot-line elevations are written onto the new
                        // edge's nodes at each crossing.
                        connectionPointsSynced += SyncLotLineElevationsAtRoadIntersections(
                            newRoadEdge,
                            blockLotElements,
                            intersectionRequests,
                            null);

                        // This runs after the crossing sync. Endpoints near a crossing are skipped
                        // here, so the restore cannot overwrite an elevation the sync just wrote.
                        RestoreNonIntersectionRoadEndpointElevations(
                            newRoadEdge,
                            roadEndpointSnapshot,
                            intersectionRequests);

                        // The old edge's handle locates its slot, and the new edge takes the same
                        // position; the updated list is then stored back on the profile.
                        ReplaceEdgeInCollection(roadEdges, roadEdge.HandleId, newRoadEdge);
                        profile.SetEdges(blockLotElements, roadEdges);

                        // The wrapper dictionary is optional. It is keyed by the profile's JSON
                        // layer name, and a missing or null entry is skipped.
                        if (blockLotObjectsDict != null &&
                            blockLotObjectsDict.TryGetValue(profile.JsonLayerName, out var geometryWrappers) &&
                            geometryWrappers != null)
                        {
                            ReplaceEdgeInCollection(geometryWrappers, roadEdge.HandleId, newRoadEdge);
                        }

                        roadEdgesSplit++;
                        applied.AddRange(requests);
                    }

                    tc.Complete();
                }

                appliedRequests = applied;

                // Any unresolved group makes the whole call return false, even though other groups
                // may have been split and the transaction completed.
                if (unresolvedGroupCount > 0)
                {
                    Logger.LogOperation(
                        "RoadElementSplitApplicator.Incomplete",
                        "Deferred road element splits were not fully applied",
                        new Dictionary<string, object>
                        {
                            ["RoadEdgesSplit"] = roadEdgesSplit,
                            ["ConnectionPointsSynced"] = connectionPointsSynced,
                            ["PendingRequests"] = pending.Count,
                            ["UnresolvedGroups"] = unresolvedGroupCount
                        });
                    return false;
                }

                Logger.LogOperation(
                    "RoadElementSplitApplicator.Complete",
                    "Deferred road element splits applied",
                    new Dictionary<string, object>
                    {
                        ["RoadEdgesSplit"] = roadEdgesSplit,
                        ["ConnectionPointsSynced"] = connectionPointsSynced,
                        ["PendingRequests"] = pending.Count
                    });
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Requests processed before the exception are still reported back, so the caller
                // can tell them apart from untouched ones.
                appliedRequests = applied;
                Logger.LogError(
                    "RoadElementSplitApplicator.Error",
                    "Failed to apply deferred road element splits",
                    ex,
                    null);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                appliedRequests = applied;
                Logger.LogError(
                    "RoadElementSplitApplicator.Error",
                    "Failed to apply deferred road element splits",
                    ex,
                    null);
                return false;
            }
        }

        /// <summary>
        /// Erased edges are skipped. The wrapper HandleId is tried first across the whole list, and
        /// the database handle string is used only when no HandleId matches. Both comparisons
        /// ignore case.
        /// </summary>
        private static EdgeWrapperBase FindRoadEdge(List<GeometryWrapperBase> edges, string roadHandleId)
        {
            var match = edges.OfType<EdgeWrapperBase>().FirstOrDefault(edge =>
                edge != null &&
                !edge.ObjectId.IsErased &&
                string.Equals(edge.HandleId, roadHandleId, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match;

            return edges.OfType<EdgeWrapperBase>().FirstOrDefault(edge =>
                edge != null &&
                !edge.ObjectId.IsErased &&
                string.Equals(edge.ObjectId.Handle.ToString(), roadHandleId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true only if at least one interior point was added. On true, ParameterPointPairs
        /// holds the curve's start and end distances plus each accepted crossing, keyed by distance
        /// along the curve. interiorPointsAdded counts points that AddParameterPointPair accepted,
        /// so points it rejects, such as repeats, are not counted.
        /// </summary>
        private static bool TryBuildSplitInfo(
            EdgeWrapperBase roadEdge,
            IList<Point3dWrapper> intersectionPoints,
            Transaction tr,
            out SplitInfo splitInfo,
            out int interiorPointsAdded)
        {
            splitInfo = null;
            interiorPointsAdded = 0;

            // A null or invalid edge, or an empty point list, yields no split info.
            if (roadEdge == null || !roadEdge.ObjectId.IsValid || intersectionPoints == null || intersectionPoints.Count == 0)
                return false;

            // The curve is opened read-only; anything that is not a Curve, or that fails the
            // usability check, cannot be split.
            if (!(tr.GetObject(roadEdge.ObjectId, OpenMode.ForRead) is Curve curve))
                return false;
            if (!Checker.IsCurveUsable(curve))
                return false;

            splitInfo = new SplitInfo(roadEdge);
            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            // Start and end are seeded as distances along the curve rather than parameters,
            // matching the distance keys used for the interior points.
            double startDist = curve.GetDistanceAtParameter(curve.StartParam);
            double endDist = curve.GetDistanceAtParameter(curve.EndParam);

            splitInfo.ParameterPointPairs = new Dictionary<double, PointDistancePair>
            {
                [startDist] = new PointDistancePair(
                    new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.StartPoint)),
                    startDist),
                [endDist] = new PointDistancePair(
                    new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.EndPoint)),
                    endDist)
            };

            // Crossings that do not lie on the curve in plan within the global tolerance are
            // skipped without failing the whole build.
            foreach (var intersectionPoint in intersectionPoints.Where(point => point != null))
            {
                if (!TryFindPlanPointOnCurve(
                        curve,
                        intersectionPoint.X,
                        intersectionPoint.Y,
                        tolerance,
                        out var splitPoint3d,
                        out var distanceAlongCurve))
                    continue;

                // A point counts as an endpoint if its distance along the curve is within 0.000001
                // of the endpoint distance or within the point tolerance of the endpoint in space.
                // For a curve from distance 0 to 100, a crossing at 0.0000005 is dropped as the
                // start, while one at 40 becomes a split point.
                bool atStartParam = Math.Abs(distanceAlongCurve - startDist) <= 0.000001 ||
                                    splitPoint3d.DistanceTo(curve.StartPoint) <= tolerance;
                bool atEndParam = Math.Abs(distanceAlongCurve - endDist) <= 0.000001 ||
                                  splitPoint3d.DistanceTo(curve.EndPoint) <= tolerance;
                if (atStartParam || atEndParam)
                    continue;

                var pointPair = new PointDistancePair(
                    new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(splitPoint3d)),
                    distanceAlongCurve);
                if (splitInfo.AddParameterPointPair(pointPair))
                {
                    // The split info is marked valid as soon as one interior point is accepted;
                    // with no accepted point it keeps whatever state its constructor set.
                    splitInfo.ToggleIsValid(Types.ActionResultType.Valid);
                    interiorPointsAdded++;
                }
            }

            return interiorPointsAdded > 0;
        }

        /// <summary>
        /// Matches a plan (X, Y) position to the curve and returns the matching 3D curve point and
        /// its distance from the curve start. Returns false when the plan offset exceeds the
        /// tolerance or AutoCAD throws.
        /// </summary>
        private static bool TryFindPlanPointOnCurve(
            Curve curve,
            double x,
            double y,
            double tolerance,
            out Point3d closestPoint,
            out double distanceAlongCurve)
        {
            closestPoint = Point3d.Origin;
            distanceAlongCurve = 0.0;

            try
            {
                // The input Z is taken from the curve start; with projection along the Z axis it
                // does not change which curve point is closest in plan.
                var input = new Point3d(x, y, curve.StartPoint.Z);
                // Projecting along the Z axis finds the closest point in plan view. extend false
                // keeps the result on the curve itself rather than on its extension.
                closestPoint = curve.GetClosestPointTo(input, Vector3d.ZAxis, extend: false);

                // Only the horizontal offset is checked, so a crossing at a different elevation
                // still matches. For example, a curve point at (10, 5) and a crossing at (10,
                // 5.0003) are 0.0003 apart in plan.
                double planDx = closestPoint.X - x;
                double planDy = closestPoint.Y - y;
                if (Math.Sqrt(planDx * planDx + planDy * planDy) > tolerance)
                    return false;

                distanceAlongCurve = curve.GetDistAtPoint(closestPoint);
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns how many requests had their lot-line elevation written onto the road edge. When
        /// appliedRequests is not null, each synced request is appended to it; callers pass null
        /// when they add requests themselves.
        /// </summary>
        private static int SyncLotLineElevationsAtRoadIntersections(
            EdgeWrapperBase roadEdge,
            BlockLotElements blockLotElements,
            IEnumerable<RoadElementSplitRequest> requests,
            List<RoadElementSplitRequest> appliedRequests)
        {
            if (roadEdge == null || requests == null)
                return 0;

            int synced = 0;
            foreach (var request in requests.Where(r => r?.IntersectionPoint != null))
            {
                // Requests with no known lot-line elevation are skipped and leave the road
                // untouched.
                if (!TryGetLotLineConnectionElevation(blockLotElements, request, out var lotLineElevation))
                    continue;

                var intersection = request.IntersectionPoint;
                // A write happens when the road has no resolved elevation at that plan point or
                // when the two differ by more than 0.001. A lot line at 12.3405 and a road node at
                // 12.3400 differ by 0.0005, so that request is skipped and not counted.
                if (TryGetRoadNodeElevationAtPlan(roadEdge, intersection, out var roadElevation) &&
                    !ElevationsDiffer(lotLineElevation, roadElevation))
                    continue;

                // The elevation comes from the lot line, and the plan position comes from the
                // request's intersection point.
                var connectionPoint = new Point3dWrapper(intersection.X, intersection.Y, lotLineElevation);
                if (TrySyncRoadConnectionPoint(roadEdge, connectionPoint))
                {
                    synced++;
                    appliedRequests?.Add(request);
                }
            }

            return synced;
        }

        /// <summary>
        /// Succeeds only when the endpoint coincides in plan with the intersection under the
        /// comparer and its Z is a resolved elevation.
        /// </summary>
        private static bool TryGetEndpointElevationAtPlan(
            Point3dWrapper endpoint,
            Point2dWrapper intersection2d,
            CustomPoint2dComparer comparer,
            out double elevation)
        {
            elevation = 0.0;
            if (endpoint == null) return false;

            var endpoint2d = new Point2dWrapper { X = endpoint.X, Y = endpoint.Y };
            if (!comparer.Equals(endpoint2d, intersection2d))
                return false;

            if (!ElevationResolutionPolicy.HasResolvedElevation(endpoint.Z))
                return false;

            elevation = endpoint.Z;
            return true;
        }

        /// <summary>
        /// Same two-step lookup as FindRoadEdge, HandleId first and then database handle, but
        /// erased edges are not filtered out.
        /// </summary>
        private static EdgeWrapperBase FindLotLineEdge(List<GeometryWrapperBase> lotLines, string lotLineHandleId)
        {
            if (lotLines == null || string.IsNullOrEmpty(lotLineHandleId)) return null;

            var match = lotLines.OfType<EdgeWrapperBase>().FirstOrDefault(edge =>
                edge != null &&
                string.Equals(edge.HandleId, lotLineHandleId, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;

            return lotLines.OfType<EdgeWrapperBase>().FirstOrDefault(edge =>
                edge != null &&
                string.Equals(edge.ObjectId.Handle.ToString(), lotLineHandleId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The edge's own nodes are searched first; sub-edges are searched only when the parent has
        /// no resolved elevation at that plan point.
        /// </summary>
        private static bool TryGetRoadNodeElevationAtPlan(
            EdgeWrapperBase roadEdge,
            Point3dWrapper planPoint,
            out double elevation)
        {
            elevation = 0.0;
            if (roadEdge == null || planPoint == null) return false;

            var xy = new Point2dWrapper { X = planPoint.X, Y = planPoint.Y };
            var comparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);

            if (TryReadNodeElevationAtPlan(roadEdge, xy, comparer, out elevation))
                return true;

            if (roadEdge is IPolySubEdgeContainer { SubEdgeWrappers: { } subEdges })
            {
                foreach (var subEdge in subEdges)
                {
                    if (TryReadNodeElevationAtPlan(subEdge, xy, comparer, out elevation))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Nodes are checked first, then StartNode, then EndNode, and the first resolved value
        /// wins. For each node, OriginalPosition.Z is preferred over Elevation. A matching node
        /// with neither value resolved is passed over, and the search continues.
        /// </summary>
        private static bool TryReadNodeElevationAtPlan(
            EdgeWrapperBase edge,
            Point2dWrapper xy,
            CustomPoint2dComparer comparer,
            out double elevation)
        {
            elevation = 0.0;
            if (edge == null) return false;

            if (edge.Nodes != null)
            {
                foreach (var node in edge.Nodes.Where(node =>
                             node?.Node2D != null && comparer.Equals(node.Node2D, xy)))
                {
                    if (node.OriginalPosition != null &&
                        ElevationResolutionPolicy.HasResolvedElevation(node.OriginalPosition.Z))
                    {
                        elevation = node.OriginalPosition.Z;
                        return true;
                    }

                    if (ElevationResolutionPolicy.HasResolvedElevation(node.Elevation))
                    {
                        elevation = node.Elevation;
                        return true;
                    }
                }
            }

            if (edge.StartNode?.Node2D != null && comparer.Equals(edge.StartNode.Node2D, xy))
            {
                if (edge.StartNode.OriginalPosition != null &&
                    ElevationResolutionPolicy.HasResolvedElevation(edge.StartNode.OriginalPosition.Z))
                {
                    elevation = edge.StartNode.OriginalPosition.Z;
                    return true;
                }

                if (ElevationResolutionPolicy.HasResolvedElevation(edge.StartNode.Elevation))
                {
                    elevation = edge.StartNode.Elevation;
                    return true;
                }
            }

            if (edge.EndNode?.Node2D != null && comparer.Equals(edge.EndNode.Node2D, xy))
            {
                if (edge.EndNode.OriginalPosition != null &&
                    ElevationResolutionPolicy.HasResolvedElevation(edge.EndNode.OriginalPosition.Z))
                {
                    elevation = edge.EndNode.OriginalPosition.Z;
                    return true;
                }

                if (ElevationResolutionPolicy.HasResolvedElevation(edge.EndNode.Elevation))
                {
                    elevation = edge.EndNode.Elevation;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The threshold is 0.001: values 0.001 apart count as equal, while values 0.0011 apart
        /// differ.
        /// </summary>
        private static bool ElevationsDiffer(double left, double right)
        {
            return Math.Abs(left - right) > 0.001;
        }

        /// <summary>
        /// An unresolved Z is rejected so that a placeholder elevation is never written onto road
        /// nodes.
        /// </summary>
        private static bool TrySyncRoadConnectionPoint(EdgeWrapperBase roadEdge, Point3dWrapper intersectionPoint)
        {
            if (roadEdge == null || intersectionPoint == null)
                return false;

            if (!ElevationResolutionPolicy.HasResolvedElevation(intersectionPoint.Z))
                return false;

            var xy = new Point2dWrapper { X = intersectionPoint.X, Y = intersectionPoint.Y };
            var comparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);
            return UpdateRoadNodeElevation(roadEdge, xy, intersectionPoint.Z, comparer);
        }

        /// <summary>
        /// Every matching node on the edge and on each of its sub-edges is updated. The
        /// non-short-circuit |= makes sure every sub-edge is visited even after an earlier match.
        /// </summary>
        private static bool UpdateRoadNodeElevation(
            EdgeWrapperBase roadEdge,
            Point2dWrapper xy,
            double elevation,
            CustomPoint2dComparer comparer)
        {
            bool updated = UpdateNodeElevationOnEdge(roadEdge, xy, elevation, comparer);

            if (roadEdge is IPolySubEdgeContainer { SubEdgeWrappers: { } subEdges })
            {
                foreach (var subEdge in subEdges)
                    updated |= UpdateNodeElevationOnEdge(subEdge, xy, elevation, comparer);
            }

            return updated;
        }

        /// <summary>
        /// Writes both Elevation and OriginalPosition.Z. Readers in this class prefer
        /// OriginalPosition.Z, so updating only Elevation would leave the old value visible.
        /// </summary>
        private static bool UpdateNodeElevationOnEdge(
            EdgeWrapperBase edge,
            Point2dWrapper xy,
            double elevation,
            CustomPoint2dComparer comparer)
        {
            // When Nodes is null this returns false at once, and StartNode and EndNode are not
            // checked either.
            if (edge?.Nodes == null) return false;

            bool updated = false;
            foreach (var node in edge.Nodes.Where(node =>
                         node?.Node2D != null && comparer.Equals(node.Node2D, xy)))
            {
                updated = true;
                node.Elevation = elevation;
                if (node.OriginalPosition != null)
                    node.OriginalPosition.Z = elevation;
            }

            // StartNode and EndNode are checked separately from Nodes, so a node reached both ways
            // is simply written twice with the same value.
            if (edge.StartNode?.Node2D != null && comparer.Equals(edge.StartNode.Node2D, xy))
            {
                updated = true;
                edge.StartNode.Elevation = elevation;
                if (edge.StartNode.OriginalPosition != null)
                    edge.StartNode.OriginalPosition.Z = elevation;
            }

            if (edge.EndNode?.Node2D != null && comparer.Equals(edge.EndNode.Node2D, xy))
            {
                updated = true;
                edge.EndNode.Elevation = elevation;
                if (edge.EndNode.OriginalPosition != null)
                    edge.EndNode.OriginalPosition.Z = elevation;
            }

            return updated;
        }

        /// <summary>
        /// Replaces the edge in place, keeping the list order and size. If neither the HandleId nor
        /// the database handle matches, the list is left unchanged.
        /// </summary>
        private static void ReplaceEdgeInCollection(List<GeometryWrapperBase> edges, string originalHandleId, EdgeWrapperBase newEdge)
        {
            if (edges == null || newEdge == null || string.IsNullOrEmpty(originalHandleId))
                return;

            int index = edges.FindIndex(edge =>
                edge is EdgeWrapperBase wrapper &&
                string.Equals(wrapper.HandleId, originalHandleId, StringComparison.OrdinalIgnoreCase));

            if (index < 0)
                index = edges.FindIndex(edge =>
                    edge is EdgeWrapperBase wrapper &&
                    string.Equals(wrapper.ObjectId.Handle.ToString(), originalHandleId, StringComparison.OrdinalIgnoreCase));

            if (index < 0)
                return;

            edges.RemoveAt(index);
            edges.Insert(index, newEdge);
        }

        /// <summary>
        /// Each elevation has a flag because 0.0 can be a real elevation; only a set flag means the
        /// plan and elevation were captured.
        /// </summary>
        private sealed class RoadEndpointElevationSnapshot
        {
            public Point2dWrapper StartPlan { get; set; }
            public double StartElevation { get; set; }
            public bool HasStartElevation { get; set; }
            public Point2dWrapper EndPlan { get; set; }
            public double EndElevation { get; set; }
            public bool HasEndElevation { get; set; }
        }

        /// <summary>
        /// A null edge, or an endpoint with no resolvable elevation, yields a snapshot with that
        /// side's flag left false.
        /// </summary>
        private static RoadEndpointElevationSnapshot CaptureRoadEndpointElevations(EdgeWrapperBase roadEdge)
        {
            var snapshot = new RoadEndpointElevationSnapshot();
            if (roadEdge == null) return snapshot;

            if (TryGetPlanAndElevationFromEndpoint(
                    roadEdge.StartNode,
                    roadEdge.StartPoint,
                    out var startPlan,
                    out var startElevation))
            {
                snapshot.StartPlan = startPlan;
                snapshot.StartElevation = startElevation;
                snapshot.HasStartElevation = true;
            }

            if (TryGetPlanAndElevationFromEndpoint(
                    roadEdge.EndNode,
                    roadEdge.EndPoint,
                    out var endPlan,
                    out var endElevation))
            {
                snapshot.EndPlan = endPlan;
                snapshot.EndElevation = endElevation;
                snapshot.HasEndElevation = true;
            }

            return snapshot;
        }

        /// <summary>
        /// Endpoints whose plan position matches a lot-line crossing are left alone, because the
        /// crossing sync has already written the lot-line elevation there. The return value of the
        /// sync is ignored, so an endpoint the new edge no longer has is silently skipped.
        /// </summary>
        private static void RestoreNonIntersectionRoadEndpointElevations(
            EdgeWrapperBase roadEdge,
            RoadEndpointElevationSnapshot snapshot,
            IList<RoadElementSplitRequest> intersectionRequests)
        {
            if (roadEdge == null || snapshot == null) return;

            var comparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);

            if (snapshot.HasStartElevation &&
                snapshot.StartPlan != null &&
                !IsPlanNearAnyLotLineIntersection(snapshot.StartPlan, intersectionRequests, comparer))
            {
                TrySyncRoadConnectionPoint(
                    roadEdge,
                    new Point3dWrapper(snapshot.StartPlan.X, snapshot.StartPlan.Y, snapshot.StartElevation));
            }

            if (snapshot.HasEndElevation &&
                snapshot.EndPlan != null &&
                !IsPlanNearAnyLotLineIntersection(snapshot.EndPlan, intersectionRequests, comparer))
            {
                TrySyncRoadConnectionPoint(
                    roadEdge,
                    new Point3dWrapper(snapshot.EndPlan.X, snapshot.EndPlan.Y, snapshot.EndElevation));
            }
        }

        /// <summary>
        /// Compares plan positions only, with the same tolerance comparer used elsewhere. A null
        /// plan or null list counts as "not near".
        /// </summary>
        private static bool IsPlanNearAnyLotLineIntersection(
            Point2dWrapper plan,
            IList<RoadElementSplitRequest> intersectionRequests,
            CustomPoint2dComparer comparer)
        {
            if (plan == null || intersectionRequests == null)
                return false;

            return intersectionRequests
                .Where(r => r?.IntersectionPoint != null)
                .Select(r => new Point2dWrapper { X = r.IntersectionPoint.X, Y = r.IntersectionPoint.Y })
                .Any(intersection => comparer.Equals(plan, intersection));
        }

        /// <summary>
        /// Tries three sources in order. First OriginalPosition with a resolved Z. Then the node's
        /// resolved Elevation, with the plan taken from OriginalPosition, then Node2D, then the
        /// given point. Finally the point's own resolved Z. Returns false only when none of them
        /// gives a resolved elevation with a plan position.
        /// </summary>
        private static bool TryGetPlanAndElevationFromEndpoint(
            NodeWrapper node,
            Point3dWrapper point,
            out Point2dWrapper plan,
            out double elevation)
        {
            plan = null;
            elevation = 0.0;

            if (node?.OriginalPosition != null &&
                ElevationResolutionPolicy.HasResolvedElevation(node.OriginalPosition.Z))
            {
                plan = new Point2dWrapper { X = node.OriginalPosition.X, Y = node.OriginalPosition.Y };
                elevation = node.OriginalPosition.Z;
                return true;
            }

            if (node != null && ElevationResolutionPolicy.HasResolvedElevation(node.Elevation))
            {
                if (node.OriginalPosition != null)
                    plan = new Point2dWrapper { X = node.OriginalPosition.X, Y = node.OriginalPosition.Y };
                else if (node.Node2D != null)
                    plan = new Point2dWrapper { X = node.Node2D.X, Y = node.Node2D.Y };
                else if (point != null)
                    plan = new Point2dWrapper { X = point.X, Y = point.Y };

                if (plan != null)
                {
                    elevation = node.Elevation;
                    return true;
                }
            }

            if (point != null && ElevationResolutionPolicy.HasResolvedElevation(point.Z))
            {
                plan = new Point2dWrapper { X = point.X, Y = point.Y };
                elevation = point.Z;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Used after an unsuccessful split build to tell "nothing to carry over" apart from
        /// "elevation known but not written".
        /// </summary>
        private static bool HasAnyLotLineConnectionElevation(
            BlockLotElements blockLotElements,
            IEnumerable<RoadElementSplitRequest> requests)
        {
            if (blockLotElements == null || requests == null)
                return false;

            return requests.Any(request => TryGetLotLineConnectionElevation(blockLotElements, request, out _));
        }

        /// <summary>
        /// The lot line's endpoint data is preferred. The elevation stored on the request is the
        /// fallback, used only when it is resolved.
        /// </summary>
        private static bool TryGetLotLineConnectionElevation(
            BlockLotElements blockLotElements,
            RoadElementSplitRequest request,
            out double elevation)
        {
            elevation = 0.0;
            if (request == null) return false;

            // Lot lines are searched only in Item1 of the LotLines pair; a null element set or
            // tuple leads straight to the request fallback.
            var lotLine = FindLotLineEdge(blockLotElements?.LotLines?.Item1, request.LotLineHandleId);
            if (lotLine != null &&
                TryGetLotLineEndpointElevation(
                    lotLine,
                    request.LotLineEndpointIndex,
                    request.IntersectionPoint,
                    out elevation))
            {
                return true;
            }

            if (!ElevationResolutionPolicy.HasResolvedElevation(request.LotLineElevation))
                return false;

            elevation = request.LotLineElevation;
            return true;
        }

        /// <summary>
        /// An endpointIndex of 0 selects the start point, and any other value selects the end
        /// point. The same index also selects the entry in the ElevationResult list.
        /// </summary>
        private static bool TryGetLotLineEndpointElevation(
            EdgeWrapperBase lotLine,
            int endpointIndex,
            Point3dWrapper intersection,
            out double elevation)
        {
            elevation = 0.0;
            if (lotLine == null || intersection == null) return false;

            var comparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);
            var intersection2d = new Point2dWrapper { X = intersection.X, Y = intersection.Y };

            var endpoint = endpointIndex == 0 ? lotLine.StartPoint : lotLine.EndPoint;
            if (TryGetEndpointElevationAtPlan(endpoint, intersection2d, comparer, out elevation))
                return true;

            // Fallback to the stored elevation results. The entry must be Valid and resolved, and
            // the chosen endpoint must still coincide in plan with the intersection. Its Distance
            // value is then returned as the elevation.
            var results = lotLine.Attributes?.ElevationResult?.Value as List<EdgeElevation>;
            if (results != null &&
                endpointIndex >= 0 &&
                endpointIndex < results.Count)
            {
                var atEndpoint = results[endpointIndex];
                if (atEndpoint != null &&
                    atEndpoint.ActionResultType == Types.ActionResultType.Valid &&
                    ElevationResolutionPolicy.HasResolvedElevation(atEndpoint.Distance) &&
                    endpoint != null)
                {
                    var endpoint2d = new Point2dWrapper { X = endpoint.X, Y = endpoint.Y };
                    if (comparer.Equals(endpoint2d, intersection2d))
                    {
                        elevation = atEndpoint.Distance;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
