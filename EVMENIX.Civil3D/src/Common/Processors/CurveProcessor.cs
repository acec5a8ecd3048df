using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Curve = Autodesk.AutoCAD.DatabaseServices.Curve;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Arc = Autodesk.AutoCAD.DatabaseServices.Arc;
using Circle = Autodesk.AutoCAD.DatabaseServices.Circle;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace EVMENIX.Civil3D.Common.Processors
{
    /// <summary>
    /// Converts drawing curves, parcel segments and boundary feature lines into edge wrappers grouped by JSON layer.
    /// <see cref="ProcessPolyline(Polyline, out EdgeWrapperBase, Dictionary{string, List{GeometryWrapperBase}}, bool, string, BlockExtractContext)"/>
    /// uses <see cref="PolyEdgeWrapperClosedPolyline2d"/> when <see cref="Polyline.Closed"/> is true or the index-0 vertex and last vertex lie within
    /// <see cref="DocumentManager.ClosedRingEqualPointTolerance"/>; otherwise it uses <see cref="PolyEdgeWrapper"/>.
    /// </summary>
    public class CurveProcessor
    {
        public bool ResetMetadata = false;
        private readonly Dictionary<string, HashSet<string>> _processedObjectIds = new Dictionary<string, HashSet<string>>();
        private const int BATCH_SIZE = 50;

        // Per-ring live-trace vertex threshold. Rings with at least this
        // many LW-projected vertices get their own WorkflowProfiler session.
        // Below this, a ring is only profiled when its total time is large.
        private const int LiveTraceVertexThreshold = 500;

        // Diagnostic timings of the last BuildLwPolylineFromFeatureLine call,
        // read by ProcessBoundaryFeatureLine for its per-ring breakdown.
        internal static long LastBuildMaskMs;
        internal static long LastBuildLoopMs;
        internal static int  LastBuildBulgeCalls;
        // Point count and mapping state of the last bulge census.
        internal static int  LastBuildAllPointsCount;
        internal static bool LastBuildMaskMapped;

        /// <summary>
        /// Edges from a block extract are deduplicated per combination of top-level insert and
        /// nested definition curve. This lets the same definition curve, reached through different
        /// inserts, produce separate edges. Other edges use the curve's own handle.
        /// </summary>
        private static string GetProcessCurveDedupeId(Curve curve, BlockExtractContext blockExtract)
        {
            if (blockExtract != null)
            {
                // This key must match the one AddEdge gets from GetEdgeDedupeKey for the same
                // edge. Otherwise the check in ProcessCurve and the marking in AddEdge would track
                // different keys.
                return $"{blockExtract.TopLevelBlockInsertObjectId.Handle.Value}_{blockExtract.DefinitionCurveObjectId.Handle.Value}";
            }
            return curve.ObjectId.Handle.ToString();
        }

        /// <summary>
        /// Processes a single curve and adds it to the provided edges dictionary
        /// </summary>
        /// <param name="curve">The curve to process</param>
        /// <param name="edges">The dictionary of edges for the corresponding json file (json_layer (edge_type) (edge))</param>
        /// <param name="flatten">Whether to flatten the geometry</param>
        /// <param name="jsonLayerName">Optional layer name to use for processing (for standalone curves that are temporarily cloned from parcel segments)</param>
        /// <param name="attributes">Optional simplified attributes from parcel segments to replace Prop_Line1 and IsClosed</param>
        /// <param name="blockExtract">When non-null, edge <see cref="EdgeWrapperBase.ObjectId"/> uses the nested curve handle (trace + web viewer selection)</param>
        public void ProcessCurve(Curve curve, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName = null, SimplifiedEdgeAttributes attributes = null, BlockExtractContext blockExtract = null)
        {
            // Only supported curve types are processed here.
            if (!Checker.IsSupportedCurve(curve))
            {
                return;
            }

            // Edge created for the curve; used below to set lot line attributes.
            EdgeWrapperBase wrapperReference = null;
            // An explicit JSON layer name overrides the drawing layer. Both deduplication and edge
            // grouping use this name.
            string layerName = jsonLayerName ?? curve.Layer;
            string curveObjectIdHandle = GetProcessCurveDedupeId(curve, blockExtract);
            
            // Deduplication is keyed per JSON layer. The same curve can still be emitted once into
            // each distinct layer.
            if (IsObjectProcessed(layerName, curveObjectIdHandle))
            {
                return;
            }
            if (curve is Line line)
            {
                ProcessLine(line, out wrapperReference, edges, flatten, null, layerName, blockExtract);
            }
            else if (curve is Arc arc)
            {
                ProcessArc(arc, out wrapperReference, edges, flatten, null, layerName, blockExtract);
            }
            else if (curve is Circle circle)
            {
                ProcessCircle(circle, out wrapperReference, edges, flatten, null, layerName, blockExtract);
            }
            else if (curve is Polyline polyline)
            {
                ProcessPolyline(polyline, out wrapperReference, edges, flatten, layerName, blockExtract);
            }
            else if (curve is Polyline3d polyline3d)
            {
                ProcessPolyline3dStandalone(polyline3d, out wrapperReference, edges, flatten, layerName, blockExtract);
            }
            else if (curve is Polyline2d polyline2d)
            {
                ProcessPolyline2dStandalone(polyline2d, out wrapperReference, edges, flatten, layerName, blockExtract);
            }
            else if ((object)curve is ParcelSegment parcelSegment)
            {
                // Handle standalone parcel segments that weren't created via ProcessParcelSegment
                ProcessParcelSegment(parcelSegment, edges, flatten, jsonLayerName, attributes);
                // ProcessParcelSegment handles its own processed object marking
                return;
            }
            
            // Set simplified attributes if provided (from parcel segment processing)
            if (layerName.Equals(LayerManager.LOTLINE_JSON_NAME))
            {
                if (wrapperReference != null)
                {
                    // Always create default attributes first
                    wrapperReference.Attributes = new EdgeAttributes(wrapperReference);
                    
                    // Then replace with simplified attributes if available
                    if (attributes != null)
                    {
                        // Simplified attributes fully replace the defaults built just above. The
                        // defaults remain only when no attributes were passed in.
                        wrapperReference.Attributes = new EdgeAttributes(attributes, wrapperReference);
                    }
                }
            }
        }

        /// <summary>
        /// Block extract only: detach a transient *clone* host curve from <see cref="EdgeWrapperBase.Curve"/> on all edges
        /// (leaf + <see cref="IPolySubEdgeContainer"/> subs) before the clone is disposed. The model definition curve is never passed here.
        /// </summary>
        public static void ReleaseTransientBlockExtractHostCurve(Curve hostClone, Dictionary<string, List<GeometryWrapperBase>> edges)
        {
            if (hostClone == null)
            {
                return;
            }

            // This recurses into sub-edges because polyline containers hold child line and arc
            // wrappers that may also reference the clone.
            void ClearRefs(EdgeWrapperBase ew)
            {
                if (ew is null)
                {
                    return;
                }
                // Only the exact clone instance is detached; other curves referenced by edges are
                // left alone.
                if (ReferenceEquals(ew.Curve, hostClone))
                {
                    ew.Curve = null;
                }
                if (ew is IPolySubEdgeContainer poly)
                {
                    foreach (EdgeWrapperBase sub in poly.SubEdgeWrappers)
                    {
                        ClearRefs(sub);
                    }
                }
            }

            foreach (List<GeometryWrapperBase> lst in edges.Values)
            {
                foreach (EdgeWrapperBase ew in lst.OfType<EdgeWrapperBase>())
                {
                    ClearRefs(ew);
                }
            }

            // The clone is disposed only after every edge reference to it has been cleared, so no
            // wrapper is left pointing at a disposed object.
            hostClone.Dispose();
        }

        /// <summary>
        /// Block extract: source handles are nested <c>AcDbCurve</c> in the definition.
        /// </summary>
        private static void ApplyBlockExtractMetadata(EdgeWrapperBase edgeWrapper, BlockExtractContext ctx)
        {
            if (edgeWrapper == null || ctx == null)
            {
                return;
            }

            // The object id becomes the nested definition curve, not the temporary host. Viewer
            // selection then resolves to the definition curve.
            edgeWrapper.ObjectId = ctx.DefinitionCurveObjectId;
            edgeWrapper.IsGeometryFromBlockInsert = true;
            edgeWrapper.BlockTopInsertObjectId = ctx.TopLevelBlockInsertObjectId;
            edgeWrapper.BlockDefinitionToWorld = ctx.DefinitionToWorld;
            // Edges taken from block definitions are not tied to a model-space curve's events, so
            // they skip the database subscription.
            edgeWrapper.SkipDatabaseCurveEventSubscription = true;
        }

        private static string GetEdgeDedupeKey(GeometryWrapperBase edgeWrapper)
        {
            if (edgeWrapper is EdgeWrapperBase eb)
            {
                // Edge wrappers deduplicate by HandleId. Block-extract edges rely on this being
                // the composite key and not the definition curve's handle alone.
                return eb.HandleId;
            }
            return edgeWrapper.ObjectId.Handle.ToString();
        }
        
        /// <summary>
        /// Processes a ParcelSegment to extract its edge data for grading, separating arc and line segments
        /// </summary>
        /// <param name="segment">The parcel segment to process</param>
        /// <param name="edges">The dictionary of edges for the corresponding json layer (json_layer (edge_type) (edge))</param>
        /// <param name="flatten">Whether to flatten the geometry</param>
        /// <param name="jsonLayerName">Optional layer name to use for processing (for standalone curves that are temporarily cloned from parcel segments)</param>
        /// <param name="attributes">Optional simplified attributes from parcel segments to replace Prop_Line1 and IsClosed</param>
        public void ProcessParcelSegment(ParcelSegment segment, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName = null, SimplifiedEdgeAttributes attributes = null)
        {
            if (segment == null)
            {
                return;
            }

            // Check if we've already processed this segment to avoid duplicates
            string layerName = jsonLayerName ?? ((Entity)segment).Layer;
            string objectIdHandle = ((DBObject)segment).ObjectId.Handle.ToString();
            
            // Parcel segments are deduplicated by their own handle. The temporary clone gets a new
            // handle, and the clone is deduplicated separately inside ProcessCurve.
            if (IsObjectProcessed(layerName, objectIdHandle))
            {
                return;
            }
            
            // Access the BaseCurve which provides all the curve data
            Curve baseCurve = ((Autodesk.Aec.DatabaseServices.Entity)segment).BaseCurve;
            if (baseCurve == null)
            {
                // A segment without a base curve is marked processed so later passes do not retry
                // it.
                MarkObjectAsProcessed(layerName, objectIdHandle);
                return;
            }

            Curve tempCurve = null;
            
            // Skip temporary curve creation during read-only passes
            if (DrawingMutationScope.IsReadOnly)
            {
                // A read-only pass must not write to the database. The base curve is therefore
                // processed in place, without a temporary curve in model space.
                GradingFeatureLinesLogger.Debug($"\nRead-only pass: skipping temporary curve for parcel segment {((DBObject)segment).ObjectId.Handle}\n");
                // Process the base curve directly without cloning
                ProcessCurveDirectly(baseCurve, edges, flatten, layerName, attributes);
                MarkObjectAsProcessed(layerName, objectIdHandle);
                return;
            }
            
            try
            {
                // Create a temporary duplicate curve and add it to ModelSpace so it can be processed properly
                Document doc = DocumentManager.ActiveDocument;
                if (doc == null || doc.Database == null)
                {
                    ProcessCurveDirectly(baseCurve, edges, flatten, layerName, attributes);
                    MarkObjectAsProcessed(layerName, objectIdHandle);
                    return;
                }
                
                // The clone can only be appended inside an already-open transaction. Without one,
                // processing falls back to the base curve.
                Transaction tr = doc.Database.TransactionManager?.TopTransaction;
                if (tr == null)
                {
                    ProcessCurveDirectly(baseCurve, edges, flatten, layerName, attributes);
                    MarkObjectAsProcessed(layerName, objectIdHandle);
                    return;
                }
                
                // Create a duplicate curve for processing
                tempCurve = ((Autodesk.AutoCAD.Runtime.RXObject)baseCurve).Clone() as Curve;
                if (tempCurve == null)
                {
                    ProcessCurveDirectly(baseCurve, edges, flatten, layerName, attributes);
                    MarkObjectAsProcessed(layerName, objectIdHandle);
                    return;
                }
                
                // Preserve closed state for polylines
                if (tempCurve is Polyline polylineCopy && baseCurve is Polyline originalPolyline)
                {
                    // Closed state is copied explicitly so the ring checks on the clone see the
                    // same closure as the source.
                    polylineCopy.Closed = originalPolyline.Closed;
                }
                else if (tempCurve is Polyline3d polyline3dCopy && baseCurve is Polyline3d originalPolyline3d)
                {
                    polyline3dCopy.Closed = originalPolyline3d.Closed;
                }
                
                // Set layer to match the parcel segment's layer
                tempCurve.Layer = ((Entity)segment).Layer;
                
                // Add the curve to ModelSpace
                BlockTable bt = (BlockTable)(DBObject)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)(DBObject)tr.GetObject(((SymbolTable)bt)[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                // The clone needs a database object id, because AddEdge drops wrappers whose id is
                // null or invalid.
                ms.AppendEntity(tempCurve);
                tr.AddNewlyCreatedDBObject(tempCurve, true);
                // The clone is tracked so ClearTemporaryParcelSegmentCurves can erase it later.
                // Nothing in this method erases it.
                AddTemporaryParcelSegmentCurve(tempCurve.ObjectId);
                
                // Now process the temporary curve as if it were a normal curve in the database
                if (tempCurve is Polyline tempPolyline)
                {
                    // For polylines, use the specialized processing method that groups segments together
                    ProcessParcelSegmentPolyline(segment, tempPolyline, out EdgeWrapperBase parcelPolyWrapper, edges, flatten, layerName);
                    if (parcelPolyWrapper != null && layerName.Equals(LayerManager.LOTLINE_JSON_NAME))
                    {
                        parcelPolyWrapper.Attributes = new EdgeAttributes(parcelPolyWrapper);
                        if (attributes != null)
                        {
                            parcelPolyWrapper.Attributes = new EdgeAttributes(attributes, parcelPolyWrapper);
                        }
                    }
                    // Temporary curve will be cleaned up at the end of the stage
                }
                else
                {
                    // For non-polyline curves (arcs, lines, circles), process normally
                    ProcessCurve(tempCurve, edges, flatten, layerName, attributes);
                    // Note: Temporary curve will be cleaned up at the end of the stage
                }
            }
            catch (Exception ex)
            {
                // If temporary curve creation fails, fall back to processing the base curve directly
                GradingFeatureLinesLogger.Debug($"\nWarning: Failed to create temporary curve for parcel segment {((DBObject)segment).ObjectId.Handle}, falling back to direct processing: {ex.Message}\n");
                // The catch is broad, so any failure while creating or processing the clone,
                // including one raised after the clone was added, falls back to the base curve.
                ProcessCurveDirectly(baseCurve, edges, flatten, layerName, attributes);
            }
            
            // Mark this segment as processed to prevent duplicates
            MarkObjectAsProcessed(layerName, objectIdHandle);
        }
        
        private void ProcessCurveDirectly(Curve baseCurve, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName, SimplifiedEdgeAttributes attributes)
        {
            // Just delegate to the main ProcessCurve method; it already knows how to handle all supported curve types
            ProcessCurve(baseCurve, edges, flatten, jsonLayerName, attributes);
        }
        
        /// <summary>
        /// Processes a polyline from a parcel segment, creating line and arc segments as child segments of the parent polyline.
        /// </summary>
        public void ProcessParcelSegmentPolyline(ParcelSegment segment, Autodesk.AutoCAD.DatabaseServices.Polyline polyline, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName = null)
        {
            edgeWrapper = null;
            if (segment == null || polyline == null)
            {
                return;
            }
            string layerName = jsonLayerName ?? ((Entity)segment).Layer;
            
            int numVertices = polyline.NumberOfVertices;
            if (numVertices < 2)
            {
                // Skip polylines with insufficient vertices
                edgeWrapper = null;
                return;
            }
            
            // Create parent polyline edge wrapper
            bool use2dClosedWrapper = ComputeUseClosedPolyEdgeWrapperForLwPolyline(polyline);
            EdgeWrapperBase polyEdgeWrapper = use2dClosedWrapper
                ? new PolyEdgeWrapperClosedPolyline2d(polyline, flatten, layerName)
                : new PolyEdgeWrapper(polyline, flatten, layerName);
            IPolySubEdgeContainer polyGeom = (IPolySubEdgeContainer)polyEdgeWrapper;
            int segmentLoopCount = GetLwPolylineSegmentCount(polyline, use2dClosedWrapper);
            
            // Create line and arc segments as children of the polyline
            for (int i = 0; i < segmentLoopCount; i++)
            {
                // The modulo only matters when the loop runs n times on a Closed polyline. The
                // final span then wraps from the last vertex back to vertex 0.
                int nextIndex = (i + 1) % numVertices;
                Point3d pt1 = polyline.GetPoint3dAt(i);
                Point3d pt2 = polyline.GetPoint3dAt(nextIndex);
                double bulge = polyline.GetBulgeAt(i);
                EdgeWrapperBase subSegmentWrapper = null;
                
                // Check if this is a line segment (bulge is zero) or an arc segment (bulge is non-zero)
                if (Math.Abs(bulge) < 1e-10)
                {
                    // Line segment
                    using (Line lineSegment = new Line(pt1, pt2))
                    {
                        ((Entity)lineSegment).Layer = ((Entity)segment).Layer; // Assign to the same layer as the parcel segment
                        subSegmentWrapper = new LineEdgeWrapper(lineSegment, flatten, layerName);
                        // NOTE: Child segments do NOT get object IDs - only parent polylines get object IDs to avoid duplicate selections in Autodesk Viewer
                        polyGeom.AddSubSegment(subSegmentWrapper, false);
                    }
                }
                else
                {
                    // Arc segment - create an arc from the bulge
                    Point2d pt2D1 = polyline.GetPoint2dAt(i);
                    Point2d pt2D2 = polyline.GetPoint2dAt(nextIndex);
                    double elevation1 = pt1.Z;
                    double elevation2 = pt2.Z;
                    
                    try
                    {
                        using (Arc arcSegment = CreateArcFromBulge(pt2D1, pt2D2, elevation1, elevation2, bulge))
                        {
                            ((Entity)arcSegment).Layer = ((Entity)segment).Layer; // Assign to the same layer as the parcel segment
                            subSegmentWrapper = new ArcEdgeWrapper(arcSegment, flatten, layerName);
                            // NOTE: Child segments do NOT get object IDs - only parent polylines get object IDs to avoid duplicate selections in Autodesk Viewer
                            polyGeom.AddSubSegment(subSegmentWrapper, false);
                        }
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException and not System.Threading.ThreadAbortException)
                    {
                        // If arc creation fails (e.g., numerical issues), fall back to a line segment
                        GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in parcel segment {((DBObject)segment).ObjectId.Handle}, using line instead: {ex.Message}\n");
                        using (Line lineSegment = new Line(pt1, pt2))
                        {
                            ((Entity)lineSegment).Layer = ((Entity)segment).Layer;
                            subSegmentWrapper = new LineEdgeWrapper(lineSegment, flatten, layerName);
                            // NOTE: Child segments do NOT get object IDs - only parent polylines get object IDs to avoid duplicate selections in Autodesk Viewer
                            polyGeom.AddSubSegment(subSegmentWrapper, false);
                        }
                    }
                }
            }
            
            // Add the parent polyline edge to the edges collection
            AddEdge(edges, layerName, polyEdgeWrapper);
            
            // Set the output parameter to reference the parent polyline
            edgeWrapper = polyEdgeWrapper;
        }

        /// <summary>
        /// A layer with no entry means nothing on it has been processed yet. The set for a layer is
        /// created lazily on first mark.
        /// </summary>
        private bool IsObjectProcessed(string jsonLayerName, string objectIdHandle)
        {
            if (!_processedObjectIds.TryGetValue(jsonLayerName, out HashSet<string> handles))
            {
                return false;
            }
            return handles.Contains(objectIdHandle);
        }

        private void MarkObjectAsProcessed(string jsonLayerName, string objectIdHandle)
        {
            if (!_processedObjectIds.TryGetValue(jsonLayerName, out HashSet<string> handles))
            {
                handles = new HashSet<string>();
                _processedObjectIds[jsonLayerName] = handles;
            }
            handles.Add(objectIdHandle);
        }
        
        /// <summary>
        /// Processes a property line feature line and collects its geometry as a polyline with line/arc child segments.
        /// </summary>
        public void ProcessBoundaryFeatureLine(FeatureLine featureLine, Dictionary<string, List<GeometryWrapperBase>> edges, string jsonLayerName, long bulgeBudgetMs = 0L)
        {
            if (featureLine == null || featureLine.IsErased || !featureLine.ObjectId.IsValid)
            {
                return;
            }
            
            string featureLineId = featureLine.ObjectId.Handle.ToString();

            // Only rings at or above LiveTraceVertexThreshold get their own profiler session.
            WorkflowProfiler ringProfiler = null;

            try
            {
                // The check runs inside the try so the finally block always disposes any profiler.
                // No profiler exists at this point yet.
                if (IsObjectProcessed(jsonLayerName, featureLineId))
                {
                    return;
                }

                Stopwatch sw = new Stopwatch();
                long ringMs = 0, buildMs = 0, nodesMs = 0, subSegMs = 0, addNodesMs = 0, addEdgeMs = 0;
                // Per-phase timings read from the LastBuild* statics set by
                // BuildLwPolylineFromFeatureLine below.
                long bulgeMaskMs = 0, bulgeLoopMs = 0;
                int  bulgeCalls = 0;

                sw.Restart();
                // Ring topology is computed here only to decide on profiling and to build nodes.
                // BuildLwPolylineFromFeatureLine recomputes the same topology on its own.
                bool ringOk = TryGetFeatureLineRingTopology(
                    featureLine,
                    out Point3dCollection piPoints,
                    out bool closedRing,
                    out _,
                    out int subCountWarmup,
                    out int segmentCountWarmup);
                ringMs = sw.ElapsedMilliseconds;

                if (!ringOk)
                {
                    MarkObjectAsProcessed(jsonLayerName, featureLineId);
                    return;
                }

                // Large rings are profiled live from the start. Small rings are profiled
                // afterwards, and only if they run long.
                if (subCountWarmup >= LiveTraceVertexThreshold)
                {
                    ringProfiler = new WorkflowProfiler(
                        "BoundaryFL_" + featureLineId,
                        ProcessType.LineWork3D);
                    ringProfiler.RecordCount("FL.PiVertices", subCountWarmup);
                    ringProfiler.Mark($"topo lw={subCountWarmup} seg={segmentCountWarmup} ring={ringMs}ms");
                }

                sw.Restart();
                ringProfiler?.Mark("build.start");
                using (Autodesk.AutoCAD.DatabaseServices.Polyline wrapConnector =
                    BuildLwPolylineFromFeatureLine(
                        featureLine,
                        ringProfiler == null ? null : new Action<string>(ringProfiler.Mark),
                        bulgeBudgetMs))
                {
                    buildMs = sw.ElapsedMilliseconds;
                    ringProfiler?.Mark($"build.done {buildMs}ms");

                    // Capture per-phase timings from the build.
                    bulgeMaskMs  = LastBuildMaskMs;
                    bulgeLoopMs  = LastBuildLoopMs;
                    bulgeCalls   = LastBuildBulgeCalls;

                    // Fewer than two vertices cannot form an edge. The line is marked processed so
                    // it is skipped on later calls.
                    if (wrapConnector == null || wrapConnector.NumberOfVertices < 2)
                    {
                        MarkObjectAsProcessed(jsonLayerName, featureLineId);
                        return;
                    }

                    ringProfiler?.Mark("isclosed.start");
                    bool isClosed = ComputeUseClosedPolyEdgeWrapperForLwPolyline(wrapConnector);

                    sw.Restart();
                    ringProfiler?.Mark("nodes.start");
                    List<NodeWrapper> nodes = new List<NodeWrapper>();
                    // There is one node per lightweight vertex. A duplicated closing point is left
                    // out, so node i lines up with polyline vertex i.
                    for (int i = 0; i < subCountWarmup; i++)
                    {
                        Point3d pt = piPoints[i];
                        nodes.Add(new NodeWrapper(new Point3dWrapper(pt.X, pt.Y, pt.Z), false) { Elevation = pt.Z });
                    }
                    nodesMs = sw.ElapsedMilliseconds;
                    ringProfiler?.Mark($"nodes.done {nodesMs}ms n={nodes.Count}");

                    NodeWrapper startNode = nodes[0];
                    // For a closed ring the end node is the last distinct vertex, not a copy of
                    // the start node.
                    NodeWrapper endNode = nodes[nodes.Count - 1];

                    EdgeWrapperBase boundaryWrapper = isClosed
                        ? new PolyEdgeWrapperClosed(startNode, endNode, featureLine.ObjectId, featureLine.Layer, jsonLayerName, "FeatureLine")
                        : new PolyEdgeWrapper(startNode, endNode, featureLine.ObjectId, featureLine.Layer, jsonLayerName, "FeatureLine");
                    boundaryWrapper.FeatureLineObjectId = featureLine.ObjectId;

                    IPolySubEdgeContainer polyGeom = (IPolySubEdgeContainer)boundaryWrapper;
                    sw.Restart();
                    ringProfiler?.Mark($"subseg.start closed={isClosed} verts={wrapConnector.NumberOfVertices}");
                    // Sub-segments reuse the shared nodes, so adjacent segments share endpoint
                    // node instances.
                    AddPropertyLineSubSegmentsFromLwPolyline(polyGeom, wrapConnector, isClosed, jsonLayerName, nodes, featureLine.ObjectId, featureLine.Layer);
                    subSegMs = sw.ElapsedMilliseconds;
                    ringProfiler?.Mark($"subseg.done {subSegMs}ms");

                    sw.Restart();
                    ringProfiler?.Mark("addnodes.start");
                    if (boundaryWrapper is PolyEdgeWrapperClosed pc)
                    {
                        pc.AddNodesToEdgeFromExistingFeatureLine(featureLine);
                    }
                    else if (boundaryWrapper is PolyEdgeWrapper polyWrapper)
                    {
                        polyWrapper.AddNodesToEdgeFromExistingFeatureLine(featureLine);
                    }
                    addNodesMs = sw.ElapsedMilliseconds;
                    ringProfiler?.Mark($"addnodes.done {addNodesMs}ms");

                    boundaryWrapper.Attributes = new EdgeAttributes(boundaryWrapper);

                    sw.Restart();
                    ringProfiler?.Mark("addedge.start");
                    AddEdge(edges, jsonLayerName, boundaryWrapper);
                    addEdgeMs = sw.ElapsedMilliseconds;
                    ringProfiler?.Mark($"addedge.done {addEdgeMs}ms");

                    long total = ringMs + buildMs + nodesMs + subSegMs + addNodesMs + addEdgeMs;
                    string breakdown = $"Ring={ringMs}ms Build={buildMs}ms(Mask={bulgeMaskMs} Loop={bulgeLoopMs} GetBulge={bulgeCalls}x) Nodes={nodesMs}ms SubSeg={subSegMs}ms AddNodes={addNodesMs}ms AddEdge={addEdgeMs}ms total={total}ms";

                    if (ringProfiler != null)
                    {
                        ringProfiler.Mark(breakdown);
                    }
                    else if (total >= 2000L)
                    {
                        // Fallback path for the rare ring that blew budget but
                        // had vertex count below LiveTraceVertexThreshold.
                        using (WorkflowProfiler prof = new WorkflowProfiler(
                            "BoundaryFL_" + featureLineId,
                            ProcessType.LineWork3D))
                        {
                            prof.RecordCount("FL.PiVertices", subCountWarmup);
                            prof.Mark(breakdown);
                        }
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nWarning: Could not collect boundary feature line ({jsonLayerName}) {featureLineId}: {ex.Message}\n");
            }
            catch (InvalidOperationException ex2)
            {
                GradingFeatureLinesLogger.Debug($"\nWarning: Could not collect boundary feature line ({jsonLayerName}) {featureLineId}: {ex2.Message}\n");
            }
            catch (ArgumentException ex3)
            {
                GradingFeatureLinesLogger.Debug($"\nWarning: Could not collect boundary feature line ({jsonLayerName}) {featureLineId}: {ex3.Message}\n");
            }
            finally
            {
                // The profiler is disposed on every path, including early returns and caught
                // exceptions.
                ringProfiler?.Dispose();
            }
        }

        public void ProcessPropertyLineFeatureLine(FeatureLine featureLine, Dictionary<string, List<GeometryWrapperBase>> edges, string jsonLayerName)
        {
            ProcessBoundaryFeatureLine(featureLine, edges, jsonLayerName, 0L);
        }

        /// <summary>
        /// Builds a temporary lightweight polyline from the feature line's points, with bulges resolved per segment.
        /// Native bulge reads are only used where the census could not resolve a bulge, bounded by <paramref name="bulgeBudgetMs"/>.
        /// </summary>
        public static Polyline BuildLwPolylineFromFeatureLine(FeatureLine featureLine, Action<string> trace = null, long bulgeBudgetMs = 0L)
        {
            if (featureLine == null)
            {
                return null;
            }

            if (!TryGetFeatureLineRingTopology(featureLine, out Point3dCollection piPoints, out bool closedRing, out _, out int subCount, out int segmentCount))
            {
                return null;
            }

            Stopwatch overallSw = Stopwatch.StartNew();

            // Resolve the span bulges in one sweep so the loop below only
            // falls back to a native bulge read where the census needs it.
            FeatureLineUtils.SpanBulgeCensus census = FeatureLineUtils.ResolveSpanBulges(featureLine, piPoints, segmentCount);

            LastBuildMaskMs = census.TotalMs;
            LastBuildAllPointsCount = census.AllPointCount;
            LastBuildMaskMapped = census.Mapped;

            if (trace != null)
            {
                trace.Invoke($"spans.done {census.TotalMs}ms {census.Describe(segmentCount)}");
            }

            int bulgeLoopCalls = 0;
            bool bulgeLoopStraightened = false;

            overallSw.Restart();
            if (trace != null)
            {
                trace.Invoke($"bulgeloop.start lw={subCount} fallbacks={census.BareCount + census.RefitCount} budgetMs={bulgeBudgetMs}");
            }

            var poly = new Autodesk.AutoCAD.DatabaseServices.Polyline();
            for (int i = 0; i < subCount; i++)
            {
                Point3d pt = piPoints[i];
                double bulge = 0.0;
                // Vertices at or past segmentCount have no outgoing span and keep bulge 0. On an
                // open line this is the last vertex.
                if (i < segmentCount)
                {
                    if (!census.NeedsNative[i])
                    {
                        // Bulge already resolved by the census.
                        bulge = census.Bulges[i];
                    }
                    else
                    {
                        // Residual native path, bounded by the per-ring budget
                        // so a residual cluster cannot stall the file.
                        if (bulgeBudgetMs > 0 && overallSw.ElapsedMilliseconds >= bulgeBudgetMs)
                        {
                            bulgeLoopStraightened = true; // remaining vertices bulge=0
                        }
                        else
                        {
                            bulge = TryGetFeatureLineBulge(featureLine, i);
                            bulgeLoopCalls++;
                        }
                    }
                }
                // Only X and Y go into the lightweight polyline, so every vertex takes the
                // polyline's single elevation of 0. The PI point elevations live only in the
                // nodes.
                poly.AddVertexAt(i, new Point2d(pt.X, pt.Y), bulge, 0.0, 0.0);
            }

            LastBuildLoopMs = overallSw.ElapsedMilliseconds;
            LastBuildBulgeCalls = bulgeLoopCalls;
            if (trace != null)
            {
                trace.Invoke($"bulgeloop.done {LastBuildLoopMs}ms calls={bulgeLoopCalls} straightenedRemainder={bulgeLoopStraightened}");
            }

            if (closedRing)
            {
                // A closed ring reconnects the last vertex to vertex 0, because the duplicated end
                // point was already left out.
                poly.Closed = true;
            }

            return poly;
        }

        private static bool TryGetFeatureLineRingTopology(
            FeatureLine featureLine,
            out Point3dCollection piPoints,
            out bool closedRing,
            out bool endpointsCoincident,
            out int lwVertexCount,
            out int segmentCount)
        {
            piPoints = featureLine?.GetPoints(Autodesk.Civil.FeatureLinePointType.PIPoint);
            closedRing = false;
            endpointsCoincident = false;
            lwVertexCount = 0;
            segmentCount = 0;
            if (piPoints == null || piPoints.Count < 2)
            {
                return false;
            }

            // Endpoints count as coincident only when there are at least three PI points. A
            // two-point line whose points coincide never becomes a ring.
            endpointsCoincident = piPoints.Count >= 3
                && piPoints[0].DistanceTo(piPoints[piPoints.Count - 1]) <= DocumentManager.ClosedRingEqualPointTolerance;
            // A feature line whose ends do not coincide is still treated as closed when it reports
            // a bulge for index Count−1. That index only exists if there is a closing span from
            // the last point back to the first.
            closedRing = (endpointsCoincident || (piPoints.Count >= 3 && HasFeatureLineBulgeIndex(featureLine, piPoints.Count - 1)));
            // When the ring repeats its start point at the end, the duplicate is dropped. For
            // example, 5 PI points with the last equal to the first give 4 lightweight vertices on
            // a closed polyline.
            lwVertexCount = (closedRing && endpointsCoincident)
                ? piPoints.Count - 1
                : piPoints.Count;
            // Dropping the duplicate end point can only leave fewer than two vertices if there
            // were just two PI points, and the count ≥ 3 guard already excludes that case.
            if (lwVertexCount < 2)
            {
                return false;
            }

            // A closed ring has one span per vertex, including the closing span; an open line has
            // one fewer. With 4 vertices that is 4 spans when closed and 3 when open.
            segmentCount = closedRing ? lwVertexCount : lwVertexCount - 1;
            return true;
        }

        private static double TryGetFeatureLineBulge(FeatureLine featureLine, int segmentIndex)
        {
            try
            {
                return featureLine.GetBulge(segmentIndex);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // A span whose bulge cannot be read is treated as straight.
                return 0.0;
            }
            catch (ArgumentOutOfRangeException)
            {
                return 0.0;
            }
        }

        private static bool HasFeatureLineBulgeIndex(FeatureLine featureLine, int segmentIndex)
        {
            try
            {
                // The call is only a probe: it succeeds only if the span index exists.
                featureLine.GetBulge(segmentIndex);
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        private static void AddPropertyLineSubSegmentsFromLwPolyline(
            IPolySubEdgeContainer polySubs,
            Autodesk.AutoCAD.DatabaseServices.Polyline polyline,
            bool isClosed,
            string jsonLayerName,
            List<NodeWrapper> nodes,
            ObjectId parentObjectId,
            string parentLayer)
        {
            int numVertices = polyline.NumberOfVertices;
            int segmentLoopCount = GetLwPolylineSegmentCount(polyline, isClosed);

            for (int i = 0; i < segmentLoopCount; i++)
            {
                int nextIndex = (i + 1) % numVertices;
                Point3d pt1 = polyline.GetPoint3dAt(i);
                Point3d pt2 = polyline.GetPoint3dAt(nextIndex);
                double bulge = TryGetLwBulge(polyline, i);

                EdgeWrapperBase subSegment = null;
                // Nodes are matched by vertex index. A missing node leaves that endpoint unset
                // and, for a straight span, skips the segment entirely.
                NodeWrapper startNode = i < nodes.Count ? nodes[i] : null;
                NodeWrapper endNode = nextIndex < nodes.Count ? nodes[nextIndex] : null;

                if (Math.Abs(bulge) < 1e-10)
                {
                    // Straight spans are built from the shared nodes, not from polyline
                    // coordinates, so elevations come from the PI points.
                    if (startNode != null && endNode != null)
                    {
                        subSegment = new LineEdgeWrapper(startNode, endNode, parentObjectId, parentLayer, jsonLayerName, "Line");
                        polySubs.AddSubSegment(subSegment, false);
                    }
                }
                else
                {
                    Point2d pt2D1 = polyline.GetPoint2dAt(i);
                    Point2d pt2D2 = polyline.GetPoint2dAt(nextIndex);
                    double elevation1 = pt1.Z;
                    double elevation2 = pt2.Z;
                    try
                    {
                        using (Autodesk.AutoCAD.DatabaseServices.Arc arcGeom = CreateArcFromBulge(pt2D1, pt2D2, elevation1, elevation2, bulge))
                        {
                            ((Entity)arcGeom).Layer = parentLayer;
                            // Arcs are never flattened here; their elevation comes from the
                            // polyline vertices, which carry elevation 0.
                            subSegment = new ArcEdgeWrapper(arcGeom, false, jsonLayerName);
                            polySubs.AddSubSegment(subSegment, false);
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        if (startNode != null && endNode != null)
                        {
                            subSegment = new LineEdgeWrapper(startNode, endNode, parentObjectId, parentLayer, jsonLayerName, "Line");
                            polySubs.AddSubSegment(subSegment, false);
                        }
                    }
                    catch (ArgumentException)
                    {
                        if (startNode != null && endNode != null)
                        {
                            subSegment = new LineEdgeWrapper(startNode, endNode, parentObjectId, parentLayer, jsonLayerName, "Line");
                            polySubs.AddSubSegment(subSegment, false);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        if (startNode != null && endNode != null)
                        {
                            subSegment = new LineEdgeWrapper(startNode, endNode, parentObjectId, parentLayer, jsonLayerName, "Line");
                            polySubs.AddSubSegment(subSegment, false);
                        }
                    }
                    catch (ArithmeticException)
                    {
                        if (startNode != null && endNode != null)
                        {
                            subSegment = new LineEdgeWrapper(startNode, endNode, parentObjectId, parentLayer, jsonLayerName, "Line");
                            polySubs.AddSubSegment(subSegment, false);
                        }
                    }
                }

                // Shared nodes replace the endpoints on arc segments too, so arcs connect to the
                // same node instances as lines.
                if (subSegment != null)
                {
                    if (startNode != null)
                    {
                        subSegment.StartNode = startNode;
                    }
                    if (endNode != null)
                    {
                        subSegment.EndNode = endNode;
                    }
                }
            }
        }

        private static double TryGetLwBulge(Autodesk.AutoCAD.DatabaseServices.Polyline polyline, int segmentIndex)
        {
            try
            {
                return polyline.GetBulgeAt(segmentIndex);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return 0.0;
            }
        }
        
        /// <summary>
        /// Adds line and arc child segments to a polyline edge wrapper.
        /// </summary>
        private static void AddSubSegmentsFromLwPolyline(IPolySubEdgeContainer polySubs, Autodesk.AutoCAD.DatabaseServices.Polyline polyline, bool isClosed, bool flatten, string jsonLayerName, List<NodeWrapper> nodes, bool setSubSegmentAttributes = true)
        {
            int numVertices = polyline.NumberOfVertices;
            for (int i = 0, loopLimit = GetLwPolylineSegmentCount(polyline, isClosed); i < loopLimit; i++)
            {
                int nextIndex = (i + 1) % numVertices;
                Point3d pt1 = polyline.GetPoint3dAt(i);
                Point3d pt2 = polyline.GetPoint3dAt(nextIndex);
                double bulge = TryGetLwBulge(polyline, i);
                EdgeWrapperBase subSegment = null;
                NodeWrapper startNode = i < nodes.Count ? nodes[i] : null;
                NodeWrapper endNode = nextIndex < nodes.Count ? nodes[nextIndex] : null;

                if (Math.Abs(bulge) < 1e-10)
                {
                    // Line segment
                    using (Line lineSegment = new Line(pt1, pt2))
                    {
                        ((Entity)lineSegment).Layer = ((Entity)polyline).Layer;
                        subSegment = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                        polySubs.AddSubSegment(subSegment, setSubSegmentAttributes);
                    }
                }
                else
                {
                    Point2d pt2D1 = polyline.GetPoint2dAt(i);
                    Point2d pt2D2 = polyline.GetPoint2dAt(nextIndex);
                    double elevation1 = pt1.Z;
                    double elevation2 = pt2.Z;
                    try
                    {
                        using (Autodesk.AutoCAD.DatabaseServices.Arc arcSegment = CreateArcFromBulge(pt2D1, pt2D2, elevation1, elevation2, bulge))
                        {
                            ((Entity)arcSegment).Layer = ((Entity)polyline).Layer;
                            subSegment = new ArcEdgeWrapper(arcSegment, flatten, jsonLayerName);
                            polySubs.AddSubSegment(subSegment, setSubSegmentAttributes);
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        using (Line lineSegment = new Line(pt1, pt2))
                        {
                            ((Entity)lineSegment).Layer = ((Entity)polyline).Layer;
                            subSegment = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                            polySubs.AddSubSegment(subSegment, setSubSegmentAttributes);
                        }
                    }
                    catch (ArgumentException)
                    {
                        using (Line lineSegment = new Line(pt1, pt2))
                        {
                            ((Entity)lineSegment).Layer = ((Entity)polyline).Layer;
                            subSegment = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                            polySubs.AddSubSegment(subSegment, setSubSegmentAttributes);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        using (Line lineSegment = new Line(pt1, pt2))
                        {
                            ((Entity)lineSegment).Layer = ((Entity)polyline).Layer;
                            subSegment = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                            polySubs.AddSubSegment(subSegment, setSubSegmentAttributes);
                        }
                    }
                }

                if (subSegment != null)
                {
                    if (startNode != null)
                    {
                        subSegment.StartNode = startNode;
                    }
                    if (endNode != null)
                    {
                        subSegment.EndNode = endNode;
                    }
                }
            }
        }

        public void MirrorEdgesToJsonLayer(Dictionary<string, List<GeometryWrapperBase>> edges, string sourceJsonLayerName, string targetJsonLayerName)
        {
            // Mirroring into a layer whose name differs only by letter case is skipped. Layer keys
            // are otherwise compared case-sensitively.
            if (string.IsNullOrEmpty(sourceJsonLayerName) || string.IsNullOrEmpty(targetJsonLayerName) ||
                string.Equals(sourceJsonLayerName, targetJsonLayerName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!edges.TryGetValue(sourceJsonLayerName, out List<GeometryWrapperBase> sourceEdges) || sourceEdges is null)
            {
                return;
            }
            foreach (GeometryWrapperBase edge in sourceEdges.Where(edge => edge != null))
            {
                // Mirrored edges are the same instances, not copies; both layers hold references
                // to one wrapper.
                AddEdge(edges, targetJsonLayerName, edge);
            }
        }

        private void AddEdge(Dictionary<string, List<GeometryWrapperBase>> edges, string jsonName, GeometryWrapperBase edgeWrapper)
        {
            // Edges without a live database id are dropped. A null wrapper passes this check, but
            // GetEdgeDedupeKey then dereferences it.
            if ((edgeWrapper != null && edgeWrapper.ObjectId.IsNull) ||
                (edgeWrapper != null && edgeWrapper.ObjectId.IsErased) ||
                (edgeWrapper != null && !edgeWrapper.ObjectId.IsValid))
            {
                return;
            }

            // Edge wrappers dedupe by their handle id (block extract edges use a composite key).
            string objectIdHandle = GetEdgeDedupeKey(edgeWrapper);

            // The layer's list is created even when the edge turns out to be a duplicate, so the
            // key can exist with an empty list.
            if (!edges.TryGetValue(jsonName, out var edgeCollection))
            {
                edgeCollection = new List<GeometryWrapperBase>();
                edges[jsonName] = edgeCollection;
            }

            // Deduplication is per JSON layer. Marking here also makes a later ProcessCurve for
            // the same key on this layer return early.
            if (!IsObjectProcessed(jsonName, objectIdHandle))
            {
                edgeCollection.Add(edgeWrapper);
                MarkObjectAsProcessed(jsonName, objectIdHandle);
            }
        }

        /// <summary>
        /// Processes an Arc entity and adds it to the edges collection
        /// </summary>
        protected void ProcessArc(Arc arc, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, FeatureLine featureLine = null, string jsonLayerName = null, BlockExtractContext blockExtract = null)
        {
            edgeWrapper = new ArcEdgeWrapper(arc, flatten, jsonLayerName)
            {
                FeatureLineReference = featureLine
            };
            if (blockExtract != null)
            {
                ApplyBlockExtractMetadata(edgeWrapper, blockExtract);
            }

            AddEdge(edges, jsonLayerName, edgeWrapper);
        }

        /// <summary>
        /// Processes a Circle entity and adds it to the edges collection
        /// </summary>
        protected void ProcessCircle(Circle circle, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, FeatureLine featureLine = null, string jsonLayerName = null, BlockExtractContext blockExtract = null)
        {
            edgeWrapper = new CircleEdgeWrapper(circle, flatten, jsonLayerName)
            {
                FeatureLineReference = featureLine
            };
            if (blockExtract != null)
            {
                ApplyBlockExtractMetadata(edgeWrapper, blockExtract);
            }

            AddEdge(edges, jsonLayerName, edgeWrapper);
        }

        /// <summary>
        /// Processes a Line entity and adds it to the edges collection
        /// </summary>
        protected void ProcessLine(Line line, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, FeatureLine featureLine = null, string jsonLayerName = null, BlockExtractContext blockExtract = null)
        {
            edgeWrapper = new LineEdgeWrapper(line, flatten, jsonLayerName)
            {
                FeatureLineReference = featureLine
            };
            if (blockExtract != null)
            {
                ApplyBlockExtractMetadata(edgeWrapper, blockExtract);
            }

            AddEdge(edges, jsonLayerName, edgeWrapper);
        }

        /// <summary>
        /// Processes a Polyline entity and creates child line and arc segments
        /// </summary>
        public void ProcessPolyline(Autodesk.AutoCAD.DatabaseServices.Polyline polyline, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName, BlockExtractContext blockExtract = null)
        {
            int numVertices = polyline.NumberOfVertices;
            
            // Polylines too short to form a segment are marked processed so they are skipped on
            // later calls.
            if (numVertices < 2)
            {
                // Skip polylines with insufficient vertices
                MarkObjectAsProcessed(jsonLayerName ?? polyline.Layer, GetProcessCurveDedupeId(polyline, blockExtract));
                edgeWrapper = null;
                return;
            }
            
            // Create the polyline edge wrapper before creating child segments
            bool use2dClosedWrapper = ComputeUseClosedPolyEdgeWrapperForLwPolyline(polyline);
            EdgeWrapperBase polyEdgeWrapper = use2dClosedWrapper
                ? new PolyEdgeWrapperClosedPolyline2d(polyline, flatten, jsonLayerName)
                : new PolyEdgeWrapper(polyline, flatten, jsonLayerName);
            IPolySubEdgeContainer polyGeom = (IPolySubEdgeContainer)polyEdgeWrapper;

            int segmentLoopCount = GetLwPolylineSegmentCount(polyline, use2dClosedWrapper);

            // Create line and arc segments as children of the polyline
            // For closed polylines, we need to process the closing segment (from last vertex to first vertex)
            for (int i = 0; i < segmentLoopCount; i++)
            {
                int nextIndex = (i + 1) % numVertices;
                Point3d pt1 = polyline.GetPoint3dAt(i);
                Point3d pt2 = polyline.GetPoint3dAt(nextIndex);
                // GetBulgeAt is not wrapped here the way TryGetLwBulge is, so a failure propagates
                // to the caller.
                double bulge = polyline.GetBulgeAt(i);
                
                EdgeWrapperBase subSegmentWrapper = null;
                
                // Check if this is a line segment (bulge is zero) or an arc segment (bulge is non-zero)
                if (Math.Abs(bulge) < 1e-10)
                {
                    // Line segment
                    using (Line lineSegment = new Line(pt1, pt2))
                    {
                        ((Entity)lineSegment).Layer = ((Entity)polyline).Layer; // Assign to the same layer as the polyline
                        subSegmentWrapper = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                        polyGeom.AddSubSegment(subSegmentWrapper, true);
                    }
                }
                else
                {
                    // Arc segment - create an arc from the bulge
                    Point2d pt2D1 = polyline.GetPoint2dAt(i);
                    Point2d pt2D2 = polyline.GetPoint2dAt(nextIndex);
                    double elevation1 = pt1.Z;
                    double elevation2 = pt2.Z;
                    
                    try
                    {
                        using (Autodesk.AutoCAD.DatabaseServices.Arc arcSegment = CreateArcFromBulge(pt2D1, pt2D2, elevation1, elevation2, bulge))
                        {
                            ((Entity)arcSegment).Layer = ((Entity)polyline).Layer; // Assign to the same layer as the polyline
                            subSegmentWrapper = new ArcEdgeWrapper(arcSegment, flatten, jsonLayerName);
                            polyGeom.AddSubSegment(subSegmentWrapper, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // If arc creation fails (e.g., numerical issues), fall back to a line segment
                        GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in polyline {((DBObject)polyline).Handle}, using line instead: {ex.Message}\n");
                        using (Line lineSegment = new Line(pt1, pt2))
                        {
                            ((Entity)lineSegment).Layer = ((Entity)polyline).Layer; // Assign to the same layer as the polyline
                            subSegmentWrapper = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                            polyGeom.AddSubSegment(subSegmentWrapper, true);
                        }
                    }
                }
            }
            
            // Add the polyline edge to the edges collection
            if (blockExtract != null)
            {
                ApplyBlockExtractMetadata(polyEdgeWrapper, blockExtract);
            }
            // With no JSON layer name, the edge is grouped under the drawing layer. ProcessCurve
            // always passes a non-null layer, so this fallback only applies to direct callers.
            AddEdge(edges, jsonLayerName ?? polyline.Layer, polyEdgeWrapper);
            edgeWrapper = polyEdgeWrapper;
        }
        
        public void ProcessPolyline3dStandalone(Polyline3d polyline3d, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName, BlockExtractContext blockExtract = null)
        {
            edgeWrapper = null;
            if (polyline3d == null)
            {
                return;
            }

            Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (tr == null)
            {
                GradingFeatureLinesLogger.Debug("\nError: No active transaction available for processing Polyline3d vertices\n");
                MarkObjectAsProcessed(jsonLayerName ?? polyline3d.Layer, GetProcessCurveDedupeId(polyline3d, blockExtract));
                return;
            }

            // First pass: count valid vertices
            int vertexCount = 0;
            // Counting first allows the point array to be allocated once. Vertices that later fail
            // to load shrink it afterwards.
            foreach (ObjectId vertexId in polyline3d)
            {
                if (!vertexId.IsValid || vertexId.IsErased || vertexId.IsNull)
                {
                    continue;
                }
                vertexCount++;
            }

            if (vertexCount <= 1)
            {
                MarkObjectAsProcessed(jsonLayerName ?? polyline3d.Layer, GetProcessCurveDedupeId(polyline3d, blockExtract));
                return;
            }

            // Collect points as we iterate, resizing array if needed
            Point3d[] points = new Point3d[vertexCount];
            int pointIndex = 0;
            foreach (ObjectId vertexId in polyline3d)
            {
                if (!vertexId.IsValid || vertexId.IsErased || vertexId.IsNull)
                {
                    continue;
                }
                try
                {
                    PolylineVertex3d vertex = tr.GetObject(vertexId, OpenMode.ForRead) as PolylineVertex3d;
                    if (vertex == null)
                    {
                        continue;
                    }
                    // The write index advances only for vertices that load successfully, so gaps
                    // do not leave default points behind.
                    points[pointIndex++] = vertex.Position;
                }
                catch (Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not access vertex {vertexId.Handle} in polyline3d {((DBObject)polyline3d).Handle}: {ex.Message}\n");
                    continue;
                }
            }

            // If we got fewer valid vertices than expected, resize the array
            if (pointIndex < vertexCount)
            {
                Array.Resize(ref points, pointIndex);
                vertexCount = pointIndex;
            }

            // The count is checked again after loading, because failed vertex reads can leave too
            // few points for a segment.
            if (vertexCount <= 1)
            {
                MarkObjectAsProcessed(jsonLayerName ?? polyline3d.Layer, GetProcessCurveDedupeId(polyline3d, blockExtract));
                return;
            }

            // Create parent polyline edge wrapper first
            bool use3dClosedWrapper = ComputeUseClosedPolyEdgeWrapperForPolyline3d(polyline3d, points);
            EdgeWrapperBase polyEdgeWrapper = use3dClosedWrapper
                ? new PolyEdgeWrapperClosedPolyline3d(polyline3d, flatten, jsonLayerName)
                : new PolyEdgeWrapper(polyline3d, flatten, jsonLayerName);
            IPolySubEdgeContainer polyGeom = (IPolySubEdgeContainer)polyEdgeWrapper;

            // Create line segments between vertices (closed rings iterate once more to close the loop)
            int segmentLoopCount = GetPolyline3dSegmentCount(polyline3d, vertexCount, use3dClosedWrapper);
            for (int i = 0; i < segmentLoopCount; i++)
            {
                int nextIndex = (i + 1) % vertexCount;
                Point3d pt1 = points[i];
                Point3d pt2 = points[nextIndex];
                
                using (Line lineSegment = new Line(pt1, pt2))
                {
                    ((Entity)lineSegment).Layer = ((Entity)polyline3d).Layer;
                    LineEdgeWrapper subSegmentWrapper = null;
                    try
                    {
                        subSegmentWrapper = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                        polyGeom.AddSubSegment(subSegmentWrapper, true);
                        // Clearing the reference hands ownership to the container, so the finally
                        // block only disposes a wrapper that was never added.
                        subSegmentWrapper = null;
                    }
                    catch (Exception ex)
                    {
                        string exMessage = $"Could not add line segment in ProcessPolyline3dStandalone for polyline3d {((DBObject)polyline3d).Handle}, segment {i} because: {ex.Message}";
                        GradingFeatureLinesLogger.Debug($"\n{exMessage}");
                    }
                    finally
                    {
                        subSegmentWrapper?.Dispose();
                    }
                }
            }
            
            // Add the polyline edge to the edges collection
            if (blockExtract != null)
            {
                ApplyBlockExtractMetadata(polyEdgeWrapper, blockExtract);
            }
            AddEdge(edges, jsonLayerName ?? polyline3d.Layer, polyEdgeWrapper);
            edgeWrapper = polyEdgeWrapper;
        }

        public void ProcessPolyline2dStandalone(Polyline2d polyline2d, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName, BlockExtractContext blockExtract = null)
        {
            edgeWrapper = null;
            if (polyline2d == null)
            {
                return;
            }

            Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (tr == null)
            {
                GradingFeatureLinesLogger.Debug("\nError: No active transaction available for processing Polyline2d vertices\n");
                MarkObjectAsProcessed(jsonLayerName ?? polyline2d.Layer, GetProcessCurveDedupeId(polyline2d, blockExtract));
                return;
            }

            // Collect points as we iterate (Polyline2d doesn't have NumberOfVertices property)
            List<Point3d> pointsList = new List<Point3d>();
            List<double> bulgesList = new List<double>();
            // Vertex ids are read in drawing order, so point i and bulge i stay paired.
            foreach (ObjectId vertexId in polyline2d)
            {
                if (!vertexId.IsValid || vertexId.IsErased || vertexId.IsNull)
                {
                    continue;
                }
                try
                {
                    Vertex2d vertex = tr.GetObject(vertexId, OpenMode.ForRead) as Vertex2d;
                    if (vertex == null)
                    {
                        continue;
                    }
                    pointsList.Add(vertex.Position);
                    bulgesList.Add(vertex.Bulge);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not access vertex {vertexId.Handle} in polyline2d {((DBObject)polyline2d).Handle}: {ex.Message}\n");
                    continue;
                }
                catch (InvalidCastException ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not access vertex {vertexId.Handle} in polyline2d {((DBObject)polyline2d).Handle}: {ex.Message}\n");
                    continue;
                }
            }

            int vertexCount = pointsList.Count;
            if (vertexCount <= 1)
            {
                MarkObjectAsProcessed(jsonLayerName ?? polyline2d.Layer, GetProcessCurveDedupeId(polyline2d, blockExtract));
                return;
            }

            Point3d[] points = pointsList.ToArray();

            // Create parent polyline edge wrapper first
            bool use2dClosedWrapper = ComputeUseClosedPolyEdgeWrapperForPolyline2d(polyline2d, points);
            EdgeWrapperBase polyEdgeWrapper = use2dClosedWrapper
                ? new PolyEdgeWrapperClosed(polyline2d, flatten, jsonLayerName)
                : new PolyEdgeWrapper(polyline2d, flatten, jsonLayerName);
            IPolySubEdgeContainer polyGeom = (IPolySubEdgeContainer)polyEdgeWrapper;

            // Create line and arc segments between vertices (closed rings iterate once more to close the loop)
            int segmentLoopCount = GetPolyline2dSegmentCount(polyline2d, vertexCount, use2dClosedWrapper);
            for (int i = 0; i < segmentLoopCount; i++)
            {
                int nextIndex = (i + 1) % vertexCount;
                Point3d pt1 = points[i];
                Point3d pt2 = points[nextIndex];
                // The bulge on vertex i describes the span from i to i+1. On a Closed polyline the
                // last bulge describes the wrap back to vertex 0.
                double bulge = bulgesList[i];
                
                EdgeWrapperBase subSegmentWrapper = null;
                
                if (Math.Abs(bulge) < 1e-10)
                {
                    using (Line lineSegment = new Line(pt1, pt2))
                    {
                        ((Entity)lineSegment).Layer = ((Entity)polyline2d).Layer;
                        subSegmentWrapper = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                        polyGeom.AddSubSegment(subSegmentWrapper, true);
                    }
                }
                else
                {
                    Point2d pt2D1 = new Point2d(pt1.X, pt1.Y);
                    Point2d pt2D2 = new Point2d(pt2.X, pt2.Y);
                    try
                    {
                        using (Autodesk.AutoCAD.DatabaseServices.Arc arcSegment = CreateArcFromBulge(pt2D1, pt2D2, pt1.Z, pt2.Z, bulge))
                        {
                            ((Entity)arcSegment).Layer = ((Entity)polyline2d).Layer;
                            subSegmentWrapper = new ArcEdgeWrapper(arcSegment, flatten, jsonLayerName);
                            polyGeom.AddSubSegment(subSegmentWrapper, true);
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in polyline2d {((DBObject)polyline2d).Handle}, using line instead: {ex.Message}\n");
                        using (Line lineSegment = new Line(pt1, pt2))
                        {
                            ((Entity)lineSegment).Layer = ((Entity)polyline2d).Layer;
                            subSegmentWrapper = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                            polyGeom.AddSubSegment(subSegmentWrapper, true);
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in polyline2d {((DBObject)polyline2d).Handle}, using line instead: {ex.Message}\n");
                        using (Line lineSegment = new Line(pt1, pt2))
                        {
                            ((Entity)lineSegment).Layer = ((Entity)polyline2d).Layer;
                            subSegmentWrapper = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                            polyGeom.AddSubSegment(subSegmentWrapper, true);
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in polyline2d {((DBObject)polyline2d).Handle}, using line instead: {ex.Message}\n");
                        using (Line lineSegment = new Line(pt1, pt2))
                        {
                            ((Entity)lineSegment).Layer = ((Entity)polyline2d).Layer;
                            subSegmentWrapper = new LineEdgeWrapper(lineSegment, flatten, jsonLayerName);
                            polyGeom.AddSubSegment(subSegmentWrapper, true);
                        }
                    }
                }
            }
            
            // Add the polyline edge to the edges collection
            if (blockExtract != null)
            {
                ApplyBlockExtractMetadata(polyEdgeWrapper, blockExtract);
            }
            AddEdge(edges, jsonLayerName ?? polyline2d.Layer, polyEdgeWrapper);
            edgeWrapper = polyEdgeWrapper;
        }

        /// <summary>
        /// Creates an arc from bulge representation
        /// </summary>
        public static Autodesk.AutoCAD.DatabaseServices.Arc CreateArcFromBulge(Point2d pt1, Point2d pt2, double z1, double z2, double bulge)
        {
            // Rebuilds the arc from the standard bulge, where bulge = tan(θ/4) and θ is the
            // included angle. A bulge of 1 gives θ = 4·atan(1) = π, a half circle. Only the
            // magnitude is used here; the sign picks the side of the center further down.
            double centralAngle = 4.0 * Math.Atan(Math.Abs(bulge));
            // The radius follows from chord = 2·r·sin(θ/2). For a chord of 10 and a bulge of 1, θ
            // = π and r = 10 / (2·1) = 5. Coincident endpoints give a zero radius, and a bulge
            // near zero divides by almost zero, so callers only reach this method when |bulge| ≥
            // 1e-10.
            double radius = pt1.GetDistanceTo(pt2) / (2.0 * Math.Sin(centralAngle / 2.0));
            // The radius can only be negative when sin(θ/2) is negative. Callers catch
            // InvalidOperationException and fall back to a straight line segment.
            if (radius < 0)
            {
                throw new InvalidOperationException("Calculated radius is negative, which is not valid.");
            }

            Point2d midPoint = new Point2d((pt1.X + pt2.X) / 2.0, (pt1.Y + pt2.Y) / 2.0);
            // The arc is planar, so its center sits at the mean of the two endpoint elevations. An
            // arc between z=2 and z=4 is placed at z=3, and the elevation difference along the
            // span is not kept.
            double centerZ = (z1 + z2) / 2.0;

            // Distance from the chord midpoint to the center
            double offsetDistance = radius * Math.Cos(centralAngle / 2.0);

            // Calculate perpendicular vector
            Vector2d chordVector = pt2 - pt1;
            // Positive bulges put the center on the left-hand perpendicular of the chord; negative
            // bulges flip it.
            Vector2d perpendicular = chordVector.GetPerpendicularVector();
            Vector2d direction = perpendicular.GetNormal();

            // Determine center point based on bulge direction
            if (bulge < 0)
            {
                // A negative bulge runs clockwise, so the center is mirrored across the chord.
                direction = -direction;
            }

            Point2d center2D = midPoint + (direction * offsetDistance);
            Point3d center = new Point3d(center2D.X, center2D.Y, centerZ);

            // Calculate start and end angles
            double startAngle = Math.Atan2(pt1.Y - center2D.Y, pt1.X - center2D.X);
            double endAngle = Math.Atan2(pt2.Y - center2D.Y, pt2.X - center2D.X);

            // Adjust for bulge direction
            if (bulge > 0 && startAngle > endAngle)
            {
                // Atan2 returns values in (-π, π]. For a counter-clockwise arc, the end angle is
                // unwrapped so it is not smaller than the start angle.
                endAngle += 2.0 * Math.PI;
            }
            else if (bulge < 0 && startAngle < endAngle)
            {
                // A clockwise arc unwraps the start angle instead, so the sweep from end to start
                // stays positive.
                startAngle += 2.0 * Math.PI;
            }

            const double twoPi = 2.0 * Math.PI;
            // The counter-clockwise sweep is normalized into [0, 2π). For example, a start of 3π/2
            // and an end of π/2 give ((−π) % 2π + 2π) % 2π = π.
            double span = ((endAngle - startAngle) % twoPi + twoPi) % twoPi;
            // The arc constructor always sweeps counter-clockwise from the start angle. When that
            // bulge is negative or that sweep does not match θ to within 1e-3 radians, the arc's
            // natural direction runs from pt2 to pt1.
            bool reverseSpan = bulge < 0 || (Math.Abs(span - centralAngle) > 1e-3);
            if (reverseSpan)
            {
                double swap = startAngle;
                // The swap makes the counter-clockwise sweep cover the intended portion of the
                // circle.
                startAngle = endAngle;
                endAngle = swap;
            }

            var arc = new Autodesk.AutoCAD.DatabaseServices.Arc(center, radius, startAngle, endAngle);
            if (reverseSpan)
            {
                // After the swap, the arc's StartPoint sits at pt2. Reversing it restores pt1 →
                // pt2 order, so sub-segments chain from vertex i to vertex i+1.
                arc.ReverseCurve();
            }
            return arc;
        }

        /// <summary>
        /// Gets unique layer names from all objects in model space that aren't on xref-dependent layers.
        /// </summary>
        /// <returns>List of unique layer names representing the layers of objects in model space</returns>
        public static List<string> GetActiveLayersNames()
        {
            Database db = DocumentManager.DocumentDatabase;
            Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            HashSet<string> uniqueLayers = new HashSet<string>();
            
            // This assumes an open top transaction and an active database; there is no null guard
            // on either.
            BlockTable bt = (BlockTable)(DBObject)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord layout = (BlockTableRecord)(DBObject)tr.GetObject(((SymbolTable)bt)[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Convert ObjectIdCollection to List for skip/take operations
            List<ObjectId> objectIds = new List<ObjectId>();
            foreach (ObjectId id in layout)
            {
                objectIds.Add(id);
            }
            
            // Process in batches of 100 to reduce memory pressure
            for (int i = 0; i < objectIds.Count; i += 100)
            {
                // Take up to 100 objects
                int count = Math.Min(100, objectIds.Count - i);
                ObjectId[] batchIds = new ObjectId[count];
                // The full id list is copied to an array again for every batch, so each batch
                // re-copies all ids before taking its slice.
                Array.Copy(objectIds.ToArray(), i, batchIds, 0, count);
                
                foreach (ObjectId id in batchIds)
                {
                    // Process immediately and don't keep object references
                    string entityLayer = ((Entity)(DBObject)tr.GetObject(id, OpenMode.ForRead)).Layer;

                    // Xref-dependent layer names contain "|" and are skipped
                    if (!entityLayer.Contains("|"))
                    {
                        uniqueLayers.Add(entityLayer);
                    }
                }
            }
            
            return uniqueLayers.ToList();
        }
        
        public void Cleanup()
        {
            // Clearing lets the next pass emit edges again, including any that were already marked
            // processed.
            _processedObjectIds.Clear();
        }
        
        /// <summary>
        /// Adds a temporary parcel segment curve to the list for cleanup tracking.
        /// Thread-safe.
        /// </summary>
        public static void AddTemporaryParcelSegmentCurve(ObjectId curveId)
        {
            if (curveId.IsValid && !curveId.IsNull)
            {
                lock (_temporaryCurvesLock)
                {
                    // Duplicate ids are ignored, so each curve is erased at most once.
                    if (!_temporaryParcelSegmentCurves.Contains(curveId))
                    {
                        _temporaryParcelSegmentCurves.Add(curveId);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a copy of the tracked temporary parcel segment curves.
        /// Thread-safe.
        /// </summary>
        public static List<ObjectId> GetTemporaryParcelSegmentCurves()
        {
            lock (_temporaryCurvesLock)
            {
                return new List<ObjectId>(_temporaryParcelSegmentCurves);
            }
        }
        
        /// <summary>
        /// Decides whether a lightweight polyline is treated as a closed ring: it is closed, or it has at least three
        /// vertices and its first and last vertices lie within <see cref="DocumentManager.ClosedRingEqualPointTolerance"/>.
        /// </summary>
        public static bool ComputeUseClosedPolyEdgeWrapperForLwPolyline(Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
        {
            if (polyline == null || polyline.NumberOfVertices < 2)
            {
                return false;
            }

            if (polyline.Closed)
            {
                return true;
            }

            // The "three or more vertices" guard stops a two-vertex polyline with coincident ends
            // from being treated as a ring.
            if (polyline.NumberOfVertices >= 3
                && polyline.GetPoint3dAt(0).DistanceTo(polyline.GetPoint3dAt(polyline.NumberOfVertices - 1))
                   <= DocumentManager.ClosedRingEqualPointTolerance)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same closure rule as <see cref="ComputeUseClosedPolyEdgeWrapperForLwPolyline"/> for a loaded <see cref="Polyline3d"/>.
        /// </summary>
        private static bool ComputeUseClosedPolyEdgeWrapperForPolyline3d(Polyline3d polyline3d, Point3d[] points)
        {
            if (polyline3d == null || points is null || points.Length < 2)
            {
                return false;
            }

            if (polyline3d.Closed)
            {
                return true;
            }

            if (points.Length >= 3
                && points[0].DistanceTo(points[points.Length - 1]) <= DocumentManager.ClosedRingEqualPointTolerance)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Number of consecutive-vertex segments to materialize for a LWPOLYLINE wrapper. Only a <see cref="Polyline.Closed"/> ring wrapper gets the extra closing segment.
        /// </summary>
        private static int GetLwPolylineSegmentCount(Autodesk.AutoCAD.DatabaseServices.Polyline polyline, bool closedRingWrapper)
        {
            int n = polyline.NumberOfVertices;
            // Open wrappers get n−1 segments, one between each pair of consecutive vertices.
            if (!closedRingWrapper)
            {
                return n - 1;
            }

            // Endpoint-coincident ring: the last vertex already closes the loop.
            if (!polyline.Closed)
            {
                // This ring is closed only because its endpoints coincide. The last vertex already
                // lies on the first, so an extra closing segment would be a zero-length segment.
                return n - 1;
            }

            // A Closed polyline adds the span from the last vertex back to vertex 0. Loops index
            // it with (i + 1) % n.
            return n;
        }

        /// <summary>
        /// Number of consecutive-vertex segments for Polyline3d enrichment (see <see cref="ComputeUseClosedPolyEdgeWrapperForPolyline3d"/>).
        /// </summary>
        private static int GetPolyline3dSegmentCount(Polyline3d polyline3d, int vertexCount, bool closedRingWrapper)
        {
            if (!closedRingWrapper)
            {
                return vertexCount - 1;
            }

            // This follows the same rule as the lightweight polyline case: an endpoint-coincident
            // 3D polyline gets no extra zero-length closing segment.
            if (!polyline3d.Closed)
            {
                return vertexCount - 1;
            }

            return vertexCount;
        }

        /// <summary>
        /// Apply <see cref="ComputeUseClosedPolyEdgeWrapperForLwPolyline"/> to a <see cref="Polyline2d"/> using its materialized <see cref="Point3d"/> vertex list (same LW ring rule as <see cref="Autodesk.AutoCAD.DatabaseServices.Polyline"/>).
        /// </summary>
        private static bool ComputeUseClosedPolyEdgeWrapperForPolyline2d(Polyline2d polyline2d, Point3d[] points)
        {
            if (polyline2d == null || points is null || points.Length < 2)
            {
                return false;
            }

            if (polyline2d.Closed)
            {
                return true;
            }

            if (points.Length >= 3
                && points[0].DistanceTo(points[points.Length - 1]) <= DocumentManager.ClosedRingEqualPointTolerance)
            {
                return true;
            }

            return false;
        }

        private static int GetPolyline2dSegmentCount(Polyline2d polyline2d, int vertexCount, bool closedRingWrapper)
        {
            if (!closedRingWrapper)
            {
                return vertexCount - 1;
            }

            // This follows the same rule as the lightweight polyline case: an endpoint-coincident
            // 2D polyline gets no extra closing segment.
            if (!polyline2d.Closed)
            {
                return vertexCount - 1;
            }

            return vertexCount;
        }
        
        private static readonly List<ObjectId> _temporaryParcelSegmentCurves = new List<ObjectId>();
        private static readonly object _temporaryCurvesLock = new object();
        
        /// <summary>
        /// Clears all temporary parcel segment curves that were created during processing.
        /// These are temporary curves that were cloned from parcel segments and added to the database.
        /// Thread-safe.
        /// </summary>
        public static void ClearTemporaryParcelSegmentCurves()
        {
            List<ObjectId> toErase;
            
            // Thread-safe list manipulation (cheap)
            lock (_temporaryCurvesLock)
            {
                if (_temporaryParcelSegmentCurves.Count == 0)
                {
                    return;
                }
                
                // Copy list for safe iteration outside lock
                toErase = new List<ObjectId>(_temporaryParcelSegmentCurves);
                _temporaryParcelSegmentCurves.Clear();
            }
            
            // Do database operations outside the list lock
            Document doc = DocumentManager.ActiveDocument;
            if (doc == null || doc.Database == null)
            {
                return;
            }
            
            try
            {
                // Erase the curves inside a dedicated TransactionContext
                TransactionContext transactionContext = TransactionContext.StartTransaction(doc, "ClearTemporaryParcelSegmentCurves");
                try
                {
                    Transaction topUnderContext = doc.Database.TransactionManager.TopTransaction;
                    if (topUnderContext == null)
                    {
                        // Without a top transaction nothing is erased, yet the ids have already
                        // been removed from tracking. Those curves are not retried.
                        transactionContext.Complete();
                        return;
                    }
                    
                    foreach (ObjectId curveId in toErase.Where(curveId => curveId.IsValid && !curveId.IsNull && !curveId.IsErased))
                    {
                        try
                        {
                            // Curves that were already erased are filtered out above and also
                            // skipped by the openErased = false argument.
                            Entity entity = topUnderContext.GetObject(curveId, OpenMode.ForWrite, false) as Entity;
                            if (entity != null)
                            {
                                entity.Erase();
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Instance.LogMessage($"[ACAD_EX] Failed to erase temporary curve {curveId}: {ex.Message}", EVMENIX.Civil3D.Common.Loggers.LogLevel.Warning);
                        }
                    }
                    transactionContext.Complete();
                }
                finally
                {
                    transactionContext?.Dispose();
                }
            }
            catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception or InvalidOperationException)
            {
                if (ex is Autodesk.AutoCAD.Runtime.Exception)
                {
                    EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Instance.LogMessage($"[ACAD_EX] AutoCAD exception during cleanup: {ex.Message}", EVMENIX.Civil3D.Common.Loggers.LogLevel.Warning);
                }
                else
                {
                    EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Instance.LogMessage($"[ACAD_EX] InvalidOperationException during cleanup: {ex.Message}", EVMENIX.Civil3D.Common.Loggers.LogLevel.Warning);
                }
            }
        }
    }
}
