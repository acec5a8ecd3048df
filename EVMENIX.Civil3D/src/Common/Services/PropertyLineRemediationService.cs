/*
 * Drapes the property line and boundary edges of a block's lot elements on the surfaces picked per
 * layer, and reads back the resulting state. Apply resolves each layer's surface and creates any
 * missing feature lines, swapping a replacement wrapper back into the lists it came from. It then
 * drapes the layer's edges and ties the lot line ends lying on them, all inside one transaction.
 * The Refresh and Propagate methods copy elevations from feature lines to nodes and from edge
 * nodes to sub-edge nodes. CaptureProtectedSourceFingerprints and SummarizeLotLineTies walk the
 * same edge sets through ProtectedRoles but change nothing. Every method works on the active
 * document, and no state is kept between calls apart from the shared logger.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.FeatureLine;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Property line remediation of the 3D work: the property line and boundary layers for which
    /// the user picked an existing-elevation surface (layer name → surface handle) get Civil 3D
    /// feature lines draped on that surface, and the lot line ends tied to them take the
    /// boundary's elevation. The drawing curves of these layers are protected inputs; the
    /// fingerprint and tie summaries here feed the run's integrity evidence.
    /// </summary>
    public static class PropertyLineRemediationService
    {
        /// <summary>
        /// Shared singleton logger; every operation below writes its counts here rather than
        /// returning them.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Lot line ends expected to meet one role's edges and how many of them carry an elevation.
        /// </summary>
        public sealed class LotLineTie
        {
            /// <summary>
            /// The JSON layer name of the property line or boundary layer.
            /// </summary>
            public string Role { get; set; }

            /// <summary>
            /// Number of distinct lot line end nodes lying in plan on at least one edge of this
            /// role.
            /// </summary>
            public int Expected { get; set; }

            /// <summary>
            /// Counted only among the Expected nodes, so it never exceeds Expected; any resolved
            /// elevation counts, whatever set it.
            /// </summary>
            public int Completed { get; set; }
        }

        /// <summary>
        /// Fingerprints the drawing curves of the property line and boundary edges.
        /// </summary>
        public static List<AutomationIntegrityEvidence.Fingerprint> CaptureProtectedSourceFingerprints(BlockLotElements blockLotElements)
        {
            var fingerprints = new List<AutomationIntegrityEvidence.Fingerprint>();
            // Without an open drawing there is nothing to read, so the empty list is returned and
            // no fingerprint is produced.
            var database = DocumentManager.ActiveDocument?.Database;
            if (blockLotElements == null || database == null)
                return fingerprints;

            using (var tr = database.TransactionManager.StartTransaction())
            {
                // Keyed by role plus handle, ignoring case: a handle listed twice in one role
                // gives one fingerprint, but the same handle under two roles gives one per role.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (role, edges) in ProtectedRoles(blockLotElements))
                {
                    foreach (var edge in edges)
                    {
                        var fingerprint = new AutomationIntegrityEvidence.Fingerprint
                        {
                            HandleId = edge.HandleId,
                            Role = role,
                            Layer = edge.LayerName
                        };
                        // The duplicate check runs before the curve is opened, so a repeated entry
                        // costs no database read.
                        if (!seen.Add(role + "|" + fingerprint.HandleId))
                            continue;

                        // A null, invalid or erased id, or an object that is not a Curve, still
                        // yields a fingerprint, with Exists left unset and the wrapper's own layer
                        // name, so a missing source shows up in the evidence.
                        if (!edge.ObjectId.IsNull && edge.ObjectId.IsValid && !edge.ObjectId.IsErased
                            && tr.GetObject(edge.ObjectId, OpenMode.ForRead, false) is Curve curve)
                        {
                            fingerprint.Exists = true;
                            // The layer of the drawing object replaces the wrapper's LayerName, so
                            // the fingerprint records what is actually in the drawing.
                            fingerprint.Layer = curve.Layer;
                            fingerprint.Closed = curve.Closed;
                            // The distance at EndParam is the full length of the curve, closing
                            // segment included for a closed curve.
                            fingerprint.Length = curve.GetDistanceAtParameter(curve.EndParam);
                            fingerprint.Vertices = ReadVertices(curve);
                        }

                        fingerprints.Add(fingerprint);
                    }
                }

                // Nothing was opened for write; committing just ends the read-only transaction
                // normally.
                tr.Commit();
            }

            return fingerprints;
        }

        /// <summary>
        /// Drapes the property line and boundary edges of each configured layer on its surface,
        /// creating the edge's feature line first when it has none, then ties the lot line ends
        /// that lie on those edges to the boundary elevation. Returns, per layer, the surface that
        /// was used (an empty handle when the surface could not be found).
        /// </summary>
        public static Dictionary<string, ExistingElevationSurfaceSelection> Apply(
            ref BlockLotElements blockLotElements,
            Dictionary<string, string> surfaceHandleIdByLayer,
            Dictionary<string, List<GeometryWrapperBase>> initializationSurfaces,
            Site site,
            SiteManager siteManager,
            Action<string, int, int> reportProgress)
        {
            // Keys ignore case, matching the case-insensitive layer comparison used when picking
            // edges.
            var result = new Dictionary<string, ExistingElevationSurfaceSelection>(StringComparer.OrdinalIgnoreCase);
            if (blockLotElements == null || surfaceHandleIdByLayer == null || surfaceHandleIdByLayer.Count == 0)
                return result;

            // Blank layer names are dropped and the rest are sorted ignoring case, so layers are
            // always processed, and reported, in the same order.
            var layers = surfaceHandleIdByLayer
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Key))
                .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            int total = layers.Count;
            int current = 0;

            // One transaction covers every layer. It is completed once after the loop, so a
            // cancelled run still keeps the layers already done.
            using var tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "PropertyLineRemediation");
            foreach (var entry in layers)
            {
                // Checked before each layer only; a layer already started is finished, and the
                // result then holds just the layers reached.
                if (ProgressCancellationHelper.IsCancellationRequested())
                    break;

                // Progress is reported before a layer with the current count and again after it
                // with the count plus one; a layer without a surface gets only the first report.
                reportProgress?.Invoke($"Property line remediation: {entry.Key}", current, total);
                var surface = ResolveSurface(entry.Value, initializationSurfaces, tx.Transaction);
                // The entry is written even when the surface is missing, with empty name and
                // handle, so callers see every processed layer.
                result[entry.Key] = new ExistingElevationSurfaceSelection
                {
                    SurfaceName = surface?.Surface?.Name ?? string.Empty,
                    SurfaceHandleId = surface != null ? surface.ObjectId.Handle.ToString() : string.Empty
                };

                if (surface == null)
                {
                    _logger.LogOperation("PropertyLineRemediation.SurfaceMissing",
                        $"No surface found for layer {entry.Key}",
                        new Dictionary<string, object> { ["SurfaceHandleId"] = entry.Value });
                    current++;
                    continue;
                }

                int created = 0;
                int draped = 0;
                // Only edges draped in this pass are used for tying, so a lot line end is tied
                // only when the layer of its edge is processed.
                var remediated = new List<EdgeWrapperBase>();
                foreach (var (_, edges) in ProtectedRoles(blockLotElements))
                {
                    // An index loop, because the foreach variable could not be passed by ref to
                    // CreateFeatureLine.
                    for (int i = 0; i < edges.Count; i++)
                    {
                        var edge = edges[i];
                        if (!string.Equals(edge.LayerName, entry.Key, StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (!edge.FeatureLineObjectId.HasValue)
                        {
                            // ProtectedRoles hands out copied lists, so a replacement wrapper must
                            // be written back through ReplaceEdge, not into edges.
                            var original = edge;
                            // Takes the edge by ref and may replace the wrapper; the site is only
                            // attached when one was given.
                            FeatureLineUtils.CreateFeatureLine(ref edge, site, siteManager, includeSite: site != null);
                            if (!ReferenceEquals(original, edge))
                                ReplaceEdge(blockLotElements, original, edge);
                            // If no feature line could be made, the edge is neither counted,
                            // draped nor used for ties.
                            if (!edge.FeatureLineObjectId.HasValue)
                                continue;
                            created++;
                            _logger.LogOperation("PropertyLineRemediation." + PropertyLineRemediationActions.CreateFeatureLineFromSurface,
                                $"Created feature line for {edge.HandleId} on layer {entry.Key}");
                        }

                        // Runs inside the transaction opened above rather than starting its own.
                        PiPointsPopulator.AssignElevationFromSurface(edge, surface, useExistingTransaction: true);
                        draped++;
                        remediated.Add(edge);
                    }
                }

                // A lot line end on edges of two layers is tied again for each, so the layer later
                // in the sorted order sets its final elevation.
                int tied = TieLotLineEnds(blockLotElements, remediated, tx.Transaction);
                _logger.LogOperation("PropertyLineRemediation." + PropertyLineRemediationActions.AssignElevationFromSurface,
                    $"Remediated layer {entry.Key}",
                    new Dictionary<string, object>
                    {
                        ["SurfaceHandleId"] = result[entry.Key].SurfaceHandleId,
                        ["FeatureLinesCreated"] = created,
                        ["EdgesDraped"] = draped,
                        ["LotLineEndsTied"] = tied
                    });

                current++;
                reportProgress?.Invoke($"Property line remediation: {entry.Key}", current, total);
            }

            // Reached after a normal finish and after cancellation, since the loop exits by break.
            tx.Complete();
            return result;
        }

        /// <summary>
        /// Copies the feature line vertex elevations of every boundary edge onto its nodes.
        /// </summary>
        public static void RefreshAllBoundaryNodesFromFeatureLines(ref BlockLotElements blockLotElements)
        {
            if (blockLotElements == null)
                return;

            // A ref parameter cannot be captured by a lambda, so it is copied into a local first.
            var elements = blockLotElements;
            // Only the boundary profiles' edges are collected here; the property line list that
            // ProtectedRoles adds is not part of this set. A null edge list counts as empty, and
            // non-edge wrappers are dropped.
            var edges = BoundaryLayer3DProfiles.All
                .SelectMany(profile => profile.GetEdges(elements) ?? new List<GeometryWrapperBase>())
                .OfType<EdgeWrapperBase>()
                .ToList();
            RefreshNodesFromFeatureLines(edges, "RefreshAllBoundaryNodesFromFeatureLines");
        }

        /// <summary>
        /// Copies the feature line vertex elevations of every lot line onto its nodes.
        /// </summary>
        public static void RefreshAllLotLineNodesFromFeatureLines(ref BlockLotElements blockLotElements)
        {
            // A null lot line list returns at once; an empty one is passed on and stops at the
            // empty check in RefreshNodesFromFeatureLines.
            var edges = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>().ToList();
            if (edges == null)
                return;
            RefreshNodesFromFeatureLines(edges, "RefreshAllLotLineNodesFromFeatureLines");
        }

        /// <summary>
        /// Passes every lot line's node elevations on to its sub-edges.
        /// </summary>
        public static void PropagateAllLotLineSubEdgeElevations(BlockLotElements blockLotElements)
        {
            var lotLines = blockLotElements?.LotLines?.Item1;
            if (lotLines == null)
                return;

            foreach (var lotLine in lotLines.OfType<EdgeWrapperBase>())
                PropagateElevationsToSubEdges(lotLine);
        }

        /// <summary>
        /// Gives the sub-edge nodes of a polyline edge the elevation of the edge node at the same
        /// plan position, where that node has a usable elevation.
        /// </summary>
        public static void PropagateElevationsToSubEdges(EdgeWrapperBase edge)
        {
            if (edge is not IPolySubEdgeContainer container || container.SubEdgeWrappers == null || container.SubEdgeWrappers.Count == 0)
                return;

            // Plan positions are matched within the document's point tolerance, not exactly.
            var comparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);
            var sources = new List<NodeWrapper>();
            if (edge.StartNode != null) sources.Add(edge.StartNode);
            if (edge.EndNode != null) sources.Add(edge.EndNode);
            if (edge.Nodes != null) sources.AddRange(edge.Nodes.Where(node => node != null));
            // Only nodes with a position and a resolved elevation can serve as sources; with none,
            // the sub-edges keep their elevations.
            sources = sources.Where(node => node.OriginalPosition != null
                && NodeElevationResolver.TryGetResolvedElevation(node, out _)).ToList();
            if (sources.Count == 0)
                return;

            foreach (var subEdge in container.SubEdgeWrappers.Where(sub => sub != null))
            {
                var subNodes = new List<NodeWrapper>();
                if (subEdge.StartNode != null) subNodes.Add(subEdge.StartNode);
                if (subEdge.EndNode != null) subNodes.Add(subEdge.EndNode);
                if (subEdge.Nodes != null) subNodes.AddRange(subEdge.Nodes.Where(node => node != null));

                foreach (var subNode in subNodes.Where(node => node.OriginalPosition != null))
                {
                    // The first match wins, in the order start node, end node, then interior
                    // nodes.
                    var source = sources.FirstOrDefault(node => comparer.Equals(node.Node2D, subNode.Node2D));
                    // A node shared by the edge and its sub-edge already holds the value and is
                    // skipped.
                    if (source == null || ReferenceEquals(source, subNode))
                        continue;
                    // The result is not checked because every source passed the same resolution
                    // check above.
                    NodeElevationResolver.TryGetResolvedElevation(source, out double elevation);
                    subNode.Elevation = elevation;
                    // Elevation and the position's Z are both written so the two stay equal.
                    subNode.OriginalPosition.Z = elevation;
                }
            }
        }

        /// <summary>
        /// For the property line and each boundary layer: the lot line ends lying on its edges in
        /// plan (Expected) and how many of them carry a usable elevation (Completed). Roles with
        /// no edges are left out.
        /// </summary>
        public static List<LotLineTie> SummarizeLotLineTies(BlockLotElements blockLotElements)
        {
            var ties = new List<LotLineTie>();
            // Without lot lines there is nothing to tie, so no role is reported, not even with
            // zero counts.
            var lotLines = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>().ToList();
            if (lotLines == null)
                return ties;

            foreach (var (role, edges) in ProtectedRoles(blockLotElements))
            {
                if (edges.Count == 0)
                    continue;

                int expected = 0;
                int completed = 0;
                // Ends come from LotLineEnds, so an end shared by several lot lines counts once
                // per role, yet it can count in two roles if it lies on edges of both. For
                // example, 3 ends on a boundary's edges with 2 resolved gives Expected 3,
                // Completed 2.
                foreach (var node in LotLineEnds(lotLines))
                {
                    if (!edges.Any(edge => BoundaryElevationSampler.IsPointOnEdgeInPlan(edge, node.Node2D, BoundaryElevationSampler.OnEdgePlanTolerance)))
                        continue;
                    expected++;
                    if (NodeElevationResolver.TryGetResolvedElevation(node, out _))
                        completed++;
                }

                ties.Add(new LotLineTie { Role = role, Expected = expected, Completed = completed });
            }

            return ties;
        }

        /// <summary>
        /// The property line edges and the edges of each boundary profile, with their roles.
        /// </summary>
        private static IEnumerable<(string Role, List<EdgeWrapperBase> Edges)> ProtectedRoles(BlockLotElements blockLotElements)
        {
            // The property line comes first, then the profiles in the order of
            // BoundaryLayer3DProfiles.All. Each list is a fresh copy (ToList), and null lists
            // become empty, so callers can iterate without null checks. The sequence is lazy and
            // rebuilds the lists on each enumeration.
            yield return (LayerManager.PROPERTY_LINE_JSON_NAME,
                blockLotElements?.PropertyLines?.Item1?.OfType<EdgeWrapperBase>().ToList() ?? new List<EdgeWrapperBase>());

            foreach (var profile in BoundaryLayer3DProfiles.All)
            {
                yield return (profile.JsonLayerName,
                    profile.GetEdges(blockLotElements)?.OfType<EdgeWrapperBase>().ToList() ?? new List<EdgeWrapperBase>());
            }
        }

        /// <summary>
        /// The distinct end nodes of the lot lines that have a plan position.
        /// </summary>
        private static IEnumerable<NodeWrapper> LotLineEnds(IEnumerable<EdgeWrapperBase> lotLines)
        {
            // Distinctness follows NodeWrapper equality, so an end shared by two lot lines is
            // yielded once.
            var seen = new HashSet<NodeWrapper>();
            foreach (var lotLine in lotLines)
            {
                foreach (var node in new[] { lotLine.StartNode, lotLine.EndNode })
                {
                    // Ends without a position are skipped because plan tests need a position.
                    if (node?.OriginalPosition != null && seen.Add(node))
                        yield return node;
                }
            }
        }

        /// <summary>
        /// Gives each lot line end lying on a remediated edge the elevation of that edge at the
        /// end's plan position, on the node and on the lot line's feature line vertex.
        /// </summary>
        private static int TieLotLineEnds(BlockLotElements blockLotElements, List<EdgeWrapperBase> remediated, Transaction tr)
        {
            // Returns 0 without work when there are no lot lines, no edge was draped for this
            // layer, or there is no transaction.
            var lotLines = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>().ToList();
            if (lotLines == null || remediated.Count == 0 || tr == null)
                return 0;

            int tied = 0;
            foreach (var lotLine in lotLines)
            {
                // Ends are not de-duplicated here, because each lot line's own feature line vertex
                // has to be set. An end shared by two lot lines is therefore tied, and counted,
                // twice.
                foreach (var node in new[] { lotLine.StartNode, lotLine.EndNode })
                {
                    if (node?.OriginalPosition == null)
                        continue;

                    // The first remediated edge containing the end in plan wins, in ProtectedRoles
                    // order.
                    var boundary = remediated.FirstOrDefault(edge =>
                        BoundaryElevationSampler.IsPointOnEdgeInPlan(edge, node.Node2D, BoundaryElevationSampler.OnEdgePlanTolerance));
                    // The end keeps its old elevation when it lies on no draped edge, when
                    // sampling fails, or when the sampled value does not count as resolved.
                    if (boundary == null
                        || !BoundaryElevationSampler.TrySampleElevationAtXY(boundary, node.Node2D, tr, out double elevation)
                        || !ElevationResolutionPolicy.HasResolvedElevation(elevation))
                        continue;

                    node.Elevation = elevation;
                    node.OriginalPosition.Z = elevation;
                    // The wrapper and the drawing's feature line are both updated so later
                    // refreshes read the same value.
                    SetFeatureLineElevationAt(lotLine, node.OriginalPosition, elevation, tr);
                    tied++;
                }

                // Run for every lot line, tied or not, after both of its ends have been handled.
                PropagateElevationsToSubEdges(lotLine);
            }

            return tied;
        }

        /// <summary>
        /// Sets every feature line point lying within the tolerance of the position in both X and
        /// Y, a square box rather than a radius, so duplicate points at one spot all change. Edges
        /// without a feature line, or whose feature line cannot be opened, are left untouched.
        /// </summary>
        private static void SetFeatureLineElevationAt(EdgeWrapperBase edge, Point3dWrapper position, double elevation, Transaction tr)
        {
            if (!edge.FeatureLineObjectId.HasValue)
                return;

            var featureLine = FeatureLineUtils.GetFeatureLineForWrite(tr, edge.FeatureLineObjectId.Value);
            if (featureLine == null)
                return;

            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            using var points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            for (int i = 0; i < points.Count; i++)
            {
                if (Math.Abs(points[i].X - position.X) <= tolerance && Math.Abs(points[i].Y - position.Y) <= tolerance)
                    featureLine.SetPointElevation(i, elevation);
            }
        }

        /// <summary>
        /// Copies, for each node of each edge that has a feature line, the Z of the first feature
        /// line point within tolerance of it in X and Y. The count logged is of all edges passed
        /// in, including those without a feature line.
        /// </summary>
        private static void RefreshNodesFromFeatureLines(List<EdgeWrapperBase> edges, string operation)
        {
            var database = DocumentManager.ActiveDocument?.Database;
            if (database == null || edges.Count == 0)
                return;

            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            int refreshed = 0;
            using (var tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, operation))
            {
                foreach (var edge in edges.Where(edge => edge.FeatureLineObjectId.HasValue))
                {
                    FeatureLine featureLine;
                    // An AutoCAD error on opening, such as for an erased object, skips that edge
                    // instead of ending the whole refresh.
                    try
                    {
                        featureLine = FeatureLineUtils.GetFeatureLineForRead(tc.Transaction, edge.FeatureLineObjectId.Value);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        continue;
                    }

                    if (featureLine == null)
                        continue;

                    using var points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                    // Distinct, so a node reached through both an edge and its sub-edges is
                    // counted once.
                    foreach (var node in PiPointsPopulator.EnumerateAllNodes(edge).Where(node => node?.OriginalPosition != null).Distinct())
                    {
                        for (int i = 0; i < points.Count; i++)
                        {
                            var point = points[i];
                            if (Math.Abs(point.X - node.OriginalPosition.X) > tolerance || Math.Abs(point.Y - node.OriginalPosition.Y) > tolerance)
                                continue;
                            // Only the first point at the node's plan position is considered. If
                            // its Z is not resolved, the node keeps its elevation and later points
                            // there are not tried.
                            if (!ElevationResolutionPolicy.HasResolvedElevation(point.Z))
                                break;
                            node.Elevation = point.Z;
                            node.OriginalPosition.Z = point.Z;
                            refreshed++;
                            break;
                        }
                    }
                }

                // Completed although nothing was opened for write, so the transaction ends
                // normally.
                tc.Complete();
            }

            _logger.LogOperation(operation, "Node elevations refreshed from feature lines",
                new Dictionary<string, object> { ["Edges"] = edges.Count, ["NodesRefreshed"] = refreshed });
        }

        /// <summary>
        /// Looks first among the surfaces already loaded for initialization, comparing the trimmed
        /// handle with each surface's hex handle string while ignoring case, so "1a3" matches
        /// "1A3". It only falls back to the resolver when none matches. A blank handle always
        /// yields null.
        /// </summary>
        private static SurfaceWrapper ResolveSurface(
            string handleId,
            Dictionary<string, List<GeometryWrapperBase>> initializationSurfaces,
            Transaction tr)
        {
            if (string.IsNullOrWhiteSpace(handleId))
                return null;

            var known = initializationSurfaces?.Values
                .Where(list => list != null)
                .SelectMany(list => list)
                .OfType<SurfaceWrapper>()
                .FirstOrDefault(surface => !surface.ObjectId.IsNull
                    && string.Equals(surface.ObjectId.Handle.ToString(), handleId.Trim(), StringComparison.OrdinalIgnoreCase));
            // The fallback is given the handle as received, untrimmed.
            return known ?? PropertyLineSurfaceResolver.ResolveByHandleId(handleId, tr);
        }

        /// <summary>
        /// Lists a curve's vertices in world coordinates for a fingerprint; bulges are not
        /// recorded.
        /// </summary>
        private static List<Point3d> ReadVertices(Curve curve)
        {
            var vertices = new List<Point3d>();
            switch (curve)
            {
                case Polyline polyline:
                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                        vertices.Add(polyline.GetPoint3dAt(i));
                    break;
                // Any curve other than a lightweight polyline is recorded by its two end points
                // only.
                default:
                    vertices.Add(curve.StartPoint);
                    vertices.Add(curve.EndPoint);
                    break;
            }

            return vertices;
        }

        /// <summary>
        /// Puts the replacement wrapper in the original's place in whichever protected list holds it.
        /// </summary>
        private static void ReplaceEdge(BlockLotElements blockLotElements, EdgeWrapperBase original, EdgeWrapperBase replacement)
        {
            // Searches the property line list and each profile's edge list, since the caller's
            // copy does not say which held the edge.
            var lists = new List<List<GeometryWrapperBase>> { blockLotElements?.PropertyLines?.Item1 };
            lists.AddRange(BoundaryLayer3DProfiles.All.Select(profile => profile.GetEdges(blockLotElements)));
            foreach (var list in lists.Where(list => list != null))
            {
                // IndexOf finds only the first occurrence, so in each list just one copy of a
                // repeated wrapper is replaced.
                int index = list.IndexOf(original);
                if (index >= 0)
                    list[index] = replacement;
            }
        }
    }
}
