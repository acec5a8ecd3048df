/*
 * Collects 2D positions into one shared index held in Current and reports whether a point lies
 * within tolerance of any of them on both axes. Capture adds the node positions of the
 * FullyEnclosed edges among the lot lines, and CaptureRemoved adds the node positions of removed
 * edges plus loose removed positions. Neither call starts a new index, so points pile up across
 * calls until ResetCaptured swaps in an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace Utils.FeatureLine
{
    /// <summary>
    /// Tracks 2D endpoint positions of FullyEnclosed lot-line edges and of removed
    /// edges and positions, so a node can be checked against them within tolerance.
    /// A single current instance is shared and reset explicitly.
    /// </summary>
    public sealed class FullyEnclosedEndpointIndex
    {
        private readonly double _tolerance;
        private readonly HashSet<long> _buckets = new HashSet<long>();
        private readonly List<Point2dWrapper> _points = new List<Point2dWrapper>();

        private FullyEnclosedEndpointIndex(double tolerance)
        {
            _tolerance = tolerance;
        }

        public int Count => _points.Count;

        public static FullyEnclosedEndpointIndex Capture(
            IEnumerable<GeometryWrapperBase> lotLines)
        {
            // A null lotLines short-circuits the whole ?. chain, so null reaches AddEndpointsOf
            // and nothing is added.
            AddEndpointsOf(lotLines?.OfType<EdgeWrapperBase>()
                                    .Where(edge => edge.FullyEnclosed));
            return Current;
        }

        public static FullyEnclosedEndpointIndex CaptureRemoved(
            IEnumerable<GeometryWrapperBase> removedEdges,
            IEnumerable<Point3dWrapper> removedPositions)
        {
            AddEndpointsOf(removedEdges?.OfType<EdgeWrapperBase>());

            if (removedPositions != null)
            {
                foreach (var position in removedPositions)
                {
                    if (position != null)
                    {
                        Current.Add(position.X, position.Y);
                    }
                }
            }

            return Current;
        }

        public static void ResetCaptured()
        {
            Current = new FullyEnclosedEndpointIndex(DocumentManager.GlobalEqualPointTolerance);
        }

        private static void AddEndpointsOf(IEnumerable<EdgeWrapperBase> edges)
        {
            if (edges == null) return;

            foreach (var edge in edges)
            {
                foreach (var node in PiPointsPopulator.EnumerateAllNodes(edge))
                {
                    var pos = node?.OriginalPosition;
                    if (pos != null)
                    {
                        Current.Add(pos.X, pos.Y);
                    }
                }
            }
        }

        public bool Contains(double x, double y)
        {
            if (_points.Count == 0) return false;

            // Probing the cells one tolerance step away on each axis reaches every point within
            // tolerance. With tolerance 0.01 and x = 0.015 (cell 1), a stored x of 0.006 sits in
            // cell 0, which the probe at 0.005 reaches. Once any probed cell is occupied, every
            // stored point is scanned, so a key shared by two cells costs only a scan.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (!_buckets.Contains(BucketKey(x + (dx * _tolerance), y + (dy * _tolerance))))
                    {
                        continue;
                    }

                    if (_points.Any(p => Math.Abs(p.X - x) <= _tolerance && Math.Abs(p.Y - y) <= _tolerance))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public bool MeetsDuplicate(NodeWrapper node)
        {
            var pos = node?.OriginalPosition;
            return pos != null && Contains(pos.X, pos.Y);
        }

        private void Add(double x, double y)
        {
            _buckets.Add(BucketKey(x, y));
            _points.Add(new Point2dWrapper { X = x, Y = y });
        }

        private long BucketKey(double x, double y)
        {
            // Floor keeps negative coordinates in their own cells: with tolerance 0.5, -1.1 maps
            // to -3 and 3.2 maps to 6. The 397 multiply and the XOR fold both cells into one key,
            // which two different cells can share.
            var bx = (long)Math.Floor(x / _tolerance);
            var by = (long)Math.Floor(y / _tolerance);
            return (bx * 397L) ^ by;
        }

        /// <summary>
        /// This instance is created with GlobalEqualPointTolerance as read at that moment, and
        /// ResetCaptured reads that value again for each fresh instance.
        /// </summary>
        public static FullyEnclosedEndpointIndex Current { get; private set; }
            = new FullyEnclosedEndpointIndex(DocumentManager.GlobalEqualPointTolerance);
    }
}
