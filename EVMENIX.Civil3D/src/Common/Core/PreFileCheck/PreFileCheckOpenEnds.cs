/*
 * Finds the genuinely free open ends of the collected geometry graph. A candidate is a node with
 * exactly one non-loop edge that no other collected curve reaches in plan. Detect builds a grid
 * lookup over the collected edges, then walks the graph's adjacency list. For each candidate,
 * TouchesAnotherCurveInPlan reads nearby curves through the caller's transaction and measures plan
 * distance against DocumentManager.CurveProjectionEqualPointTolerance. The search radius only
 * narrows which curves are tested; the tolerance decides touching. Counts go to the optional
 * profiler and to a warning log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    internal static class PreFileCheckOpenEnds
    {
        private static readonly EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger _logger = EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Degree-1 nodes that are genuinely free — no other collected curve passes through them in plan.
        /// </summary>
        public static List<NodeWrapper> Detect(
            GraphWrapper graph,
            BlockLotElements elements,
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            double searchRadius,
            EVMENIX.Civil3D.Common.Loggers.WorkflowProfiler profiler = null)
        {
            var freeEnds = new List<NodeWrapper>();
            // Missing inputs yield an empty list, never null, so callers can always count the
            // result.
            if (graph?.AdjacencyList == null || elements == null || transaction == null)
            {
                return freeEnds;
            }

            // Only collected/split geometry (the same set the graph and open-end candidacy use).
            var collectedIds = PreFileCheckCollectedEdges.All(elements);
            // Keeps only edge wrappers with usable ObjectIds, because each candidate is later
            // opened through the transaction.
            var edges = collectedIds.OfType<EdgeWrapperBase>()
                                    .Where(e => e.ObjectId.IsValid && !e.ObjectId.IsNull)
                                    .ToList();

            // Spatial prefilter: only edges in nearby grid cells are tested against each node.
            var spatialService = new EVMENIX.Civil3D.Common.Handlers.Nodes.Services.SpatialIndexService();
            var spatialLookup = spatialService.CreateSpatialLookup(edges, transaction, searchRadius);
            if (profiler != null)
            {
                int occupiedCells = spatialLookup.Count;
                int totalEntries = 0;
                foreach (var kvp in spatialLookup)
                {
                    totalEntries += kvp.Value?.Count ?? 0;
                }

                // The log reports the cell size as twice the search radius. For example, radius
                // 0.5 gives cellSize=1, and 10 edges filed into 25 cell entries give
                // entriesPerEdge=2.5.
                profiler.Mark(
                    $"GRID   OpenEnds cellSize=" +
                    $"{(searchRadius * 2d).ToString("G4", System.Globalization.CultureInfo.InvariantCulture)} " +
                    $"edges={edges.Count} occupiedCells={occupiedCells} entries={totalEntries} " +
                    $"entriesPerEdge=" +
                    $"{(edges.Count == 0 ? "0" : ((double)totalEntries / edges.Count).ToString("F1", System.Globalization.CultureInfo.InvariantCulture))}");
            }

            // A degree-1 node counts as an open end only when no other curve passes
            // through it in plan; otherwise it is counted as touching.
            int touching = 0;
            int candidateVisits = 0;
            foreach (var kvp in graph.AdjacencyList)
            {
                var neighbors = kvp.Value;
                // Skips nodes whose degree is not 1. It also skips a node whose only edge is a
                // closed loop, since a circle or self-closed curve has no free end.
                if (neighbors == null || neighbors.Count != 1 || IsClosedLoop(neighbors[0]))
                {
                    continue;
                }

                var node = kvp.Key;
                // A node without an original position is neither free nor touching, so it is
                // excluded from both counts.
                var position = node?.OriginalPosition;
                if (position == null)
                {
                    continue;
                }

                // Passes the node's own edge so that edge can be excluded from the touch test.
                if (TouchesAnotherCurveInPlan(
                        neighbors[0], position, transaction, spatialService, spatialLookup, searchRadius,
                        ref candidateVisits))
                {
                    touching++;
                }
                else
                {
                    freeEnds.Add(node);
                }
            }

            if (profiler != null)
            {
                profiler.RecordCount("OpenEnds.CandidateVisits", candidateVisits);
                profiler.RecordCount("OpenEnds.Free", freeEnds.Count);
                profiler.RecordCount("OpenEnds.Touching", touching);
            }

            // Written at warning level on every run, whether or not a profiler is attached.
            _logger.LogWarning(
                $"PreFileCheck.Diag | Open ends | degree1Free={freeEnds.Count} degree1Touching={touching} " +
                $"planTolerance={EVMENIX.Civil3D.Common.Managers.DocumentManager.CurveProjectionEqualPointTolerance.ToString("G4", System.Globalization.CultureInfo.InvariantCulture)}");

            return freeEnds;
        }

        private static bool IsClosedLoop(EdgeWrapperBase edge)
        {
            if (edge == null)
            {
                return false;
            }

            // The loop test compares node references, not coordinates.
            return edge is CircleEdgeWrapper
                || (edge.StartNode != null && ReferenceEquals(edge.StartNode, edge.EndNode));
        }

        /// <summary>
        /// True when another candidate curve's closest point to <paramref name="position"/> lies
        /// within the curve-projection tolerance in plan. The radius query only narrows which
        /// curves are tested.
        /// </summary>
        private static bool TouchesAnotherCurveInPlan(
            EdgeWrapperBase edge,
            EVMENIX.Civil3D.Common.Wrappers.Point3dWrapper position,
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            EVMENIX.Civil3D.Common.Handlers.Nodes.Services.SpatialIndexService spatialService,
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
            double searchRadius,
            ref int candidateVisits)
        {
            double tol = EVMENIX.Civil3D.Common.Managers.DocumentManager.CurveProjectionEqualPointTolerance;
            // pt keeps Z for the curve query; ptPlan drops it so the final distance is measured in
            // plan only.
            var pt = new Autodesk.AutoCAD.Geometry.Point3d(position.X, position.Y, position.Z);
            var ptPlan = new Autodesk.AutoCAD.Geometry.Point3d(position.X, position.Y, 0);

            // candidateVisits counts every candidate returned, including the edge itself and any
            // that are later skipped.
            foreach (var other in spatialService.GetCandidateEdges(spatialLookup, edge, searchRadius, transaction))
            {
                candidateVisits++;
                // A wrapper with the same handle as the node's edge is treated as the same curve
                // and skipped.
                if (other == null || ReferenceEquals(other, edge) || string.Equals(other.HandleId, edge.HandleId, System.StringComparison.Ordinal))
                {
                    continue;
                }

                try
                {
                    // Objects that open as something other than a Curve are ignored.
                    if (transaction.GetObject(other.ObjectId,
                            Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Curve curve)
                    {
                        continue;
                    }

                    // Projecting along the Z axis finds the closest point as seen in plan. Passing
                    // false keeps it on the curve's own extent rather than an extension.
                    var closest = curve.GetClosestPointTo(pt, Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, false);
                    // Example: with tolerance 0.01, a closest point at (10.005, 5, 3) against a
                    // node at (10, 5, 0) gives a plan distance of 0.005, so the node counts as
                    // touching.
                    if (new Autodesk.AutoCAD.Geometry.Point3d(closest.X, closest.Y, 0).DistanceTo(ptPlan) <= tol)
                    {
                        return true;
                    }
                }
                catch (System.Exception)
                {
                    // A candidate that cannot be read tells us nothing; keep scanning.
                }
            }

            // Returning false here is what makes the node a free end.
            return false;
        }
    }
}
