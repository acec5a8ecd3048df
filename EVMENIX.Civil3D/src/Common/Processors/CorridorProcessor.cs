/*
 * Turns the feature lines of Civil 3D corridors into edge wrappers: each line becomes a
 * PolyEdgeWrapper made of one LineEdgeWrapper per pair of consecutive points, and these are added
 * to a caller-supplied dictionary of lists keyed by a layer or code name. A processor instance
 * keeps de-duplication state across calls: corridor handles, feature line keys and feature lines
 * grouped by code name. Cleanup resets that state. ProcessCorridor works in chunks on the WPF
 * dispatcher inside a nested message loop so the UI stays responsive. A static helper gathers the
 * distinct feature line code names of all corridors, and BlockExtractContext carries transform
 * data for a block reference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Serializers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Processors
{
    public class CorridorProcessor
    {
        private readonly Document _doc;
        private readonly Dictionary<string, List<LayerModel>> _selectedLayers;
        private readonly Site _selectedSite;
        /// <summary>
        /// Shared by both public processing methods, so a corridor handled by one is skipped by the
        /// other until Cleanup runs.
        /// </summary>
        private readonly HashSet<string> _processedCorridorHandles = new HashSet<string>();
        /// <summary>
        /// Composite keys of feature lines already turned into edges by ProcessCorridorJsonName;
        /// ProcessCorridor does not consult this set.
        /// </summary>
        private readonly HashSet<string> _processedFeatureLineIds = new HashSet<string>();
        /// <summary>
        /// Filled by both processing paths; ProcessCorridorChunk uses it to skip any feature line
        /// already stored here, including one added by ProcessCorridorJsonName.
        /// </summary>
        private readonly Dictionary<string, List<CorridorFeatureLine>> _featureLinesByCodeName = new Dictionary<string, List<CorridorFeatureLine>>();
        private const int BATCH_SIZE = 50;
        private const int LOG_FREQUENCY = 100;
        /// <summary>
        /// Segment count between UI yields in CreateEdgeWrappersForFeatureLine.
        /// </summary>
        private const int YIELD_SEGMENT_INTERVAL = 25;
        private const int YIELD_POINTS_COPY_INTERVAL = 1000;
        private const int YIELD_COLLECT_INTERVAL = 50;
        /// <summary>
        /// Number of feature lines handled per dispatcher callback in ProcessCorridorChunk.
        /// </summary>
        private const int CORRIDOR_FL_CHUNK_SIZE = 8;

        public CorridorProcessor(Document doc, Dictionary<string, List<LayerModel>> selectedLayers, Site selectedSite)
        {
            _doc = doc;
            _selectedLayers = selectedLayers;
            _selectedSite = selectedSite;
        }

        /// <summary>
        /// Returns each distinct code name found on the main-baseline feature lines of every
        /// corridor in the active civil document, in no sorted order. Objects are opened through
        /// the top transaction of the active database, so a transaction must already be open when
        /// this is called.
        /// </summary>
        public static List<string> GetAllUniqueFeatureLineCodeNames()
        {
            HashSet<string> uniqueCodeNames = new HashSet<string>();
            CivilDocument civilDocument = CivilApplication.ActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            
            // Get corridors in batches for better performance
            List<ObjectId> corridorIds = new List<ObjectId>();
            foreach (ObjectId corridorId in civilDocument.CorridorCollection)
            {
                corridorIds.Add(corridorId);
            }
            
            const int BATCH_SIZE = 50;
            // Batches of 50 only split the walk, and the order of visits is unchanged; with 120
            // corridors the batches hold 50, 50 and 20 ids.
            for (int i = 0; i < corridorIds.Count; i += BATCH_SIZE)
            {
                int batchSize = Math.Min(BATCH_SIZE, corridorIds.Count - i);
                List<ObjectId> batch = corridorIds.GetRange(i, batchSize);
                
                foreach (ObjectId corridorId in batch)
                {
                    // The "as" cast plus null check skips any id in the collection that does not
                    // open as a Corridor.
                    Autodesk.Civil.DatabaseServices.Corridor corridor = tr.GetObject(corridorId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                    if (corridor != null)
                    {
                        ProcessCorridorForCodeNames(corridor, uniqueCodeNames);
                    }
                }
            }
            
            return new List<string>(uniqueCodeNames);
        }

        /// <summary>
        /// Adds code names only from each baseline's MainBaselineFeatureLines; the set removes
        /// duplicates across baselines and corridors.
        /// </summary>
        private static void ProcessCorridorForCodeNames(Autodesk.Civil.DatabaseServices.Corridor corridor, HashSet<string> uniqueCodeNames)
        {
            foreach (Baseline baseline in corridor.Baselines)
            {
                foreach (FeatureLineCollection featureLineCollection in baseline.MainBaselineFeatureLines.FeatureLineCollectionMap)
                {
                    foreach (CorridorFeatureLine featureLine in featureLineCollection)
                    {
                        uniqueCodeNames.Add(featureLine.CodeName);
                    }
                }
            }
        }

        /// <summary>
        /// Converts every feature line of one corridor into a PolyEdgeWrapper filed under jsonName.
        /// If jsonName is null or empty, feature lines are still recorded in the shared dedup
        /// state, but no edges are produced.
        /// </summary>
        public void ProcessCorridorJsonName(DBObject corridorObject, Dictionary<string, List<GeometryWrapperBase>> edges, string jsonName)
        {
            Autodesk.Civil.DatabaseServices.Corridor corridor = corridorObject as Autodesk.Civil.DatabaseServices.Corridor;
            if (corridor == null) return;

            string corridorHandle = corridor.Handle.ToString();
            // A corridor whose handle was seen earlier by either public method returns at once, so
            // its edges are never added twice.
            if (_processedCorridorHandles.Contains(corridorHandle))
            {
                return; // Skip already processed corridors
            }

            _processedCorridorHandles.Add(corridorHandle);

            // Build output string incrementally to reduce log calls
            StringBuilder sb = new StringBuilder();
            int processedCount = 0;
            const int LOG_FREQUENCY = 100; // Log frequency for summary info

            // Process all feature lines in one pass to reduce corridor traversal
            List<CorridorFeatureLine> allFeatureLines = CollectCorridorFeatureLines(corridor);
            const int BATCH_SIZE = 50;

            // Batches of 50 keep the original order; 120 feature lines run as 50, 50 and then 20.
            for (int i = 0; i < allFeatureLines.Count; i += BATCH_SIZE)
            {
                int batchSize = Math.Min(BATCH_SIZE, allFeatureLines.Count - i);
                List<CorridorFeatureLine> batch = allFeatureLines.GetRange(i, batchSize);

                foreach (CorridorFeatureLine featureLine in batch)
                {
                    // Counts every visited feature line, duplicates included, so the log
                    // checkpoints below follow position in the list rather than the number of
                    // edges created.
                    processedCount++;

                    // Create a composite key using corridor ID and feature line code
                    string uniqueKey = $"{corridor.Handle}-{featureLine.CodeName}-{featureLine.GetHashCode()}";

                    // Because the key includes GetHashCode, the same feature line object visited
                    // again yields the same key and is skipped.
                    if (!_processedFeatureLineIds.Contains(uniqueKey))
                    {
                        _processedFeatureLineIds.Add(uniqueKey);

                        // Store by code name for reference
                        if (!_featureLinesByCodeName.ContainsKey(featureLine.CodeName))
                        {
                            _featureLinesByCodeName[featureLine.CodeName] = new List<CorridorFeatureLine>();
                        }
                        _featureLinesByCodeName[featureLine.CodeName].Add(featureLine);

                        // If we have a specific layer name we're looking for
                        if (!string.IsNullOrEmpty(jsonName))
                        {
                            ProcessFeatureLineEfficiently(featureLine, corridor, jsonName, edges);

                            // Batch log messages to reduce logging overhead
                            if (processedCount % LOG_FREQUENCY == 0)
                            {
                                if (sb.Length > 0)
                                {
                                    GradingFeatureLinesLogger.Debug(sb.ToString());
                                    sb.Clear();
                                }
                                sb.AppendLine($"Processed {processedCount} feature lines in corridor {corridor.Name}");
                            }
                        }
                    }
                }
            }

            // Final log summary
            if (sb.Length > 0)
            {
                GradingFeatureLinesLogger.Debug(sb.ToString());
            }
        }

        /// <summary>
        /// Flattens the main-baseline feature lines of all baselines into one list. It yields to
        /// the UI on entry, once per baseline, and after every 50 feature lines added.
        /// </summary>
        private List<CorridorFeatureLine> CollectCorridorFeatureLines(Autodesk.Civil.DatabaseServices.Corridor corridor)
        {
            ProgressUiHelper.YieldToUi();
            const int YIELD_COLLECT_INTERVAL = 50;
            List<CorridorFeatureLine> allFeatureLines = new List<CorridorFeatureLine>();
            int addedCount = 0;
            foreach (Baseline baseline in corridor.Baselines)
            {
                ProgressUiHelper.YieldToUi();
                foreach (FeatureLineCollection featureLineCollection in baseline.MainBaselineFeatureLines.FeatureLineCollectionMap)
                {
                    foreach (CorridorFeatureLine featureLine in featureLineCollection)
                    {
                        allFeatureLines.Add(featureLine);
                        addedCount++;
                        if (addedCount % YIELD_COLLECT_INTERVAL == 0)
                            ProgressUiHelper.YieldToUi();
                    }
                }
            }
            return allFeatureLines;
        }

        /// <summary>
        /// Builds the edges for one feature line on the ProcessCorridor path and files them under
        /// the feature line's own code name. Apart from an extra UI yield on entry and every 1000
        /// points copied, it matches ProcessFeatureLineEfficiently.
        /// </summary>
        private void ProcessFeatureLineForCorridor(CorridorFeatureLine featureLine, Autodesk.Civil.DatabaseServices.Corridor corridor, string codeName, Dictionary<string, List<GeometryWrapperBase>> edges)
        {
            ProgressUiHelper.YieldToUi();
            // At least two points are needed to form a segment, and points[0] and points[Count -
            // 1] below rely on a non-empty list.
            if (featureLine.FeatureLinePoints.Count < 2) return;
            
            // Pre-allocate points list with known size for better performance
            List<FeatureLinePoint> points = new List<FeatureLinePoint>(featureLine.FeatureLinePoints.Count);
            
            // Optimize point copying
            int pointCounter = 0;
            const int YIELD_POINTS_COPY_INTERVAL = 1000;
            foreach (FeatureLinePoint point in featureLine.FeatureLinePoints)
            {
                points.Add(point);
                pointCounter++;
                if (pointCounter % YIELD_POINTS_COPY_INTERVAL == 0)
                    ProgressUiHelper.YieldToUi();
            }
            
            // Create subedges
            List<EdgeWrapperBase> subEdges = CreateEdgeWrappersForFeatureLine(featureLine, points, corridor.Layer, codeName);
            
            // Create node wrappers
            NodeWrapper startNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(points[0].XYZ));
            // The poly edge gets its own start and end node objects, separate from the nodes of
            // its first and last sub-edges.
            NodeWrapper endNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(points[points.Count - 1].XYZ));
            
            // Create the PolyEdgeWrapper
            PolyEdgeWrapper polyEdgeWrapper = new PolyEdgeWrapper(
                startNode,
                endNode,
                featureLine.CorridorId,
                corridor.Layer,
                codeName,
                featureLine.CodeName)
            {
                SubEdgeWrappers = subEdges,
                CorridorFeatureLine = featureLine
            };

            // The wrapper and its sub-edges are built before this check, but a wrapper whose
            // ObjectId is null, erased or invalid is dropped and never reaches edges.
            if (polyEdgeWrapper.ObjectId.IsNull || polyEdgeWrapper.ObjectId.IsErased || !polyEdgeWrapper.ObjectId.IsValid)
            {
                return;
            }
            
            // Add to result collection with optimized dictionary access
            if (!edges.TryGetValue(codeName, out List<GeometryWrapperBase> edgeList))
            {
                edgeList = new List<GeometryWrapperBase>();
                edges[codeName] = edgeList;
            }
            
            edgeList.Add(polyEdgeWrapper);
        }

        /// <summary>
        /// Same conversion as ProcessFeatureLineForCorridor but without UI yields. The result is
        /// keyed by the requested jsonLayerName instead of the feature line's code name, while the
        /// code name is still passed to the wrapper.
        /// </summary>
        private void ProcessFeatureLineEfficiently(CorridorFeatureLine featureLine, Autodesk.Civil.DatabaseServices.Corridor corridor, string jsonLayerName, Dictionary<string, List<GeometryWrapperBase>> edges)
        {
            // Skip feature lines with too few points
            if (featureLine.FeatureLinePoints.Count < 2) return;
            
            // Pre-allocate points list with known size for better performance
            List<FeatureLinePoint> points = new List<FeatureLinePoint>(featureLine.FeatureLinePoints.Count);
            
            // Copy points in a batch without triggering individual events
            foreach (FeatureLinePoint point in featureLine.FeatureLinePoints)
            {
                points.Add(point);
            }
            
            // Create subedges
            List<EdgeWrapperBase> subEdges = CreateEdgeWrappersForFeatureLine(featureLine, points, corridor.Layer, jsonLayerName);
            
            // Create node wrappers
            NodeWrapper startNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(points[0].XYZ));
            NodeWrapper endNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(points[points.Count - 1].XYZ));
            
            // Create the PolyEdgeWrapper
            PolyEdgeWrapper polyEdgeWrapper = new PolyEdgeWrapper(
                startNode,
                endNode,
                featureLine.CorridorId,
                corridor.Layer,
                jsonLayerName,
                featureLine.CodeName)
            {
                SubEdgeWrappers = subEdges,
                CorridorFeatureLine = featureLine
            };
            
            // An invalid ObjectId discards the wrapper, so nothing is added under jsonLayerName
            // for this feature line.
            if (polyEdgeWrapper.ObjectId.IsNull || polyEdgeWrapper.ObjectId.IsErased || !polyEdgeWrapper.ObjectId.IsValid)
            {
                return;
            }
            // Add to result collection with optimized dictionary access
            if (!edges.TryGetValue(jsonLayerName, out List<GeometryWrapperBase> edgeList))
            {
                edgeList = new List<GeometryWrapperBase>();
                edges[jsonLayerName] = edgeList;
            }
            
            edgeList.Add(polyEdgeWrapper);
        }

        /// <summary>
        /// Creates one LineEdgeWrapper per consecutive pair of points: n points give n - 1
        /// segments. Each segment gets fresh NodeWrapper objects, so neighbouring segments do not
        /// share node instances.
        /// </summary>
        private List<EdgeWrapperBase> CreateEdgeWrappersForFeatureLine(CorridorFeatureLine featureLine, List<FeatureLinePoint> points, string layerName, string jsonLayerName)
        {
            int segmentCount = points.Count - 1;
            List<EdgeWrapperBase> subEdges = new List<EdgeWrapperBase>(segmentCount);
            
            // Create subedges between consecutive points
            for (int i = 0; i < segmentCount; i++)
            {
                // The i > 0 test skips a yield before the first segment; with 60 points (59
                // segments) the UI is yielded at i = 25 and i = 50.
                if (i > 0 && i % YIELD_SEGMENT_INTERVAL == 0)
                    ProgressUiHelper.YieldToUi();
                FeatureLinePoint startPoint = points[i];
                FeatureLinePoint endPoint = points[i + 1];
                
                NodeWrapper startNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(startPoint.XYZ));
                NodeWrapper endNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(endPoint.XYZ));
                
                LineEdgeWrapper lineEdge = new LineEdgeWrapper(
                    startNode,
                    endNode,
                    featureLine.CorridorId,
                    layerName,
                    jsonLayerName,
                    featureLine.CodeName);
                
                subEdges.Add(lineEdge);
            }
            
            return subEdges;
        }

        /// <summary>
        /// Blocks until every feature line of the corridor has been processed, while still letting
        /// the dispatcher pump messages between chunks. onChunkProgress, if given, runs once at the
        /// start of every chunk.
        /// </summary>
        public void ProcessCorridor(Autodesk.Civil.DatabaseServices.Corridor corridor, Dictionary<string, List<GeometryWrapperBase>> edges, Action onChunkProgress = null)
        {
            ProgressUiHelper.YieldToUi();
            string corridorHandle = corridor.Handle.ToString();
            if (_processedCorridorHandles.Contains(corridorHandle))
                return;

            _processedCorridorHandles.Add(corridorHandle);
            List<CorridorFeatureLine> allFeatureLines = CollectCorridorFeatureLines(corridor);
            // An empty corridor returns before any frame is pushed, so no nested message loop
            // starts.
            if (allFeatureLines.Count == 0)
                return;

            // Process in chunks to keep UI responsive; push nested message loop and yield
            DispatcherFrame frame = new DispatcherFrame();
            // The first chunk is queued at ApplicationIdle priority, so pending input and
            // rendering run before any processing starts.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                ProcessCorridorChunk(corridor, edges, allFeatureLines, 0, frame, onChunkProgress);
            }), DispatcherPriority.ApplicationIdle);
            // Runs a nested message loop that returns only after ProcessCorridorChunk sets
            // frame.Continue to false on its final chunk.
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Handles up to CORRIDOR_FL_CHUNK_SIZE feature lines from startIndex, then queues itself
        /// for the rest. With 20 feature lines, chunks start at 0, 8 and 16, onChunkProgress runs
        /// three times, and the third chunk ends the frame.
        /// </summary>
        private void ProcessCorridorChunk(Autodesk.Civil.DatabaseServices.Corridor corridor, Dictionary<string, List<GeometryWrapperBase>> edges,
            List<CorridorFeatureLine> allFeatureLines, int startIndex, DispatcherFrame frame, Action onChunkProgress = null)
        {
            onChunkProgress?.Invoke();
            int end = Math.Min(startIndex + CORRIDOR_FL_CHUNK_SIZE, allFeatureLines.Count);
            for (int i = startIndex; i < end; i++)
            {
                CorridorFeatureLine featureLine = allFeatureLines[i];
                // Feature lines without a code name are skipped here, since the code name serves
                // as both the grouping key and the edges key.
                if (string.IsNullOrEmpty(featureLine.CodeName))
                    continue;
                if (!_featureLinesByCodeName.ContainsKey(featureLine.CodeName))
                    _featureLinesByCodeName[featureLine.CodeName] = new List<CorridorFeatureLine>();
                // Contains compares with Equals, so a feature line already grouped here, by an
                // earlier chunk or by ProcessCorridorJsonName, produces no second edge.
                if (!_featureLinesByCodeName[featureLine.CodeName].Contains(featureLine))
                {
                    _featureLinesByCodeName[featureLine.CodeName].Add(featureLine);
                    ProcessFeatureLineForCorridor(featureLine, corridor, featureLine.CodeName, edges);
                }
            }
            // Ending the frame is what lets Dispatcher.PushFrame in ProcessCorridor return; if
            // this point were never reached, that call would not come back.
            if (end >= allFeatureLines.Count)
            {
                if (frame != null)
                    frame.Continue = false;
                return;
            }
            int nextStart = end;
            // Each later chunk is also queued at ApplicationIdle, so the UI gets a turn between
            // chunks of eight.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                ProcessCorridorChunk(corridor, edges, allFeatureLines, nextStart, frame, onChunkProgress);
            }), DispatcherPriority.ApplicationIdle);
        }

        private void UpdateEdgeNodeElevations(EdgeWrapperBase edge, CorridorFeatureLine featureLine, CustomPoint2dComparer pointComparer)
        {
            // Skip if edge nodes are not initialized
            if (edge.StartNode == null || edge.EndNode == null) return;
            
            // Create a list of feature line points with their elevations
            List<(Point3d point, Point2dWrapper point2d)> featureLinePoints = new List<(Point3d, Point2dWrapper)>();
            
            foreach (FeatureLinePoint point in featureLine.FeatureLinePoints)
            {
                Point2dWrapper point2d = new Point2dWrapper(point.XYZ.X, point.XYZ.Y);
                featureLinePoints.Add((point.XYZ, point2d));
            }
            
            // Find matching point for start node
            Point2dWrapper startPoint2d = edge.StartNode.OriginalPosition.Convert2d();
            foreach (var (pointWithZ, point2d) in featureLinePoints)
            {
                if (pointComparer.Equals(startPoint2d, point2d))
                {
                    // Found a match, update node elevation
                    edge.StartNode.OriginalPosition.Z = pointWithZ.Z;
                    edge.StartNode.Elevation = pointWithZ.Z;
                    break;
                }
            }
            
            // Find matching point for end node
            Point2dWrapper endPoint2d = edge.EndNode.OriginalPosition.Convert2d();
            foreach (var (pointWithZ, point2d) in featureLinePoints)
            {
                if (pointComparer.Equals(endPoint2d, point2d))
                {
                    // Found a match, update node elevation
                    edge.EndNode.OriginalPosition.Z = pointWithZ.Z;
                    edge.EndNode.Elevation = pointWithZ.Z;
                    break;
                }
            }
        }

        /// <summary>
        /// Empties all three dedup collections so that corridors and feature lines seen before can
        /// be processed again by the same instance.
        /// </summary>
        public void Cleanup()
        {
            _processedCorridorHandles.Clear();
            _processedFeatureLineIds.Clear();
            _featureLinesByCodeName.Clear();
        }
    }

    /// <summary>
    /// Holds the ids and the transform for one block reference in a block extraction; the
    /// suppression keeps the member names exactly as they are.
    /// </summary>
    [SuppressMessage("Style", "IDE1006:Naming Styles",
    Justification = "Mirrors the Revit side BlockExtractContext verbatim. Public for serializer and downstream consumers; do not rename without coordinating.")]
    public sealed class BlockExtractContext
    {
        /// <summary>
        /// ObjectId of the block insert directly in model space that hosts this (possibly
        /// nested) reference. For top-level blocks this is the same as the entity's
        /// OwnerId; for nested blocks it is the owning outer block's insert.
        /// </summary>
        public ObjectId TopLevelBlockInsertObjectId { get; set; }

        /// <summary>
        /// ObjectId of the topmost ancestor curve in the block definition tree. Stable
        /// per-definition-curve even across multiple inserts of the same block, because
        /// it always walks the definition tree (not model space). Null only when the
        /// owner is not a block-definition space (defensive).
        /// </summary>
        public ObjectId DefinitionCurveObjectId { get; set; }

        /// <summary>
        /// Composite world transform for the definition→model-space chain. Apply
        /// transform.CoordinateSystem3d before going through the GeometryWrapper
        /// factory when a block extraction is needed.
        /// </summary>
        public Matrix3d DefinitionToWorld { get; set; }
    }
}
