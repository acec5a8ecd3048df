using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Memoises the curve parameter resolved for a (curve, node) pair so the same pair
    /// is not projected again within one pass. Not thread-safe.
    /// </summary>
    public sealed class HangingDetectorProjectionCache
    {
        /// <summary>Lookups answered from the cache without a projection.</summary>
        public int CacheHits { get; private set; }

        /// <summary>Lookups that fell through to a real projection.</summary>
        public int CacheMisses { get; private set; }

        /// <summary>Distinct (curve, node) pairs memoised this pass.</summary>
        public int EntryCount { get; private set; }

        /// <summary>
        /// Returns the memoised parameter for the (curve, node) pair, or false when the
        /// pair has not been projected yet this pass. Null inputs and objects that have
        /// no stable identity are never answered from the cache.
        /// </summary>
        public bool TryGet(Curve curve, NodeWrapper node, out double parameter)
        {
            parameter = 0.0;
            if (!CanCache(curve, node))
            {
                return false;
            }

            if (_parameters.TryGetValue(curve.ObjectId, out var perCurve) &&
                perCurve.TryGetValue(node, out parameter))
            {
                CacheHits++;
                return true;
            }

            CacheMisses++;
            return false;
        }

        /// <summary>
        /// Records the parameter resolved for the (curve, node) pair. Null inputs and
        /// objects that have no stable identity are not stored.
        /// </summary>
        public void Store(Curve curve, NodeWrapper node, double parameter)
        {
            if (!CanCache(curve, node))
            {
                return;
            }

            if (!_parameters.TryGetValue(curve.ObjectId, out var perCurve))
            {
                perCurve = new Dictionary<NodeWrapper, double>();
                _parameters.Add(curve.ObjectId, perCurve);
            }

            // EntryCount only increases for a new pair. Storing the same pair again overwrites the
            // parameter and leaves the count unchanged.
            if (!perCurve.ContainsKey(node))
            {
                EntryCount++;
            }
            perCurve[node] = parameter;
        }

        private static bool CanCache(Curve curve, NodeWrapper node)
        {
            // A node without a position is left out, as is a curve without a valid ObjectId.
            return curve != null && node != null && node.OriginalPosition != null &&
                   curve.ObjectId.IsValid && !curve.ObjectId.IsNull;
        }

        /// <summary>(node, parameter) per curve.</summary>
        private readonly Dictionary<ObjectId, Dictionary<NodeWrapper, double>> _parameters =
            new Dictionary<ObjectId, Dictionary<NodeWrapper, double>>();
    }
}
