/*
 * Screens pairs of feature-line edges for hang errors and reports the hang distance for one edge
 * against its closest intersecting curve, delegating the measurement itself to
 * HangChecker.AnalyzeHang. GetInvalidIntersectionNodesOptimized runs cheap rejections first:
 * overlapping edges, endpoints joined with no naked node there, curves that join, extents too far
 * apart, and shared feature-line ends or nodes. Only after that does it order each edge's nodes
 * along its curve and analyze both sets. GetOverhangDistance reuses the same ordering and analysis
 * with one node set. Both read curves through the document's top transaction, and an optional
 * projection cache lets node parameters be reused across calls.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils.CurveUtils
{
    public class HangingDetector
    {
        /// <summary>
        /// Returns null for every skipped or failed case, so null means either "no error" or "not
        /// checked". A non-null result comes straight from AnalyzeHang unless its naked node is
        /// marked overlapping.
        /// </summary>
        public static PointDistanceError? GetInvalidIntersectionNodesOptimized(
            EdgeWrapperBase edgeWrapperA,
            EdgeWrapperBase edgeWrapperB,
            double minExtension,
            double maxExtension,
            bool isBetweenRW = false
,
            HangingDetectorProjectionCache projectionCache = null)
        {
            // Skip if edges overlap (handled by overlap detection)
            if (edgeWrapperA.HasOverlapWith(edgeWrapperB))
                return null;

            List<NodeWrapper> nodesA = edgeWrapperA.Nodes;
            List<NodeWrapper> nodesB = edgeWrapperB.Nodes;

            // Curves are read through the current top transaction rather than a new one, so the
            // caller must have one open; without it this throws instead of returning null.
            Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (tr == null)
                throw new InvalidOperationException("No active transaction found.");

            Curve curveA;
            Curve curveB;

            try
            {
                // The "as Curve" casts yield null for entities that are not curves; the check
                // below turns that into a null result.
                curveA = tr.GetObject(edgeWrapperA.ObjectId, OpenMode.ForRead) as Curve;
                curveB = tr.GetObject(edgeWrapperB.ObjectId, OpenMode.ForRead) as Curve;
            }
            catch (Exception)
            {

                return null;
            }

            if (curveA == null || curveB == null || !Checker.IsCurveUsable(curveA) || !Checker.IsCurveUsable(curveB))
                return null;

            try
            {
                Point3d startA = curveA.StartPoint;
                Point3d endA = curveA.EndPoint;
                Point3d startB = curveB.StartPoint;
                Point3d endB = curveB.EndPoint;

                double joinTolerance = DocumentManager.GlobalEqualPointTolerance;
                // Four endpoint pairings are compared. Example: with a tolerance of 0.001, startA
                // at (0,0) and endB at (0.0005,0) are 0.0005 apart, so the edges count as
                // connected.
                bool hasConnectedEndpoints =
                    startA.DistanceTo(startB) <= joinTolerance ||
                    startA.DistanceTo(endB) <= joinTolerance ||
                    endA.DistanceTo(startB) <= joinTolerance ||
                    endA.DistanceTo(endB) <= joinTolerance;

                if (hasConnectedEndpoints)
                {
                    bool allowConnectedNakedNodeOverhang = ConnectionInvolvesNakedNode(
                        startA,
                        endA,
                        startB,
                        endB,
                        edgeWrapperA,
                        edgeWrapperB,
                        joinTolerance);

                    // Edges joined end to end are skipped, except when a naked node sits at the
                    // shared point, where an overhang can still occur.
                    if (!allowConnectedNakedNodeOverhang)
                    {
                        return null;
                    }
                }

                // Curves that can be joined into one are left to overlap detection; an exception
                // from this or the endpoint check is only logged, and analysis continues.
                if (OverlapDetector.TryJoinCurves(curveA, curveB,
                    DocumentManager.GlobalEqualPointTolerance))
                {
                    return null; // Skip overlaps in this overload
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in curve join check: {ex.Message}\n");
            }


            // Quick reject based on bounds checking
            Extents3d boundsA;
            Extents3d boundsB;
            try
            {
                boundsA = curveA.GeometricExtents;
                boundsB = curveB.GeometricExtents;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nCannot get curve bounds: {ex.Message}\n");
                return null;
            }

            // The extents are compared with a margin of twice maxExtension, so with maxExtension 2
            // two edges whose boxes are up to 4 units apart still get analyzed.
            if (!Overlapper.OverlapsWith(boundsA, boundsB, maxExtension * 2))
                return null;


            // Get FeatureLine points and nodes as hash sets for O(1) lookup
            var featureLineA = edgeWrapperA.FeatureLineObjectId.HasValue
                ? FeatureLineUtils.GetFeatureLineForRead(tr, edgeWrapperA.FeatureLineObjectId.Value)
                : null;
            var featureLineB = edgeWrapperB.FeatureLineObjectId.HasValue
                ? FeatureLineUtils.GetFeatureLineForRead(tr, edgeWrapperB.FeatureLineObjectId.Value)
                : null;

            var featureLinePointsA = featureLineA?.GetPoints(FeatureLinePointType.AllPoints);
            var featureLinePointsB = featureLineB?.GetPoints(FeatureLinePointType.AllPoints);

            // Hash sets of node positions and feature-line points make the membership tests below
            // constant time; Point3dWrapper is used so positions compare as keys.
            var nodeHashSetA = new HashSet<Point3dWrapper>(nodesA.Select(n => n.OriginalPosition));
            var featureLinePointsAWrapper = featureLinePointsA != null
                ? new HashSet<Point3dWrapper>(featureLinePointsA.Cast<Point3d>().Select(p => Point3dWrapper.ToPoint3dWrapper(p)))
                : new HashSet<Point3dWrapper>();

            var startNodeB = edgeWrapperB.StartNode.OriginalPosition;
            var endNodeB = edgeWrapperB.EndNode.OriginalPosition;

            // Early exit if any node is in feature line points
            if (featureLinePointsB != null)
            {
                // When edge B's feature line has no points, FirstOrDefault and LastOrDefault give
                // the default Point3d (the origin), which is then looked up like any other point.
                var startFLB = Point3dWrapper.ToPoint3dWrapper(featureLinePointsB.Cast<Point3d>().FirstOrDefault());
                var endFLB = Point3dWrapper.ToPoint3dWrapper(featureLinePointsB.Cast<Point3d>().LastOrDefault());

                // An edge B whose feature line starts or ends on a point of A's feature line, or
                // whose end nodes are among A's nodes, is treated as connected and skipped. These
                // checks sit inside the feature-line branch, so they are all skipped when B has no
                // feature line.
                if (featureLinePointsAWrapper.Contains(startFLB) ||
                    featureLinePointsAWrapper.Contains(endFLB) ||
                    nodeHashSetA.Contains(startNodeB) ||
                    nodeHashSetA.Contains(endNodeB))
                {
                    return null;
                }
            }
            try
            {
                // Convert List to HashSet preserving NodeWrapper objects to maintain IsNaked property
                var nodeHashSetA_NodeWrapper = new HashSet<NodeWrapper>(nodesA.Select(n => n));
                // The sets hold the NodeWrapper objects themselves rather than positions, so
                // AnalyzeHang can read properties such as IsNaked and IsOverlapping.
                var nodeHashSetB_NodeWrapper = new HashSet<NodeWrapper>(nodesB.Select(n => n));

                // Sort nodes by parameter to ensure correct overhang calculation order
                var sortedNodesA = SortNodesByParameterDistance(nodeHashSetA_NodeWrapper, curveA, projectionCache);
                var sortedNodesB = SortNodesByParameterDistance(nodeHashSetB_NodeWrapper, curveB, projectionCache);

                // ExtendThis is passed as the intersection mode, unlike the OnBothOperands mode
                // used in GetOverhangDistance.
                var errorInfo = HangChecker.AnalyzeHang(
                    curveA,
                    curveB,
                    minExtension,
                    maxExtension,
                    sortedNodesA,
                    sortedNodesB,
                    Intersect.ExtendThis,
                    DocumentManager.GlobalEqualPointTolerance,
                    isBetweenRW,
                    edgeWrapperA,
                    edgeWrapperB
                );

                // Check if problematic node was overlapping
                if (errorInfo.ErrorType != NodeErrorType.None && errorInfo.NakedNode != null && errorInfo.NakedNode.IsOverlapping)
                {
                    // An error whose naked node is overlapping is discarded, since that location
                    // belongs to overlap handling.
                    return null; // Ignore errors from overlapping nodes
                }

                return errorInfo;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in node optimization: {ex.Message}\n");
                // Analysis failures are logged as warnings with both edges' handles and then fall
                // through to return null, so one bad pair does not stop the caller.
                var logger = GradingFeatureLinesLogger.Instance;
                logger.LogMessage(
                    $"HangAnalysisThrew {edgeWrapperA?.DiagnosticsHandleString ?? "unknown"} vs {edgeWrapperB?.DiagnosticsHandleString ?? "unknown"} " +
                    $"exception={ex.GetType().Name} message={ex.Message}",
                    LogLevel.Warning);
            }

            return null;
        }

        /// <summary>
        /// Returns 0.0 for invalid input, no transaction, unusable curves, overlapping naked nodes,
        /// an error result, or any exception. A positive value is returned only when AnalyzeHang
        /// reports no error.
        /// </summary>
        public static double GetOverhangDistance(
            EdgeWrapperBase edgeWrapper,
            ExtensionInfo extensionInfo,
            double minExtension,
            double maxExtension)
        {
            if (edgeWrapper == null || extensionInfo == null || !extensionInfo.IsValid)
                return 0.0;

            Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (tr == null)
                return 0.0;

            try
            {

                Curve curveA = tr.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead) as Curve;
                // The second curve is the closest intersecting object recorded in extensionInfo,
                // not another edge chosen by this class.
                Curve curveB = tr.GetObject(extensionInfo.ClosestIntersectionObjectId, OpenMode.ForRead) as Curve;

                if (curveA == null || curveB == null || !Checker.IsCurveUsable(curveA) || !Checker.IsCurveUsable(curveB))
                    return 0.0;

                // Check if problematic nodes are overlapping
                var nodesA = new HashSet<NodeWrapper>(edgeWrapper.Nodes.Select(n => n));

                // The overlapping-naked-node check runs twice: once on the edge's own nodes and
                // again after the removed parameter points are added.
                bool hasOverlappingNakedNodes = nodesA.Any(n => n?.IsNaked == true && (n?.IsOverlapping ?? false));
                if (hasOverlappingNakedNodes)
                    return 0.0;

                // Ensure removed parameter points are included in node collections
                if (edgeWrapper.SplitInfo?.RemovedParameterPointPairs != null)
                {
                    // Nodes removed by splitting are added back so the analysis sees every point
                    // along the original curve; their IsNaked value reflects their excluded state.
                    foreach (var pair in edgeWrapper.SplitInfo.RemovedParameterPointPairs.Values)
                    {
                        var n = pair.Node;
                        // Removed parameter points are already in Excluded collections, so IsNaked will appropriately reflect Included=false state
                        nodesA.Add(n);
                    }
                    GradingFeatureLinesLogger.Debug($"\nAdded {edgeWrapper.SplitInfo.RemovedParameterPointPairs.Count} removed parameter point pairs to node collection for overhang analysis (Included=false)");
                }

                // Re-check for overlapping problematic nodes after adding removed parameter points
                hasOverlappingNakedNodes = nodesA.Any(n => n?.IsNaked == true && (n?.IsOverlapping ?? false));
                if (hasOverlappingNakedNodes)
                    return 0.0;

                // Sort nodes by parameter distance to ensure correct overhang calculation order
                var sortedNodesA = SortNodesByParameterDistance(nodesA, curveA);

                // Use the closest intersecting edge wrapper when there is one
                EdgeWrapperBase removedCacheEdgeWrapper = null;
                // Passes the closest intersecting edge wrapper to AnalyzeHang when extensionInfo
                // has one; otherwise null is passed.
                if (extensionInfo.ClosestIntersectionEdgeWrapper != null)
                {
                    removedCacheEdgeWrapper = extensionInfo.ClosestIntersectionEdgeWrapper;
                }

                // Only the edge's own nodes are analyzed (the second node set is null), and
                // intersections must lie on both curves.
                var errorInfo = HangChecker.AnalyzeHang(curveA, curveB, minExtension, maxExtension,
                    sortedNodesA, null, Intersect.OnBothOperands, DocumentManager.GlobalEqualPointTolerance, false,
                    edgeWrapper, removedCacheEdgeWrapper);

                if (errorInfo.ErrorType != NodeErrorType.None && errorInfo.NakedNode != null && errorInfo.NakedNode.IsOverlapping)
                    return 0.0;

                // Distance is read only when no error was found; every other outcome yields 0.0.
                if (errorInfo.ErrorType == NodeErrorType.None)
                {
                    return errorInfo.Distance;
                }

                return 0.0;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError checking overhang: {ex.Message}\n");
            }

            return 0.0;
        }

        /// <summary>
        /// Sorts nodes by their closest point parameter on the curve to ensure correct overhang calculation order.
        /// This prevents "parameter too small" errors that occur when overhang calculation processes nodes
        /// in the wrong order (later nodes before earlier nodes).
        /// </summary>
        private static HashSet<NodeWrapper> SortNodesByParameterDistance(HashSet<NodeWrapper> nodes, Curve curve, HangingDetectorProjectionCache projectionCache = null)
        {
            // A null set gives a new empty set and an empty set is returned as is, so callers
            // never get null back.
            if (nodes == null || curve == null || !nodes.Any())
                return nodes ?? new HashSet<NodeWrapper>();

            try
            {
                var nodesWithParams = new List<(NodeWrapper node, double param)>();

                foreach (NodeWrapper node in nodes)
                {
                    try
                    {
                        Point3d nodePoint = node.OriginalPosition.GetAutocadPoint3d();

                        // A cached parameter for this curve and node skips the projection
                        // entirely.
                        if (projectionCache != null && projectionCache.TryGet(curve, node, out var cachedParameter))
                        {
                            nodesWithParams.Add((node, cachedParameter));
                            continue;
                        }

                        // Passing false means the projection is not extended past the curve's
                        // ends, so a node beyond an end maps to that end.
                        Point3d closestPoint = curve.GetClosestPointTo(nodePoint, false);
                        var onCurveData = Checker.IsPointOnCurve(curve, closestPoint);

                        double parameter;
                        if (onCurveData != null)
                        {
                            // Only parameters confirmed on the curve are cached; fallback
                            // distances are recomputed on each call.
                            parameter = onCurveData.Value.parameter;
                            projectionCache?.Store(curve, node, parameter);
                        }
                        else
                        {
                            // Fallback: use distance from start point as approximation
                            parameter = nodePoint.DistanceTo(curve.StartPoint);
                        }

                        // A node at (3,4,0) on a curve starting at the origin gets a fallback
                        // value of 5 whenever the on-curve check returns null or the projection
                        // throws.
                        nodesWithParams.Add((node, parameter));
                    }
                    catch (System.Exception ex)
                    {
                        // If we can't calculate parameter for a node, use distance as fallback
                        double fallbackParam = node.OriginalPosition.GetAutocadPoint3d().DistanceTo(curve.StartPoint);
                        // A failure for one node does not stop the loop; that node still gets a
                        // value and stays in the result.
                        nodesWithParams.Add((node, fallbackParam));

                        GradingFeatureLinesLogger.Debug(
                            $"\nWarning: Could not calculate parameter for node at {node.OriginalPosition.X},{node.OriginalPosition.Y},{node.OriginalPosition.Z}, using distance fallback: {ex.Message}");
                    }
                }

                // Sort nodes by parameter (distance from curve start along curve)
                // This ensures nodes are processed in order from curve start to end
                return nodesWithParams.OrderBy(item => item.param).Select(item => item.node).ToHashSet();
            }
            catch (System.Exception ex)
            {
                // If the sort itself fails, the input set is returned unchanged, so callers always
                // receive nodes even without ordering.
                GradingFeatureLinesLogger.Debug($"\nError sorting nodes by parameter distance: {ex.Message}");
                // Return original set if sorting fails
                return nodes;
            }
        }
        /// <summary>
        /// Checks each endpoint pairing that coincides within tolerance and returns true if either
        /// edge has a naked node at its end of that pairing. This lets a joined pair still be
        /// analyzed.
        /// </summary>
        private static bool ConnectionInvolvesNakedNode(
            Point3d startA,
            Point3d endA,
            Point3d startB,
            Point3d endB,
            EdgeWrapperBase edgeA,
            EdgeWrapperBase edgeB,
            double tolerance)
        {
            if (startA.DistanceTo(startB) <= tolerance)
            {
                if (IsNakedAtPoint(edgeA, startA) || IsNakedAtPoint(edgeB, startB))
                {
                    return true;
                }
            }

            if (startA.DistanceTo(endB) <= tolerance)
            {
                if (IsNakedAtPoint(edgeA, startA) || IsNakedAtPoint(edgeB, endB))
                {
                    return true;
                }
            }

            if (endA.DistanceTo(startB) <= tolerance)
            {
                if (IsNakedAtPoint(edgeA, endA) || IsNakedAtPoint(edgeB, startB))
                {
                    return true;
                }
            }

            if (endA.DistanceTo(endB) <= tolerance)
            {
                if (IsNakedAtPoint(edgeA, endA) || IsNakedAtPoint(edgeB, endB))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsNakedAtPoint(EdgeWrapperBase edge, Point3d point)
        {
            if (edge?.Nodes == null)
            {
                return false;
            }

            // Nodes are matched within GlobalEqualPointTolerance, which is the same value the
            // caller passes as tolerance; nodes with no OriginalPosition are ignored.
            return edge.Nodes.Where(node => node?.IsNaked == true && node.OriginalPosition != null)
                .Any(node => node.OriginalPosition.GetAutocadPoint3d().DistanceTo(point) <=
                             DocumentManager.GlobalEqualPointTolerance);
        }
    }
}
