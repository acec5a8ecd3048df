/*
 * Turns the extension candidates already stored on each lot line into final per-end results and,
 * outside 2D mode, into elevations. Execute filters the usable lot lines and opens one
 * transaction. For each naked end it calls SelectNearestExtension to pick a target. In 3D it then
 * calls TryGetElevationAtExtension, which tries the reached line's nodes, then its feature line,
 * then the surface, and ApplyEndElevation writes the height it finds. IndexRoadEdges is built once
 * per run and decides which reached targets get a split request. Split requests go into a static
 * list guarded by one lock, shared by every instance, which keeps growing until
 * ClearPendingRoadElementSplits or RemovePendingRoadElementSplits drops entries.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// The last extension step. For each end of every lot line it takes the nearest valid
    /// extension that CollectExtensionDataHandler stored on the edge and records it as the edge's
    /// extension result (one entry per end). In 3D work a naked end then gets its elevation at
    /// the extension point: from the road line it reaches (whose node elevations the curb, RW and
    /// EOP collection gave it), else from the road surface. The elevation is written to the node,
    /// to the lot line's feature line vertex at that end and to the edge's elevation result; where
    /// the extension meets a road edge (RW, sidewalk, curb, EOP) a split of that road edge is
    /// queued, applied later by CheckExtensionsElevationsGradingCommand.ApplyPendingRoadElementSplits.
    /// The lot line geometry itself is not changed.
    /// </summary>
    public class ExtendAndGetElevationHandler : BaseExtensionHandler, IExtendAndGetElevationHandler
    {
        private const string ExtendProcessMessage = "Extending naked nodes and reading elevations";

        /// <summary>
        /// Road edge splits queued by every run since the last clear; shared by all instances so
        /// the work can apply them after its corridors are synced.
        /// </summary>
        private static readonly List<RoadElementSplitRequest> _pendingRoadElementSplits = new List<RoadElementSplitRequest>();
        /// <summary>
        /// One lock object serializes every add, clear, snapshot and removal on the shared queue,
        /// because a List&lt;T&gt; can't take concurrent changes on its own.
        /// </summary>
        private static readonly object _pendingLock = new object();

        /// <summary>
        /// Starts at double.MaxValue, so no candidate is rejected for its average extension until a
        /// caller sets a lower limit; SelectNearestExtension skips any candidate whose
        /// AverageExtension exceeds this value.
        /// </summary>
        private double _extensionAverageLimit = double.MaxValue;

        public ExtendAndGetElevationHandler(
            BlockLotElements blockLotElements,
            SurfaceElements projectionElements = null,
            bool is2D = false)
            : base(blockLotElements, projectionElements)
        {
            // Is2D selects the candidate layer order in SelectNearestExtension and decides whether
            // elevations and road splits are produced at all.
            Is2D = is2D;
        }

        /// <inheritdoc />
        public double ExtensionAverageLimit
        {
            get => _extensionAverageLimit;
            set => _extensionAverageLimit = value;
        }

        /// <inheritdoc />
        public bool Is2D { get; set; }

        /// <summary>
        /// Drops every queued road edge split; each run starts from an empty queue.
        /// </summary>
        public static void ClearPendingRoadElementSplits()
        {
            lock (_pendingLock)
            {
                _pendingRoadElementSplits.Clear();
            }
        }

        /// <summary>
        /// A snapshot of the queued road edge splits.
        /// </summary>
        public static IReadOnlyList<RoadElementSplitRequest> GetPendingRoadElementSplits()
        {
            lock (_pendingLock)
            {
                // ToList copies the queue while the lock is held, so callers can enumerate the
                // snapshot while later runs keep adding to the live list.
                return _pendingRoadElementSplits.ToList();
            }
        }

        /// <summary>
        /// Removes the given requests (by reference) from the queue, typically the ones a split
        /// pass applied.
        /// </summary>
        public static void RemovePendingRoadElementSplits(IReadOnlyList<RoadElementSplitRequest> requests)
        {
            if (requests == null || requests.Count == 0)
                return;

            lock (_pendingLock)
            {
                // Null entries are dropped before the set is built, and the set makes each
                // membership test constant time, so RemoveAll stays linear in the queue length.
                var toRemove = new HashSet<RoadElementSplitRequest>(requests.Where(r => r != null));
                _pendingRoadElementSplits.RemoveAll(toRemove.Contains);
            }
        }

        /// <summary>
        /// A null at any step of the chain, or an empty collection, yields false.
        /// </summary>
        public override bool CanRun() =>
            _blockLotElements?.LotLines?.Item1 is { } lotLines && lotLines.Any();

        public override void Execute()
        {
            // Even the early exit raises OnProcessingEnded, so the end event fires on every path
            // out of Execute.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            // Invalid, erased and fully enclosed lot lines are left out, so both the progress
            // total and the loop see only edges that can be extended.
            var lotLines = _blockLotElements.LotLines.Value.Item1
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge.IsValid && !edge.ObjectId.IsErased && !edge.FullyEnclosed)
                .ToList();

            OnProcessingStarted(ExtendProcessMessage, lotLines.Count, cancelAndFinish: true);
            _lastProgressUpdate = DateTime.Now;

            // In 3D the first surface among the projection roads with a non-null id becomes the
            // last elevation fallback. In 2D, or when no such surface exists, surface stays null
            // and that fallback is skipped.
            var surface = Is2D ? null : _projectionElements?.Roads.Item1?
                .OfType<SurfaceWrapper>()
                .FirstOrDefault(s => s != null && !s.ObjectId.IsNull);
            // The road edge index is used only for split requests, which only 3D produces, so 2D
            // gets an empty map.
            var roadEdgeProfiles = Is2D ? new Dictionary<string, RoadLayer3DProfile>() : IndexRoadEdges(_blockLotElements);

            // These counters accumulate across all lot lines and are reported once in the finally
            // block.
            int extendedEnds = 0;
            int elevatedEnds = 0;
            int failedEnds = 0;
            int queuedSplits = 0;

            try
            {
                // All lot lines share this one transaction; TryGetElevationAtExtension finds it
                // again as the database's top transaction to read road feature lines.
                using var tx = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument,
                    "ExtendAndGetElevation");

                for (int i = 0; i < lotLines.Count; i++)
                {
                    if (_cancel)
                    {
                        // Cancelling completes the transaction, the same call made after a full
                        // pass, so ends already handled are treated like a finished run; the
                        // finally block still logs and ends processing.
                        tx.Complete();
                        return;
                    }

                    var lotLine = lotLines[i];
                    // Progress is reported on every 15th lot line and on the last one; with 40 lot
                    // lines, i is 0, 15, 30 and 39, shown as 1, 16, 31 and 40.
                    if (i % 15 == 0 || i == lotLines.Count - 1)
                    {
                        UpdateProgressWithThrottling($"Extending lot line {i + 1}/{lotLines.Count}");
                    }

                    try
                    {
                        // Index 0 belongs to the start node and index 1 to the end node; an end
                        // that is not naked keeps its default entry.
                        var extensionResults = new List<EdgeExtension> { new EdgeExtension(), new EdgeExtension() };
                        // An elevation result list stored by an earlier pass is reused and edited
                        // in place, so an end that is not naked keeps its earlier value.
                        var elevationResults = lotLine.Attributes.ElevationResult.Value as List<EdgeElevation>
                            ?? new List<EdgeElevation> { new EdgeElevation(), new EdgeElevation() };
                        // Set when any naked end finds no extension; it makes the whole
                        // ExtendResult invalid even if the other end succeeded.
                        bool anyInvalid = false;

                        for (int end = 0; end < 2; end++)
                        {
                            var node = end == 0 ? lotLine.StartNode : lotLine.EndNode;
                            // A missing node is skipped in the same way as one that is not naked.
                            if (node == null || !node.IsNaked)
                                continue;

                            var (layerName, extension) = SelectNearestExtension(lotLine, end);
                            if (extension == null)
                            {
                                // NaN marks that no distance exists; the end counts as failed, and
                                // no elevation is attempted for it.
                                extensionResults[end] = new EdgeExtension(null, double.NaN, null, ActionResultType.Invalid)
                                {
                                    Error = "No extension target within the extension limit"
                                };
                                anyInvalid = true;
                                failedEnds++;
                                continue;
                            }

                            // The target is named by the wrapper's handle when the extension
                            // reached a wrapped edge, and by the raw object id's handle otherwise.
                            var targetHandle = extension.ClosestIntersectionEdgeWrapper?.HandleId
                                ?? extension.ClosestIntersectionObjectId.Handle.ToString();
                            extensionResults[end] = new EdgeExtension(layerName, extension.ClosestDistance, targetHandle, ActionResultType.Valid);
                            extendedEnds++;

                            // In 2D the extension is recorded, but no elevation or split is
                            // produced.
                            if (Is2D)
                                continue;

                            var point = extension.ClosestIntersection?.OriginalPosition;
                            if (point != null && TryGetElevationAtExtension(extension, point, node, surface, out double elevation))
                            {
                                // The node, its position and the lot line's feature line vertex
                                // all receive the same elevation before the result is stored.
                                ApplyEndElevation(lotLine, node, elevation, tx.Transaction);
                                // Distance carries the elevation here, not a length.
                                elevationResults[end] = new EdgeElevation
                                {
                                    Name = layerName,
                                    Distance = elevation,
                                    HandleId = targetHandle,
                                    ActionResultType = ActionResultType.Valid
                                };
                                elevatedEnds++;

                                // A split is queued only when the reached edge is one of the
                                // indexed road layers, so a hit on a property line or basin gets
                                // an elevation but no split.
                                if (extension.ClosestIntersectionEdgeWrapper != null
                                    && roadEdgeProfiles.TryGetValue(extension.ClosestIntersectionEdgeWrapper.HandleId, out var roadProfile))
                                {
                                    // The split point keeps the extension's plan position with the
                                    // resolved elevation as Z, and it records which lot line and
                                    // which end produced it.
                                    QueueRoadElementSplit(new RoadElementSplitRequest
                                    {
                                        RoadEdgeHandleId = extension.ClosestIntersectionEdgeWrapper.HandleId,
                                        LayerName = roadProfile.LayerName,
                                        IntersectionPoint = new Point3dWrapper(point.X, point.Y, elevation),
                                        LotLineHandleId = lotLine.HandleId,
                                        LotLineEndpointIndex = end,
                                        LotLineElevation = elevation
                                    });
                                    queuedSplits++;
                                }
                            }
                            else
                            {
                                // The extension itself stays valid; only this end's elevation
                                // result is marked invalid, and failedEnds is not incremented.
                                elevationResults[end] = new EdgeElevation
                                {
                                    Name = layerName,
                                    HandleId = targetHandle,
                                    ActionResultType = ActionResultType.Invalid,
                                    Error = "No elevation found at the extension point"
                                };
                            }
                        }

                        // Both result entries are replaced on every run, so an extension from an
                        // earlier pass never survives on an end.
                        lotLine.Attributes.ExtendResult.Value = extensionResults;
                        lotLine.Attributes.ExtendResult.HandleId = lotLine.HandleId;
                        lotLine.Attributes.ExtendResult.ActionResultType = anyInvalid ? ActionResultType.Invalid : ActionResultType.Valid;
                        lotLine.Attributes.SyncProcessResult(ProcessType.Extensions);

                        // In 2D the stored elevation results are left untouched.
                        if (!Is2D)
                        {
                            lotLine.Attributes.ElevationResult.Value = elevationResults;
                            lotLine.Attributes.SyncProcessResult(ProcessType.Elevations);
                        }
                    }
                    catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception or InvalidOperationException or ArgumentException)
                    {
                        // Only AutoCAD, invalid-operation and argument failures are caught per lot
                        // line and mark its ExtendResult invalid; any other exception ends the
                        // whole pass through the finally block.
                        _logger.LogError("ExtendAndGetElevation.Edge", "Failed to extend lot line " + lotLine.HandleId, ex);
                        lotLine.Attributes.ExtendResult.Error = ex.Message;
                        lotLine.Attributes.ExtendResult.ActionResultType = ActionResultType.Invalid;
                    }
                }

                tx.Complete();
            }
            finally
            {
                // Runs on success, cancel and failure alike, so the logged counters cover exactly
                // the ends handled up to that point.
                _logger.LogOperation("ExtendAndGetElevation.Complete", "Naked node extension completed",
                    new Dictionary<string, object>
                    {
                        ["Pass"] = Is2D ? "2D" : "3D",
                        ["LotLines"] = lotLines.Count,
                        ["ExtendedEnds"] = extendedEnds,
                        ["ElevatedEnds"] = elevatedEnds,
                        ["FailedEnds"] = failedEnds,
                        ["QueuedRoadSplits"] = queuedSplits
                    });
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// The valid extension of the given end with the shortest extension distance; on equal
        /// distances the layer listed first wins (3D starts from the edge of pavement, 2D from the
        /// road center line, as the collection does).
        /// </summary>
        private (string LayerName, ExtensionInfo Extension) SelectNearestExtension(EdgeWrapperBase lotLine, int end)
        {
            // Each entry pairs a layer name with the edge's per-layer extension list, and the
            // array order matters only as the tie-break in the loop below.
            var candidates = Is2D
                ? new (string, List<ExtensionInfo>)[]
                {
                    (LayerManager.ROAD_CENTER_LINE_JSON_NAME, lotLine.CLExtensionInfo),
                    (LayerManager.RIGHT_OF_WAY_JSON_NAME, lotLine.RightOfWaysExtensionInfo),
                    (LayerManager.PROPERTY_LINE_JSON_NAME, lotLine.PropertyLineExtensionInfo),
                    (LayerManager.POND_TOP_OF_BANK_JSON_NAME, lotLine.PondTopOfBankExtensionInfo),
                    (LayerManager.LIMIT_OF_GRADE_JSON_NAME, lotLine.LimitOfGradeExtensionInfo),
                    (LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, lotLine.LimitOfExclusionExtensionInfo),
                    (LayerManager.BASIN_JSON_NAME, lotLine.BasinExtensionInfo)
                }
                : new (string, List<ExtensionInfo>)[]
                {
                    (LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, lotLine.EdgeOfPavementExtensionInfo),
                    (LayerManager.CURB_JSON_NAME, lotLine.CurbExtensionInfo),
                    (LayerManager.SIDEWALK_JSON_NAME, lotLine.SidewalkExtensionInfo),
                    (LayerManager.RIGHT_OF_WAY_JSON_NAME, lotLine.RightOfWaysExtensionInfo),
                    (LayerManager.PROPERTY_LINE_JSON_NAME, lotLine.PropertyLineExtensionInfo),
                    (LayerManager.POND_TOP_OF_BANK_JSON_NAME, lotLine.PondTopOfBankExtensionInfo),
                    (LayerManager.LIMIT_OF_GRADE_JSON_NAME, lotLine.LimitOfGradeExtensionInfo),
                    (LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, lotLine.LimitOfExclusionExtensionInfo),
                    (LayerManager.BASIN_JSON_NAME, lotLine.BasinExtensionInfo),
                    (LayerManager.ROAD_CENTER_LINE_JSON_NAME, lotLine.CLExtensionInfo)
                };

            string bestLayer = null;
            ExtensionInfo best = null;
            foreach (var (layerName, infos) in candidates)
            {
                // Each list holds one entry per end, so a list shorter than end + 1 means that end
                // has no candidate on that layer.
                var info = infos != null && infos.Count > end ? infos[end] : null;
                if (info == null || !info.IsValid || info.ClosestIntersection == null)
                    continue;
                // For example, with a limit of 10, a candidate whose AverageExtension is 12 is
                // skipped even when it is the closest one.
                if (info.AverageExtension > _extensionAverageLimit)
                    continue;
                // A strict less-than keeps the earlier layer on a tie; for example, an edge of
                // pavement hit at 3.0 beats a curb hit at 3.0 in 3D.
                if (best == null || info.ClosestDistance < best.ClosestDistance)
                {
                    best = info;
                    bestLayer = layerName;
                }
            }

            // When no candidate passes the filters, both the layer name and the extension are
            // null.
            return (bestLayer, best);
        }

        /// <summary>
        /// The elevation at the extension point: first from the reached line's own elevations
        /// (its nodes, else its Civil 3D feature line), then from the road surface.
        /// </summary>
        private static bool TryGetElevationAtExtension(
            ExtensionInfo extension,
            Point3dWrapper point,
            NodeWrapper node,
            SurfaceWrapper surface,
            out double elevation)
        {
            // The out parameter must be assigned on every path, including the early returns.
            elevation = 0;
            var target = extension.ClosestIntersectionEdgeWrapper;
            // Interpolation needs at least two nodes, and an interpolated value that the policy
            // treats as unresolved falls through to the next source instead of being returned.
            if (target?.Nodes != null && target.Nodes.Count >= 2
                && BoundaryElevationSampler.TryInterpolateZFromNodes(target.Nodes, point.X, point.Y, out elevation)
                && ElevationResolutionPolicy.HasResolvedElevation(elevation))
            {
                return true;
            }

            // The top transaction is the one Execute opened; without a document or a transaction,
            // the feature line step is skipped.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (target != null && target.FeatureLineObjectId.HasValue && transaction != null)
            {
                try
                {
                    var featureLine = FeatureLineUtils.GetFeatureLineForRead(transaction, target.FeatureLineObjectId.Value);
                    if (featureLine != null
                        && BoundaryElevationSampler.TrySampleFromCivilFeatureLine(featureLine, point.X, point.Y, featureLine.Closed, out elevation)
                        && ElevationResolutionPolicy.HasResolvedElevation(elevation))
                    {
                        return true;
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // An unreadable feature line falls through to the surface.
                }
            }

            if (surface != null)
            {
                // The node's surface query samples at the extension point, not at the node's own
                // position.
                var (isValid, _) = node.TryGetElevationAtSurface(surface.ObjectId, point, out elevation);
                if (isValid && ElevationResolutionPolicy.HasResolvedElevation(elevation))
                    return true;
            }

            // The value is reset so a failed sample never leaves a partial value in the out
            // parameter.
            elevation = 0;
            return false;
        }

        /// <summary>
        /// Writes the elevation to the naked node and to the lot line's feature line vertex at
        /// that node.
        /// </summary>
        private static void ApplyEndElevation(EdgeWrapperBase lotLine, NodeWrapper node, double elevation, Transaction transaction)
        {
            // Both the node's Elevation and its position's Z are set, so later readers of either
            // one see the same height.
            node.Elevation = elevation;
            if (node.OriginalPosition != null)
                node.OriginalPosition.Z = elevation;

            // Without a feature line, a transaction or a node position there is no vertex to
            // match, so only the node is updated.
            if (!lotLine.FeatureLineObjectId.HasValue || transaction == null || node.OriginalPosition == null)
                return;

            var featureLine = FeatureLineUtils.GetFeatureLineForWrite(transaction, lotLine.FeatureLineObjectId.Value);
            if (featureLine == null)
                return;

            // Vertices are matched in plan only, within the global equal-point tolerance, and
            // every vertex within that tolerance is set, so duplicate vertices at the end all get
            // the elevation.
            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            // The point collection is disposed when the method returns.
            using var points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            for (int i = 0; i < points.Count; i++)
            {
                if (Math.Abs(points[i].X - node.OriginalPosition.X) <= tolerance
                    && Math.Abs(points[i].Y - node.OriginalPosition.Y) <= tolerance)
                {
                    featureLine.SetPointElevation(i, elevation);
                }
            }
        }

        /// <summary>
        /// Road edge handle → road layer profile, for the road layers a split can be applied to.
        /// </summary>
        private static Dictionary<string, RoadLayer3DProfile> IndexRoadEdges(BlockLotElements blockLotElements)
        {
            // Handles compare case-insensitively, so the same hex handle written in either case
            // still finds its profile.
            var index = new Dictionary<string, RoadLayer3DProfile>(StringComparer.OrdinalIgnoreCase);
            foreach (var profile in RoadLayer3DProfiles.All)
            {
                var edges = profile.GetEdges(blockLotElements);
                if (edges == null)
                    continue;
                foreach (var edge in edges.OfType<EdgeWrapperBase>())
                {
                    // The first profile that lists a handle keeps it, and edges with an empty
                    // handle are skipped because they can't be looked up.
                    if (!string.IsNullOrEmpty(edge.HandleId) && !index.ContainsKey(edge.HandleId))
                        index[edge.HandleId] = profile;
                }
            }

            return index;
        }

        /// <summary>
        /// Additions take the same lock as the clear, snapshot and remove methods.
        /// </summary>
        private static void QueueRoadElementSplit(RoadElementSplitRequest request)
        {
            lock (_pendingLock)
            {
                _pendingRoadElementSplits.Add(request);
            }
        }
    }
}
