using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;

namespace Utils.FeatureLine
{
    /// <summary>
    /// Flat spatial index of known elevations keyed by 2D position, with a small
    /// tolerance so geometric floating-point differences between shared nodes
    /// still coincide. Buckets endpoint lookups so they don't degrade to a linear
    /// scan per lookup.
    /// </summary>
    public sealed class BoundaryElevationIndex
    {
        /// <summary>
        /// The tolerance is also the bucket size, so any match within tolerance falls in the 3x3
        /// neighbourhood of bucket cells around the query.
        /// </summary>
        private readonly double _tolerance;
        private readonly Dictionary<long, List<Point3dWrapper>> _buckets = new Dictionary<long, List<Point3dWrapper>>();
        private readonly List<EdgeWrapperBase> _edges = new List<EdgeWrapperBase>();

        public BoundaryElevationIndex(double tolerance)
        {
            _tolerance = tolerance;
        }

        public int Count { get; private set; }

        public void Add(double x, double y, double elevation)
        {
            var key = BucketKey(x, y);
            // Several positions can share a bucket; duplicates are kept and Count includes them.
            if (!_buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<Point3dWrapper>();
                _buckets[key] = bucket;
            }

            bucket.Add(new Point3dWrapper(x, y, elevation));
            Count++;
        }

        public void AddEdge(EdgeWrapperBase edge)
        {
            if (edge?.Nodes != null && edge.Nodes.Count >= 2)
            {
                _edges.Add(edge);
            }
        }

        /// <summary>
        /// Exact node matches take priority over interpolation along edges; on a miss the out value
        /// is 0 and the result is false.
        /// </summary>
        public bool TryGetElevation(double x, double y, out double elevation)
        {

            // Exact node endpoint lookup first.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    // Probing the eight neighbouring cells catches points just across a cell
                    // boundary, for example x = 0.999 and 1.001 with a tolerance of 1.
                    if (!_buckets.TryGetValue(BucketKey(x + (dx * _tolerance), y + (dy * _tolerance)), out var bucket))
                    {
                        continue;
                    }

                    // The match is a square box of ±tolerance on X and Y, not a circle, and the
                    // first point found wins when several lie within range.
                    var point = bucket.FirstOrDefault(p => Math.Abs(p.X - x) <= _tolerance && Math.Abs(p.Y - y) <= _tolerance);
                    if (point != null)
                    {
                        elevation = point.Z;
                        return true;
                    }
                }
            }

            var target = new Point2dWrapper { X = x, Y = y };

            // Along-edge planview interpolation for points that match no recorded node.
            foreach (var edgeBase in _edges)
            {
                // This on-edge test uses the sampler's fixed plan tolerance instead of _tolerance.
                if (!BoundaryElevationSampler.IsPointOnEdgeInPlan(edgeBase, target, BoundaryElevationSampler.OnEdgePlanTolerance)) continue;

                // Edges are tried in insertion order, pond top-of-bank first, then limit of grade,
                // then limit of exclusion, and the first successful interpolation wins.
                if (BoundaryElevationSampler.TryInterpolateZFromNodes(
                        edgeBase.Nodes,
                        x,
                        y,
                        edgeBase is PolyEdgeWrapperClosed,
                        out elevation))
                {
                    return true;
                }
            }

            elevation = 0;
            return false;
        }

        /// <summary>
        /// Snapshots known boundary node elevations from the pond top-of-bank, limit of
        /// grade and limit of exclusion edges of the given block/lot input. Only nodes
        /// with a resolved elevation are recorded; the edges are kept for along-edge
        /// interpolation.
        /// </summary>
        public static BoundaryElevationIndex BuildFrom(BlockLotElements blockLotElements)
        {
            var index = new BoundaryElevationIndex(DocumentManager.EndpointMatchTolerance);

            var collections = new[] { blockLotElements.PondTopOfBanks?.Item1, blockLotElements.LimitOfGrades?.Item1, blockLotElements.LimitOfExclusions?.Item1 };
            foreach (var collection in collections.Where(collection => collection != null))
            {
                foreach (var edgeBase in collection.OfType<EdgeWrapperBase>())
                {
                    index.AddEdge(edgeBase);

                    foreach (var node in PiPointsPopulator.EnumerateAllNodes(edgeBase))
                    {
                        var pos = node?.OriginalPosition;
                        if (pos == null) continue;

                        // The node's own Z is preferred; node.Elevation is used only when Z is
                        // unresolved, and nodes with neither are skipped.
                        var elevation = ElevationResolutionPolicy.HasResolvedElevation(pos.Z)
                            ? pos.Z
                            : node.Elevation;
                        if (ElevationResolutionPolicy.HasResolvedElevation(elevation))
                        {
                            index.Add(pos.X, pos.Y, elevation);
                        }
                    }
                }
            }

            return index;
        }

        /// <summary>
        /// The 397 multiply plus XOR can map distinct cells to the same key; lookups still filter
        /// on real coordinates, so collisions cost only extra scanning.
        /// </summary>
        private long BucketKey(double x, double y)
        {
            var bx = (long)Math.Floor(x / _tolerance);
            var by = (long)Math.Floor(y / _tolerance);
            return (bx * 397L) ^ by;
        }
    }
}
