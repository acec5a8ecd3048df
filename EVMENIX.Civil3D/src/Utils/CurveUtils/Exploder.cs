/*
 * Turns a polyline into a list of segment wrappers by exploding it and wrapping each resulting Arc
 * as an ArcEdgeWrapper and each Line as a LineEdgeWrapper. Each wrapper gets its settings from the
 * parent edge wrapper and the source curve. Arc wrappers are reversed when needed so that they run
 * in the polyline's vertex order. Any other entity type is logged and skipped. Progress is logged
 * before the explode, after it, for each added segment and at the end.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Runtime.CompilerServices;


namespace Utils.CurveUtils;

class Exploder
{
    // Static property for the logger instance
    private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;


    // Explodes a polyline into LineEdge and ArcEdge wrappers, honoring geometric winding.
    public static List<EdgeWrapperBase> ExplodePolyline(Polyline polyline,  Curve? curve, EdgeWrapperBase baseEdgeWrapper, [CallerMemberName] string caller = null!)
    {
        // Log polyline explosion for preparation check
        _logger.LogOperation("CurveUtils.ExplodePolyline", "Exploding polyline into segments for preparation check",
            new Dictionary<string, object>
            {
                ["ProcessContext"] = "PreparationCheck",
                ["PolylineVertexCount"] = polyline?.NumberOfVertices ?? 0,
                ["OriginalCurveId"] = curve?.ObjectId.Handle.Value.ToString() ?? "null",
                ["ParentEdgeId"] = baseEdgeWrapper?.ObjectId.Handle.Value.ToString() ?? "null",
                ["ParentEdgeType"] = baseEdgeWrapper?.GetType().Name ?? "null",
                ["Caller"] = caller ?? "unknown"
            });

        GradingFeatureLinesLogger.Debug($"\nExploding polyline with {polyline?.NumberOfVertices ?? 0} vertices into segments for split operation\n");

        List<EdgeWrapperBase> edgeWrapperSegments = new List<EdgeWrapperBase>();

        // Explode puts new entities into this collection without adding them to the database. The
        // loop below disposes the arcs and lines once it has wrapped them.
        DBObjectCollection dBObjectCollection = new DBObjectCollection();
        // Used only to measure the Duration value in the completion log and debug message.
        var startTime = DateTime.Now;

        polyline.Explode(dBObjectCollection);

        // Log explode details for preparation check
        _logger.LogOperation("CurveUtils.ExplodePolyline.EntityCount", "Entities after explosion for preparation check",
            new Dictionary<string, object>
            {
                ["ProcessContext"] = "PreparationCheck",
                ["EntityCount"] = dBObjectCollection.Count,
                ["ArcCount"] = dBObjectCollection.Cast<Entity>().Count(e => e is Arc),
                ["LineCount"] = dBObjectCollection.Cast<Entity>().Count(e => e is Line)
            });

        // vertexIndex pairs each wrapped segment with the polyline vertex it should start from.
        // This only works while the exploded entities keep vertex order, because only the Arc and
        // Line branches advance it.
        int totalVertices = polyline?.NumberOfVertices ?? 0;
        int vertexIndex = 0;

        int entityIndex = 0;
        foreach (Entity entity in dBObjectCollection)
        {
            if (entity is Arc arc)
            {
                // The arc is disposed when this block ends, which is after the wrapper is built
                // and after the log below has read its radius, length and endpoints.
                using (arc) // Ensure disposal
                {
                    ArcEdgeWrapper tempArcWrapper = new ArcEdgeWrapper(arc, flatten: false, baseEdgeWrapper.JsonLayerName);
                    tempArcWrapper.SetEdgeWrapperProperties(baseEdgeWrapper, curve);

                    // The bounds check keeps GetPoint3dAt from being called with an index beyond
                    // the last vertex. For a closed polyline the last segment is paired with the
                    // last vertex, whose index is still in range.
                    if (polyline != null && totalVertices > 0 && vertexIndex < totalVertices)
                    {
                        Point3d vertex = polyline.GetPoint3dAt(vertexIndex);

                        // An Arc always runs counterclockwise about its normal, so a clockwise
                        // bulge segment can come out starting at the far vertex. Example: the
                        // vertex is at (0,0) and the arc starts at (10,0) and ends at (0,0). The
                        // start is 10 away and the end is 0 away, so the wrapper is flipped.
                        if (arc.StartPoint.DistanceTo(vertex) > arc.EndPoint.DistanceTo(vertex))
                        {
                            // Nodes, points, angles and parameters are all swapped together and
                            // IsClockwise is toggled. This keeps every start/end pair consistent
                            // with the reversed direction, so no field still describes the old
                            // orientation.
                            NodeWrapper currentNodeWrapper = tempArcWrapper.StartNode;
                            tempArcWrapper.StartNode = tempArcWrapper.EndNode;
                            tempArcWrapper.EndNode = currentNodeWrapper;

                            Point3dWrapper currentPointWrapper = tempArcWrapper.StartPoint;
                            tempArcWrapper.StartPoint = tempArcWrapper.EndPoint;
                            tempArcWrapper.EndPoint = currentPointWrapper;

                            double currentAngle = tempArcWrapper.StartAngle;
                            tempArcWrapper.StartAngle = tempArcWrapper.EndAngle;
                            tempArcWrapper.EndAngle = currentAngle;

                            double currentParam = tempArcWrapper.StartParam;
                            tempArcWrapper.StartParam = tempArcWrapper.EndParam;
                            tempArcWrapper.EndParam = currentParam;

                            tempArcWrapper.IsClockwise = !tempArcWrapper.IsClockwise;
                        }
                    }
                    edgeWrapperSegments.Add(tempArcWrapper);
                    // Advances for every arc, whether or not it was flipped.
                    vertexIndex++;

                    // Log arc segment addition for preparation check
                    _logger.LogOperation("CurveUtils.ExplodePolyline.AddedArc", "Added arc segment for preparation check",
                        new Dictionary<string, object>
                        {
                            ["ProcessContext"] = "PreparationCheck",
                            ["ArcRadius"] = arc.Radius,
                            ["ArcLength"] = arc.Length,
                            ["StartPoint"] = $"({arc.StartPoint.X}, {arc.StartPoint.Y}, {arc.StartPoint.Z})",
                            ["EndPoint"] = $"({arc.EndPoint.X}, {arc.EndPoint.Y}, {arc.EndPoint.Z})"
                        });
                }
            }
            else if (entity is Line line)
            {
                using (line) // Ensure disposal
                {
                    // Lines are never reoriented; they keep whatever direction Explode gave them.
                    LineEdgeWrapper tempLineWrapper = new LineEdgeWrapper(line, flatten: false, baseEdgeWrapper.JsonLayerName);
                    tempLineWrapper.SetEdgeWrapperProperties(baseEdgeWrapper, curve);

                    edgeWrapperSegments.Add(tempLineWrapper);
                    vertexIndex++;

                    // Log line segment addition for preparation check
                    _logger.LogOperation("CurveUtils.ExplodePolyline.AddedLine", "Added line segment for preparation check",
                        new Dictionary<string, object>
                        {
                            ["ProcessContext"] = "PreparationCheck",
                            ["LineLength"] = line.Length,
                            ["StartPoint"] = $"({line.StartPoint.X}, {line.StartPoint.Y}, {line.StartPoint.Z})",
                            ["EndPoint"] = $"({line.EndPoint.X}, {line.EndPoint.Y}, {line.EndPoint.Z})"
                        });
                }
            }
            else
            {
                // Nothing is wrapped here, and vertexIndex does not advance.
                _logger.LogOperation("CurveUtils.ExplodePolyline.UnsupportedEntity", "Encountered unsupported entity type during polyline explosion",
                    new Dictionary<string, object>
                    {
                        ["ProcessContext"] = "PreparationCheck",
                        ["EntityIndex"] = entityIndex,
                        ["SegmentIndex"] = vertexIndex,
                        ["EntityType"] = entity?.GetType().Name ?? "null"
                    });
            }
            // Counts every entity, including unsupported ones, so it can differ from vertexIndex
            // in the logs.
            entityIndex++;
        }

        // Log completion for preparation check
        var duration = (DateTime.Now - startTime).TotalSeconds;
        _logger.LogOperation("CurveUtils.ExplodePolyline.Complete", "Polyline explosion completed for preparation check",
            new Dictionary<string, object>
            {
                ["ProcessContext"] = "PreparationCheck",
                ["SegmentCount"] = edgeWrapperSegments.Count,
                ["Duration"] = duration,
                ["ParentEdgeId"] = baseEdgeWrapper?.ObjectId.Handle.Value.ToString() ?? "null"
            });

        GradingFeatureLinesLogger.Debug($"\nExploded polyline into {edgeWrapperSegments.Count} segments in {duration:F2} seconds for split operation\n");

        // The list follows the order of the exploded collection. It is empty if Explode produced
        // nothing.
        return edgeWrapperSegments;
    }

}
