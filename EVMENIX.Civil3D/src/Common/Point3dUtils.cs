/*
 * Static helpers that turn curve and feature-line geometry into the point and node wrappers used
 * by grading. They record each node's arc-length distance along a curve in a SplitInfo,
 * interpolate Z for 2D nodes along a feature line's vertex chain, sample points at curve
 * parameters, drop near-duplicate points, build name strings from nodes and add COGO points inside
 * a caller's transaction. Most methods stand alone. ComputeZCoordinates and the FeatureLine
 * overload of ComputeZForNode both pass into the Point3dCollection overload, which runs the
 * nearest-segment search. Tolerance equality comes from CustomPoint3dComparer: the global
 * equal-point tolerance for deduplication and a fixed 0.1 for parameter sampling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using DBPoint = Autodesk.AutoCAD.DatabaseServices.DBPoint;
using Exception = System.Exception;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace EVMENIX.Civil3D.Common;

    public static class Point3dUtils
    {
        /// <summary>
        /// Built once when the class is first touched, so the tolerance it holds is the value
        /// GlobalEqualPointTolerance had at that moment.
        /// </summary>
        internal static CustomPoint3dComparer _comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance,false);
        /// <summary>
        /// Adds node parameters to SplitInfo using a curve (polyline or feature line).
        /// Distance is the arc length from the curve's StartPoint.
        /// </summary>
        public static SplitInfo AddNodeParametersToSplitInfo(SplitInfo splitInfo, Curve curve)
        {
            // This is the same reference as splitInfo, so the pairs added in the loop change the
            // caller's object, and the method returns that same object.
            var updatedSplitInfo = splitInfo;
            var logger = GradingFeatureLinesLogger.Instance;

            foreach (var node in splitInfo.EdgeWrapperBase.Nodes)
            {
                // Each node is handled on its own. An AutoCAD runtime exception skips the node
                // silently, while any other exception is logged with the node position and curve
                // handle. In both cases the loop goes on to the next node.
                try
                {
                    // Passing false means the curve is not extended, so a node lying beyond either
                    // end maps to that end point. The on-curve check then confirms the point
                    // within 1e-6 and returns it as Item1 of its tuple.
                    Point3d closestPoint = curve.GetClosestPointTo(node.OriginalPosition.GetAutocadPoint3d(), false);
                    var onPoint = global::Utils.CurveUtils.Checker.IsPointOnCurve(curve, closestPoint, false, 1e-06);
                
                    if (onPoint.HasValue)
                    {
                        Point3d pointOnCurve = onPoint.Value.Item1;

                        // Use Curve methods (works for Polyline, FeatureLine, Line, Arc, etc.)
                        double parameter = curve.GetParameterAtPoint(pointOnCurve);
                        // For a single straight 10-unit segment, a node at its midpoint gives
                        // parameter 0.5 and distance 5.
                        double distance = curve.GetDistanceAtParameter(parameter); // Arc-length from StartPoint
                    
                        
                        // Pairs are added in the order of EdgeWrapperBase.Nodes and are not sorted
                        // by distance here.
                        var param = new PointDistancePair(node, distance);
                        splitInfo.AddParameterPointPair(param);
                    }
                    else
                    {
                        // Debug output for skipped points
                        logger.LogOperation(
                            "EdgeWrapperBase.AddNodeParametersToSplitInfo", 
                            "Skipping invalid point during split info processing",
                            new Dictionary<string, object>
                            {
                                { "NodePosition", $"({node.OriginalPosition.X}, {node.OriginalPosition.Y}, {node.OriginalPosition.Z})" },
                                { "CurveId", curve.ObjectId.Handle.Value.ToString() },
                                { "Reason", "Point is not on curve" }
                            }
                        );
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                }
                catch (System.Exception e)
                {
                    // Log unexpected errors with full exception info
                    logger.LogError(
                        "EdgeWrapperBase.AddNodeParametersToSplitInfo", 
                        "Exception processing node point",
                        e,
                        new Dictionary<string, object>
                        {
                            { "NodePosition", $"({node.OriginalPosition.X}, {node.OriginalPosition.Y}, {node.OriginalPosition.Z})" },
                            { "CurveId", curve.ObjectId.Handle.Value.ToString() }
                        }
                    );
                }
            }

            return updatedSplitInfo;
        }
        
        public static List<Point3dWrapper> ComputeZCoordinates(Autodesk.Civil.DatabaseServices.FeatureLine featureLine,
            List<Point2dWrapper> nodes)
        {
            // The output holds one entry per input node, in the same order.
            var adjustedNodes = new List<Point3dWrapper>();
            using (var points3d = featureLine.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints))
            {
                foreach (var node in nodes)
                {
                    // Each node is resolved by the FeatureLine overload, which reads the feature
                    // line's vertices itself.
                    var projectedNode = ComputeZForNode(featureLine, node);
                    adjustedNodes.Add(projectedNode);
                }
            }

            return adjustedNodes;
        }

        public static Point3dWrapper ComputeZForNode(Autodesk.Civil.DatabaseServices.FeatureLine featureLine,
            Point2dWrapper node)
        {
            // The collection is disposed when the method returns, after the Z has been computed
            // from it.
            using var points3d = featureLine.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints);
            return ComputeZForNode(points3d, node);
        }

        public static Point3dWrapper ComputeZForNode(Point3dCollection points, Point2dWrapper node)
        
        {
            // With fewer than two points the loop never runs, found stays false and the returned Z
            // is 0.
            int n = points.Count;

            double minDist2 = double.MaxValue;
            double bestZ = 0.0;
            bool found = false;

            for (int i = 0; i < n - 1; i++)
            {
                var p1 = points[i];
                var p2 = points[i + 1];

                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                double seg2 = dx * dx + dy * dy;

                // Skip degenerate / invalid segments
                if (seg2 <= 1e-12) continue;

                // t is the position of the node's perpendicular foot along the segment. For
                // p1=(0,0,10), p2=(10,0,20) and node (4,3): t=40/100=0.4, the foot is (4,0),
                // dist2=9 and Z=14.
                double t = ((node.X - p1.X) * dx + (node.Y - p1.Y) * dy) / seg2;

                // Clamping keeps the foot on the segment, so a node past either end takes that
                // end's Z.
                if (t < 0.0) t = 0.0;
                else if (t > 1.0) t = 1.0;

                double px = p1.X + t * dx;
                double py = p1.Y + t * dy;

                double ddx = node.X - px;
                double ddy = node.Y - py;
                double dist2 = ddx * ddx + ddy * ddy;

                // Because the test is strict, a tie keeps the earlier segment. A node exactly on a
                // shared vertex gets that vertex's Z either way.
                if (dist2 < minDist2)
                {
                    minDist2 = dist2;
                    bestZ = p1.Z + t * (p2.Z - p1.Z);
                    found = true;
                }
            }

            // X and Y come straight from the node and only Z is derived. The 0.0 fallback looks
            // the same as a real elevation of 0.
            return new Point3dWrapper(node.X, node.Y, found ? bestZ : 0.0);
        }

        /// <summary>
        /// A non-zero digits value uses Math.Round, which throws for values below 0 or above 15.
        /// </summary>
        public static Point3dWrapper RoundPointCoordinates(Point3dWrapper point, int digits = 0)
        {
            if (digits != 0)
            {
                // Round X, Y, and Z to the specified number of digits
                return new Point3dWrapper(
                    Math.Round(point.X, digits),
                    Math.Round(point.Y, digits),
                    Math.Round(point.Z, digits));
            }

            // Round X, Y, and Z to the nearest whole number and cast to int
            return new Point3dWrapper(
                (int)point.X,
                (int)point.Y,
                (int)point.Z);
        }

        public static List<NodeWrapper> GetNodeWrappers(Point3dCollection points)
        {
            var nodeWrappers = new List<NodeWrapper>();
            // One NodeWrapper is made per point, in collection order.
            for (int i = 0; i < points.Count; i++)
            {
                using (var pointWrapper = Point3dWrapper.ToPoint3dWrapper(points[i]))
                {
                    nodeWrappers.Add(new NodeWrapper(pointWrapper));
                }
            }

            return nodeWrappers;
        }

        /// <summary>
        /// Appends to the caller's list rather than replacing it. A null curve leaves the list
        /// unchanged, and a null splitParameters throws from OrderBy.
        /// </summary>
        public static void PopulatePoint3dArray(List<Point3dWrapper> point3dArray,
            Curve curve, List<double> splitParameters)
        {
            if (curve == null)
            {
                return; // Null check to avoid invalid parameters
            }

            // Sorting puts the sampled points in order along the curve, whatever order the
            // parameters arrive in.
            var sortedParameters = splitParameters.OrderBy(p => p);
            // This fixed 0.1 tolerance is separate from GlobalEqualPointTolerance.
            var customComparer = new CustomPoint3dComparer(0.1, false);
        
            foreach (var parameter in sortedParameters)
            {
                // There is no try here, so an exception from GetPointAtParameter reaches the
                // caller and the points already appended stay in the list.
                Point3d pointAtParameter = curve.GetPointAtParameter(parameter);
                using (var tempPointWrapper = Point3dWrapper.ToPoint3dWrapper(pointAtParameter))
                {
                    // Check if the point is unique based on the custom comparer
                    if (!point3dArray.Any(pt => customComparer.Equals(tempPointWrapper, pt)))
                    {
                        point3dArray.Add(tempPointWrapper); // Add if unique
                    }
                }
            }
        }

        /// <summary>
        /// Must run inside an open transaction on the Civil active document, because the new point
        /// is opened through tr. Returns true on success; any exception is logged and gives false.
        /// </summary>
        public static bool CreateCogoPoint(Transaction tr, Point3d position, string description)
        {
            CogoPoint? cogoPoint = null;

            try
            {
                // Start with an automatically assigned name
                cogoPoint = tr.GetObject(CivilApplication.ActiveDocument.CogoPoints
                    .Add(position, description ?? "", true), // Auto-assign name initially
                    OpenMode.ForWrite) as CogoPoint;
        
                // Set the RawDescription to avoid description parsing issues
                cogoPoint.RawDescription = description;

                // The collection has already added the point to the database and the transaction
                // opened it above.

                return true;
            }
            catch (Exception ex)
            {
                // Debug output for the exception
                GradingFeatureLinesLogger.Debug("\nError creating CogoPoint: " + ex.Message);

                // Attempt to dispose of the created point only if it wasn't successfully added
                if (cogoPoint != null && cogoPoint.ObjectId.IsNull)
                {
                    cogoPoint.Dispose(); // Ensure cleanup in case of failure
                }

                return false; // Return false to indicate failure
            }
        }

        /// <summary>
        /// Nodes are ordered by original X, then Y, then Z. Each node becomes its rounded X-Y-Z
        /// truncated to ints, and all of them are joined with '-'. Rounded (10.6,20,3) and
        /// (5,7.9,1) give "5-7-1-10-20-3", and an empty list gives "".
        /// </summary>
        public static string GenerateUniqueNameFromPoints(List<NodeWrapper> points)
        {
            return string.Join("-", 
                points
                    .OrderBy(point => point.OriginalPosition.X)
                    .ThenBy(point => point.OriginalPosition.Y)
                    .ThenBy(point => point.OriginalPosition.Z) // Use OriginalPosition.Z instead of RoundedPosition.Z
                    .Select(point => $"{(int)point.RoundedPosition.X}-{(int)point.RoundedPosition.Y}-{(int)point.RoundedPosition.Z}") // Cast individual components to (int)
            );
        }

        /// <summary>
        /// Keeps the first occurrence of each point and preserves input order. edgeIndex is used
        /// only in the log entry.
        /// </summary>
        public static List<Point3dWrapper> RemoveDuplicatePoints(List<Point3dWrapper> points, int edgeIndex)
        {
            var logger = GradingFeatureLinesLogger.Instance;
            var uniquePoints = new List<Point3dWrapper>();
            
            // Use the global tolerance for duplicate detection
            var tolerance = DocumentManager.GlobalEqualPointTolerance;
            var comparer = new CustomPoint3dComparer(tolerance, false);
            
            // Track removed points for logging
            int originalCount = points.Count;
            
            foreach (var point in points)
            {
                bool isDuplicate = false;
                
                // Check if this point is a duplicate of any point we've already added
                foreach (var existingPoint in uniquePoints)
                {
                    if (comparer.Equals(point, existingPoint))
                    {
                        isDuplicate = true;
                        break;
                    }
                }
                
                if (!isDuplicate)
                {
                    uniquePoints.Add(point);
                }
            }
            
            int removedCount = originalCount - uniquePoints.Count;
            
            // The operation is logged only when something was removed.
            if (removedCount > 0)
            {
                logger.LogOperation(
                    "Point3dUtils.RemoveDuplicatePoints",
                    $"Removed duplicate points from point array",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "EdgeIndex", edgeIndex },
                        { "OriginalCount", originalCount },
                        { "UniqueCount", uniquePoints.Count },
                        { "DuplicatesRemoved", removedCount }
                    }
                );
                
                GradingFeatureLinesLogger.Debug($"\nRemoved {removedCount} duplicate points (from {originalCount} to {uniquePoints.Count})\n");
            }
            
            return uniquePoints;
        }
        
        public static void Cleanup()
        {
        }
    }
