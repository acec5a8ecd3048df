using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Extensions;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;

namespace EVMENIX.Civil3D.Common
{
    public class SplitInfo : INullable
    {
        // Only null default value
        public EdgeWrapperBase EdgeWrapperBase { get; set; } = null;
        public bool IsValid { get; set; }
        public Dictionary<double, PointDistancePair> ParameterPointPairs { get; set; } = new Dictionary<double, PointDistancePair>();
        public Dictionary<double, PointDistancePair> RemovedParameterPointPairs { get; set; } = new Dictionary<double, PointDistancePair>();
        public string LayerName { get; set; } = string.Empty;
        public ActionResultType SplitResultType = ActionResultType.None;

        public SplitInfo(EdgeWrapperBase edgeWrapperBase)
        {
            EdgeWrapperBase = edgeWrapperBase;
            // This throws if edgeWrapperBase is null. The parameterless constructor is the way to
            // make an empty instance.
            LayerName = edgeWrapperBase.LayerName;
        }

        public SplitInfo() { }

        /// <summary>
        /// Used for INullable, so an instance built with the parameterless constructor reports as
        /// null until an edge is set.
        /// </summary>
        public bool IsNull
        {
            get { return this.EdgeWrapperBase == null; }
        }

        internal void ToggleIsValid(ActionResultType validity)
        {
            // As in ExtensionInfo, None maps to invalid here, the opposite default. IsValid and
            // SplitResultType are kept in step.
            bool isValid = validity == ActionResultType.Valid;
            IsValid = isValid;
            SplitResultType = isValid ? ActionResultType.Valid : ActionResultType.Invalid;
        }

        /// <summary>
        /// Checks if a point distance pair already exists with the given distance and node position.
        /// </summary>
        /// <param name="distance">Distance along the edge from start point</param>
        /// <param name="nodePosition">Position of the node</param>
        /// <param name="tolerance">Tolerance for distance comparison (default: DocumentManager.GlobalEqualPointTolerance)</param>
        /// <returns>True if a matching point distance pair exists</returns>
        public bool ParameterPointPairExists(double distance, Point3dWrapper nodePosition, double? tolerance = null)
        {
            double tol = tolerance ?? DocumentManager.GlobalEqualPointTolerance;
            var comparor = new CustomPoint3dComparer(tol);

            // A duplicate needs both a near distance and the same node position, so two nodes at
            // nearly the same distance but different points are both kept. The distance is the
            // key, so AddParameterPointPair keeps only the first at exactly the same distance.
            return ParameterPointPairs.Values.Any(ppp =>
                Math.Abs(ppp.Distance - distance) <= tol &&
                comparor.Equals(ppp.Node.OriginalPosition, nodePosition));
        }

        /// <summary>
        /// Adds a point distance pair to the regular ParameterPointPairs dictionary if it doesn't already exist.
        /// Uses the distance as the key for efficient storage and retrieval.
        /// </summary>
        /// <param name="pointDistancePair">The point distance pair to add</param>
        /// <returns>True if the point was added, false if it already existed or its distance key is taken</returns>
        public bool AddParameterPointPair(PointDistancePair pointDistancePair)
        {
            // Ensure no nan values
            if (pointDistancePair == null
                || pointDistancePair.Node == null
                || double.IsNaN(pointDistancePair.Distance)
                || double.IsInfinity(pointDistancePair.Distance))
            {
                return false;
            }

            // The raw distance is the key, so keys differ even for distances within tolerance.
            // Lookups by key need the exact double.
            double distance = pointDistancePair.Distance;

            // Check for duplicates using our helper method
            if (ParameterPointPairExists(distance, pointDistancePair.Node.OriginalPosition)
                || ParameterPointPairs.ContainsKey(distance))
            {
                return false; // Point already exists
            }

            // Use distance as key for O(1) lookups
            ParameterPointPairs[distance] = pointDistancePair;
            return true; // Point added successfully
        }

        /// <summary>
        /// Moves a point distance pair from ParameterPointPairs to RemovedParameterPointPairs
        /// and marks its associated owner node as IsErased = true.
        /// </summary>
        /// <param name="distance">The distance key of the pair to move</param>
        /// <param name="parentEdge">The parent edge to update nodes in</param>
        /// <param name="tolerance">Tolerance for distance comparison (default: DocumentManager.GlobalEqualPointTolerance)</param>
        /// <returns>True if the pair was found and moved, false otherwise</returns>
        public bool MoveParameterPointPairToRemoved(double distance, EdgeWrapperBase parentEdge, double? tolerance = null)
        {
            // The lookup uses the exact key, so the tolerance parameter is used only for matching
            // node positions, not for finding the pair.
            if (ParameterPointPairs.TryGetValue(distance, out var pair))
            {
                // Move to removed collection
                ParameterPointPairs.Remove(distance);
                // A pair removed twice at the same distance keeps only the latest one in the
                // removed set.
                RemovedParameterPointPairs[distance] = pair;

                // Update the node in parent edge if node is not in null
                if (parentEdge?.Nodes != null)
                {
                    double tol = tolerance ?? DocumentManager.GlobalEqualPointTolerance;
                    var comparor = new CustomPoint3dComparer(tol);

                    bool nodeUpdated = false;
                    // Every node at the same position within tolerance is marked, which can
                    // include more than one node.
                    foreach (var node in parentEdge.Nodes.Where(n => 
                        comparor.Equals(n.OriginalPosition, pair.Node.OriginalPosition)))
                    {
                        node.IsErased = true;
                        nodeUpdated = true;
                    }
                    
                    // Invalidate cache if nodes were updated
                    if (nodeUpdated)
                    {
                        // Cache invalidation happens only when a node actually changed, to avoid
                        // rebuilding it needlessly.
                        parentEdge.InvalidateNodeCache();
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Orders the parameter point pairs by distance and returns the ordered list.
        /// </summary>
        /// <returns>List of PointDistancePair objects ordered by distance</returns>
        public List<PointDistancePair> GetParameterPointPairsOrderedByDistance()
        {
            // Order among equal distances is not defined, but exact-duplicate keys cannot occur.
            return ParameterPointPairs.Values.OrderBy(ppp => ppp.Distance).ToList();
        }
    }
}
