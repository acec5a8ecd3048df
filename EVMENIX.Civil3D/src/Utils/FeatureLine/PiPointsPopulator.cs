/*
 * Inserts PI points into a lot line's grading feature line at its interior nodes, copies
 * feature-line vertex elevations back into the graph nodes, and clears elevations from nodes and
 * vertices that may not carry one. The public entry points write their outcome into the edge's
 * Attributes result objects (PiPointsResult, ElevationResult) instead of throwing. Whether a node
 * may hold an elevation is decided in IsElevationAllowedOnNode, which the node-clearing pass, the
 * vertex clamp and the feature-line-to-node sync all call. Feature lines are opened ForWrite
 * through the document's top transaction, so callers either hold one already or the method starts
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Handlers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common;

namespace Utils.FeatureLine
{
    using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;

    /// <summary>
    /// Only static helpers; the one shared field is the logger, so calls keep no state between
    /// them.
    /// </summary>
    public class PiPointsPopulator
    {
        /// <summary>
        /// Singleton logger shared by every method here; warnings about lost PI points go through
        /// it.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Adds PI points to the feature line at the locations of each node in the lot line
        /// </summary>
        public static void AddPiPointsToFeatureLine(EdgeWrapperBase lotLine)
        {
            // lotLine is dereferenced here before any validation, so a null edge throws before the
            // result attributes can be set.
            _logger.LogOperation("AddPiPointsToFeatureLine", "Starting PI point addition",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = lotLine.ObjectId.Handle.Value,
                    ["NodeCount"] = lotLine.Nodes.Count
                });

            // Without a linked feature line there is nothing to insert into, so the result is
            // marked Invalid and the reason goes into Value.
            if (!lotLine.FeatureLineObjectId.HasValue)
            {
                _logger.LogOperation("AddPiPointsToFeatureLine", "Cannot add PI points - FeatureLineObjectId is null");
                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.PiPointsResult.Value = "FeatureLineObjectId is null";
                return;
            }

            // No transaction is started here: the caller must already hold one, because the
            // feature line is opened ForWrite through it and InsertPIPoint changes it.
            var top = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (top == null)
            {
                // Invariant: PI-point insertion must run inside an active transaction.
                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.PiPointsResult.Error = "No active transaction for PI points";
                return;
            }
            // The as cast yields null when the id resolves to an entity of another type, which
            // lands in the not-found branch.
            var featureLine = top.GetObject(lotLine.FeatureLineObjectId.Value, OpenMode.ForWrite) as FeatureLine;
            if (featureLine == null)
            {
                // Invariant: the feature line entity must resolve before PI-point insertion.
                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.PiPointsResult.Value = "Feature line not found";
                return;
            }


            // AllPoints covers PI and elevation points alike, so the first and last entries are
            // the line's endpoints.
            Point3dCollection points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            List<Point3d> piPointsAdded = new List<Point3d>();

            // Get initial endpoint elevations
            double initialStartElevation = points.Count > 0 ? points[0].Z : double.NaN;
            // With no vertices both endpoint elevations are NaN, which the log records as not
            // resolved.
            double initialEndElevation = points.Count > 0 ? points[points.Count - 1].Z : double.NaN;

            _logger.LogOperation("InitialPoints", "Retrieved initial points",
                new Dictionary<string, object>
                {
                    ["PointCount"] = points.Count,
                    ["FirstZ"] = initialStartElevation,
                    ["LastZ"] = initialEndElevation,
                    ["EndpointsCarryElevation"] = ElevationResolutionPolicy.HasResolvedElevation(initialStartElevation) ||
                                                  ElevationResolutionPolicy.HasResolvedElevation(initialEndElevation)
                });

            // Per-point problems are handled inside the loop; anything else that escapes ends the
            // run and marks the result Invalid with the exception message.
            try
            {
                _logger.LogOperation("ComputePoints", "Computing points on curve");
                // The loop below indexes lotLine.Nodes with the same i as pointsOnCurve, so it
                // relies on ComputeZCoordinates returning one point per node in node order.
                List<Point2dWrapper> nodes = lotLine.Nodes.Select(node => node.Node2D).ToList();
                List<Point3dWrapper> pointsOnCurve = Point3dUtils.ComputeZCoordinates(featureLine, nodes);
                _logger.LogOperation("PointsComputed", "Points computed on curve",
                    new Dictionary<string, object>
                    {
                        ["ComputedPoints"] = pointsOnCurve.Count
                    });

                // iterate through pointsOnCurve and insert the points to the feature line. SKIP FIRST ANMD LAST POINTS AS THEY ARE ALREADY THERE AND EXIST ON BOTH OUR MODEL AND IN THE FEATURE LINE
                for (int i = 1; i < pointsOnCurve.Count - 1; i++)
                {
                    points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                    // The AutoCAD point carries the Z computed on the curve for this node, which
                    // naked nodes keep.
                    Point3d point = pointsOnCurve[i].GetAutocadPoint3d();
                    // Compute the closest point on the curve to the current point
                    featureLine.GetClosestPointTo(point, false);
                    // With 5 nodes the loop runs i = 1, 2, 3, so nodes 0 and 4 are never looked up
                    // or changed here.
                    var node = lotLine.Nodes[i];

                    // A non-naked node gets Z=0 on its inserted PI point.
                    Point3d adjustedPoint = node.IsNaked
                        ? point
                        : new Point3d(point.X, point.Y, 0);

                    // The step name carries the index so each insertion gets its own log entry; X,
                    // Y, Z are rounded to two decimals.
                    _logger.LogOperation($"AddPoint_{i}", "Adding PI point",
                        new Dictionary<string, object>
                        {
                            ["Point"] = Point3dUtils.RoundPointCoordinates(adjustedPoint.ToPoint3dWrapper(), 2).ToString(),
                            ["Elevation"] = adjustedPoint.Z
                        });
                    // The point is recorded before insertion, so the count later written to
                    // PiPointsResult.Value counts attempted interior points, including ones
                    // reported as lost.
                    piPointsAdded.Add(adjustedPoint);

                    try
                    {
                        // Inserts at the adjusted point, so a non-naked node's vertex is created
                        // at Z=0.
                        featureLine.InsertPIPoint(adjustedPoint);
                    }
                    catch (System.Exception ex)
                    {
                        // Matched on the exact message text; only this case is reported as lost
                        // and skips both the landing check and the node update for this index,
                        // while any other exception falls through to the landing check.
                        if (ex.Message == "The point is already a PI point or elevation point.")
                        {
                            ReportUnrepresentablePiPoint(lotLine, featureLine, adjustedPoint, i, ex.Message);
                            continue;
                        }
                    }

                    // InsertPIPoint can succeed without the requested vertex ending up on the
                    // polyline; report such a point here.
                    VerifyPiPointLanded(lotLine, featureLine, adjustedPoint, i);

                    // Update the node's elevation to track the curve
                    if (node.IsNaked)
                    {
                        // Only naked nodes follow the curve elevation; non-naked nodes keep their
                        // own value because their PI point went in at Z=0.
                        node.Elevation = adjustedPoint.Z;

                        // OriginalPosition is optional; when present its Z is kept equal to
                        // Elevation.
                        if (node.OriginalPosition != null)
                        {
                            node.OriginalPosition.Z = adjustedPoint.Z;
                        }
                    }

                    // Handle, rounded point and index give one debug line per attempted insertion.
                    GradingFeatureLinesLogger.Debug($"\nLot Line {featureLine.ObjectId.Handle} added pi point {Point3dUtils.RoundPointCoordinates(adjustedPoint.ToPoint3dWrapper(), 2)} at index {i}\n");
                }

                // Valid is reached even when some points were reported lost, since those paths
                // only log.
                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Valid;
                lotLine.Attributes.PiPointsResult.Value = piPointsAdded.Count;
            }
            catch (System.Exception ex)
            {
                // The message replaces the count in Value, so a partial run does not report how
                // many points were attempted.
                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.PiPointsResult.Value = ex.Message;
            }
        }

        /// <summary>
        /// Confirm that a successfully-inserted PI point actually landed on the polyline;
        /// otherwise report it as unrepresentable.
        /// </summary>
        private static void VerifyPiPointLanded(
            EdgeWrapperBase lotLine,
            FeatureLine featureLine,
            Point3d requested,
            int index)
        {
            // Failures while verifying are only logged as a warning and never change
            // PiPointsResult.
            try
            {
                var points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                // The same document-wide tolerance is used by the vertex matching in
                // ResetNonNakedFeatureLineVertexElevations.
                double tolerance = DocumentManager.GlobalEqualPointTolerance;
                foreach (Point3d p in points)
                {
                    // X and Y are compared per axis, a square box rather than a circle, and Z is
                    // ignored; with tolerance 0.001 a vertex at (10.0005, 5.0) counts as the
                    // requested (10.0, 5.0).
                    if (System.Math.Abs(p.X - requested.X) <= tolerance &&
                        System.Math.Abs(p.Y - requested.Y) <= tolerance)
                    {
                        return; // present on the polyline
                    }
                }
                // No vertex within tolerance means the inserted point did not survive as its own
                // vertex.
                ReportUnrepresentablePiPoint(lotLine, featureLine, requested, index, "merged_into_neighbour");
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(
                    "AddPiPointsToFeatureLine.VerifyFailed | " +
                    $"edge={lotLine?.HandleId} index={index} error={ex.Message}");
            }
        }

        /// <summary>
        /// Logs a lost PI point together with the distance to the closest vertex still on the
        /// feature line.
        /// </summary>
        private static void ReportUnrepresentablePiPoint(
            EdgeWrapperBase lotLine,
            FeatureLine featureLine,
            Point3d requested,
            int index,
            string reason)
        {
            // Nearest surviving vertex, so the log carries the actual gap.
            double nearest = double.MaxValue;
            // Stays at the origin when no vertex can be read, and the gap is then printed as n/a
            // because nearest is still MaxValue.
            Point3d nearestPoint = Point3d.Origin;
            try
            {
                foreach (Point3d p in featureLine.GetPoints(FeatureLinePointType.AllPoints))
                {
                    double dx = p.X - requested.X;
                    double dy = p.Y - requested.Y;
                    // Planar distance only; a requested (0,0) against a vertex at (3,4) gives a
                    // gap of 5.
                    double d = System.Math.Sqrt(dx * dx + dy * dy);
                    if (d < nearest) { nearest = d; nearestPoint = p; }
                }
            }
            catch { /* the log line is best-effort */ }

            // Coordinates are printed to six decimals so sub-tolerance gaps remain visible in the
            // log.
            _logger.LogWarning(
                "PI point lost | " +
                $"edge={lotLine?.HandleId} featureLine={featureLine?.ObjectId.Handle} index={index} " +
                $"reason={reason} " +
                $"requested=({requested.X.ToString("F6")},{requested.Y.ToString("F6")}) " +
                $"nearestSurviving=({nearestPoint.X.ToString("F6")},{nearestPoint.Y.ToString("F6")}) " +
                $"gap={(nearest >= double.MaxValue ? "n/a" : nearest.ToString("G6"))} " +
                "— the graph will lose this junction at Final adjacency");
        }

        /// <summary>
        /// Validates inputs, opens the feature line through the caller's top transaction when asked
        /// and one exists, otherwise through a transaction it starts and completes, then hands off
        /// to SyncElevationFromFeatureLine; every failure ends up in ElevationResult instead of
        /// propagating.
        /// </summary>
        public static void AssignElevationFromSurface(EdgeWrapperBase lotLine, SurfaceWrapper roadSurface,
            bool useExistingTransaction = false, bool assignElevationsFromSurface = true,
            BoundaryElevationIndex boundaryElevations = null)
        {
            try
            {
                // The attribute write is guarded because lotLine itself may be the missing input.
                if (lotLine == null || roadSurface == null || roadSurface.ObjectId.IsNull)
                {
                    if (lotLine?.Attributes != null)
                    {
                        lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                        lotLine.Attributes.ElevationResult.Error = "Surface or feature line is not available for elevation assignment";
                    }

                    return;
                }

                if (!lotLine.FeatureLineObjectId.HasValue)
                {
                    // Invariant: elevation assignment requires a grading feature line to move.
                    lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                    lotLine.Attributes.ElevationResult.Error = "FeatureLineObjectId is null";
                    return;
                }

                // Check if we should use existing transaction
                bool hasExistingTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction != null;

                if (useExistingTransaction && hasExistingTransaction)
                {
                    var top = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                    // Top is read again after the probe, and a null here is reported as Invalid.
                    if (top == null)
                    {
                        // Invariant: the assumed outer transaction is gone at this point.
                        lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                        lotLine.Attributes.ElevationResult.Error = "No active transaction for elevation assignment";
                        return;
                    }
                    // If the id does not resolve to a feature line nothing is synced and
                    // ElevationResult is left as it was.
                    var featureLine = top.GetObject(lotLine.FeatureLineObjectId.Value, OpenMode.ForWrite) as FeatureLine;
                    if (featureLine != null)
                    {
                        SyncElevationFromFeatureLine(lotLine, featureLine, roadSurface.ObjectId, assignElevationsFromSurface, boundaryElevations);
                    }
                }
                else
                {
                    // The context owns this transaction; disposing it without Complete leaves the
                    // changes uncommitted.
                    using (var transactionContext = TransactionContext.StartTransaction(
                               DocumentManager.ActiveDocument, "AssignElevationFromSurface"))
                    {
                        var top = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                        if (top == null)
                        {
                            // Invariant: a freshly-started transaction must be the top — bail rather
                            // than fall back to a poisoned or null transaction.
                            lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                            lotLine.Attributes.ElevationResult.Error = "No active transaction for elevation assignment";
                            // Completed even on the bail-out path, so the started transaction is
                            // not left open.
                            transactionContext.Complete();
                            return;
                        }
                        var featureLine = top.GetObject(lotLine.FeatureLineObjectId.Value, OpenMode.ForWrite) as FeatureLine;
                        if (featureLine != null)
                        {
                            SyncElevationFromFeatureLine(lotLine, featureLine, roadSurface.ObjectId, assignElevationsFromSurface, boundaryElevations);
                        }

                        // Commits the surface draping and vertex clamping done in
                        // SyncElevationFromFeatureLine.
                        transactionContext.Complete();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures from either branch, including the transaction start itself.
                if (lotLine?.Attributes != null)
                {
                    lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                    lotLine.Attributes.ElevationResult.Error = ex.Message;
                }
            }
        }

        /// <summary>
        /// Threshold for treating a Z as zero: 0.0000005 counts as zero, 0.00001 does not.
        /// </summary>
        private const double ElevationZeroTolerance = 1e-6;

        /// <summary>
        /// Clears elevations on lot-line nodes and their feature-line vertices that are
        /// not allowed to carry one (see <see cref="IsElevationAllowedOnNode"/>).
        /// </summary>
        /// <param name="blockLotElements">Parsed BlockLotElements graph.</param>
        /// <param name="featureLineVerticesCleared">Output: number of feature-line vertices vertically clamped to 0.</param>
        /// <returns>Number of lot-line node elevations cleared to 0.</returns>
        public static int ClearNonNakedLotLineElevations(BlockLotElements blockLotElements, out int featureLineVerticesCleared)
        {
            // Assigned first so every early return leaves the out count at 0.
            featureLineVerticesCleared = 0;

            var lotLines = blockLotElements.LotLines?.Item1;
            if (lotLines == null)
            {
                return 0;
            }

            // Built once from the whole graph and shared by every edge in both passes.
            var boundaryElevations = BoundaryElevationIndex.BuildFrom(blockLotElements);
            // May be null; IsElevationAllowedOnNode then treats every naked node as meeting no
            // duplicate.
            var duplicateEndpoints = FullyEnclosedEndpointIndex.Current;
            int cleared = 0;

            using (var transactionContext = TransactionContext.StartTransaction(
                       DocumentManager.ActiveDocument, "ClearNonNakedLotLineElevations"))
            {
                // If this is null, ClearNonNakedFeatureLineElevations returns 0 for every edge
                // while graph nodes are still cleared.
                var topTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

                // First pass: clear lot-line node elevations.
                foreach (var edge in lotLines.OfType<EdgeWrapperBase>())
                {
                    // If the same node object is yielded twice, the second visit already sees
                    // zero, so needsClearing is false and it is not counted again.
                    foreach (var node in EnumerateAllNodes(edge))
                    {
                        if (node == null)
                        {
                            continue;
                        }

                        var useOriginalPosition = node.OriginalPosition;
                        // A node needs clearing when either its Elevation or its
                        // OriginalPosition.Z is non-zero beyond the tolerance.
                        bool needsClearing =
                            System.Math.Abs(node.Elevation) > ElevationZeroTolerance ||
                            (useOriginalPosition != null && System.Math.Abs(useOriginalPosition.Z) > ElevationZeroTolerance);

                        // Nodes already at zero, and nodes allowed to keep an elevation, are left
                        // untouched.
                        if (!needsClearing || IsElevationAllowedOnNode(node, boundaryElevations, duplicateEndpoints))
                        {
                            continue;
                        }

                        // Both Z stores are zeroed together so they stay consistent.
                        node.Elevation = 0;
                        if (useOriginalPosition != null)
                        {
                            useOriginalPosition.Z = 0;
                        }
                        cleared++;
                    }

                    // Second pass: clamp the matching feature-line vertex Z.
                    featureLineVerticesCleared += ClearNonNakedFeatureLineElevations(edge, topTransaction, boundaryElevations, duplicateEndpoints);
                }

                // Commits node and vertex clearing for all edges in one transaction.
                transactionContext.Complete();
            }

            return cleared;
        }

        /// <summary>
        /// Yields the edge's own nodes plus any subedge nodes for polyline edges.
        /// </summary>
        public static IEnumerable<NodeWrapper> EnumerateAllNodes(EdgeWrapperBase edge)
        {
            // An iterator, so nothing runs until enumeration; a null edge yields nothing, and
            // nodes shared between lists are not de-duplicated.
            if (edge == null)
            {
                yield break;
            }

            if (edge.StartNode != null)
            {
                yield return edge.StartNode;
            }

            if (edge.EndNode != null)
            {
                yield return edge.EndNode;
            }

            if (edge.Nodes != null)
            {
                foreach (var node in edge.Nodes)
                {
                    yield return node;
                }
            }

            // Polyline containers also yield the start, end and interior nodes of each non-null
            // sub-edge.
            if (edge is IPolySubEdgeContainer polyEdge && polyEdge.SubEdgeWrappers != null)
            {
                foreach (var subEdge in polyEdge.SubEdgeWrappers.Where(subEdge => subEdge != null))
                {
                    if (subEdge.StartNode != null)
                    {
                        yield return subEdge.StartNode;
                    }

                    if (subEdge.EndNode != null)
                    {
                        yield return subEdge.EndNode;
                    }

                    if (subEdge.Nodes != null)
                    {
                        foreach (var node in subEdge.Nodes)
                        {
                            yield return node;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the node is allowed to carry a real elevation, either
        /// because it is naked (and not a duplicate endpoint) or because its X,Y has
        /// an entry in the boundary elevation index.
        /// </summary>
        private static bool IsElevationAllowedOnNode(NodeWrapper node, BoundaryElevationIndex boundaryElevations, FullyEnclosedEndpointIndex duplicateEndpoints = null)
        {
            // A null node is never allowed to keep an elevation.
            if (node == null)
            {
                return false;
            }
            // A naked node may keep its elevation unless it meets a duplicate endpoint.
            if (node.IsNaked)
            {
                // A null index or a null answer from MeetsDuplicate does not equal true, so the
                // naked node is allowed.
                if (duplicateEndpoints?.MeetsDuplicate(node) != true)
                {
                    return true;
                }
            }

            // Non-naked nodes, and naked ones that meet a duplicate endpoint, are allowed only
            // when their origin X,Y is in the boundary index.
            var origin = node.OriginalPosition;
            if (origin == null || boundaryElevations == null)
            {
                return false;
            }

            return boundaryElevations.TryGetElevation(origin.X, origin.Y, out double _);
        }

        /// <summary>
        /// Walks the feature line's polyline vertices and clamps the Z of any vertex whose
        /// X,Y lines up with a graph node that is not allowed to carry an elevation.
        /// </summary>
        private static int ClearNonNakedFeatureLineElevations(EdgeWrapperBase lotLine, Transaction tr, BoundaryElevationIndex boundaryElevations, FullyEnclosedEndpointIndex duplicateEndpoints)
        {
            // Without a transaction or a linked feature line there is nothing to open, so nothing
            // is cleared.
            if (tr == null || lotLine == null || !lotLine.FeatureLineObjectId.HasValue)
            {
                return 0;
            }

            Point3dCollection pointsOnCurve = null;
            try
            {
                var featureLine = FeatureLineUtils.GetFeatureLineForWrite(tr, lotLine.FeatureLineObjectId.Value);
                if (featureLine == null)
                {
                    return 0;
                }

                pointsOnCurve = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                // Passed by ref so the reset can swap in a refreshed collection; the finally block
                // then disposes whichever collection the variable holds.
                return ResetNonNakedFeatureLineVertexElevations(lotLine, featureLine, ref pointsOnCurve, boundaryElevations, duplicateEndpoints);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogOperation("ClearNonNakedFeatureLineElevations",
                    "Failed to reset feature line elevations for lot line",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = lotLine.ObjectId.Handle.Value,
                        ["Error"] = ex.Message
                    });
            }
            finally
            {
                pointsOnCurve?.Dispose();
            }

            return 0;
        }

        private static int ResetNonNakedFeatureLineVertexElevations(
            EdgeWrapperBase lotLine,
            FeatureLine featureLine,
            ref Point3dCollection pointsOnCurve,
            BoundaryElevationIndex boundaryElevations,
            FullyEnclosedEndpointIndex duplicateEndpoints = null)
        {
            // Any missing input means no vertex is touched and 0 is returned.
            if (lotLine?.Nodes == null || pointsOnCurve == null || featureLine == null)
            {
                return 0;
            }

            double tolerance = DocumentManager.GlobalEqualPointTolerance;

            int cleared = 0;
            // The loop index is the vertex index passed to SetPointElevation, so it must come from
            // the same AllPoints collection read from this feature line.
            for (int i = 0; i < pointsOnCurve.Count; i++)
            {
                var point = pointsOnCurve[i];
                // Vertices already at zero need no clamp and are not counted.
                if (Math.Abs(point.Z) <= ElevationZeroTolerance)
                {
                    continue; // already 0, nothing to clamp
                }

                NodeWrapper matchedNode = null;
                // Only lotLine.Nodes are searched, not the start, end or sub-edge nodes, and the
                // first node within tolerance on both axes wins.
                foreach (var node in lotLine.Nodes)
                {
                    var origin = node?.OriginalPosition;
                    if (origin == null)
                    {
                        continue;
                    }

                    if (Math.Abs(origin.X - point.X) <= tolerance && Math.Abs(origin.Y - point.Y) <= tolerance)
                    {
                        matchedNode = node;
                        break;
                    }
                }

                // Vertices that match no node, or match a node allowed to keep its elevation, keep
                // their Z.
                if (matchedNode == null || IsElevationAllowedOnNode(matchedNode, boundaryElevations, duplicateEndpoints))
                {
                    continue;
                }

                try
                {
                    // A failure on one vertex is logged and the loop moves on to the next.
                    featureLine.SetPointElevation(i, 0);
                    cleared++;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    _logger.LogOperation("ResetNonNakedFeatureLineVertexElevations",
                        "Failed to reset feature line vertex elevation for non-naked node",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = lotLine.ObjectId.Handle.Value,
                            ["VertexIndex"] = i,
                            ["Error"] = ex.Message
                        });
                }
            }

            // After any clamp the caller's collection is replaced with a fresh read so later
            // index-based reads see the zeroed Z values; otherwise the original is kept.
            if (cleared > 0)
            {
                var refreshed = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                pointsOnCurve.Dispose();
                pointsOnCurve = refreshed;
            }

            return cleared;
        }

        /// <summary>
        /// Optionally drapes the feature line on the surface, clamps lot-line vertices, copies
        /// vertex Z into nodes by index, then sets ElevationResult from the endpoint check.
        /// </summary>
        private static void SyncElevationFromFeatureLine(
            EdgeWrapperBase lotLine,
            FeatureLine featureLine,
            ObjectId surfaceId,
            bool assignElevationsFromSurface,
            BoundaryElevationIndex boundaryElevations = null)
        {
            bool isLotLine = IsLotLineEdge(lotLine);
            // Only non-lot-line edges are draped on the surface; lot lines keep the elevations
            // already on their vertices.
            if (assignElevationsFromSurface && !isLotLine)
            {
                SurfaceUtils.AssignFeatureLineAtElevation(surfaceId, featureLine, false);
            }

            var pointsOnCurve = featureLine.GetPoints(FeatureLinePointType.AllPoints);

            if (isLotLine)
            {
                // duplicateEndpoints is not passed, so here naked nodes are allowed regardless of
                // duplicate endpoints.
                ResetNonNakedFeatureLineVertexElevations(lotLine, featureLine, ref pointsOnCurve, boundaryElevations);
            }

            // Nodes and vertices are paired by index; with 4 nodes and 6 vertices only the first
            // four vertices are read.
            if (lotLine.Nodes != null && lotLine.Nodes.Count >= 2 && pointsOnCurve != null && pointsOnCurve.Count >= 2)
            {
                for (int i = 0; i < lotLine.Nodes.Count && i < pointsOnCurve.Count; i++)
                {
                    var node = lotLine.Nodes[i];

                    // Lot lines must not pick up real elevations on non-naked or un-declared nodes.
                    if (isLotLine && !IsElevationAllowedOnNode(node, boundaryElevations))
                    {
                        continue;
                    }

                    // Skip overwriting with Z=0 values from the feature line
                    if (Math.Abs(pointsOnCurve[i].Z) > ElevationZeroTolerance)
                    {
                        node.Elevation = pointsOnCurve[i].Z;

                        // Also update OriginalPosition.Z if available
                        if (node.OriginalPosition != null)
                        {
                            node.OriginalPosition.Z = pointsOnCurve[i].Z;
                        }
                    }
                }
            }

            var startNode = lotLine.StartNode;
            var endNode = lotLine.EndNode;

            bool nodeHasValidElevation = startNode != null && startNode.IsNaked;
            bool endNodeHasValidElevation = endNode != null && endNode.IsNaked;

            // True when a naked start node sits on a start vertex at zero Z, or a naked end node
            // on an end vertex at zero Z; a start Z of 0 with a naked start node is enough on its
            // own.
            var elevationZeroOK = Math.Abs(featureLine.StartPoint.Z) <= ElevationZeroTolerance && nodeHasValidElevation
                                  || Math.Abs(featureLine.EndPoint.Z) <= ElevationZeroTolerance && endNodeHasValidElevation;

            // That endpoint condition makes the result Invalid; every other combination, including
            // non-naked endpoints at zero, is Valid.
            lotLine.Attributes.ElevationResult.ActionResultType = elevationZeroOK ? ActionResultType.Invalid : ActionResultType.Valid;
        }

        /// <summary>
        /// A null edge or layer name is not a lot line, and the comparison ignores case.
        /// </summary>
        public static bool IsLotLineEdge(EdgeWrapperBase edge)
        {
            if (edge?.JsonLayerName == null)
            {
                return false;
            }

            return string.Equals(edge.JsonLayerName, LayerManager.LOTLINE_JSON_NAME, StringComparison.OrdinalIgnoreCase);
        }
    }
}
