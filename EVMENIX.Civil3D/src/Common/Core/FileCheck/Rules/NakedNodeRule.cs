/*
 * Reports open ends on five monitored layers as hard defects, one per edge end, deduplicated and
 * capped at 500. It reads curves only through the active document's top transaction and returns
 * nothing when none is open. For each end it builds a spatial lookup of the valid edges, then asks
 * HangingDetector to pair the edge with each nearby candidate and keeps the closest hang. If no
 * hang is found, it falls back to the nearest candidate curve for the message, or to a no-partner
 * message. Counts and truncation are logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers.Nodes.Services;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;
using Utils.CurveUtils;
using StringComparer = System.StringComparer;

namespace EVMENIX.Civil3D.Common.Core.FileCheck.Rules
{
    /// <summary>
    /// Hard blocker for Run Production: reports each naked end on a monitored layer, paired with the
    /// nearest feature line it hangs against when one is found.
    /// Emits exactly one <see cref="FileCheckDefect"/> per dangling end.
    /// </summary>
    public sealed class NakedNodeRule : IFileCheckRule
    {
        /// <summary>
        /// Once 500 defects exist, the loop stops and any remaining open ends go unreported.
        /// </summary>
        private const int MaxDefects = 500;

        public string RuleId => "naked-node";
        public FileCheckSeverity Severity => FileCheckSeverity.Hard;

        /// <summary>
        /// Matching ignores case and uses the edge's JsonLayerName. A null layer name is compared
        /// as empty, so it never matches.
        /// </summary>
        private static readonly HashSet<string> MonitoredLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            LayerManager.PROPERTY_LINE_JSON_NAME,
            LayerManager.CURB_JSON_NAME,
            LayerManager.RIGHT_OF_WAY_JSON_NAME,
            LayerManager.SIDEWALK_JSON_NAME,
            LayerManager.EDGE_OF_PAVEMENT_JSON_NAME,
        };

        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        public IEnumerable<FileCheckDefect> Detect(FileCheckContext context)
        {
            var defects = new List<FileCheckDefect>();
            // A null context or missing node or element list gives an empty result without
            // logging.
            if (context?.OpenEndNodes == null || context.Elements == null)
                return defects;

            // The rule starts no transaction of its own; it relies on the caller's open top
            // transaction to read curves.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null)
            {
                _logger.LogWarning("FileCheck.Diag | NakedNodeRule skipped — no open transaction");
                return defects;
            }

            // The minimum gap is the lower bound for hang detection. The maximum radius sizes the
            // spatial lookup and bounds both the candidate search and the hang detection.
            var minHangGap = DocumentManager.CurveProjectionEqualPointTolerance;
            var maxCandidateRadius = DocumentManager.MaxIssueLengthToFlag;
            // Only edge wrappers with a valid, non-null ObjectId are indexed, since curves are
            // later opened by ObjectId.
            var monitored = FileCheckCollectedEdges.All(context.Elements)
                .OfType<EdgeWrapperBase>()
                .Where(e => e.ObjectId.IsValid && !e.ObjectId.IsNull)
                .ToList();
            var spatialService = new SpatialIndexService();
            var cached = spatialService.CreateSpatialLookup(
                monitored,
                transaction,
                maxCandidateRadius,
                context.ObjectIdToEdgeLookup);

            // Holds the fingerprints of ends already reported, so a repeated end is counted once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var truncated = false;

            foreach (var node in context.OpenEndNodes)
            {
                // The cap is checked before each node, so the list never exceeds MaxDefects.
                if (defects.Count >= MaxDefects)
                {
                    truncated = true;
                    break;
                }

                var adj = node?.AdjacentEdges;
                // Only nodes with exactly one adjacent edge are treated as naked ends; zero or
                // several edges are skipped.
                if (adj == null || adj.Count != 1)
                    continue;
                var edge = adj[0];
                if (edge == null)
                    continue;
                if (!MonitoredLayers.Contains(edge.JsonLayerName ?? string.Empty))
                    continue;

                var pos = node.OriginalPosition;
                if (pos == null)
                    continue;

                // The position is rounded to three decimals with invariant culture. For example,
                // handle "1A2" at (10.1234, 5) and at (10.1229, 5) both give "1A2|10.123,5.000",
                // so that end is reported once.
                var fingerprint =
                    $"{edge.HandleId ?? string.Empty}|{pos.X.ToString("F3", CultureInfo.InvariantCulture)},{pos.Y.ToString("F3", CultureInfo.InvariantCulture)}";
                if (!seen.Add(fingerprint))
                    continue;

                defects.Add(BuildDefect(edge, pos, transaction, spatialService, cached, minHangGap, maxCandidateRadius));
            }

            if (truncated)
                _logger.LogWarning($"FileCheck.Diag | NakedNodeRule truncated at {MaxDefects} defects");

            // This line is logged on every call that gets this far, even when no defect was found.
            _logger.LogWarning($"FileCheck.Diag | NakedNodeRule reported={defects.Count} fromOpenEnds={context.OpenEndNodes.Count}");
            return defects;
        }

        private FileCheckDefect BuildDefect(
            EdgeWrapperBase edge,
            Point3dWrapper position,
            Transaction transaction,
            SpatialIndexService spatialService,
            System.Collections.Generic.Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
            double minExtension,
            double maxExtension)
        {
            // Holds the hang with the smallest distance seen so far and the candidate edge it came
            // from.
            System.Nullable<PointDistanceError> bestDanglingEnd = null;
            EdgeWrapperBase bestPartner = null;
            foreach (var candidate in spatialService.GetCandidateEdges(spatialLookup, edge, maxExtension, transaction))
            {
                // The edge is skipped as its own partner, both by reference and by matching
                // handle.
                if (candidate == null || ReferenceEquals(candidate, edge))
                    continue;
                if (string.Equals(candidate.HandleId, edge.HandleId, StringComparison.Ordinal))
                    continue;

                System.Nullable<PointDistanceError> hangResult;
                try
                {
                    hangResult = HangingDetector.GetInvalidIntersectionNodesOptimized(
                        edge, candidate, minExtension, maxExtension, useLatestInvalidNodes: false);
                }
                catch (Exception)
                {
                    // A detector failure on one candidate skips only that candidate.
                    continue;
                }

                if (!hangResult.HasValue)
                    continue;

                // The first hang is always taken. After that, a candidate replaces it only when
                // strictly closer, so on a tie the earlier candidate stays.
                if (bestDanglingEnd.HasValue && !(hangResult.Value.Distance < bestDanglingEnd.Value.Distance))
                    continue;

                bestDanglingEnd = hangResult;
                bestPartner = candidate;
            }

            // The marker defaults to the open node's position and moves only if the hang result
            // gives a point.
            var markerX = position.X;
            var markerY = position.Y;

            string message;
            if (bestDanglingEnd.HasValue)
            {
                var hang = bestDanglingEnd.Value;
                // The marker prefers the detector's naked-node original position, then the hang
                // point.
                var nakedWrapper = hang.NakedNode?.OriginalPosition ?? hang.Point;
                if (nakedWrapper != null)
                {
                    markerX = nakedWrapper.X;
                    markerY = nakedWrapper.Y;
                }

                var nakedLayerForMsg = edge.JsonLayerName;
                var pairingDistanceForMsg = hang.Distance;
                var partnerLayerForMsg = bestPartner?.JsonLayerName;
                // The partner handle falls back to the curve handle the detector reports when no
                // partner wrapper is kept.
                var partnerHandleForMsg = bestPartner?.HandleId ?? hang.TestingCurveHandleId;
                message = FileCheckDefectMessages.NakedNodeHang(nakedLayerForMsg, pairingDistanceForMsg, partnerLayerForMsg, partnerHandleForMsg);
            }
            else
            {
                // With no hang, the same hang message is built from the distance to the nearest
                // candidate curve. When no candidate can be read, the no-partner message quotes
                // the search radius instead.
                var nearest = FindNearestCandidateDistance(edge, position, transaction, spatialService, spatialLookup, maxExtension);
                message = nearest.HasValue
                    ? FileCheckDefectMessages.NakedNodeHang(edge.JsonLayerName, nearest.Value.Key, nearest.Value.Value?.JsonLayerName, nearest.Value.Value?.HandleId)
                    : FileCheckDefectMessages.NakedNodeNoPartner(edge.JsonLayerName, maxExtension);
            }

            // The defect carries the naked edge's handle, not the partner's, together with the
            // chosen marker coordinates.
            var defect = new FileCheckDefect
            {
                RuleId = RuleId,
                Severity = Severity,
                Handle = edge.HandleId,
                X = markerX,
                Y = markerY,
                Message = message,
                ErrorType = GradingErrorType.NakedNode,
                LayerName = edge.JsonLayerName,
            };
            return defect;
        }

        /// <summary>
        /// Closest distance from <paramref name="position"/> to any candidate curve on a different handle.
        /// Used for the message on naked nodes without a hanging partner.
        /// </summary>
        private static KeyValuePair<double, EdgeWrapperBase>? FindNearestCandidateDistance(
            EdgeWrapperBase edge,
            Point3dWrapper position,
            Transaction transaction,
            SpatialIndexService spatialService,
            System.Collections.Generic.Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
            double maxExtension)
        {
            // The probe is flattened to z = 0 so the distance is measured in plan.
            var probe = new Autodesk.AutoCAD.Geometry.Point3d(position.X, position.Y, 0.0);
            var bestDistance = double.MaxValue;
            EdgeWrapperBase bestPartner = null;

            foreach (var candidate in spatialService.GetCandidateEdges(spatialLookup, edge, maxExtension, transaction))
            {
                if (candidate == null || ReferenceEquals(candidate, edge))
                    continue;
                if (string.Equals(candidate.HandleId, edge.HandleId, StringComparison.Ordinal))
                    continue;

                Autodesk.AutoCAD.DatabaseServices.Curve curve;
                try
                {
                    // Candidates are opened for read through the caller's transaction. Entities
                    // that are not curves are skipped.
                    curve = transaction.GetObject(candidate.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                    if (curve == null)
                        continue;

                    // With extend set to false, the closest point lies on the curve itself, not on
                    // its extension.
                    var closest = curve.GetClosestPointTo(probe, extend: false);
                    // The closest point is flattened too. For example, a probe at (0,0) and a
                    // closest point at (3,4,7) give a distance of 5.
                    var distance = new Autodesk.AutoCAD.Geometry.Point3d(closest.X, closest.Y, 0.0).DistanceTo(probe);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestPartner = candidate;
                    }
                }
                catch (Exception)
                {
                    // Skip unreadable candidates.
                }
            }

            // Returns null when no candidate curve could be read; otherwise the smallest distance
            // and the curve it came from.
            return bestPartner != null ? new KeyValuePair<double, EdgeWrapperBase>(bestDistance, bestPartner) : (KeyValuePair<double, EdgeWrapperBase>?)null;
        }
    }
}
