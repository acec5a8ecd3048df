/*
 * Splits edges at the points where they cross or touch other boundary edges, then rebuilds each
 * split edge as a polyline with extra vertices and sub-edges. CreateSpatialLookupForSplits indexes
 * boundary-edge extents in a uniform XY grid. GetCandidateBoundaryLinesForSplits reads that grid
 * to narrow down which boundary edges are tested against one edge. SplitWithOtherCurves intersects
 * the edge with each candidate under an ISplitPolicy and stores distance-keyed split points in a
 * SplitInfo attached to the edge. ProcessSplitPoints reads that SplitInfo, inserts vertices,
 * explodes the result into sub-edges and maps their nodes back onto the old edge's nodes by plan
 * position. Both split phases need an active top transaction, and every call adds to the same
 * static counters until ResetInstrumentation is called.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Holds only static members, so the counters, the throttle timestamp and the progress sink are
    /// shared by every caller in the process.
    /// </summary>
    internal class Splitter
    {
        /// <summary>
        /// One shared logger instance serves every method here, both for structured operation
        /// records and for debug text.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        // Instrumentation counters for the split hot path (SplitWithOtherCurves).
        internal static long PairsTested;
        /// <summary>
        /// Adds every point returned by IntersectWith, including points from pairs later skipped by
        /// the dense-intersection cap.
        /// </summary>
        internal static long IntersectPointsFound;
        /// <summary>
        /// Counts boundary endpoints that passed the source bounding-box gate and were then
        /// projected onto the source curve.
        /// </summary>
        internal static long TouchTestsRun;
        /// <summary>
        /// Counts touch tests whose projection landed on the source within tolerance. This is
        /// tallied before endpoint touches are excluded, so a hit does not always add a split
        /// point.
        /// </summary>
        internal static long TouchHits;
        /// <summary>
        /// Diagnostic only: counts pairs whose boxes overlap in XY but are separated in Z.
        /// Splitting goes on as usual whatever this counter says.
        /// </summary>
        internal static long ZPlanOnlyPairs;
        /// <summary>
        /// Counts edges for which PairsTested did not move, meaning no candidate got past the
        /// policy skip and usability checks to reach the extents test.
        /// </summary>
        internal static long EdgesWithNoCandidates;

        // EdgesProcessed counts edges that ran SplitWithOtherCurves. TouchTestsBoundsRejected counts touch
        // checks skipped by the source bounding-box gate; DenseIntersectPairsSkipped counts pairs whose
        // intersection point count exceeded MaxIntersectPointsToProcess and were skipped from per-point processing.
        internal static long EdgesProcessed;
        internal static long TouchTestsBoundsRejected;
        internal static long DenseIntersectPairsSkipped;
        /// <summary>
        /// Pairs with more than 24 points are skipped. For example, a wiggly boundary that crosses
        /// the edge 30 times adds 30 to IntersectPointsFound but adds no split points.
        /// </summary>
        private const int MaxIntersectPointsToProcess = 24;

        // Optional live progress sink, called with a throttled progress mark while splitting runs.
        internal static Action<string> LiveMarkSink;
        /// <summary>
        /// Timestamp of the last emitted live mark, in Stopwatch ticks. ResetInstrumentation sets
        /// it to zero so that a later call can emit right away.
        /// </summary>
        private static long _lastLiveMarkTicks;
        /// <summary>
        /// Stopwatch.Frequency is the number of ticks per second, so half of it is a half-second
        /// window, whatever the timer resolution.
        /// </summary>
        private static readonly long LiveMarkThrottleTicks = Stopwatch.Frequency / 2; // ~0.5s

        /// <summary>
        /// Emits the live progress line at most about twice a second. It builds the text from the
        /// shared counters plus the candidate count of the current edge. When no sink is set it
        /// returns at once, so the cost is only the null check.
        /// </summary>
        private static void MarkLiveProgress(EdgeWrapperBase current, int candidatesForThisEdge)
        {
            if (LiveMarkSink == null) return;
            long nowTicks = Stopwatch.GetTimestamp();
            // The comparison is inclusive, so a call exactly one window after the last mark is
            // still suppressed. Only a strictly longer gap emits.
            if (nowTicks - _lastLiveMarkTicks <= LiveMarkThrottleTicks) return;
            _lastLiveMarkTicks = nowTicks;
            // A null current edge shows as "?" instead of a handle, so the sink always receives a
            // complete line.
            LiveMarkSink(
                "SPLIT progress edges=" + EdgesProcessed
                + " pairs=" + PairsTested
                + " intersectPts=" + IntersectPointsFound
                + " touchTests=" + TouchTestsRun
                + " candidates=" + candidatesForThisEdge
                + " current=" + (current?.ObjectId.Handle.ToString() ?? "?"));
        }

        /// <summary>
        /// Zeros every counter and the throttle timestamp but leaves LiveMarkSink in place. Calling
        /// it before a run makes DescribeInstrumentation report only that run.
        /// </summary>
        internal static void ResetInstrumentation()
        {
            EdgesProcessed = 0;
            _lastLiveMarkTicks = 0;
            PairsTested = 0;
            IntersectPointsFound = 0;
            TouchTestsRun = 0;
            TouchHits = 0;
            ZPlanOnlyPairs = 0;
            EdgesWithNoCandidates = 0;
            TouchTestsBoundsRejected = 0;
            DenseIntersectPairsSkipped = 0;
        }

        /// <summary>
        /// Builds a one-line summary of the counters for logging after a run. EdgesProcessed is not
        /// in it; that counter only appears in live marks.
        /// </summary>
        internal static string DescribeInstrumentation()
        {
            return "SPLIT pairsTested=" + PairsTested
                + " intersectPts=" + IntersectPointsFound
                + " touchTests=" + TouchTestsRun
                + " touchBoundsRejected=" + TouchTestsBoundsRejected
                + " touchHits=" + TouchHits
                + " zPlanOnlyPairs=" + ZPlanOnlyPairs
                + " denseIntersectPairsSkipped=" + DenseIntersectPairsSkipped
                + " edgesWithNoCandidates=" + EdgesWithNoCandidates;
        }

        /// <summary>
        /// Tests closed-interval overlap on X and Y only, widened on both sides by the global
        /// equal-point tolerance. With a tolerance of 0.001, a box ending at X=10 still overlaps
        /// one starting at X=10.0005, and a Z gap of any size is ignored.
        /// </summary>
        private static bool DoExtentsOverlapInPlan(Extents3d a, Extents3d b)
        {
            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            return a.MinPoint.X <= b.MaxPoint.X + tolerance
                && a.MaxPoint.X >= b.MinPoint.X - tolerance
                && a.MinPoint.Y <= b.MaxPoint.Y + tolerance
                && a.MaxPoint.Y >= b.MinPoint.Y - tolerance;
        }

        /// <summary>
        /// Finds the plan-closest point on the curve and its distance from the curve start. It
        /// returns null when the curve is null or unusable, when the plan gap is larger than the
        /// tolerance, when the distance falls outside the curve's range, or when any geometry call
        /// throws.
        /// </summary>
        private static (Point3d point, double distance)? PointOnCurveInPlan(Curve curve, Point3d point,
            double tolerance)
        {
            if (curve == null)
            {
                return null;
            }

            try
            {
                if (!Checker.IsCurveGeometryUsable(curve))
                {
                    return null;
                }

                // With extend false the projection stays on the real curve and never lands on its
                // extension. The projection runs along Z, so the point found is closest in plan.
                Point3d closestPoint = curve.GetClosestPointTo(point, Vector3d.ZAxis, extend: false);
                // Both points are flattened to Z=0 only for the gap test. The returned point keeps
                // the Z of the curve, so callers get a real position on the curve.
                var closestPlan = new Point3d(closestPoint.X, closestPoint.Y, 0);
                var pointPlan = new Point3d(point.X, point.Y, 0);
                // The tolerance is measured in plan, so a point 5 units above the curve but 0.0001
                // away in XY still counts as on the curve.
                if (closestPlan.DistanceTo(pointPlan) > tolerance)
                {
                    return null;
                }

                // The distance comes from the projected point, not the input point, so it always
                // refers to a spot on the curve itself.
                double distance = curve.GetDistAtPoint(closestPoint);
                double minDistance = curve.GetDistanceAtParameter(curve.StartParam);
                double maxDistance = curve.GetDistanceAtParameter(curve.EndParam);
                // Allows 1e-8 of slack past either end so that points lying exactly on an endpoint
                // are not rejected by rounding in the distance calculation.
                if (distance < minDistance - 1e-8 || distance > maxDistance + 1e-8)
                {
                    return null;
                }

                return (closestPoint, distance);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Chooses the point test by the policy: the plan projection above when intersecting in
        /// plan, otherwise Checker.IsPointOnCurve. The checker's tuple is unpacked into the same
        /// named shape so that both branches feed the caller the same way.
        /// </summary>
        private static (Point3d point, double distance)? PointOnCurveForPolicy(Curve curve, Point3d point,
            double tolerance, ISplitPolicy policy)
        {
            if (policy.IntersectInPlan)
            {
                return PointOnCurveInPlan(curve, point, tolerance);
            }

            var result = Checker.IsPointOnCurve(curve, point, false, tolerance);
            if (!result.HasValue)
            {
                return null;
            }

            return (result.Value.Item1, result.Value.Item2);
        }

        /// <summary>
        /// Returns true only when the boxes overlap in XY, with tolerance, while their Z ranges are
        /// apart by more than the tolerance. With tolerance 0.01, a box with Z from 0 to 1 and one
        /// with Z from 1.5 to 2 give true, while Z from 0 to 1 and from 1.005 to 2 give false.
        /// </summary>
        private static bool CrossesInPlanButNotInZ(Extents3d a, Extents3d b, double tolerance)
        {
            bool xyOverlap = a.MinPoint.X <= b.MaxPoint.X + tolerance && b.MinPoint.X <= a.MaxPoint.X + tolerance &&
                             a.MinPoint.Y <= b.MaxPoint.Y + tolerance && b.MinPoint.Y <= a.MaxPoint.Y + tolerance;
            if (!xyOverlap)
            {
                return false;
            }

            bool zOverlap = !(a.MaxPoint.Z + tolerance < b.MinPoint.Z) && !(b.MaxPoint.Z + tolerance < a.MinPoint.Z);
            return !zOverlap;
        }

        /// <summary>
        /// Creates a spatial lookup structure for efficient split curve processing.
        /// </summary>
        /// <param name="boundaryLines">The list of boundary lines to index</param>
        /// <param name="transaction">The active transaction for database access</param>
        /// <param name="minCellSize">Minimum grid cell size in world units (default: 10.0)</param>
        /// <returns>Tuple containing the spatial lookup dictionary, boundary bounds cache and grid cell size</returns>
        public static (Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>,
            Dictionary<ObjectId, Extents3d>, double) CreateSpatialLookupForSplits(List<GeometryWrapperBase> boundaryLines, Transaction transaction, double minCellSize = 10.0)
        {
            // Each key holds the integer column and row of a grid cell. Its list has every
            // boundary edge whose XY bounding box reaches that cell.
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup =
                new Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>();
            // Extents are stored by ObjectId so that GetCandidateBoundaryLinesForSplits and
            // callers can reuse them without opening the curves again.
            Dictionary<ObjectId, Extents3d> boundsCache = new Dictionary<ObjectId, Extents3d>();

            foreach (var edgeWrapper in boundaryLines.OfType<EdgeWrapperBase>())
            {
                // Invalid, erased or non-curve objects get no cached bounds, and the second loop
                // then leaves them out of the grid entirely.
                if (!edgeWrapper.ObjectId.IsValid || edgeWrapper.ObjectId.IsErased)
                    continue;

                var curve = transaction.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead) as Curve;
                if (curve == null)
                    continue;

                // GeometricExtents is a 3D box. Only its X and Y feed the grid, so edges stacked
                // at different heights share cells.
                boundsCache[edgeWrapper.ObjectId] = curve.GeometricExtents;
            }

            // The minimum is raised to at least 1.0 before the adaptive size is computed, so the
            // cell size is never zero and the divisions below are safe.
            double cellSize = ComputeAdaptiveGridCellSize(boundsCache.Values, Math.Max(minCellSize, 1.0));

            // A wrapper that appears twice in boundaryLines is added twice to each of its cells.
            // The seen set in the candidate lookup removes such repeats.
            foreach (var edgeWrapper in boundaryLines.OfType<EdgeWrapperBase>())
            {
                if (!boundsCache.TryGetValue(edgeWrapper.ObjectId, out var bounds))
                    continue;

                // Min corners round down and max corners round up, so coverage can only grow. With
                // cell size 10 and X from 12 to 27, columns 1 through 3 are filled. The lookup
                // side uses the same rounding, so an edge and its neighbours always meet in at
                // least one cell.
                int minCellX = (int)Math.Floor(bounds.MinPoint.X / cellSize);
                int minCellY = (int)Math.Floor(bounds.MinPoint.Y / cellSize);
                int maxCellX = (int)Math.Ceiling(bounds.MaxPoint.X / cellSize);
                int maxCellY = (int)Math.Ceiling(bounds.MaxPoint.Y / cellSize);

                // Insert the edge into all cells it occupies
                for (int x = minCellX; x <= maxCellX; x++)
                {
                    for (int y = minCellY; y <= maxCellY; y++)
                    {
                        var key = Tuple.Create(x, y);
                        // Cell lists are created only when an edge first lands in them, so empty
                        // regions of the grid take no memory.
                        if (!spatialLookup.ContainsKey(key))
                            spatialLookup[key] = new List<EdgeWrapperBase>();

                        spatialLookup[key].Add(edgeWrapper);
                    }
                }
            }

            // The cell size is returned so the caller can pass the same value to the candidate
            // lookup. Any other value would map edges into the wrong cells.
            return (spatialLookup, boundsCache, cellSize);
        }

        /// <summary>
        /// Computes an adaptive grid cell size from the average edge diagonal instead of a fixed value:
        /// cell = average(edge diagonal) / 8, floored by minCellSize. Empty input falls back to minCellSize.
        /// </summary>
        private static double ComputeAdaptiveGridCellSize(IEnumerable<Extents3d> boundsList, double minCellSize)
        {
            double sumDiagonal = 0;
            int count = 0;
            foreach (var b in boundsList)
            {
                double dx = b.MaxPoint.X - b.MinPoint.X;
                double dy = b.MaxPoint.Y - b.MinPoint.Y;
                sumDiagonal += Math.Sqrt(dx * dx + dy * dy);
                count++;
            }

            if (count == 0)
            {
                return minCellSize;
            }

            // For example, diagonals of 40, 80 and 120 average 80, and 80/8 gives 10. An average
            // of 200 gives 25, while a minimum of 30 would override both.
            return Math.Max(minCellSize, (sumDiagonal / count) / 8.0);
        }

        /// <summary>
        /// Gets candidate boundary lines for split operations using spatial indexing.
        /// </summary>
        /// <param name="spatialLookup">The spatial lookup dictionary</param>
        /// <param name="boundsCache">The boundary bounds cache</param>
        /// <param name="currentEdge">The current edge being processed</param>
        /// <param name="transaction">The active transaction for database access</param>
        /// <param name="cellSize">The grid cell size</param>
        /// <returns>Enumeration of candidate boundary lines</returns>
        public static IEnumerable<EdgeWrapperBase> GetCandidateBoundaryLinesForSplits(
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
            Dictionary<ObjectId, Extents3d> boundsCache,
            EdgeWrapperBase currentEdge,
            Transaction transaction,
            double cellSize = 10.0)
        {
            // Search radius around the edge bounds.
            const double seedSearchRadius = 0.1;

            // Get the current edge's bounding box
            if (!boundsCache.TryGetValue(currentEdge.ObjectId, out var currentBounds))
            {
                // This is the fallback for edges that were not indexed as boundary lines: their
                // extents are read directly. A non-curve object ends the sequence with no
                // candidates.
                var curve = transaction.GetObject(currentEdge.ObjectId, OpenMode.ForRead) as Curve;
                if (curve == null)
                    yield break;
                currentBounds = curve.GeometricExtents;
            }

            // Calculate which grid cells this edge spans (expanded by the search radius)
            int minCellX = (int)Math.Floor((currentBounds.MinPoint.X - seedSearchRadius) / cellSize);
            int minCellY = (int)Math.Floor((currentBounds.MinPoint.Y - seedSearchRadius) / cellSize);
            int maxCellX = (int)Math.Ceiling((currentBounds.MaxPoint.X + seedSearchRadius) / cellSize);
            int maxCellY = (int)Math.Ceiling((currentBounds.MaxPoint.Y + seedSearchRadius) / cellSize);

            // Track seen edges to avoid duplicates
            var seen = new HashSet<ObjectId>();

            // Yield candidates from all relevant cells
            for (int x = minCellX; x <= maxCellX; x++)
            {
                for (int y = minCellY; y <= maxCellY; y++)
                {
                    var key = Tuple.Create(x, y);
                    if (spatialLookup.TryGetValue(key, out var cellEdges))
                    {
                        // Deduplicates by ObjectId across cells. The current edge itself is not
                        // excluded here and may be yielded; the caller filters it out. Sharing a
                        // cell does not mean the extents overlap, so callers still test them.
                        foreach (var edge in cellEdges.Where(c => !seen.Contains(c.ObjectId)))
                        {
                            seen.Add(edge.ObjectId);
                            yield return edge;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits with other poly segments when the intersection points found.
        /// </summary>
        /// <param name="edgeWrapperBase">The edge wrapper to split</param>
        /// <param name="boundaryLines">The boundary lines to split with</param>
        /// <param name="spatialLookup">Optional spatial lookup for optimization</param>
        /// <param name="boundsCache">Optional bounds cache for optimization</param>
        /// <param name="policy">Optional split policy; default is grading semantics</param>
        /// <returns>The split information</returns>
        public static SplitInfo SplitWithOtherCurves(EdgeWrapperBase edgeWrapperBase,
            List<GeometryWrapperBase> boundaryLines,
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup = null,
            Dictionary<ObjectId, Extents3d> boundsCache = null,
            ISplitPolicy policy = null,
            double spatialCellSize = 10.0,
            Dictionary<ObjectId, bool> boundaryUsabilityCache = null)
        {
            // A null policy means grading behaviour through the shared GradingSplitPolicy
            // instance.
            policy ??= GradingSplitPolicy.Instance;

            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Start",
                $"Starting split with other curves for edge {edgeWrapperBase.ObjectId.Handle}",
                new Dictionary<string, object>
                {
                    { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                    { "EdgeType", edgeWrapperBase.GetType().Name }
                });

            _logger.LogOperation("CurveUtils.SplitWithOtherCurves",
                "Starting split operation for preparation check",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                    { "EdgeType", edgeWrapperBase.GetType().Name },
                    { "LayerName", edgeWrapperBase.LayerName },
                    { "BoundaryLinesCount", boundaryLines?.Count ?? 0 }
                });

            GradingFeatureLinesLogger.Debug($"\nProcessing split for {edgeWrapperBase.GetType().Name} on layer {edgeWrapperBase.LayerName} (ID: {edgeWrapperBase.ObjectId.Handle.ToString()})\n");

            // The result starts as None and becomes Valid only when at least one new split point
            // is added. The early returns below leave it as None and do not attach it to the edge.
            SplitInfo splitInfo = new SplitInfo(edgeWrapperBase);
            splitInfo.ToggleIsValid(ActionResultType.None);

            // A null list is treated as empty. When a spatial index is supplied, candidates still
            // come from the index, because this list is then used only for counts in the logs.
            if (boundaryLines == null)
            {
                boundaryLines = new List<GeometryWrapperBase>();
            }

            // The source and every boundary curve are opened through the top transaction, so
            // without one nothing can be read and the unsplit result is returned.
            var tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (tr == null)
            {
                var errorMessage = "No active transaction found.";
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Error",
                    "Failed to split curve during preparation check",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                        { "ErrorType", "NoActiveTransaction" },
                        { "Error", errorMessage }
                    });

                GradingFeatureLinesLogger.Debug($"\nFailed to split curve: No active transaction found for edge {edgeWrapperBase.ObjectId.Handle.ToString()}\n");
                return splitInfo;
            }
            var curve = tr.GetObject(edgeWrapperBase.ObjectId, OpenMode.ForWrite) as Curve;

            // Covers a failed cast to Curve as well as an id that is invalid, erased or null, each
            // of which would make the geometry calls below throw.
            if (curve == null || !curve.ObjectId.IsValid || curve.ObjectId.IsErased || curve.ObjectId.IsNull)
            {
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Error",
                    "Invalid curve during preparation check",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                        { "ErrorType", "InvalidCurve" },
                        { "IsNull", curve == null },
                        { "IsValid", curve?.ObjectId.IsValid.ToString() ?? "N/A" },
                        { "IsErased", curve?.ObjectId.IsErased.ToString() ?? "N/A" }
                    });

                GradingFeatureLinesLogger.Debug($"\nInvalid curve for split operation: {edgeWrapperBase.ObjectId.Handle.ToString()}\n");
                return splitInfo;
            }

            if (!Checker.IsCurveUsable(curve))
            {
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Error",
                    "Curve is not usable for split distance calculation",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                        { "CurveType", curve.GetType().Name }
                    });
                return splitInfo;
            }

            // If the edge has trimmed geometry, use the trimmed polyline for split calculations
            if (edgeWrapperBase.HasTrimmedGeometry)
            {
                var trimmedPolyline = edgeWrapperBase.GetCachedPolyline();
                if (trimmedPolyline != null)
                {
                    curve = trimmedPolyline;
                }
            }

            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.CurveInfo",
                "Curve information for split during preparation check",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                    { "StartPoint", $"{curve.StartPoint.X},{curve.StartPoint.Y},{curve.StartPoint.Z}" },
                    { "EndPoint", $"{curve.EndPoint.X},{curve.EndPoint.Y},{curve.EndPoint.Z}" },
                    { "StartParam", curve.StartParam },
                    { "EndParam", curve.EndParam },
                    { "CurveType", curve.GetType().Name }
                });

            // The start and end distances bound every split point. Using them as the first two
            // keys is why the completion logs subtract 2 to count only the added points.
            var startDistance = curve.GetDistanceAtParameter(curve.StartParam);
            var endDistance = curve.GetDistanceAtParameter(curve.EndParam);

            splitInfo.ParameterPointPairs = new Dictionary<double, PointDistancePair>
            {
                {startDistance, new PointDistancePair(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.StartPoint)), startDistance)},
                {endDistance, new PointDistancePair(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.EndPoint)), endDistance)}
            };

            // Extents, endpoints and tolerance are read once here because they are used for every
            // candidate and every intersection point below.
            var pointOnCurveTolerance = policy.PointOnCurveTolerance;
            var curveExtents = curve.GeometricExtents;
            var curveStartPoint = curve.StartPoint;
            var curveEndPoint = curve.EndPoint;
            if (DocumentManager.EnableDebugLogging)
            {
                int validBoundaryLines = boundaryLines.Count(bl =>
                    bl is EdgeWrapperBase edgeWrapperFromBoundary
                    && !edgeWrapperFromBoundary.ObjectId.Equals(edgeWrapperBase.ObjectId)
                    && edgeWrapperFromBoundary.ObjectId.IsValid
                    && !edgeWrapperFromBoundary.ObjectId.IsErased);

                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.BoundaryLines",
                    "Valid boundary lines for split during preparation check",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                        { "TotalBoundaryLines", boundaryLines.Count },
                        { "ValidBoundaryLines", validBoundaryLines }
                    });
            }

            // Reset per-edge counters and remember the pair-count floor for the zero-candidate tally.
            int intersectPointsForThisEdge = 0;
            int boundaryCheckCountForEdge = 0;
            int validPointsAddedForThisEdge = 0;
            // A snapshot of the shared pair counter. Comparing against it at the end shows whether
            // this edge tested any pair, without a separate per-edge counter.
            long pairsAtEdgeStart = PairsTested;

            IEnumerable<EdgeWrapperBase> candidateLinesEnumerable;
            // The spatial index is used only when both the grid and the bounds cache are given;
            // otherwise every edge in boundaryLines is a candidate.
            if (spatialLookup != null && boundsCache != null)
            {
                // Use spatial index to get candidate boundary lines
                candidateLinesEnumerable = GetCandidateBoundaryLinesForSplits(
                    spatialLookup, boundsCache, edgeWrapperBase, tr, spatialCellSize);

                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.UsingSpatialIndex",
                    "Using spatial index for split candidate lookup",
                    new Dictionary<string, object>
                    {
                        { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                        { "TotalBoundaryLines", boundaryLines.Count }
                    });
            }
            else
            {
                // Fall back to checking all boundary lines
                candidateLinesEnumerable = boundaryLines.OfType<EdgeWrapperBase>();
            }

            // Materialize from the enumerable since candidateLines is used below (.Count, foreach)
            var candidateLines = candidateLinesEnumerable
                .Where(bl =>
                    bl != null &&
                    !bl.ObjectId.Equals(edgeWrapperBase.ObjectId) &&
                    bl.ObjectId.IsValid &&
                    !bl.ObjectId.IsErased)
                .ToList();

            // Progress: a candidate list was enumerated for this edge, so it counts as processed.
            // Bump the shared counter and refresh the live mark (see MarkLiveProgress / LiveMarkSink).
            EdgesProcessed++;
            MarkLiveProgress(edgeWrapperBase, candidateLines.Count);

            foreach (EdgeWrapperBase bl in candidateLines)
            {
                // Boundaries the policy skips are not counted in boundaryCheckCountForEdge or
                // PairsTested, so they cannot stop an edge from being counted in
                // EdgesWithNoCandidates.
                if (policy.ShouldSkipBoundary(edgeWrapperBase, bl))
                {
                    if (DocumentManager.EnableDebugLogging)
                    {
                        _logger.LogOperation("CurveUtils.SplitWithOtherCurves.SkipBoundary",
                            "Skipping boundary line due to overlapping segments during preparation check",
                            new Dictionary<string, object>
                            {
                                { "ProcessContext", "PreparationCheck" },
                                { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                { "BoundaryEdgeId", bl.ObjectId.Handle.Value },
                                { "Reason", "OverlappingSegments" }
                            });
                    }

                    continue;
                }

                boundaryCheckCountForEdge++;
                var secondCurve = tr.GetObject(bl.ObjectId, OpenMode.ForRead) as Curve;

                // The optional cache is keyed by boundary id and can be shared across edges, so
                // each boundary is checked at most once per cache. A stored result is reused even
                // if the curve changes later.
                bool isSecondCurveUsable;
                if (boundaryUsabilityCache == null ||
                    !boundaryUsabilityCache.TryGetValue(bl.ObjectId, out isSecondCurveUsable))
                {
                    isSecondCurveUsable = Checker.IsCurveUsable(secondCurve);
                    if (boundaryUsabilityCache != null)
                    {
                        boundaryUsabilityCache[bl.ObjectId] = isSecondCurveUsable;
                    }
                }

                if (!isSecondCurveUsable)
                {
                    continue;
                }

                // Check if extents overlap before attempting intersection
                var secondCurveExtents = secondCurve.GeometricExtents;
                // Counted after the usability check but before the extents test, so it measures
                // pairs that got as far as a geometry comparison.
                PairsTested++;
                // Throttled live heartbeat so a dense drawing still logs progress mid-run instead of nothing.
                MarkLiveProgress(edgeWrapperBase, candidateLines.Count);
                if (CrossesInPlanButNotInZ(curveExtents, secondCurveExtents, pointOnCurveTolerance))
                {
                    ZPlanOnlyPairs++;
                }

                // In plan mode, boxes at different heights still count as overlapping; in 3D mode
                // the checker's own overlap test is used. A pair that fails this test gets neither
                // intersection nor touch testing.
                if (policy.IntersectInPlan
                    ? DoExtentsOverlapInPlan(curveExtents, secondCurveExtents)
                    : Checker.DoExtentsOverlap(curveExtents, secondCurveExtents))
                {
                    if (DocumentManager.EnableDebugLogging)
                    {
                        _logger.LogOperation("CurveUtils.SplitWithOtherCurves.ProcessingBoundary",
                            "Processing boundary line for potential intersection during preparation check",
                            new Dictionary<string, object>
                            {
                                { "ProcessContext", "PreparationCheck" },
                                { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                { "BoundaryEdgeId", bl.ObjectId.Handle.Value },
                                { "BoundaryType", bl.GetType().Name },
                                { "BoundaryLayer", bl.LayerName },
                                { "ExtentsOverlap", true },
                                { "BoundaryIndex", boundaryCheckCountForEdge }
                            });
                    }

                    // A fresh collection is created and disposed for each pair, so points from one
                    // boundary never leak into the next.
                    using (Point3dCollection intersectionPoints = new Point3dCollection())
                    {
                        try
                        {
                            if (policy.IntersectInPlan)
                            {
                                // Intersecting on a plane through the origin with a Z normal finds
                                // crossings as seen from above, even when the two curves are at
                                // different heights at the crossing.
                                using (var planarPlane = new Plane(Point3d.Origin, Vector3d.ZAxis))
                                {
                                    curve.IntersectWith(secondCurve, Intersect.OnBothOperands,
                                        planarPlane, intersectionPoints, IntPtr.Zero, IntPtr.Zero);
                                }
                            }
                            else
                            {
                                curve.IntersectWith(secondCurve, Intersect.OnBothOperands,
                                    intersectionPoints, IntPtr.Zero, IntPtr.Zero);
                            }

                            // Both tallies are taken before the dense cap, so they include points
                            // that are never processed.
                            intersectPointsForThisEdge += intersectionPoints.Count;
                            IntersectPointsFound += intersectionPoints.Count;

                            if (DocumentManager.EnableDebugLogging)
                            {
                                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.IntersectionCheck",
                                    "Intersection check results during preparation check",
                                    new Dictionary<string, object>
                                    {
                                        { "ProcessContext", "PreparationCheck" },
                                        { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                        { "BoundaryEdgeId", bl.ObjectId.Handle.Value },
                                        { "IntersectionPointsFound", intersectionPoints.Count },
                                        {
                                            "BoundaryStartPoint",
                                            $"{secondCurve.StartPoint.X},{secondCurve.StartPoint.Y},{secondCurve.StartPoint.Z}"
                                        },
                                        {
                                            "BoundaryEndPoint",
                                            $"{secondCurve.EndPoint.X},{secondCurve.EndPoint.Y},{secondCurve.EndPoint.Z}"
                                        }
                                    });
                            }

                            // Dense-intersection cap: pairs yielding more than MaxIntersectPointsToProcess points
                            // skip the per-point processing. The pair is still counted in IntersectPointsFound.
                            if (intersectionPoints.Count > MaxIntersectPointsToProcess)
                            {
                                DenseIntersectPairsSkipped++;
                            }
                            else
                            {
                                foreach (Point3d point in intersectionPoints)
                                {
                                    // Each reported point is projected back onto both curves,
                                    // using the same mode as the intersection. If either
                                    // projection fails, the point is dropped.
                                    var firstPointOnCurve = PointOnCurveForPolicy(
                                        curve, point, pointOnCurveTolerance, policy);
                                    var secondPointOnCurve = PointOnCurveForPolicy(
                                        secondCurve, point, pointOnCurveTolerance, policy);
                                    if (!firstPointOnCurve.HasValue || !secondPointOnCurve.HasValue)
                                    {
                                        continue;
                                    }

                                    var distance = firstPointOnCurve.Value.distance;
                                    var pointOnFirstCurve = firstPointOnCurve.Value.point;
                                    var pointOnFirstCurveRef = firstPointOnCurve.Value.point;
                                    var pointOnSecondCurveRef = secondPointOnCurve.Value.point;
                                    // Measures how far apart the two projections are, in plan or
                                    // in 3D depending on the policy. A gap larger than the
                                    // tolerance means the reported point does not lie on both
                                    // curves closely enough to be a shared split point.
                                    double pointDifference = policy.IntersectInPlan
                                        ? new Point3d(pointOnFirstCurveRef.X, pointOnFirstCurveRef.Y, 0)
                                            .DistanceTo(new Point3d(pointOnSecondCurveRef.X, pointOnSecondCurveRef.Y, 0))
                                        : pointOnFirstCurveRef.DistanceTo(pointOnSecondCurveRef);

                                    if (DocumentManager.EnableDebugLogging)
                                    {
                                        _logger.LogOperation("CurveUtils.SplitWithOtherCurves.PointAnalysis",
                                            "Analyzing intersection point during preparation check",
                                            new Dictionary<string, object>
                                            {
                                                { "ProcessContext", "PreparationCheck" },
                                                { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                                { "BoundaryEdgeId", bl.ObjectId.Handle.Value },
                                                { "PointDistance", distance },
                                                {
                                                    "Point",
                                                    $"{pointOnFirstCurve.X},{pointOnFirstCurve.Y},{pointOnFirstCurve.Z}"
                                                }
                                            });
                                    }

                                    if (pointDifference > pointOnCurveTolerance)
                                    {
                                        if (DocumentManager.EnableDebugLogging)
                                        {
                                            GradingFeatureLinesLogger.Debug($"\nSkipping endpoint: {pointOnFirstCurve.X},{pointOnFirstCurve.Y},{pointOnFirstCurve.Z}\n");
                                        }

                                        continue;
                                    }

                                    // An endpoint match is accepted either by distance along the
                                    // curve, within 1e-6, or by 3D position, within the tolerance.
                                    // For example, a distance of 0.0000005 with a start distance
                                    // of 0 counts as touching the start.
                                    bool touchesSourceStart = Math.Abs(distance - startDistance) <= 1e-6 ||
                                                              pointOnFirstCurve.DistanceTo(curveStartPoint) <= pointOnCurveTolerance;
                                    bool touchesSourceEnd = Math.Abs(distance - endDistance) <= 1e-6 ||
                                                            pointOnFirstCurve.DistanceTo(curveEndPoint) <= pointOnCurveTolerance;
                                    // The policy decides whether a crossing at the source's own
                                    // start or end is ignored. The touch path below makes that
                                    // exclusion on its own.
                                    if (policy.ShouldSuppressSplitAtEndpoint(edgeWrapperBase, touchesSourceStart, touchesSourceEnd))
                                    {
                                        continue;
                                    }

                                    // The node is either the raw shared intersection point or its
                                    // projection onto the source, depending on the policy. Either
                                    // way, the stored distance always comes from the source
                                    // projection.
                                    var pointDistance = new PointDistancePair(
                                        new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(policy.UseSharedIntersectionPointForNodes
                                            ? point
                                            : pointOnFirstCurve)), distance);

                                    // Only when SplitInfo reports the pair as added does the
                                    // result turn Valid and the per-edge count go up, so a point
                                    // it rejects changes neither.
                                    if (splitInfo.AddParameterPointPair(pointDistance))
                                    {
                                        splitInfo.ToggleIsValid(ActionResultType.Valid);
                                        validPointsAddedForThisEdge++;

                                        if (DocumentManager.EnableDebugLogging)
                                        {
                                            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.AddedSplitPoint",
                                                "Added split point during preparation check",
                                                new Dictionary<string, object>
                                                {
                                                    { "ProcessContext", "PreparationCheck" },
                                                    { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                                    { "BoundaryEdgeId", bl.ObjectId.Handle.Value },
                                                    { "PointDistance", distance },
                                                    {
                                                        "Point",
                                                        $"{pointOnFirstCurve.X},{pointOnFirstCurve.Y},{pointOnFirstCurve.Z}"
                                                    },
                                                    { "TotalSplitPoints", splitInfo.ParameterPointPairs.Count }
                                                });

                                            GradingFeatureLinesLogger.Debug($"\nAdded split point at {pointOnFirstCurve.X},{pointOnFirstCurve.Y},{pointOnFirstCurve.Z} (distance: {distance})\n");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            _logger.LogError("CurveUtils.SplitWithOtherCurves.IntersectionError",
                                $"Intersection failed during preparation check: {edgeWrapperBase.ObjectId.Handle.Value}",
                                ex: ex,
                                customProperties: new Dictionary<string, object>
                                {
                                    { "ProcessContext", "PreparationCheck" },
                                    { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                    { "BoundaryEdgeId", bl.ObjectId.Handle.Value },
                                    { "ErrorType", ex.GetType().Name },
                                    { "ErrorMessage", ex.Message }
                                });

                            GradingFeatureLinesLogger.Debug($"\nIntersection failed: {ex.Message}\n");

                            _logger.LogError("CurveUtils.SplitWithOtherCurves.IntersectionError",
                                $"Intersection failed: {ex.Message}", ex, new Dictionary<string, object>
                                {
                                    { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                    { "ErrorMessage", ex.Message }
                                });
                            continue;
                        }
                    }

                    // Handles a boundary endpoint that lies on the source curve without producing
                    // an intersection point, by testing both endpoints of the boundary when the
                    // policy asks for it.
                    if (policy.ShouldSplitAtTouchingEndpoint(edgeWrapperBase, bl))
                    {
                        for (int endpointIndex = 0; endpointIndex < 2; endpointIndex++)
                        {
                            Point3d touchingPoint = endpointIndex == 0 ? secondCurve.StartPoint : secondCurve.EndPoint;
                            // A cheap box test against the source extents, widened by the
                            // tolerance, rejects far-away endpoints before the more costly
                            // projection. In plan mode Z is always accepted.
                            bool withinSourceExtentsXY = touchingPoint.X >= curveExtents.MinPoint.X - pointOnCurveTolerance
                                && touchingPoint.X <= curveExtents.MaxPoint.X + pointOnCurveTolerance
                                && touchingPoint.Y >= curveExtents.MinPoint.Y - pointOnCurveTolerance
                                && touchingPoint.Y <= curveExtents.MaxPoint.Y + pointOnCurveTolerance;
                            bool withinSourceExtentsZ = policy.IntersectInPlan
                                || (touchingPoint.Z >= curveExtents.MinPoint.Z - pointOnCurveTolerance
                                    && touchingPoint.Z <= curveExtents.MaxPoint.Z + pointOnCurveTolerance);
                            if (!withinSourceExtentsXY || !withinSourceExtentsZ)
                            {
                                TouchTestsBoundsRejected++;
                                continue;
                            }

                            TouchTestsRun++;
                            // Uses the same policy-dependent projection as the intersection path,
                            // so a touch is judged in plan or in 3D to match.
                            var firstPointOnCurve = PointOnCurveForPolicy(
                                curve, touchingPoint, pointOnCurveTolerance, policy);
                            if (!firstPointOnCurve.HasValue)
                            {
                                continue;
                            }

                            TouchHits++;
                            var distance = firstPointOnCurve.Value.distance;
                            var pointOnFirstCurve = firstPointOnCurve.Value.point;
                            bool touchesSourceStart = Math.Abs(distance - startDistance) <= 1e-6 ||
                                                      pointOnFirstCurve.DistanceTo(curveStartPoint) <= pointOnCurveTolerance;
                            bool touchesSourceEnd = Math.Abs(distance - endDistance) <= 1e-6 ||
                                                    pointOnFirstCurve.DistanceTo(curveEndPoint) <= pointOnCurveTolerance;
                            // A touch at the source's own start or end never splits it here,
                            // whatever the policy, because that spot is already seeded as an
                            // endpoint.
                            if (touchesSourceStart || touchesSourceEnd)
                            {
                                continue;
                            }

                            var pointDistance = new PointDistancePair(
                                new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(policy.UseSharedIntersectionPointForNodes
                                    ? touchingPoint
                                    : pointOnFirstCurve)), distance);

                            if (splitInfo.AddParameterPointPair(pointDistance))
                            {
                                splitInfo.ToggleIsValid(ActionResultType.Valid);
                                validPointsAddedForThisEdge++;
                            }
                        }
                    }
                }
            }

            // If the pair counter did not move, no candidate for this edge reached the extents
            // test.
            if (PairsTested == pairsAtEdgeStart)
            {
                EdgesWithNoCandidates++;
            }

            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Complete",
                "Split operation completed during preparation check",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                    { "TotalSplitPointsAdded", splitInfo.ParameterPointPairs.Count - 2 },
                    { "SplitInfoValid", splitInfo.IsValid }
                });

            GradingFeatureLinesLogger.Debug($"\nSplit operation completed with {splitInfo.ParameterPointPairs.Count - 2} split points for {edgeWrapperBase.GetType().Name} on layer {edgeWrapperBase.LayerName}\n");

            // Attaching the result to the edge is the hand-off to ProcessSplitPoints, which reads
            // oldEdgeWrapper.SplitInfo.
            edgeWrapperBase.SplitInfo = splitInfo;

            return splitInfo;
        }

        /// <summary>
        /// Built once when the type initializes, so it uses the global equal-point tolerance in
        /// force at that moment.
        /// </summary>
        public static CustomPoint3dComparer _comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

        /// <summary>
        /// Processes the split points on the given edge wrapper and creates sub-edge wrappers from the split points.
        /// </summary>
        /// <param name="edgeWrapper">The output edge wrapper.</param>
        /// <param name="oldEdgeWrapper">The old edge wrapper.</param>
        /// <param name="addToDb">If true, opens the source curve for write and uses the new polyline's ObjectId.</param>
        public static void ProcessSplitPoints(out EdgeWrapperBase edgeWrapper, EdgeWrapperBase oldEdgeWrapper, bool addToDb)
        {
            _logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints", "Starting to process split points for preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "EdgeId", oldEdgeWrapper.ObjectId.Handle.Value },
                { "EdgeType", oldEdgeWrapper.GetType().Name },
                { "LayerName", oldEdgeWrapper.LayerName },
                { "SplitInfoValid", oldEdgeWrapper.SplitInfo?.IsValid ?? false },
                { "SplitPointCount", oldEdgeWrapper.SplitInfo?.ParameterPointPairs?.Count ?? 0 },
                { "AddToDb", addToDb }
            });

            GradingFeatureLinesLogger.Debug($"\nProcessing split points for {oldEdgeWrapper.GetType().Name} on layer {oldEdgeWrapper.LayerName} (ID: {oldEdgeWrapper.ObjectId.Handle.ToString()})\n");

            // The split edge's curve is opened through the top transaction, so this method expects
            // to run inside one, like SplitWithOtherCurves.
            var tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            DateTime startTime = DateTime.Now;

            _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.ConstructPolyline_{oldEdgeWrapper.Index}",
                "Constructing polyline for preparation check",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "EdgeId", oldEdgeWrapper.ObjectId.Handle.Value },
                    { "EdgeType", oldEdgeWrapper.GetType().Name },
                    { "SplitPointCount", oldEdgeWrapper.SplitInfo?.ParameterPointPairs?.Count ?? 0 },
                    { "AddToDb", addToDb }
                });

            // Open for write only when the new polyline goes to the database.
            var curve = tr.GetObject(oldEdgeWrapper.SplitInfo.EdgeWrapperBase.ObjectId, addToDb ? OpenMode.ForWrite : OpenMode.ForRead) as Curve;
            // Picks the base for vertex insertion in this order: the cached trimmed polyline, the
            // curve itself when it is a polyline, and otherwise a polyline converted from the
            // curve.
            var polyline = curve as Polyline;
            var curvePolyline = polyline == null ? curve.ConvertToPolyline() : null;

            // If the edge has trimmed geometry, use the trimmed polyline as base for split point insertion
            var trimmedPolyline = oldEdgeWrapper.HasTrimmedGeometry ? oldEdgeWrapper.GetCachedPolyline() : null;
            var polylineBase = trimmedPolyline ?? polyline ?? curvePolyline;

            // Only an untrimmed non-polyline curve gets extra node parameters added to its split
            // info, since a converted polyline's vertices are not otherwise among the split pairs.
            var splitInfo = (polyline != null || trimmedPolyline != null) ? oldEdgeWrapper.SplitInfo : Point3dUtils.AddNodeParametersToSplitInfo(oldEdgeWrapper.SplitInfo, curve);

            // Split vertices are inserted at each pair's distance along the base polyline.
            var splitPointPairs = splitInfo.GetParameterPointPairsOrderedByDistance();
            var splitPoints = splitPointPairs.Select(ppp => ppp.Point).ToList();
            // The deduplicated point list is used only for logging and by the fallback builder
            // below. The main path works from distances.
            splitPoints = Point3dUtils.RemoveDuplicatePoints(splitPoints, oldEdgeWrapper.Index);

            _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.PolylinePoints_{oldEdgeWrapper.Index}",
                "Creating polyline from points during preparation check",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "PointCount", splitPoints.Count },
                    { "CurveId", curve.ObjectId.Handle.ToString() },
                    { "CurveType", curve.GetType().Name },
                    { "IsPolyline", polyline != null },
                    { "AddToDb", addToDb }
                });

            GradingFeatureLinesLogger.Debug($"\nCreating polyline from {splitPoints.Count} points for curve {curve.ObjectId.Handle}\n");

            Polyline newPolyline;
            if (polylineBase != null)
            {
                // Vertices are inserted by distance along the base, in the order the pairs were
                // sorted; null pairs are skipped.
                var distances = new List<double>(splitPointPairs.Count);
                foreach (var ppp in splitPointPairs)
                {
                    if (ppp != null)
                    {
                        distances.Add(ppp.Distance);
                    }
                }

                newPolyline = PolyEdgeWrapperUtils.CreatePolylineWithSplitVerticesFromDistances(polylineBase, distances);
            }
            else
            {
                // This fallback runs only when no base polyline could be had. It builds the
                // polyline straight from the deduplicated points without adding it to the
                // database.
                newPolyline = PolyEdgeWrapperUtils.CreatePolylineFromPoints(splitPoints, curve, addToDatabase: false);
            }

            // The converted polyline was only a temporary base. It is disposed now that the new
            // polyline has been built from it.
            curvePolyline?.Dispose();

            // The new polyline is disposed at the end of this block, unless with addToDb it
            // becomes edgeWrapper.Curve and so must stay usable.
            using (addToDb ? null : newPolyline)
            {
                // Copies the entity properties of the source curve, such as layer and colour, onto
                // the new polyline.
                newPolyline.SetPropertiesFrom(curve);

                // Closedness is copied only from an untrimmed source polyline; a trimmed or
                // converted base keeps whatever the builder produced.
                if (polyline != null && trimmedPolyline == null)
                {
                    newPolyline.Closed = polyline.Closed;
                }

                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.CreateWrapper_{oldEdgeWrapper.Index}",
                    "Creating poly edge wrapper during preparation check",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "PolylineVertexCount", newPolyline.NumberOfVertices },
                        { "HasFeatureLine", oldEdgeWrapper.FeatureLineObjectId != null },
                        { "AddToDb", addToDb }
                    });

                // Without addToDb, the split wrapper keeps the old edge's id and so still refers
                // to the original entity.
                ObjectId splitEdgeWrapperObjectId = addToDb ? newPolyline.ObjectId : oldEdgeWrapper.ObjectId;

                // An edge linked to a feature line is rebuilt through the feature-line factory.
                // Either way, ObjectId and Attributes.ObjectId are overwritten below with
                // splitEdgeWrapperObjectId.
                if (oldEdgeWrapper.FeatureLineObjectId != null)
                {
                    edgeWrapper = PolyEdgeWrapperUtils.CreatePolyEdgeWrapperFromFeatureline(newPolyline,
                        (ObjectId)oldEdgeWrapper.FeatureLineObjectId,
                        oldEdgeWrapper.FeatureLineReference,
                        oldEdgeWrapper.SplitInfo, curve.ObjectId, oldEdgeWrapper.Attributes, oldEdgeWrapper.JsonLayerName);
                }
                else
                {
                    edgeWrapper = PolyEdgeWrapperUtils.CreatePolyEdgeWrapper(newPolyline,
                        oldEdgeWrapper.SplitInfo, splitEdgeWrapperObjectId, oldEdgeWrapper.Attributes, oldEdgeWrapper.JsonLayerName);
                }

                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.ExplodePolyline_{oldEdgeWrapper.Index}",
                    "Exploding polyline into segments during preparation check",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "PolylineVertexCount", newPolyline.NumberOfVertices },
                        { "EdgeId", splitEdgeWrapperObjectId.Handle.Value },
                        { "AddToDb", addToDb }
                    });

                // The sub-edges come from the new polyline's segments and are attached to the
                // wrapper further down when it is a sub-edge container.
                List<EdgeWrapperBase> exploded = Exploder.ExplodePolyline(newPolyline, curve, oldEdgeWrapper, "ProcessSplitPoints");

                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.SegmentResults_{oldEdgeWrapper.Index}",
                    "Segment creation completed during preparation check",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "SegmentCount", exploded.Count },
                        { "WrapperHandle", splitEdgeWrapperObjectId.Handle.ToString() },
                        { "SegmentTypes", string.Join(", ", exploded.Select(s => s.GetType().Name).Distinct()) },
                        { "AddToDb", addToDb }
                    });

                GradingFeatureLinesLogger.Debug($"\n{splitInfo.ParameterPointPairs.Count} points constructed for Curve {splitEdgeWrapperObjectId.Handle}\n");
                if (splitInfo != null && edgeWrapper.SplitInfo != null)
                {
                    edgeWrapper.SplitInfo = splitInfo;
                    _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.PreserveSplitData_{oldEdgeWrapper.Index}",
                        "Preserved split data during edge reconstruction",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "PreparationCheck" },
                            { "SplitPairsPreserved", edgeWrapper.SplitInfo.ParameterPointPairs.Count },
                            { "RemovedSplitPairsPreserved", edgeWrapper.SplitInfo.RemovedParameterPointPairs.Count },
                            { "UpdatedSplitInfoUsed", true },
                            { "AddToDb", addToDb }
                        });
                }

                // The identity is set after the factory call so that both branches end with the
                // same ObjectId.
                edgeWrapper.Attributes.ObjectId = splitEdgeWrapperObjectId;
                edgeWrapper.ObjectId = splitEdgeWrapperObjectId;
                // With addToDb the wrapper owns the new polyline, which is why the using block did
                // not dispose it; otherwise it keeps the old curve object.
                edgeWrapper.Curve = addToDb ? newPolyline : oldEdgeWrapper.Curve;

                // Preserve trimmed geometry.
                if (oldEdgeWrapper.HasTrimmedGeometry)
                {
                    edgeWrapper.ApplyTrimmedGeometry(oldEdgeWrapper.TrimmedGeometry);
                }

                // Marks the split as Valid only if the factory left it at None, and records the
                // pair count including both endpoints. For example, three interior split points
                // give a value of 5.
                if (edgeWrapper.Attributes.SplitResult.ActionResultType == ActionResultType.None)
                {
                    edgeWrapper.Attributes.SplitResult.ActionResultType = ActionResultType.Valid;
                    edgeWrapper.Attributes.SplitResult.Value = oldEdgeWrapper.SplitInfo.ParameterPointPairs.Count;
                }

                edgeWrapper.Index = oldEdgeWrapper.Index;

                if (edgeWrapper is IPolySubEdgeContainer polyWrapper)
                {
                    polyWrapper.AddSubSegments(exploded);
                }

                // Start and end nodes always come from the old wrapper. The start and end points
                // are copied only when present, otherwise the factory's values stay.
                edgeWrapper.StartNode = oldEdgeWrapper.StartNode;
                edgeWrapper.EndNode = oldEdgeWrapper.EndNode;
                if (oldEdgeWrapper.StartPoint != null)
                {
                    edgeWrapper.StartPoint = oldEdgeWrapper.StartPoint;
                }

                if (oldEdgeWrapper.EndPoint != null)
                {
                    edgeWrapper.EndPoint = oldEdgeWrapper.EndPoint;
                }

                // Whatever the factory attached, the wrapper ends up with the split info used for
                // vertex insertion, including any node parameters added for non-polyline curves.
                edgeWrapper.SplitInfo = splitInfo;

                var processingTime = (DateTime.Now - startTime).TotalSeconds;

                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.Complete",
                    "Split point processing completed for preparation check",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "EdgeId", splitEdgeWrapperObjectId.Handle.Value },
                        { "EdgeType", oldEdgeWrapper.GetType().Name },
                        { "PointsProcessed", splitInfo.ParameterPointPairs.Count },
                        { "SegmentsCreated", exploded.Count },
                        { "Duration", processingTime },
                        { "AddToDb", addToDb }
                    });

                // Node remapping applies only to wrappers that expose sub-edges; other wrappers
                // keep the nodes set above.
                if (edgeWrapper is IPolySubEdgeContainer simplifiedPolyWrapper)
                {
                    DateTime adjacencyStartTime = DateTime.Now;

                    int adjacenciesResynced = 0;
                    int startOrEndInvalidEdges = 0;
                    // Old nodes are keyed by XY under the global tolerance, so a new node lying at
                    // an old node's plan position finds it even when their Z values differ.
                    var planComparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);
                    Dictionary<Point2dWrapper, NodeWrapper> oldNodesByPlan =
                        new Dictionary<Point2dWrapper, NodeWrapper>(planComparer);
                    if (oldEdgeWrapper.Nodes != null)
                    {
                        foreach (var oldNode in oldEdgeWrapper.Nodes
                                     .Where(n => n?.OriginalPosition != null))
                        {
                            var oldNodeKey = new Point2dWrapper
                            {
                                X = oldNode.OriginalPosition.X,
                                Y = oldNode.OriginalPosition.Y
                            };
                            // When two old nodes share a plan position, the first one in the list
                            // wins.
                            if (!oldNodesByPlan.ContainsKey(oldNodeKey))
                            {
                                oldNodesByPlan[oldNodeKey] = oldNode;
                            }
                        }
                    }

                    foreach (var subEdge in simplifiedPolyWrapper.SubEdgeWrappers)
                    {
                        // Each sub-edge end that matches an old node is switched to that node
                        // object, so the sub-edges share the old node and its metadata. Split
                        // points with no old counterpart keep their new nodes.
                        if (!TryResyncSubEdgeNodeByPlan(subEdge, true, oldNodesByPlan, planComparer, ref adjacenciesResynced))
                        {
                            if (subEdge.StartNode?.OriginalPosition != null)
                            {
                                startOrEndInvalidEdges++;
                            }
                        }

                        if (!TryResyncSubEdgeNodeByPlan(subEdge, false, oldNodesByPlan, planComparer, ref adjacenciesResynced))
                        {
                            if (subEdge.EndNode?.OriginalPosition != null)
                            {
                                startOrEndInvalidEdges++;
                            }
                        }
                    }

                    // Must run after the resync above so that the merged, ordered node list is
                    // built from sub-edges that already point at the reused old nodes.
                    MergeSplitEdgeNodes(edgeWrapper, oldEdgeWrapper, simplifiedPolyWrapper, oldNodesByPlan, planComparer);

                    // Carry the old edge's dense feature-line nodes over to the split container.
                    var oldPolyContainer = oldEdgeWrapper as IPolySubEdgeContainer;
                    if (oldPolyContainer != null && oldPolyContainer.HasDenseFeatureLineNodes)
                    {
                        simplifiedPolyWrapper.PreserveDenseFeatureLineNodes(oldEdgeWrapper.Nodes);
                    }

                    var adjacencyTime = (DateTime.Now - adjacencyStartTime).TotalSeconds;

                    _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.AdjacencyResync",
                        "Node adjacency resyncing completed",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "PreparationCheck" },
                            { "EdgeId", splitEdgeWrapperObjectId.Handle.Value },
                            { "NewNodesCount", edgeWrapper.Nodes.Count },
                            { "OldNodesCount", oldEdgeWrapper.Nodes.Count },
                            { "AdjacenciesResynced", adjacenciesResynced },
                            { "Duration", adjacencyTime },
                            { "AddToDb", addToDb }
                        });
                }

                GradingFeatureLinesLogger.Debug($"\nCompleted processing split points for {oldEdgeWrapper.GetType().Name} on layer {oldEdgeWrapper.LayerName} in {processingTime:F2} seconds\n");
            }
        }

        /// <summary>
        /// Replaces one end of a sub-edge with the old node at the same XY position and sets that
        /// end's point to the old node's position. It returns false for a null sub-edge, a node
        /// with no position, or no match; only a match increments the counter.
        /// </summary>
        private static bool TryResyncSubEdgeNodeByPlan(
            EdgeWrapperBase subEdge,
            bool isStart,
            Dictionary<Point2dWrapper, NodeWrapper> oldNodesByPlan,
            CustomPoint2dComparer planComparer,
            ref int adjacenciesResynced)
        {
            if (subEdge == null)
            {
                return false;
            }

            var currentNode = isStart ? subEdge.StartNode : subEdge.EndNode;
            if (currentNode?.OriginalPosition == null)
            {
                return false;
            }

            var planPoint = new Point2dWrapper
            {
                X = currentNode.OriginalPosition.X,
                Y = currentNode.OriginalPosition.Y
            };

            if (!oldNodesByPlan.TryGetValue(planPoint, out var matchedNode))
            {
                return false;
            }

            if (isStart)
            {
                subEdge.StartNode = matchedNode;
                if (matchedNode.OriginalPosition != null)
                {
                    subEdge.StartPoint = matchedNode.OriginalPosition;
                }
            }
            else
            {
                subEdge.EndNode = matchedNode;
                if (matchedNode.OriginalPosition != null)
                {
                    subEdge.EndPoint = matchedNode.OriginalPosition;
                }
            }

            adjacenciesResynced++;

            return true;
        }

        /// <summary>
        /// Builds the new edge's node list. Old nodes go in first so that they win any XY
        /// collision. Sub-edge nodes then fill positions the old edge lacked, and the result is
        /// ordered along the sub-edge chain.
        /// </summary>
        private static void MergeSplitEdgeNodes(
            EdgeWrapperBase edgeWrapper,
            EdgeWrapperBase oldEdgeWrapper,
            IPolySubEdgeContainer newPolySub,
            Dictionary<Point2dWrapper, NodeWrapper> oldNodesByPlan,
            CustomPoint2dComparer planComparer)
        {
            if (edgeWrapper == null || oldEdgeWrapper == null || newPolySub?.SubEdgeWrappers == null)
            {
                return;
            }

            var mergedNodes = new Dictionary<Point2dWrapper, NodeWrapper>(planComparer);

            // Start with legacy nodes first to preserve existing attachment/type metadata.
            if (oldEdgeWrapper.Nodes != null)
            {
                foreach (var oldNode in oldEdgeWrapper.Nodes
                             .Where(n => n?.OriginalPosition != null))
                {
                    var oldNodeKey = new Point2dWrapper
                    {
                        X = oldNode.OriginalPosition.X,
                        Y = oldNode.OriginalPosition.Y
                    };

                    if (!mergedNodes.ContainsKey(oldNodeKey))
                    {
                        mergedNodes[oldNodeKey] = oldNode;
                    }
                }
            }

            // Add any split point nodes that were not present in legacy nodes.
            foreach (var subEdge in newPolySub.SubEdgeWrappers)
            {
                AddNodeByPlan(mergedNodes, subEdge?.StartNode, planComparer);
                AddNodeByPlan(mergedNodes, subEdge?.EndNode, planComparer);
            }

            edgeWrapper.Nodes = BuildOrderedNodesAlongSubEdges(newPolySub, mergedNodes, planComparer);
        }

        /// <summary>
        /// Walks the sub-edges in order and takes the start of the first non-null one plus the end
        /// of each. Sub-edges A→B, B→C and C→D give A, B, C, D; a closed chain ending back at A
        /// gives A, B, C, A.
        /// </summary>
        private static List<NodeWrapper> BuildOrderedNodesAlongSubEdges(
            IPolySubEdgeContainer newPolySub,
            Dictionary<Point2dWrapper, NodeWrapper> mergedNodes,
            CustomPoint2dComparer planComparer)
        {
            var orderedNodes = new List<NodeWrapper>();
            if (newPolySub?.SubEdgeWrappers == null)
            {
                return orderedNodes;
            }

            bool isFirstSubEdge = true;
            foreach (var subEdge in newPolySub.SubEdgeWrappers.Where(subEdge => subEdge != null))
            {
                if (isFirstSubEdge)
                {
                    AppendNodeIfDistinct(orderedNodes, ResolveMergedNode(mergedNodes, subEdge.StartNode, planComparer),
                        planComparer);
                    isFirstSubEdge = false;
                }

                AppendNodeIfDistinct(orderedNodes, ResolveMergedNode(mergedNodes, subEdge.EndNode, planComparer),
                    planComparer);
            }

            return orderedNodes;
        }

        /// <summary>
        /// Returns the merged node at this node's XY position, or the node itself when there is
        /// none. A node with no position gives null and is then dropped by AppendNodeIfDistinct.
        /// </summary>
        private static NodeWrapper ResolveMergedNode(
            Dictionary<Point2dWrapper, NodeWrapper> mergedNodes,
            NodeWrapper node,
            CustomPoint2dComparer planComparer)
        {
            if (node?.OriginalPosition == null)
            {
                return null;
            }

            var nodeKey = new Point2dWrapper
            {
                X = node.OriginalPosition.X,
                Y = node.OriginalPosition.Y
            };

            return mergedNodes != null && mergedNodes.TryGetValue(nodeKey, out var mergedNode)
                ? mergedNode
                : node;
        }

        /// <summary>
        /// Compares only with the last node appended, so a zero-length sub-edge does not repeat a
        /// node, while a position revisited later in the chain is kept. A node with no position is
        /// always appended.
        /// </summary>
        private static void AppendNodeIfDistinct(List<NodeWrapper> orderedNodes, NodeWrapper node,
            CustomPoint2dComparer planComparer)
        {
            if (node == null)
            {
                return;
            }

            if (orderedNodes.Count > 0)
            {
                var previous = orderedNodes[orderedNodes.Count - 1];
                if (previous?.OriginalPosition != null && node.OriginalPosition != null)
                {
                    var previousPlanPoint = new Point2dWrapper
                    {
                        X = previous.OriginalPosition.X,
                        Y = previous.OriginalPosition.Y
                    };
                    var nodePlanPoint = new Point2dWrapper
                    {
                        X = node.OriginalPosition.X,
                        Y = node.OriginalPosition.Y
                    };
                    if (planComparer.Equals(previousPlanPoint, nodePlanPoint))
                    {
                        return;
                    }
                }
            }

            orderedNodes.Add(node);
        }

        /// <summary>
        /// Adds a node under its XY key only when that position is still free, so nodes added
        /// earlier, such as the old ones, are never replaced.
        /// </summary>
        private static void AddNodeByPlan(Dictionary<Point2dWrapper, NodeWrapper> mergedNodes, NodeWrapper node,
            CustomPoint2dComparer planComparer)
        {
            if (mergedNodes == null || node?.OriginalPosition == null)
            {
                return;
            }

            var nodePlanPoint = new Point2dWrapper
            {
                X = node.OriginalPosition.X,
                Y = node.OriginalPosition.Y
            };

            if (!mergedNodes.ContainsKey(nodePlanPoint))
            {
                mergedNodes[nodePlanPoint] = node;
            }
        }
    }
}
