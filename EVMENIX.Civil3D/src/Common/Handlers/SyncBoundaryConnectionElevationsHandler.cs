/*
 * Syncs the elevations where lot lines meet the boundary edges that the profile selects. For each
 * lot line it finds the plan meeting points from three sources, in order: the profile's extension
 * intersections, lot nodes that lie on a boundary edge, and, only when no node matched, crossings
 * between segments. At each point it samples the boundary elevation. It writes that Z to the
 * boundary's owned derived feature line, to the lot line's feature line and to the lot line's
 * in-memory nodes, then flags the matching ends as valid. All edits share one transaction, which
 * completes only after every lot line is processed. The logged exceptions skip completion, while
 * ending the profiler and the processing always runs.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Utils.CurveUtils;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;

namespace EVMENIX.Civil3D.Common.Handlers;

/// <summary>
/// Syncs lot-line connection-point elevations from the matched fat boundary edge only (pond or wetland).
/// </summary>
public class SyncBoundaryConnectionElevationsHandler : BaseFeatureLineHandler
{
    /// <summary>
    /// Picks the boundary edges and the extension info, names the layer in logs, and decides
    /// whether connections get elevation points or PI points.
    /// </summary>
    private readonly BoundaryLayer3DProfile _profile;

    /// <summary>
    /// The process type is reported as AddPiPoints even when the profile inserts elevation points.
    /// </summary>
    public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.AddPiPoints;

    public SyncBoundaryConnectionElevationsHandler(BlockLotElements blockLotElements, BoundaryLayer3DProfile profile)
        : base(blockLotElements)
    {
        // A null profile falls back to the pond top-of-bank profile.
        _profile = profile ?? BoundaryLayer3DProfile.PondTopOfBank;
    }

    public override void Execute()
    {
        SyncConnectionElevationsAction();
    }

    public override bool CanRun()
    {
        // Runs only when there is at least one lot line and at least one boundary edge; a null
        // collection from either source counts as none.
        bool hasLotLines = _blockLotElements.LotLines?.Item1?.Any() == true;
        var boundaryEdges = _profile.GetEdges(_blockLotElements);
        bool hasBoundaryLines = boundaryEdges?.Any() == true;
        return hasLotLines && hasBoundaryLines;
    }

    private void SyncConnectionElevationsAction()
    {
        // Even on an early exit, OnProcessingEnded is raised so that listeners always see the
        // processing end.
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        // Null and erased edges are dropped here because their objects cannot be opened later in
        // the transaction.
        var lotEdges = _blockLotElements.LotLines?.Item1?.OfType<EdgeWrapperBase>()
            .Where(e => e != null && !e.ObjectId.IsErased)
            .ToList();
        var boundaryEdges = _profile.GetEdges(_blockLotElements)?.OfType<EdgeWrapperBase>()
            .Where(e => e != null && !e.ObjectId.IsErased)
            .ToList();

        // If nothing is left after filtering, processing ends before any transaction is started.
        if (lotEdges == null || lotEdges.Count == 0 || boundaryEdges == null || boundaryEdges.Count == 0)
        {
            OnProcessingEnded();
            return;
        }

        int updatedConnections = 0;
        int elevationSampleFailures = 0;
        // The same global tolerance drives the node comparer and the matching of feature-line
        // vertices in plan.
        double tolerance = DocumentManager.GlobalEqualPointTolerance;
        var comparer = new CustomPoint2dComparer(tolerance);

        OnProcessingStarted($"Syncing {_profile.JsonLayerName} connection elevations", lotEdges.Count, true);

        var profiler = new WorkflowProfiler(
            $"BoundaryConnectionSync_{_profile.JsonLayerName}",
            ProcessType.LineWork3D);
        profiler.RecordCount("Sync.LotLines", lotEdges.Count);
        profiler.RecordCount("Sync.BoundaryLines", boundaryEdges.Count);

        try
        {
            using var tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "SyncConnectionElevationsAction");
            // Helpers open feature lines through this top transaction, so their edits become part
            // of the transaction started just above.
            var tr = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

            // Each edge's Nodes are read once and cached with the edge, and edges with no node
            // list are left out of every later pass.
            var boundarySegments = boundaryEdges
                .Select(be => new { Edge = be, Nodes = be.Nodes })
                .Where(b => b.Nodes != null)
                .ToList();

            // Counts segments as nodes minus one per edge, with a floor of zero; for example,
            // edges with 4 nodes and 1 node give 3 + 0 = 3.
            profiler.RecordCount("Sync.BoundarySegments", boundarySegments.Sum(b => Math.Max(0, b.Nodes.Count - 1)));
            // The five boundary edges with the most nodes are marked for diagnostics only; they do
            // not affect the sync.
            foreach (var segment in boundarySegments.OrderByDescending(x => x.Nodes.Count).Take(5))
            {
                profiler.Mark($"FatBoundary h={segment.Edge.ObjectId.Handle} nodes={segment.Nodes.Count}");
            }

            var sw = new Stopwatch();
            foreach (var lotEdge in lotEdges)
            {
                sw.Restart();
                // The dedup set is scoped to one lot line, so a point found by several passes is
                // synced once per lot line. Another lot line that meets the same point syncs it
                // again.
                var processedPoints = new HashSet<string>();

                // First source: extension intersections from the profile; entries that are invalid
                // or have no intersection edge are skipped.
                var extensions = _profile.GetExtensionInfo(lotEdge);
                if (extensions != null)
                {
                    foreach (var extension in extensions.Where(extension =>
                                 extension.IsValid && extension.ClosestIntersection != null))
                    {
                        var boundaryEdge = extension.ClosestIntersectionEdgeWrapper;
                        if (boundaryEdge == null)
                        {
                            continue;
                        }

                        var xy = extension.ClosestIntersection.Node2D;
                        if (TrySyncConnectionPoint(lotEdge, boundaryEdge, xy, tr, comparer, tolerance, processedPoints,
                                ref elevationSampleFailures))
                        {
                            updatedConnections++;
                        }
                    }
                }

                // Second source: each lot node whose plan position lies on a boundary edge, tried
                // against every boundary it sits on.
                var nodes = lotEdge.Nodes;
                if (nodes != null)
                {
                    int sharedNodeMatches = 0;
                    var sharedNodes = nodes.Where(node => node?.Node2D != null);
                    foreach (var node in sharedNodes)
                    {
                        foreach (var boundary in boundarySegments.Where(b =>
                                     BoundaryElevationSampler.IsPointOnEdgeInPlan(b.Edge, node.Node2D, BoundaryElevationSampler.OnEdgePlanTolerance)))
                        {
                            sharedNodeMatches++;
                            if (TrySyncConnectionPoint(lotEdge, boundary.Edge, node.Node2D, tr, comparer, tolerance,
                                    processedPoints, ref elevationSampleFailures))
                            {
                                updatedConnections++;
                            }
                        }
                    }

                    // Fallback used only when no node landed on a boundary: every lot segment is
                    // tested against every boundary segment. The cost grows with the product of
                    // their counts.
                    if (sharedNodeMatches == 0)
                    {
                        for (int n = 0; n < nodes.Count - 1; n++)
                        {
                            var p1 = nodes[n].OriginalPosition;
                            var p2 = nodes[n + 1].OriginalPosition;
                            foreach (var boundary in boundarySegments)
                            {
                                var bNodes = boundary.Nodes;
                                for (int b = 0; b < bNodes.Count - 1; b++)
                                {
                                    var b1 = bNodes[b].OriginalPosition;
                                    var b2 = bNodes[b + 1].OriginalPosition;
                                    if (!TrySegment2dIntersect(p1.X, p1.Y, p2.X, p2.Y, b1.X, b1.Y, b2.X, b2.Y, out var t,
                                            out var ix, out var iy))
                                    {
                                        continue;
                                    }

                                    // Hits at a lot segment's ends are skipped; on a segment 100
                                    // long, a hit within 0.0001 of either end is ignored.
                                    if (t < 1e-6 || t > 1 - 1e-6)
                                    {
                                        continue;
                                    }

                                    var xy = new Point2dWrapper { X = ix, Y = iy };
                                    if (TrySyncConnectionPoint(lotEdge, boundary.Edge, xy, tr, comparer, tolerance,
                                            processedPoints, ref elevationSampleFailures))
                                    {
                                        updatedConnections++;
                                    }
                                }
                            }
                        }
                    }

                    // Timing is only stopped and reported inside this block, so lot lines with no
                    // node list are never marked as slow.
                    sw.Stop();
                    // A lot line that takes 500 ms or more is marked in the profiler with its
                    // handle.
                    if (sw.ElapsedMilliseconds >= 500)
                    {
                        profiler.Mark($"SLOW lot h={lotEdge.ObjectId.Handle} elapsed={sw.ElapsedMilliseconds}ms");
                    }
                }
            }

            // Reached only when every lot line finished; a caught exception skips this, so the
            // edits are not completed.
            tx.Complete();

            // ConnectionsSynced counts the points whose boundary elevation was sampled. It counts
            // them even when a feature-line write was skipped.
            _logger.LogOperation("SyncBoundaryConnectionElevations.Complete",
                "Boundary connection elevation sync finished",
                new Dictionary<string, object>
                {
                    { "JsonLayerName", _profile.JsonLayerName },
                    { "ConnectionsSynced", updatedConnections }
                });
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            _logger.LogError("SyncBoundaryConnectionElevations.Error",
                "Failed to sync boundary connection elevations", ex);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError("SyncBoundaryConnectionElevations.Error",
                "Failed to sync boundary connection elevations", ex);
        }
        catch (ArgumentException ex)
        {
            _logger.LogError("SyncBoundaryConnectionElevations.Error",
                "Failed to sync boundary connection elevations", ex);
        }
        finally
        {
            // Runs after success, after a logged error and after any other exception, so the
            // profiler is disposed and the end event always fires.
            profiler?.Dispose();
            OnProcessingEnded();
        }
    }

    /// <summary>
    /// Rounds the point to 4 decimals for the dedup key; for example, (10.00004, 5) and (10.00001,
    /// 5) both become "10.0000,5.0000". The key is added before sampling, so a point whose sample
    /// failed is not retried for this lot line. Returns true once the elevation is sampled and the
    /// writes run; feature-line insert failures are logged inside the apply methods rather than
    /// returned.
    /// </summary>
    private bool TrySyncConnectionPoint(
        EdgeWrapperBase lotEdge,
        EdgeWrapperBase boundaryEdge,
        Point2dWrapper xy,
        Transaction tr,
        CustomPoint2dComparer comparer,
        double tolerance,
        HashSet<string> processedPoints,
        ref int elevationSampleFailures)
    {
        string pointKey = $"{xy.X:F4},{xy.Y:F4}";
        if (!processedPoints.Add(pointKey))
        {
            return false;
        }

        if (!BoundaryElevationSampler.TrySampleElevationAtXY(boundaryEdge, xy, tr, out double z))
        {
            elevationSampleFailures++;
            return false;
        }

        // The target keeps the queried plan XY and takes the Z sampled from the boundary edge.
        var targetPoint = new Point3d(xy.X, xy.Y, z);
        bool useElevationPoints = _profile.UsesElevationPointsAtConnections;

        ApplyElevationToBoundaryFeatureLine(boundaryEdge, targetPoint, tr, comparer, tolerance, useElevationPoints);
        ApplyElevationToLotLineFeatureLine(lotEdge, targetPoint, tr, comparer, tolerance, useElevationPoints);
        UpdateLotLineNodeElevation(lotEdge, xy, z, comparer);
        MarkNodeElevationValid(lotEdge, xy);
        return true;
    }

    /// <summary>
    /// Writes only to a derived feature line that the boundary edge owns. It first tries to set or
    /// insert at a matching spot, then tries a plain insert. Insert errors of the two caught types
    /// are logged and do not stop the sync.
    /// </summary>
    private static void ApplyElevationToBoundaryFeatureLine(
        EdgeWrapperBase boundaryEdge,
        Point3d targetPoint,
        Transaction tr,
        CustomPoint2dComparer comparer,
        double tolerance,
        bool useElevationPoints)
    {
        FeatureLine? boundaryFeatureLine = ResolveOwnedDerivedFeatureLine(boundaryEdge, tr);
        if (boundaryFeatureLine == null)
        {
            return;
        }

        // Reopened for write because the resolver opened it for read.
        var fl = tr.GetObject(boundaryFeatureLine.ObjectId, OpenMode.ForWrite) as FeatureLine;
        if (fl == null)
        {
            return;
        }

        // When an existing vertex or an on-curve insert handled the point, no second insert is
        // attempted.
        if (TrySetElevationAtPoint(fl, targetPoint, tolerance, useElevationPoints))
        {
            return;
        }

        try
        {
            TryInsertConnectionPoint(fl, targetPoint, tolerance, useElevationPoints);
        }
        catch (ArgumentException ex)
        {
            LogInsertConnectionPointSkipped(fl,
                "SyncBoundaryConnectionElevations.ApplyBoundaryElevationSkipped",
                useElevationPoints
                    ? "Could not insert elevation point on boundary feature line."
                    : "Could not insert PI point on boundary feature line.",
                targetPoint,
                ex);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            LogInsertConnectionPointSkipped(fl,
                "SyncBoundaryConnectionElevations.ApplyBoundaryElevationSkipped",
                useElevationPoints
                    ? "Could not insert elevation point on boundary feature line."
                    : "Could not insert PI point on boundary feature line.",
                targetPoint,
                ex);
        }
    }

    /// <summary>
    /// Uses the lot edge's own feature-line id with no ownership check. A missing or invalid id, or
    /// an object that is not a feature line, silently skips the write.
    /// </summary>
    private static void ApplyElevationToLotLineFeatureLine(
        EdgeWrapperBase lotEdge,
        Point3d targetPoint,
        Transaction tr,
        CustomPoint2dComparer comparer,
        double tolerance,
        bool useElevationPoints)
    {
        if (!lotEdge.FeatureLineObjectId.HasValue || !lotEdge.FeatureLineObjectId.Value.IsValid)
        {
            return;
        }

        var featureLine = tr.GetObject(lotEdge.FeatureLineObjectId.Value, OpenMode.ForWrite) as FeatureLine;
        if (featureLine == null)
        {
            return;
        }

        if (TrySetElevationAtPoint(featureLine, targetPoint, tolerance, useElevationPoints))
        {
            return;
        }

        try
        {
            TryInsertConnectionPoint(featureLine, targetPoint, tolerance, useElevationPoints);
        }
        catch (ArgumentException ex)
        {
            LogInsertConnectionPointSkipped(featureLine,
                "SyncBoundaryConnectionElevations.ApplyLotElevationSkipped",
                useElevationPoints
                    ? "Could not insert elevation point on lot feature line."
                    : "Could not insert PI point on lot feature line.",
                targetPoint,
                ex);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            LogInsertConnectionPointSkipped(featureLine,
                "SyncBoundaryConnectionElevations.ApplyLotElevationSkipped",
                useElevationPoints
                    ? "Could not insert elevation point on lot feature line."
                    : "Could not insert PI point on lot feature line.",
                targetPoint,
                ex);
        }
    }

    /// <summary>
    /// Gathers the feature line's handle and its gap to the point as best-effort context. If a
    /// lookup throws, the handle stays "unknown" and the gap stays NaN. The handle is read first,
    /// so it survives a failure in the distance query.
    /// </summary>
    private static void LogInsertConnectionPointSkipped(
        FeatureLine featureLine,
        string operationTitle,
        string description,
        Point3d targetPoint,
        System.Exception ex)
    {
        string handle = "unknown";
        double distanceToFeatureLine = double.NaN;
        try
        {
            handle = featureLine.ObjectId.Handle.ToString();
            distanceToFeatureLine = featureLine.GetClosestPointTo(targetPoint, false).DistanceTo(targetPoint);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // Logging context is best-effort.
        }

        GradingFeatureLinesLogger.Instance.LogError(
            operationTitle,
            description,
            ex,
            new Dictionary<string, object>
            {
                { "FeatureLineHandle", handle },
                { "GapToFeatureLine", distanceToFeatureLine },
                { "PointX", targetPoint.X },
                { "PointY", targetPoint.Y },
                { "PointZ", targetPoint.Z }
            });
    }

    /// <summary>
    /// Returns null when the edge has no feature-line id, when the id is invalid or erased, or when
    /// it equals the edge's own id. It also returns null when the feature line's description does
    /// not match ownership for this edge's handle.
    /// </summary>
    private static FeatureLine? ResolveOwnedDerivedFeatureLine(EdgeWrapperBase boundaryEdge, Transaction tr)
    {
        if (!boundaryEdge.FeatureLineObjectId.HasValue)
        {
            return null;
        }

        var flId = boundaryEdge.FeatureLineObjectId.Value;
        if (!flId.IsValid || flId.IsErased || flId == boundaryEdge.ObjectId)
        {
            return null;
        }

        var fl = tr.GetObject(flId, OpenMode.ForRead) as FeatureLine;
        if (fl == null ||
            !DerivedBoundaryOwnership.Matches(fl.Description, boundaryEdge.ObjectId.Handle.ToString()))
        {
            return null;
        }

        return fl;
    }

    /// <summary>
    /// Keeps a two-entry elevation result list, where entry 0 is the start and entry 1 is the end.
    /// A missing or shorter list is replaced by two fresh entries. An end counts as matched within
    /// 0.001 in plan, independent of the global tolerance. The overall result becomes Valid only
    /// when both ends are Valid, so a lot line that touches a boundary at one end only does not
    /// change the overall result.
    /// </summary>
    private static void MarkNodeElevationValid(EdgeWrapperBase lotEdge, Point2dWrapper xy)
    {
        if (lotEdge.Attributes?.ElevationResult == null)
        {
            return;
        }

        var results = lotEdge.Attributes.ElevationResult.Value as List<EdgeElevation>;
        if (results == null || results.Count < 2)
        {
            results = new List<EdgeElevation> { new(), new() };
            lotEdge.Attributes.ElevationResult.Value = results;
        }

        bool startMatch = IsApproxEqual2d(lotEdge.StartNode?.Node2D, xy, 0.001);
        bool endMatch = IsApproxEqual2d(lotEdge.EndNode?.Node2D, xy, 0.001);
        if (startMatch)
        {
            results[0].ActionResultType = ActionResultType.Valid;
        }

        if (endMatch)
        {
            results[1].ActionResultType = ActionResultType.Valid;
        }

        if (results[0].ActionResultType == ActionResultType.Valid &&
            results[1].ActionResultType == ActionResultType.Valid)
        {
            lotEdge.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
        }
    }

    /// <summary>
    /// Compares squared distances to avoid a square root; with tol 0.001, the points match when dx²
    /// + dy² ≤ 0.000001.
    /// </summary>
    private static bool IsApproxEqual2d(Point2dWrapper? a, Point2dWrapper? b, double tol)
    {
        if (a == null || b == null)
        {
            return false;
        }

        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return (dx * dx + dy * dy) <= tol * tol;
    }

    /// <summary>
    /// Solves A + t(B−A) = C + u(D−C), where denom is the 2D cross product of the two directions.
    /// For A(0,0), B(10,0), C(5,−5), D(5,5): denom is 100, t and u are both 0.5, and the hit is
    /// (5,0). Parallel or collinear segments give a near-zero denom and report no hit, even when
    /// they overlap.
    /// </summary>
    private static bool TrySegment2dIntersect(
        double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy,
        out double t, out double ix, out double iy)
    {
        t = 0;
        ix = iy = 0;
        double abx = bx - ax;
        double aby = by - ay;
        double cdx = dx - cx;
        double cdy = dy - cy;
        double denom = abx * cdy - aby * cdx;
        if (Math.Abs(denom) < 1e-12)
        {
            return false;
        }

        double acx = cx - ax;
        double acy = cy - ay;
        t = (acx * cdy - acy * cdx) / denom;
        double u = (acx * aby - acy * abx) / denom;
        // Both parameters are checked inclusively, so touching endpoints count as hits here; the
        // caller filters them.
        if (t < 0 || t > 1 || u < 0 || u > 1)
        {
            return false;
        }

        ix = ax + t * abx;
        iy = ay + t * aby;
        return true;
    }

    /// <summary>
    /// If a vertex lies within tolerance of the target in plan, the first such vertex by index gets
    /// the target Z. Otherwise, if Checker reports an on-curve point within tolerance, a connection
    /// point is inserted there. An insert failure returns false, so the caller makes one more plain
    /// insert attempt.
    /// </summary>
    private static bool TrySetElevationAtPoint(
        FeatureLine featureLine,
        Point3d targetPoint,
        double tolerance,
        bool useElevationPoints)
    {
        using var featureLinePoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
        for (int i = 0; i < featureLinePoints.Count; i++)
        {
            var p = featureLinePoints[i];
            var p2 = new Point2d(p.X, p.Y);
            var target2d = new Point2d(targetPoint.X, targetPoint.Y);
            if (p2.GetDistanceTo(target2d) <= tolerance)
            {
                featureLine.SetPointElevation(i, targetPoint.Z);
                return true;
            }
        }

        var pointOnCurve = Checker.IsPointOnCurve(featureLine, targetPoint, false, tolerance);
        if (pointOnCurve.HasValue)
        {
            var p = pointOnCurve.Value.Item1;
            var p2 = new Point2d(p.X, p.Y);
            var target2d = new Point2d(targetPoint.X, targetPoint.Y);
            if (p2.GetDistanceTo(target2d) <= tolerance)
            {
                try
                {
                    TryInsertConnectionPoint(
                        featureLine,
                        new Point3d(targetPoint.X, targetPoint.Y, targetPoint.Z),
                        tolerance,
                        useElevationPoints);
                    return true;
                }
                catch (ArgumentException)
                {
                    return false;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    return false;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// In elevation-point mode, it first locates the target on the curve and throws
    /// ArgumentException if it cannot. It then inserts an elevation point at the on-curve XY with
    /// the target Z. In PI mode it inserts the target directly as a PI point. In both modes, an
    /// "already a PI point" error switches to setting the existing vertex's elevation, and the
    /// error is rethrown if no vertex lies within tolerance.
    /// </summary>
    private static void TryInsertConnectionPoint(
        FeatureLine featureLine,
        Point3d targetPoint,
        double tolerance,
        bool useElevationPoints)
    {
        if (useElevationPoints)
        {
            var pointOnCurve = Checker.IsPointOnCurve(featureLine, targetPoint, false, tolerance);
            var closestPoint = new Point3d();
            if (pointOnCurve == null)
            {
                try
                {
                    // Projecting along the Z axis makes the distance a plan distance; the fallback
                    // accepts a closest point only within a fixed 0.001.
                    closestPoint = featureLine.GetClosestPointTo(targetPoint, Vector3d.ZAxis, false);
                    var dx = closestPoint.X - targetPoint.X;
                    var dy = closestPoint.Y - targetPoint.Y;
                    var dist = Math.Sqrt(dx * dx + dy * dy);
                    if (dist <= 0.001)
                    {
                        pointOnCurve = (closestPoint, dist);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Leave as not found.
                }
            }

            if (pointOnCurve == null)
            {
                // The ArgumentException is caught by the apply methods and logged as a skipped
                // insert.
                throw new ArgumentException("Connection point is not on the feature line curve.");
            }

            closestPoint = pointOnCurve.Value.Item1;
            try
            {
                featureLine.InsertElevationPoint(new Point3d(closestPoint.X, closestPoint.Y, targetPoint.Z));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) when (
                ex.Message is not null &&
                ex.Message.IndexOf("already a PI point", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Inserting Z is impossible when a PI already exists at this (X,Y); set the existing point's elevation instead.
                if (!TrySetElevationAtExistingPoint(featureLine, targetPoint, tolerance))
                {
                    throw;
                }
            }

            return;
        }

        try
        {
            featureLine.InsertPIPoint(targetPoint);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex) when (
            ex.Message is not null &&
            ex.Message.IndexOf("already a PI point", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            if (!TrySetElevationAtExistingPoint(featureLine, targetPoint, tolerance))
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Same vertex scan as the first step of TrySetElevationAtPoint, with no insert fallback;
    /// returns false when no vertex lies within tolerance in plan.
    /// </summary>
    private static bool TrySetElevationAtExistingPoint(FeatureLine featureLine, Point3d targetPoint, double tolerance)
    {
        using var featureLinePoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
        for (int i = 0; i < featureLinePoints.Count; i++)
        {
            var p = featureLinePoints[i];
            var p2 = new Point2d(p.X, p.Y);
            var target2d = new Point2d(targetPoint.X, targetPoint.Y);
            if (p2.GetDistanceTo(target2d) <= tolerance)
            {
                featureLine.SetPointElevation(i, targetPoint.Z);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets both Elevation and OriginalPosition.Z on every node that the comparer matches.
    /// OriginalPosition is also what the segment-intersection pass reads. Start and end nodes are
    /// checked on their own as well. The new elevations are then pushed to the lot line's
    /// sub-edges.
    /// </summary>
    private static void UpdateLotLineNodeElevation(
        EdgeWrapperBase lotEdge,
        Point2dWrapper xy,
        double elevation,
        CustomPoint2dComparer comparer)
    {
        if (lotEdge.Nodes == null)
        {
            return;
        }

        var matchingNodes = lotEdge.Nodes.Where(node =>
            node?.Node2D != null && comparer.Equals(node.Node2D, xy));

        foreach (var node in matchingNodes)
        {
            node.Elevation = elevation;
            node.OriginalPosition.Z = elevation;
        }

        if (lotEdge.StartNode?.Node2D != null && comparer.Equals(lotEdge.StartNode.Node2D, xy))
        {
            lotEdge.StartNode.Elevation = elevation;
            lotEdge.StartNode.OriginalPosition.Z = elevation;
        }

        if (lotEdge.EndNode?.Node2D != null && comparer.Equals(lotEdge.EndNode.Node2D, xy))
        {
            lotEdge.EndNode.Elevation = elevation;
            lotEdge.EndNode.OriginalPosition.Z = elevation;
        }

        PropertyLineRemediationService.PropagateElevationsToSubEdges(lotEdge);
    }
}
