/*
 * Builds lightweight polylines for split operations and wraps them as edge wrappers. One path
 * clones a source polyline and inserts extra vertices at split points or at along-curve distances:
 * each candidate becomes a distance, is filtered against the ends, the existing vertices and the
 * other candidates, and is then inserted from the far end backwards, with each arc bulge split so
 * the shape is kept. Another path sorts arbitrary points by distance along a curve, adds source
 * vertices between them on straight spans, rebuilds a polyline with bulges taken from the source
 * arcs or fitted through a midpoint, and can append it to the current space while erasing the
 * curve. Two factory methods wrap a polyline and choose the closed-polyline wrapper when
 * CurveProcessor says so.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPoint = Autodesk.AutoCAD.Geometry.Point3d;
using AcadPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// PolyEdgeWrapper utility class for preparation check split operations
    /// </summary>
    public class PolyEdgeWrapperUtils
    {
        /// <summary>
        /// Shared singleton logger used for the structured LogOperation and LogError entries; the
        /// Debug lines go through the static method on the same logger class.
        /// </summary>
        private static readonly EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger _logger = Common.Loggers.GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Creates a poly edge wrapper for split operations with proper object ID and parameter range setup
        /// </summary>
        /// <param name="newPolyline">The new polyline created from feature line</param>
        /// <param name="splitInfo">Split information</param>
        /// <param name="objectId">The base object ID for the wrapper</param>
        /// <returns>Configured EdgeWrapperBase for split operations</returns>
        public static EdgeWrapperBase CreatePolyEdgeWrapper(Polyline newPolyline, SplitInfo splitInfo,
                                                                     ObjectId objectId, EdgeAttributes attributes, string jsonLayerName)
        {
            // The start entry tolerates a null polyline or null split info by logging 0 or false,
            // so this logging step cannot throw on null arguments; the objectId handle is still
            // read directly.
            _logger.LogOperation("CurveUtils.CreatePolyEdgeWrapper", "Creating poly edge wrapper for preparation check",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "PolylineVertexCount", newPolyline?.NumberOfVertices ?? 0 },
                    { "SplitInfoValid", splitInfo?.IsValid ?? false },
                    { "SplitPointCount", splitInfo?.ParameterPointPairs?.Count ?? 0 },
                    { "ObjectId", objectId.Handle.Value.ToString() },
                    { "JsonLayerName", jsonLayerName }
                });
            GradingFeatureLinesLogger.Debug(
                $"\nCreating poly edge wrapper for split operation (ID: {objectId.Handle})\n"
            );

            // A null polyline skips the CurveProcessor check and always falls through to the plain
            // PolyEdgeWrapper; only a non-null polyline that the processor accepts gets the closed
            // variant.
            EdgeWrapperBase newPolyEdgeWrapper = newPolyline != null && CurveProcessor.ComputeUseClosedPolyEdgeWrapperForLwPolyline(newPolyline)
                ? new PolyEdgeWrapperClosedPolyline2d(newPolyline, false, jsonLayerName)
                : new PolyEdgeWrapper(newPolyline, false, jsonLayerName);

            // Split info, object id and attributes are assigned after construction, so the
            // wrapper's own constructor never sees them; they are stored as passed, including null
            // split info or attributes.
            newPolyEdgeWrapper.SplitInfo = splitInfo;
            newPolyEdgeWrapper.ObjectId = objectId;
            newPolyEdgeWrapper.Attributes = attributes;

            // Reading StartPoint and EndPoint here runs after the wrapper is fully set up, so the
            // logged endpoints are those the wrapper reports for the polyline it was given.
            _logger.LogOperation("CurveUtils.CreatePolyEdgeWrapper.Complete", "Poly edge wrapper created for preparation check",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "WrapperType", newPolyEdgeWrapper.GetType().Name },
                    { "StartPoint", $"({newPolyEdgeWrapper.StartPoint.X}, {newPolyEdgeWrapper.StartPoint.Y}, {newPolyEdgeWrapper.StartPoint.Z})" },
                    { "EndPoint", $"({newPolyEdgeWrapper.EndPoint.X}, {newPolyEdgeWrapper.EndPoint.Y}, {newPolyEdgeWrapper.EndPoint.Z})" },
                    { "ObjectId", objectId.Handle.Value.ToString() }
                });

            return newPolyEdgeWrapper;
        }

        /// <summary>
        /// Creates a poly edge wrapper for split operations from a feature line with proper object ID and parameter range setup
        /// </summary>
        /// <param name="newPolyline">The new polyline created from feature line</param>
        /// <param name="featureLineObjectId">The feature line object ID</param>
        /// <param name="featureLineReference">The feature line reference</param>
        /// <param name="splitInfo">Split information</param>
        /// <param name="objectId">The base object ID for the wrapper</param>
        /// <returns>Configured EdgeWrapperBase for split operations</returns>
        internal static EdgeWrapperBase CreatePolyEdgeWrapperFromFeatureline(Polyline newPolyline, ObjectId featureLineObjectId,
                                                                     Autodesk.Civil.DatabaseServices.FeatureLine featureLineReference,
                                                                     SplitInfo splitInfo,
                                                                     ObjectId objectId, EdgeAttributes attributes, string jsonLayerName)
        {
            // Same start entry as the plain factory, plus the feature line handle and whether a
            // feature line reference was supplied.
            _logger.LogOperation("CurveUtils.CreatePolyEdgeWrapperFromFeatureline", "Creating poly edge wrapper with feature line for preparation check",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "PolylineVertexCount", newPolyline?.NumberOfVertices ?? 0 },
                    { "SplitInfoValid", splitInfo?.IsValid ?? false },
                    { "SplitPointCount", splitInfo?.ParameterPointPairs?.Count ?? 0 },
                    { "ObjectId", objectId.Handle.Value.ToString() },
                    { "FeatureLineObjectId", featureLineObjectId.Handle.Value.ToString() },
                    { "JsonLayerName", jsonLayerName },
                    { "HasFeatureLineReference", featureLineReference != null }
                });
            GradingFeatureLinesLogger.Debug(
                $"\nCreating poly edge wrapper with feature line for split operation (ID: {objectId.Handle})\n"
            );

            // Wrapper selection is identical to CreatePolyEdgeWrapper; this variant differs only
            // in also storing the feature line id and reference.
            EdgeWrapperBase newPolyEdgeWrapper = newPolyline != null && CurveProcessor.ComputeUseClosedPolyEdgeWrapperForLwPolyline(newPolyline)
                ? new PolyEdgeWrapperClosedPolyline2d(newPolyline, false, jsonLayerName)
                : new PolyEdgeWrapper(newPolyline, false, jsonLayerName);
            // The feature line id and reference are set before the split info and object id; they
            // are plain property assignments, so a null reference is stored as null.
            newPolyEdgeWrapper.FeatureLineObjectId = featureLineObjectId;
            newPolyEdgeWrapper.FeatureLineReference = featureLineReference;
            newPolyEdgeWrapper.SplitInfo = splitInfo;
            newPolyEdgeWrapper.ObjectId = objectId;
            newPolyEdgeWrapper.Attributes = attributes;

            _logger.LogOperation("CurveUtils.CreatePolyEdgeWrapperFromFeatureline.Complete", "Poly edge wrapper with feature line created for preparation check",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "WrapperType", newPolyEdgeWrapper.GetType().Name },
                    { "StartPoint", $"({newPolyEdgeWrapper.StartPoint.X}, {newPolyEdgeWrapper.StartPoint.Y}, {newPolyEdgeWrapper.StartPoint.Z})" },
                    { "EndPoint", $"({newPolyEdgeWrapper.EndPoint.X}, {newPolyEdgeWrapper.EndPoint.Y}, {newPolyEdgeWrapper.EndPoint.Z})" },
                    { "ObjectId", objectId.Handle.Value.ToString() },
                    { "FeatureLineObjectId", featureLineObjectId.Handle.Value.ToString() }
                });

            return newPolyEdgeWrapper;
        }

        /// <summary>
        /// Creates a new LINE with vertices inserted at split distances (same geometry as clone, new ObjectId).
        /// </summary>
        public static AcadPolyline CreatePolylineWithSplitVertices(AcadPolyline source,
            List<Point3dWrapper> splitPoints)
        {
            // Only a null source is rejected; a polyline with no vertices is cloned as an empty
            // polyline and later left untouched by InsertVerticesAtDistances.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // All work happens on a copy that is not added to any database here; the caller owns
            // the returned polyline and the source is never modified.
            AcadPolyline result = ClonePolylineGeometry(source);

            // Without split points the method still returns a fresh copy, so callers always
            // receive a new object.
            if (splitPoints == null || splitPoints.Count == 0)
            {
                return result;
            }

            // The document-wide equal-point tolerance governs every filter below: closeness to the
            // ends, to existing vertices and between split points.
            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            // Points are reduced to sorted, de-duplicated interior distances measured on the
            // clone; since the clone has the same geometry, these equal distances on the source.
            List<double> distances = CollectInteriorSplitDistances(result, splitPoints, tolerance);
            // The distances are then turned into real vertices, with arcs split so the outline
            // does not change.
            InsertVerticesAtDistances(result, distances, tolerance);

            return result;
        }

        /// <summary>
        /// Creates a new LINE with vertices inserted at explicit along-curve distances (VP grid hits).
        /// </summary>
        public static AcadPolyline CreatePolylineWithSplitVerticesFromDistances(AcadPolyline source,
            IReadOnlyList<double> alongCurveDistances)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            AcadPolyline result = ClonePolylineGeometry(source);

            if (alongCurveDistances == null || alongCurveDistances.Count == 0)
            {
                return result;
            }

            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            // The length and the vertex distances are read once, before any insertion, so every
            // filter below compares against the original vertices only.
            double length = result.Length;
            List<double> vertexDistances = BuildPolylineVertexDistances(result);
            List<double> distances = new List<double>();

            // Sorting ascending lets the duplicate check below compare each distance only with the
            // last accepted one, e.g. with tolerance 0.001 the inputs 4.0, 2.0, 2.0005 become 2.0
            // and 4.0.
            foreach (double d in alongCurveDistances.OrderBy(d => d))
            {
                // Distances within tolerance of either end are dropped, as are negative ones or
                // ones beyond the length, since a vertex there would sit on the start or end
                // point.
                if (d <= tolerance || d >= length - tolerance)
                {
                    continue;
                }

                // A distance that falls within tolerance of an existing vertex would create a
                // zero-length segment, so it is skipped.
                if (IsNearExistingVertex(vertexDistances, d, tolerance))
                {
                    continue;
                }

                // distances[^1] is the last accepted value; ascending order means only that
                // neighbour can be within tolerance.
                if (distances.Count > 0 && Math.Abs(distances[^1] - d) <= tolerance)
                {
                    continue;
                }

                distances.Add(d);
            }

            InsertVerticesAtDistances(result, distances, tolerance);

            return result;
        }

        /// <summary>
        /// Copies the entity properties, plane, elevation, closed flag and every vertex with its
        /// bulge and start and end widths, giving the same shape in a new polyline outside the
        /// database.
        /// </summary>
        private static AcadPolyline ClonePolylineGeometry(AcadPolyline source)
        {
            AcadPolyline clone = new AcadPolyline();
            // SetPropertiesFrom carries over the general entity properties such as layer and
            // colour; the polyline-specific plane and flag values are copied explicitly after it.
            clone.SetPropertiesFrom(source);
            clone.Normal = source.Normal;
            clone.Elevation = source.Elevation;
            clone.Closed = source.Closed;

            // Vertices are appended in the same order at the same index, so index i of the clone
            // matches index i of the source and bulges stay on the same segments.
            for (int i = 0; i < source.NumberOfVertices; i++)
            {
                clone.AddVertexAt(i, source.GetPoint2dAt(i), source.GetBulgeAt(i),
                    source.GetStartWidthAt(i), source.GetEndWidthAt(i));
            }

            return clone;
        }

        /// <summary>
        /// Turns split points into interior along-curve distances on the polyline: points close to
        /// an existing vertex, points that cannot be projected, points near the ends and points
        /// near vertex distances are dropped, and the rest are sorted and merged within tolerance.
        /// </summary>
        private static List<double> CollectInteriorSplitDistances(AcadPolyline polyline,
            List<Point3dWrapper> splitPoints, double tolerance)
        {
            List<double> distances = new List<double>();
            if (polyline == null || splitPoints == null || splitPoints.Count == 0)
            {
                return distances;
            }

            double length = polyline.Length;
            List<double> vertexDistances = BuildPolylineVertexDistances(polyline);
            // The cell size doubles as the per-axis closeness tolerance in IsNearSourceVertex; the
            // 1e-6 fallback avoids dividing by zero when the tolerance is zero or negative.
            double cellSize = tolerance > 0 ? tolerance : 1e-6;
            // Spatial hash of the polyline's vertices keyed by integer cell coordinates, so each
            // split point is compared only with vertices in nearby cells rather than with every
            // vertex.
            Dictionary<(long x, long y), List<Point2d>> verticesByCell = new Dictionary<(long x, long y), List<Point2d>>();

            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                Point2d vertex = polyline.GetPoint2dAt(i);
                (long x, long y) key = ((long)Math.Floor(vertex.X / cellSize), (long)Math.Floor(vertex.Y / cellSize));
                if (!verticesByCell.TryGetValue(key, out List<Point2d> cellVertices))
                {
                    cellVertices = new List<Point2d>();
                    verticesByCell[key] = cellVertices;
                }

                cellVertices.Add(vertex);
            }

            // Null entries in the split list are skipped silently.
            foreach (Point3dWrapper point in splitPoints.Where(p => p != null))
            {
                // The first filter works in plane coordinates: a split point lying on a vertex is
                // dropped before any projection onto the curve is attempted.
                if (IsNearSourceVertex(point, verticesByCell, cellSize))
                {
                    continue;
                }

                double distance;
                try
                {
                    // Passing false keeps the projection on the polyline itself rather than its
                    // extension, so a point beyond an end projects onto that end and is then
                    // removed by the end check.
                    AcadPoint closest = polyline.GetClosestPointTo(point.GetAutocadPoint3d(), false);
                    distance = polyline.GetDistAtPoint(closest);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // A failed AutoCAD geometry query drops only this point; other exceptions are
                    // not caught here.
                    continue;
                }

                // Example with length 100 and tolerance 0.001: distances 0.0005 and 99.9995 are
                // dropped, while 0.002 is kept.
                if (distance <= tolerance || distance >= length - tolerance)
                {
                    continue;
                }

                // The second vertex filter works on distances, catching a point that projects onto
                // a vertex even though it was not near it in plan.
                if (IsNearExistingVertex(vertexDistances, distance, tolerance))
                {
                    continue;
                }

                distances.Add(distance);
            }

            // After sorting, each distance is compared with the last kept one, not the last one
            // seen: with tolerance 0.001, the sequence 5.0, 5.0008, 5.0015 keeps 5.0 and 5.0015.
            distances.Sort();
            List<double> deduped = new List<double>(distances.Count);
            foreach (double d in distances)
            {
                if (deduped.Count == 0 || Math.Abs(deduped[^1] - d) > tolerance)
                {
                    deduped.Add(d);
                }
            }

            return deduped;
        }

        /// <summary>
        /// True when some vertex lies within the tolerance of the point on both X and Y, which is a
        /// square test rather than a circular distance.
        /// </summary>
        private static bool IsNearSourceVertex(Point3dWrapper point,
            Dictionary<(long x, long y), List<Point2d>> verticesByCell, double tolerance)
        {
            // The point's Z is ignored; only X and Y are mapped to a cell with the same floor
            // division used when the cells were built.
            long cellX = (long)Math.Floor(point.X / tolerance);
            long cellY = (long)Math.Floor(point.Y / tolerance);

            // Because the cell size equals the tolerance, any vertex within the tolerance on each
            // axis sits at most one cell away, so scanning the 3 by 3 block around the point finds
            // every candidate.
            for (long dx = -1; dx <= 1; dx++)
            {
                for (long dy = -1; dy <= 1; dy++)
                {
                    if (!verticesByCell.TryGetValue((cellX + dx, cellY + dy), out List<Point2d> cellVertices))
                    {
                        continue;
                    }

                    // Cells group vertices only coarsely, so each vertex in a neighbouring cell is
                    // still checked against the exact per-axis tolerance.
                    if (cellVertices.Any(vertex =>
                            Math.Abs(vertex.X - point.X) <= tolerance &&
                            Math.Abs(vertex.Y - point.Y) <= tolerance))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Linear scan of the vertex distance list; a null list, which BuildPolylineVertexDistances
        /// returns when a query fails, counts as no nearby vertex.
        /// </summary>
        private static bool IsNearExistingVertex(List<double> vertexDistances, double distance, double tolerance)
        {
            if (vertexDistances == null)
            {
                return false;
            }

            // Returns true as soon as any vertex distance lies within tolerance of the given
            // distance.
            return vertexDistances.Any(vertexDist => Math.Abs(vertexDist - distance) <= tolerance);
        }

        /// <summary>
        /// Inserts one vertex per accepted distance, keeping the shape; distances that fall within
        /// tolerance of a vertex or outside every segment are skipped by the single-insert step.
        /// </summary>
        private static void InsertVerticesAtDistances(AcadPolyline polyline,
            List<double> distances, double tolerance)
        {
            // A polyline with fewer than two vertices has no segment to split, so nothing is
            // inserted.
            if (polyline == null || distances == null || distances.Count == 0 ||
                polyline.NumberOfVertices < 2)
            {
                return;
            }

            // This list is shared with every InsertVertexAtDistance call below and is updated
            // after each insertion, so it always matches the polyline's current vertices.
            List<double> vertexDistances = BuildPolylineVertexDistances(polyline);
            if (vertexDistances == null || vertexDistances.Count < 2)
            {
                return;
            }

            // For a closed polyline the closing segment ends back at the start vertex, whose
            // distance is 0, so the total length is appended as that segment's end distance; e.g.
            // vertices at 0, 10, 20 on a length-30 loop give 0, 10, 20, 30.
            if (polyline.Closed)
            {
                vertexDistances.Add(polyline.Length);
            }

            // Insert from largest along-curve distance to smallest so indices stay valid.
            foreach (double distance in distances.OrderByDescending(d => d))
            {
                InsertVertexAtDistance(polyline, vertexDistances, distance, tolerance);
            }
        }

        /// <summary>
        /// Splits the segment that strictly contains the distance by adding one vertex there; an
        /// arc segment gets two sub-arc bulges so the two new segments trace the old arc.
        /// </summary>
        private static void InsertVertexAtDistance(AcadPolyline polyline,
            List<double> vertexDistances, double distance, double tolerance)
        {
            // A result of -1 means the distance lies within tolerance of a vertex or outside every
            // segment, and the polyline is left unchanged.
            int segIdx = FindInsertSegmentIndex(vertexDistances, distance, tolerance);
            if (segIdx < 0)
            {
                return;
            }

            // Insertions happen in descending distance order and each one keeps the shape, so
            // distances before the insertion point stay the same and this lookup still hits the
            // intended spot.
            AcadPoint pt = polyline.GetPointAtDist(distance);
            Point2d pt2d = new Point2d(pt.X, pt.Y);
            // The modulo wraps the end of a closed polyline's closing segment back to vertex 0; on
            // an open polyline segIdx + 1 is always a valid index.
            int originalVertexCount = polyline.NumberOfVertices;

            Point2d segStart = polyline.GetPoint2dAt(segIdx);
            // For an open polyline segIdx is at most the second-to-last index, so the wrap has no
            // effect there.
            Point2d segEnd = polyline.GetPoint2dAt((segIdx + 1) % originalVertexCount);
            // A second check in the plane: if the computed point lands within tolerance of either
            // segment end, inserting it would create a near-zero-length segment.
            if (segStart.GetDistanceTo(pt2d) <= tolerance || segEnd.GetDistanceTo(pt2d) <= tolerance)
            {
                return;
            }

            // Straight segments keep both new bulges at 0; only an arc needs splitting, and the
            // 1e-10 threshold treats tiny bulges as straight.
            double bulge = polyline.GetBulgeAt(segIdx);
            double bulge1 = 0.0;
            double bulge2 = 0.0;

            // Splitting by along-curve distance means each sub-arc's share of the included angle
            // equals its share of the arc length, for example bulge 1 split in half gives two
            // bulges of about 0.4142.
            if (Math.Abs(bulge) > 1e-10)
            {
                double segStartDist = vertexDistances[segIdx];
                double segEndDist = vertexDistances[segIdx + 1];
                bulge1 = ComputeSubArcBulge(bulge, segStartDist, segEndDist, segStartDist, distance);
                bulge2 = ComputeSubArcBulge(bulge, segStartDist, segEndDist, distance, segEndDist);
            }

            // The bulge passed to AddVertexAt belongs to the new vertex, so it governs the second
            // half from the new point to the old end, while SetBulgeAt then resets the first half.
            polyline.AddVertexAt(segIdx + 1, pt2d, bulge2, 0.0, 0.0);
            polyline.SetBulgeAt(segIdx, bulge1);

            // Keeping the shared list in step means the next, smaller distance finds its segment
            // using the current indices.
            vertexDistances.Insert(segIdx + 1, distance);
        }

        /// <summary>
        /// Returns the first segment whose open interval, shrunk by the tolerance at both ends,
        /// strictly contains the distance, or -1 if none does.
        /// </summary>
        private static int FindInsertSegmentIndex(List<double> vertexDistances, double distance, double tolerance)
        {
            if (vertexDistances == null || vertexDistances.Count < 2)
            {
                return -1;
            }

            int lastSegIndex = vertexDistances.Count - 2;
            for (int i = 0; i <= lastSegIndex; i++)
            {
                double segStart = vertexDistances[i];
                double segEnd = vertexDistances[i + 1];
                // Both bounds are strict with tolerance, e.g. for segment 10 to 20 and tolerance
                // 0.001, 10.0005 and 19.9995 are rejected while 10.002 is accepted.
                if (distance > segStart + tolerance && distance < segEnd - tolerance)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Creates a new polyline from a list of points with preserved arc bulges from the original curve
        /// </summary>
        /// <param name="points">List of points to create polyline from</param>
        /// <param name="curve">Original curve corresponding to this polyline</param>
        /// <param name="addToDatabase">Whether to add the new polyline to the database</param>
        /// <returns>The created polyline</returns>
        public static AcadPolyline CreatePolylineFromPoints(List<Point3dWrapper> points, Curve curve,
                                                       bool addToDatabase = true, EdgeWrapperBase wrapperToUpdate = null)
        {
            // This logging tolerates null points and a null curve; the later loop over points does
            // not.
            _logger.LogOperation("CurveUtils.CreatePolylineFromPoints", "Creating polyline from points for preparation check",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "InputPointCount", points?.Count ?? 0 },
                    { "BaseCurveId", curve?.ObjectId.Handle.Value.ToString() ?? "null" },
                    { "BaseCurveType", curve?.GetType().Name ?? "null" },
                    { "AddToDatabase", addToDatabase }

                });
            GradingFeatureLinesLogger.Debug($"\nCreating polyline from {points?.Count ?? 0} points for split operation\n");

            // Create point distance pairs and sort by distance
            List<PointDistancePair> pointDistances = new List<PointDistancePair>();

            // Each point's position along the curve comes from projecting it onto the curve; a
            // point that cannot be measured gets Double.MaxValue and so sorts to the end.
            foreach (var point in points)
            {
                // Despite its name, GetParameterAtPoint returns an along-curve distance, and that
                // distance is the sort key and the value passed to the bulge logic.
                double distance = GetParameterAtPoint(point, curve);
                NodeWrapper node = new NodeWrapper(point);
                pointDistances.Add(new PointDistancePair(node, distance));
            }

            // Sort by distance
            pointDistances.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            // Get sorted points and their distances
            List<Point3dWrapper> sourcePointsSorted = pointDistances.Select(pp => pp.Point).ToList();
            List<double> distanceList = pointDistances.Select(pp => pp.Distance).ToList();

            // Knot vertices are added only when the source curve is a lightweight polyline; other
            // curve types keep just the given points.
            if (curve is AcadPolyline sourcePolyline)
            {
                // Both lists are rewritten in place and stay index-aligned, so the vertex loop and
                // bulge loop below also use the added source vertices.
                InsertSourcePolylineKnotVerticesBetweenSplits(
                    sourcePolyline,
                    sourcePointsSorted,
                    distanceList,
                    DocumentManager.GlobalEqualPointTolerance);
            }

            // Verify the sorting
            bool orderVerification = VerifyParameterOrder(sourcePointsSorted, curve);
            _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.OrderVerification", "Verified parameter order of sorted points",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "OrderVerified", orderVerification }
                });

            // Create new polyline
            AcadPolyline polyline = new AcadPolyline();
            // Vertices are added as X and Y only, with zero bulge and zero widths; the new
            // polyline is open and copies no entity properties, elevation or normal from the
            // curve.
            for (int i = 0; i < sourcePointsSorted.Count; i++)
            {
                AcadPoint pt = sourcePointsSorted[i].GetAutocadPoint3d();
                polyline.AddVertexAt(i, new Point2d(pt.X, pt.Y), 0, 0, 0);
            }

            // Preserve bulges from original curve segments whenever the corresponding source
            // arc is still present between two sorted points.
            int n = sourcePointsSorted.Count;
            _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.Vertices", "Added vertices to polyline for preparation check",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "PolylineVertexCount", polyline.NumberOfVertices }
                });

            // Each segment i between sorted points i and i + 1 first tries a bulge derived from
            // the source polyline's arcs and otherwise fits an arc through the curve point midway
            // along the distance.
            for (int i = 0; i < n - 1; i++)
            {
                double distStart = distanceList[i];
                double distEnd = distanceList[i + 1];
                AcadPoint startPoint = sourcePointsSorted[i].GetAutocadPoint3d();
                AcadPoint endPoint = sourcePointsSorted[i + 1].GetAutocadPoint3d();
                double bulge = 0;

                // A true result from TryGetBulgeFromSourcePolyline is final, even when the bulge
                // it returns is 0 for a straight span.
                if (curve is AcadPolyline srcPolyline &&
                    TryGetBulgeFromSourcePolyline(srcPolyline, curve, distStart, distEnd, startPoint, endPoint, out bulge))
                {
                    polyline.SetBulgeAt(i, bulge);
                    continue;
                }

                // Fallback for non-polyline curves and for spans the source polyline cannot
                // resolve: when no midpoint can be found the bulge stays 0, giving a straight
                // segment.
                AcadPoint? midPt = TryGetMidPointBetween(curve, startPoint, endPoint);
                if (midPt.HasValue)
                {
                    bulge = CalculateBulgeFromThreePoints(startPoint, midPt.Value, endPoint);
                }

                polyline.SetBulgeAt(i, bulge);
            }

            _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.Complete", "Polyline creation completed for preparation check",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "PolylineVertexCount", polyline.NumberOfVertices },
                    { "FirstVertexCoords", polyline.NumberOfVertices > 0 ? $"({polyline.GetPoint2dAt(0).X}, {polyline.GetPoint2dAt(0).Y})" : "none" },
                    { "LastVertexCoords", polyline.NumberOfVertices > 0 ? $"({polyline.GetPoint2dAt(polyline.NumberOfVertices - 1).X}, {polyline.GetPoint2dAt(polyline.NumberOfVertices - 1).Y})" : "none" },
                    { "AddToDatabase", addToDatabase }
                });
            GradingFeatureLinesLogger.Debug($"\nCreated polyline with {polyline.NumberOfVertices} vertices for split operation\n");

            // Add to database if requested
            if (addToDatabase && curve != null && !curve.IsDisposed && curve.ObjectId.IsValid)
            {
                // This step only runs when requested and when the curve is still a live database
                // object; it uses the document's current top transaction, so the caller must
                // already have one open.
                try
                {
                    Database db = DocumentManager.ActiveDocument.Database;
                    Transaction tr = db.TransactionManager.TopTransaction;
                    BlockTableRecord ms =
                        (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    ms.AppendEntity(polyline);
                    tr.AddNewlyCreatedDBObject(polyline, true);

                    // A freshly appended polyline has its own new id, so the original curve is
                    // opened for write and erased, making the new polyline its replacement.
                    if (!curve.ObjectId.Equals(polyline.ObjectId))
                    {
                        curve.UpgradeOpen();
                        curve.Erase();
                    }

                    _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.Database", "Added polyline to database and deleted old curve",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "ProcessContext", "PreparationCheck" },
                            { "NewPolylineId", polyline.ObjectId.Handle.Value.ToString() },
                            { "OldCurveId", curve.ObjectId.Handle.Value.ToString() },
                            { "OldCurveErased", curve.IsErased }
                        });

                    // Update wrapper if provided
                    if (wrapperToUpdate != null)
                    {
                        // The wrapper is switched to the new polyline only after the append and
                        // erase succeed; if an earlier step throws, it keeps its old id and curve.
                        wrapperToUpdate.ObjectId = polyline.ObjectId;
                        wrapperToUpdate.Curve = polyline;
                        _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.WrapperUpdate", "Updated PolyEdgeWrapper with new polyline",
                            new System.Collections.Generic.Dictionary<string, object>
                            {
                                { "ProcessContext", "PreparationCheck" },
                                { "WrapperType", wrapperToUpdate.GetType().Name },
                                { "NewObjectId", polyline.ObjectId.Handle.Value.ToString() },
                                { "UpdatedCurve", "True" }
                            });
                        GradingFeatureLinesLogger.Debug(
                            $"\nUpdated PolyEdgeWrapper with new polyline (ID: {polyline.ObjectId.Handle})\n");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the database step is logged and swallowed, so the caller
                    // still gets the polyline back but it may not be in the database.
                    _logger.LogError("CurveUtils.CreatePolylineFromPoints.Error", "Exception while adding polyline to DB", ex);
                }
            }

            // When the database step is skipped or fails, the returned polyline is not
            // database-resident and the caller owns it.
            return polyline;
        }

        /// <summary>
        /// Returns the curve point halfway along the distance between two points that lie on the
        /// curve, or null if AutoCAD cannot measure them.
        /// </summary>
        private static AcadPoint? TryGetMidPointBetween(Curve curve, AcadPoint start, AcadPoint end)
        {
            try
            {
                double startDist = curve.GetDistAtPoint(start);
                double endDist = curve.GetDistAtPoint(end);
                // Averaging the two distances gives the midpoint along the curve rather than along
                // the chord, which is what the three-point bulge fit needs.
                double midDist = (startDist + endDist) / 2.0;
                return curve.GetPointAtDist(midDist);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts original LINE knot vertices between split points when the split points lie on different
        /// original segments and no arc (bulge) exists in the original span between them.
        /// </summary>
        private static void InsertSourcePolylineKnotVerticesBetweenSplits(AcadPolyline source,
            List<Point3dWrapper> sortedPoints, List<double> sortedDistances, double tolerance)
        {
            // Needs at least two points with one distance each; otherwise the lists are left
            // unchanged.
            if (source == null || sortedPoints == null || sortedDistances == null
                || sortedPoints.Count < 2 || sortedDistances.Count != sortedPoints.Count)
            {
                return;
            }

            // Distances of the source's vertices, with the total length appended for a closed
            // polyline so its closing segment has an end value, as in the single-insert path.
            List<double> vertexDistances = BuildPolylineVertexDistances(source);
            if (vertexDistances == null || vertexDistances.Count < 2)
            {
                return;
            }

            if (source.Closed)
            {
                vertexDistances.Add(source.Length);
            }

            List<Point3dWrapper> expandedPoints = new List<Point3dWrapper>();
            List<double> expandedDistances = new List<double>();

            // Copies every original point in order and, before each one after the first, adds the
            // source vertices that lie strictly inside the span from the previous point.
            for (int i = 0; i < sortedPoints.Count; i++)
            {
                if (i > 0)
                {
                    double distStart = sortedDistances[i - 1];
                    double distEnd = sortedDistances[i];

                    // A fixed 0.0001 tolerance assigns each distance to a segment; a distance
                    // sitting on a shared vertex maps to the earlier segment.
                    int segStart = FindSegmentIndex(vertexDistances, distStart, 0.0001);
                    int segEnd = FindSegmentIndex(vertexDistances, distEnd, 0.0001);

                    // Knots are added only when the two points are on different source segments
                    // and every segment in between is straight; a span crossing an arc keeps just
                    // its endpoints, and its bulge is fitted later.
                    if (segStart >= 0 && segEnd >= 0 && segStart != segEnd &&
                        !SpanContainsArcSegment(source, Math.Min(segStart, segEnd), Math.Max(segStart, segEnd)))
                    {
                        // Example with vertices at 0, 10, 20 and 30: split points at 5 and 25 lie
                        // on segments 0 and 2 with no arcs, so the vertices at 10 and 20 are added
                        // and the span becomes 5, 10, 20, 25.
                        double spanTolerance = tolerance;
                        List<double> knotDistances = vertexDistances
                            .Where(vDist => vDist > distStart + spanTolerance && vDist < distEnd - spanTolerance)
                            .OrderBy(vDist => vDist)
                            .ToList();

                        foreach (double knotDist in knotDistances)
                        {
                            try
                            {
                                AcadPoint knotPoint = source.GetPointAtDist(knotDist);
                                expandedPoints.Add(Point3dWrapper.ToPoint3dWrapper(knotPoint));
                                expandedDistances.Add(knotDist);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                // Ignore unexpected geometry query failures and keep the original sorted split point.
                            }
                        }
                    }
                }

                // Original points are always kept, whether or not knots were added before them.
                expandedPoints.Add(sortedPoints[i]);
                expandedDistances.Add(sortedDistances[i]);
            }

            // The caller's lists are replaced in place, so the references held by
            // CreatePolylineFromPoints see the expanded sequence.
            sortedPoints.Clear();
            sortedPoints.AddRange(expandedPoints);
            sortedDistances.Clear();
            sortedDistances.AddRange(expandedDistances);
        }

        /// <summary>
        /// Returns the chord bulge for a span between two split points, derived from the source polyline.
        /// A span within one arc segment reuses that arc's bulge, or a sub-arc bulge for a partial span.
        /// </summary>
        private static bool TryGetBulgeFromSourcePolyline(AcadPolyline source, Curve curve,
            double distStart, double distEnd, AcadPoint startPoint, AcadPoint endPoint, out double bulge)
        {
            // Returns true when it settles the bulge; false tells the caller to fit a bulge
            // through the curve midpoint instead.
            bulge = 0;
            if (source == null || distEnd <= distStart)
            {
                return false;
            }

            // A span no longer than the equal-point tolerance is treated as settled and straight.
            if (distEnd - distStart <= DocumentManager.GlobalEqualPointTolerance)
            {
                return true;
            }

            // The vertex distances are rebuilt on each call, with the closed-polyline length
            // appended as elsewhere.
            List<double> vertexDistances = BuildPolylineVertexDistances(source);
            if (vertexDistances == null || vertexDistances.Count < 2)
            {
                return false;
            }

            if (source.Closed)
            {
                vertexDistances.Add(source.Length);
            }

            // Segment lookup uses the same fixed 0.0001 tolerance as knot insertion, so both agree
            // on which segment each distance falls in.
            int segStart = FindSegmentIndex(vertexDistances, distStart, 0.0001);
            int segEnd = FindSegmentIndex(vertexDistances, distEnd, 0.0001);

            if (segStart < 0 || segEnd < 0)
            {
                return false;
            }

            int minSeg = Math.Min(segStart, segEnd);
            int maxSeg = Math.Max(segStart, segEnd);

            // A straight span inside one segment is settled with bulge 0; a straight span across
            // segments returns false, e.g. from a knot at 10 to a point at 15, where 10 maps to
            // segment 0 and 15 to segment 1, and the midpoint fit then also yields 0.
            if (!SpanContainsArcSegment(source, minSeg, maxSeg))
            {
                if (segStart != segEnd)
                {
                    return false;
                }

                return true;
            }

            // Inside a single arc segment the span reuses the source arc's bulge when it matches
            // the whole segment within 0.0001, and otherwise gets the proportional sub-arc bulge.
            if (segStart == segEnd)
            {
                double sourceBulge = source.GetBulgeAt(segStart);
                double segStartDist = vertexDistances[segStart];
                double segEndDist = vertexDistances[segStart + 1];

                if (Math.Abs(distStart - segStartDist) <= 0.0001 &&
                    Math.Abs(distEnd - segEndDist) <= 0.0001 &&
                    Math.Abs(sourceBulge) > 1e-10)
                {
                    bulge = sourceBulge;
                    return true;
                }

                if (Math.Abs(sourceBulge) > 1e-10)
                {
                    bulge = ComputeSubArcBulge(sourceBulge, segStartDist, segEndDist, distStart, distEnd);
                    return true;
                }
            }

            // A span that covers several segments including an arc is not resolved from the
            // source, and the caller fits it through the midpoint.
            if (segStart != segEnd && SpanContainsArcSegment(source, minSeg, maxSeg))
            {
                return false;
            }

            AcadPoint? midPt = TryGetMidPointBetween(curve, startPoint, endPoint);
            if (!midPt.HasValue)
            {
                return false;
            }

            bulge = CalculateBulgeFromThreePoints(startPoint, midPt.Value, endPoint);
            return true;
        }

        /// <summary>
        /// Bulge for the part of one arc segment between two along-curve distances, scaling the
        /// included angle by the share of the segment's length that the part covers.
        /// </summary>
        private static double ComputeSubArcBulge(double segmentBulge, double segStartDist,
            double segEndDist, double chordStartDist, double chordEndDist)
        {
            if (Math.Abs(segmentBulge) <= 1e-10)
            {
                return 0;
            }

            // A zero or negative segment span gives no usable fraction, so the result is a
            // straight chord.
            double segSpan = segEndDist - segStartDist;
            if (segSpan <= 1e-12)
            {
                return 0;
            }

            // Example: a segment from 10 to 20 and a chord from 12 to 17 give t0 0.2 and t1 0.7,
            // so fraction is 0.5.
            double t0 = (chordStartDist - segStartDist) / segSpan;
            double t1 = (chordEndDist - segStartDist) / segSpan;
            double fraction = t1 - t0;
            if (fraction <= 0)
            {
                return 0;
            }

            if (fraction > 1)
            {
                fraction = 1;
            }

            // Since bulge is tan(angle/4), the included angle is 4·atan(bulge); with bulge 1, a
            // half circle of π, and fraction 0.5, the result is tan(π/8), about 0.4142, and the
            // sign of the bulge carries over.
            double includedAngle = 4.0 * Math.Atan(segmentBulge);
            double subIncludedAngle = fraction * includedAngle;
            return Math.Tan(subIncludedAngle / 4.0);
        }

        /// <summary>
        /// True if any segment index from minSeg to maxSeg inclusive has a bulge above 1e-10;
        /// indices outside the polyline's segment range are ignored.
        /// </summary>
        private static bool SpanContainsArcSegment(AcadPolyline source, int minSeg, int maxSeg)
        {
            // A closed polyline has one segment per vertex, including the closing one, and an open
            // polyline has one fewer.
            int lastSegIndex = source.Closed ? source.NumberOfVertices - 1 : source.NumberOfVertices - 2;
            for (int seg = minSeg; seg <= maxSeg; seg++)
            {
                if (seg >= 0 && seg <= lastSegIndex && Math.Abs(source.GetBulgeAt(seg)) > 1e-10)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Along-curve distance of each vertex in index order; an empty list means no vertices and
        /// null means a geometry query failed, which callers treat as nothing to do.
        /// </summary>
        private static List<double> BuildPolylineVertexDistances(AcadPolyline polyline)
        {
            List<double> vertexDistances = new List<double>();

            if (polyline == null || polyline.NumberOfVertices == 0)
            {
                return vertexDistances;
            }

            try
            {
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    AcadPoint vertex = polyline.GetPoint3dAt(i);
                    // For a closed polyline vertex 0 measures 0, so its closing end is not in this
                    // list and callers append the total length themselves.
                    vertexDistances.Add(polyline.GetDistAtPoint(vertex));
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }

            return vertexDistances;
        }

        /// <summary>
        /// Maps a distance to the first segment it falls in within tolerance; ranges are half-open
        /// except the last, which also accepts its end, e.g. with vertices at 0, 10, 20, distance
        /// 10 gives 0 and distance 20 gives 1.
        /// </summary>
        private static int FindSegmentIndex(List<double> vertexDistances, double distance, double tolerance)
        {
            int lastSegIndex = vertexDistances.Count - 2;
            for (int i = 0; i <= lastSegIndex; i++)
            {
                double segStart = vertexDistances[i];
                double segEnd = vertexDistances[i + 1];
                bool isLastSegment = (i == lastSegIndex);

                // Segments are scanned from the start, so a distance within tolerance of a shared
                // vertex is assigned to the earlier segment; values below the first or above the
                // last vertex beyond tolerance give -1.
                if (distance >= segStart - tolerance)
                {
                    bool inRange = isLastSegment
                        ? distance <= segEnd + tolerance
                        : distance < segEnd + tolerance;

                    if (inRange)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Calculates the bulge value for an arc given three points on the arc
        /// </summary>
        /// <param name="start">Start of arc</param>
        /// <param name="mid">Middle point on arc</param>
        /// <param name="end">End of arc</param>
        /// <returns>Bulge value as described in AutoCAD DXF specification</returns>
        private static double CalculateBulgeFromThreePoints(AcadPoint start, AcadPoint mid, AcadPoint end)
        {
            // If three points are collinear, it's a line segment, not an arc
            var v1 = mid - start;
            // The angle to the chord is measured about the Z axis, so the check treats the three
            // points as lying in the XY plane.
            var v2 = end - start;
            double angleBetweenVectors = v1.GetAngleTo(v2, Vector3d.ZAxis);

            // If vectors are parallel (angle is 0 or π), points are collinear
            if (Math.Abs(angleBetweenVectors) < 1e-6 ||
                Math.Abs(angleBetweenVectors - Math.PI) < 1e-6)
            {
                return 0.0; // No bulge for a straight line
            }

            // Calculate radius using triangle area formula (Heron's formula)
            double a = start.DistanceTo(mid);
            // Heron's formula yields the triangle area, and the circumradius is then a·b·c divided
            // by four times that area.
            double b = mid.DistanceTo(end);
            double c = start.DistanceTo(end);
            double s = (a + b + c) / 2;
            double triangleArea = Math.Sqrt(Math.Max(s * (s - a) * (s - b) * (s - c), 0)); // Ensure non-negative
            if (triangleArea == 0)
            {
                return 0.0; // Collinear points, no arc
            }

            // Example: start (0,0), mid (1,1), end (2,0) give a and b of √2, c of 2, area 1 and
            // radius 1.
            double radius = (a * b * c) / (4 * triangleArea);

            // Calculate the arc angle from chord length and radius
            double sinHalfAngle = Math.Min(1.0, c / (2 * radius));
            // The chord c subtends the included angle, so sin(angle/2) = c / 2R; clamping to 1
            // avoids NaN from rounding when the chord is a diameter, as in the example, where the
            // angle is π.
            double angle = 2 * Math.Asin(sinHalfAngle);
            // An acute angle at the middle point means the arc covers more than a half circle.
            if ((start - mid).DotProduct(end - mid) > 0)
            {
                // When the dot product is positive, the midpoint sees the chord at an acute angle,
                // meaning the arc is longer than a half circle; at exactly 0, as in the example,
                // it stays a half circle.
                angle = 2 * Math.PI - angle;
            }

            // Apply the formula for AutoCAD bulge: tan(angle/4)
            double bulge = Math.Tan(angle / 4.0);

            // Determine if the bulge is positive or negative based on which side the third point is on
            var cross = (mid - start).CrossProduct(end - start);

            // If cross product Z is negative, bulge should be negative
            if (cross.Z < 0)
            {
                // In the example the cross product Z is -2, so the bulge becomes -1, which in
                // AutoCAD's convention is a clockwise half circle.
                bulge = -bulge;
            }

            return bulge;
        }

        /// <summary>
        /// Gets the parameter value at a point on the curve
        /// </summary>
        /// <param name="point">The point to find parameter for</param>
        /// <param name="curve">The curve the point lies on</param>
        /// <returns>The parameter value, or Double.MaxValue if calculation fails</returns>
        private static double GetParameterAtPoint(Point3dWrapper point, Curve curve)
        {
            // Returns the along-curve distance of the curve point closest to the given point, or
            // Double.MaxValue for a null point, unusable curve geometry or any failure.
            if (point == null || !Checker.IsCurveGeometryUsable(curve)) return Double.MaxValue;

            try
            {
                // The distance query works through the curve object itself; when no top
                // transaction exists one is started through TransactionContext around the call.
                var tr = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
                if (tr == null)
                {
                    // If no active transaction, create a temporary one for this operation
                    using (TransactionContext transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument,
                               "GetParameterAtPoint"))
                    {
                        tr = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
                        transactionContext.Complete();
                        return GetClosestPointDistanceOnCurve(point, curve, tr);
                    }
                }

                // Inside an existing transaction the query runs directly.
                return GetClosestPointDistanceOnCurve(point, curve, tr);
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug("\nError in GetParameterAtPoint: " + ex.Message + "\n");
                return Double.MaxValue;
            }
        }

        private static double GetClosestPointDistanceOnCurve(Point3dWrapper point, Curve curve, Transaction tr)
        {
            // Get closest point and distance
            try
            {
                // Projection is limited to the curve itself, so off-curve points measure to their
                // nearest point on the curve, an end included; any exception gives
                // Double.MaxValue.
                Autodesk.AutoCAD.Geometry.Point3d closestPoint =
                    curve.GetClosestPointTo(point.GetAutocadPoint3d(), false);
                double distance = curve.GetDistAtPoint(closestPoint);

                return distance;
            }
            catch
            {
                return Double.MaxValue;
            }
        }

        /// <summary>
        /// Verifies that later points in the list have greater parameter values than earlier ones
        /// </summary>
        /// <param name="points">List of points to verify</param>
        /// <param name="curve">The curve the points lie on</param>
        /// <returns>True if points are in parameter order, false otherwise</returns>
        private static bool VerifyParameterOrder(List<Point3dWrapper> points, Curve curve)
        {
            // Fewer than two points or no curve count as ordered; the result is only logged by
            // CreatePolylineFromPoints and does not change the polyline it builds.
            if (points == null || points.Count < 2 || curve == null) return true;

            try
            {
                // Each point's distance is recomputed and compared with the previous one;
                // Double.MinValue marks that there is no previous value yet.
                double prevParam = Double.MinValue;

                foreach (var point in points)
                {
                    double param = GetParameterAtPoint(point, curve);

                    // A drop in distance means the order is wrong, but an unmeasurable point at
                    // Double.MaxValue is not itself treated as out of order.
                    if (param < prevParam && param != Double.MaxValue && prevParam != Double.MinValue)
                    {
                        return false;
                    }

                    prevParam = param;
                }

                return true;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug("\nError in VerifyParameterOrder: " + ex.Message + "\n");
                return false;
            }
        }
    }
}
