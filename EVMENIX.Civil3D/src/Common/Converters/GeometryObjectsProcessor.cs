/*
 * Turns the Civil 3D objects gathered at construction into staged edge data. These are
 * caller-supplied block lot element IDs plus, unless deferred, the drawing's corridors, and each
 * object is routed by its class type to the surface, curve, feature line, corridor or block
 * reference handler. The constructor validates the IDs and builds a handle-to-attributes lookup.
 * Execute re-validates them, groups them by type and flattens them into one worklist, then blocks
 * in a nested dispatcher frame while ProcessNextChunk works through the list in slices, one
 * transaction per slice. Progress, cancellation and timing are shared across slices through
 * instance fields, most of which Execute resets. Deferred corridors are handled later by
 * ProcessDeferredCorridors, one transaction per corridor.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using static EVMENIX.Civil3D.Utils.ObjectClassTypeHelper;

namespace EVMENIX.Civil3D.Common.Converters
{
    /// <summary>
    /// Processes geometry objects (surfaces, corridors, feature lines) and converts them to wrapper objects.
    /// Plugin-reusable class that handles type-agnostic processing of Civil 3D geometry objects.
    /// </summary>
    public class GeometryObjectsProcessor : GeometryProcessorBase, ILongProcessingObject
    {
        /// <summary>
        /// Filled only when the constructor is called with includeAlignments, otherwise it stays
        /// empty; within this class it is otherwise only cleared by Dispose.
        /// </summary>
        public List<ObjectId> AlignmentIds = new();

        // Cancellation is never checked in preview mode; otherwise a requested cancel is
        // logged and handled before processing stops.
        private bool ShouldStopForCancellation()
        {
            if (PreviewMode)
            {
                return false;
            }

            if (!ProgressCancellationHelper.IsCancellationRequested())
            {
                return false;
            }

            GradingFeatureLinesLogger.Debug("\nProcessing canceled by user.\n");
            // Returning true makes each caller raise ProcessingEnded, and inside ProcessNextChunk
            // also release the dispatcher frame that Execute is blocked in.
            ProgressCancellationHelper.HandleCancellation(_doc);
            return true;
        }

        /// <summary>
        /// Holds the valid block lot element IDs followed by the valid corridor IDs when corridors
        /// are not deferred; CanRun is true only when this list holds at least one ID.
        /// </summary>
        private readonly List<ObjectId> _allObjectIds;
        /// <summary>
        /// Never null after construction; passed to LayerManager to map each object to its JSON
        /// layer names and to ProcessBlockReference as the full layer selection.
        /// </summary>
        private Dictionary<string, List<LayerModel>> _layerNames;
        /// <summary>
        /// Kept as passed and may be null; it is only read once, to build _attributesByHandle.
        /// </summary>
        private readonly List<SimplifiedEdgeAttributes> _attributes;
        /// <summary>
        /// Set by OnProcessingProgressed when a subscriber sets Cancel, and checked before each
        /// classified object, at the start of each chunk and before each item, so a cancel takes
        /// effect at the next item rather than immediately.
        /// </summary>
        private bool _cancel = false;
        /// <summary>
        /// Maps a handle string to its curve attributes; when handles repeat, the first entry is
        /// kept.
        /// </summary>
        private Dictionary<string, SimplifiedEdgeAttributes> _attributesByHandle;

        /// <summary>
        /// Progress is reported when the processed count is a multiple of 5 or equals the total,
        /// e.g. for 17 items at 5, 10, 15 and 17.
        /// </summary>
        private const int PROGRESS_UPDATE_FREQUENCY = 5;
        /// <summary>
        /// The buffered item log is flushed every 50 processed items and on the last one; during
        /// classification it is flushed every 50 skipped objects.
        /// </summary>
        private const int LOG_FREQUENCY = 50;
        /// <summary>
        /// Items per dispatcher tick outside preview: a 23-item worklist runs as [0..10), [10..20)
        /// and [20..23), three ticks in all.
        /// </summary>
        private const int CHUNK_SIZE = 10;
        // Larger chunks for the preview pass.
        private const int FAST_WRAP_CHUNK_SIZE = 250;
        // Time budget passed to FeatureLine processing in preview mode.
        private long FeatureLineBulgeBudgetMs => PreviewMode ? 750 : 0;

        /// <summary>
        /// Read afresh on every tick, so changing PreviewMode mid-run changes the size of later
        /// chunks.
        /// </summary>
        private int EffectiveChunkSize => PreviewMode ? FAST_WRAP_CHUNK_SIZE : CHUNK_SIZE;

        // Preview passes schedule chunks at Background priority; other passes at ApplicationIdle.
        private DispatcherPriority ChunkPriority =>
            PreviewMode ? DispatcherPriority.Background : DispatcherPriority.ApplicationIdle;

        // -----------------
        // *** Geometry Processing Items ***
        //------------------
        public bool HasProcessedCorridors { get; private set; }

        /// <summary>
        /// True for the preview pass: uses larger chunks, skips cancellation checks and
        /// applies a time budget to FeatureLine processing.
        /// </summary>
        public bool PreviewMode { get; set; }

        #region Constructors
        /// <summary>
        /// Corridor IDs are fetched here only when corridors are not deferred, so that they join
        /// the worklist; with deferral they wait for ProcessDeferredCorridors. A failure fetching
        /// alignments or corridors is logged and construction continues with whatever was gathered.
        /// </summary>
        public GeometryObjectsProcessor(Document doc, Dictionary<string, List<LayerModel>> selectedLayers, Site selectedSite, List<ObjectId> blockLotElementsObjectIds, bool resetMetadata = false, bool includeAlignments = false, List<SimplifiedEdgeAttributes> edgeAttributes = null, bool deferCorridorProcessing = false) : base(doc, selectedLayers, selectedSite, deferCorridorProcessing)
        {
            // A null selection becomes an empty dictionary, so later lookups never receive null.
            _layerNames = selectedLayers ?? new Dictionary<string, List<LayerModel>>();
            // Kept in this class as well, because both the chunk loop and ProcessDeferredCorridors
            // branch on it.
            _deferCorridorProcessing = deferCorridorProcessing;

            try
            {
                if (includeAlignments)
                {
                    GetAllAlignments();
                }
                if (!_deferCorridorProcessing)
                {
                    GetAllCorridors();
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nWarning: Failed to get alignments/corridors: {ex.Message}\n");
            }

            // Set before any processing starts, so curve handling in the coming run sees the
            // caller's choice.
            CurveProcessor.ResetMetadata = resetMetadata;


            // Initialize collections
            _allObjectIds = new List<ObjectId>();

            // Add other collections with validation
            if (blockLotElementsObjectIds != null && blockLotElementsObjectIds.Count > 0)
            {
                // IDs that are invalid, erased or null are dropped here, and the number dropped is
                // logged below.
                var validIds = blockLotElementsObjectIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
                if (validIds.Count > 0)
                {
                    _allObjectIds.AddRange(validIds);
                }

                // Log if some IDs were invalid
                if (validIds.Count != blockLotElementsObjectIds.Count)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Filtered out {blockLotElementsObjectIds.Count - validIds.Count} invalid block elements\n");
                }
            }

            if (!_deferCorridorProcessing && _corridorIds != null && _corridorIds.Any())
            {
                // The same validity filter as for block elements; corridor IDs are appended after
                // them, so block elements come first in the list.
                var validIds = _corridorIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
                if (validIds.Count > 0)
                {
                    _allObjectIds.AddRange(validIds);
                }

                // Log if some IDs were invalid
                if (validIds.Count != _corridorIds.Count)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Filtered out {_corridorIds.Count - validIds.Count} invalid corridor IDs\n");
                }
            }

            // Ensure attributes and lookup dictionary are in sync
            _attributes = edgeAttributes;
            // Always created, even with no attributes, so the lookup is never null after
            // construction.
            _attributesByHandle = new Dictionary<string, SimplifiedEdgeAttributes>();

            // Initialize attributes lookup dictionary with error handling
            if (_attributes != null && _attributes.Count > 0)
            {
                try
                {
                    foreach (var attr in _attributes)
                    {
                        if (attr != null && !string.IsNullOrEmpty(attr.ObjectIdHandle))
                        {
                            // The first attribute for a handle wins; later duplicates are only
                            // logged and never replace it.
                            if (!_attributesByHandle.ContainsKey(attr.ObjectIdHandle))
                            {
                                _attributesByHandle[attr.ObjectIdHandle] = attr;
                            }
                            else
                            {
                                GradingFeatureLinesLogger.Debug($"\nWarning: Duplicate attribute handle found: {attr.ObjectIdHandle}\n");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Failed to create attributes lookup dictionary: {ex.Message}\n");
                    // On failure the lookup is reset to empty rather than left partly filled, so
                    // no curve receives attributes in that case.
                    _attributesByHandle = new Dictionary<string, SimplifiedEdgeAttributes>();
                }
            }
        }

        /// <summary>
        /// One stopwatch shared by all items: it is restarted before each item and stopped in that
        /// item's finally block.
        /// </summary>
        private readonly Stopwatch _itemStopwatch = new();
        /// <summary>
        /// Cumulative milliseconds per object type; Execute does not clear it, so the totals span
        /// every run on this instance.
        /// </summary>
        private readonly Dictionary<ObjectClassType, long> _typeElapsedMs = new();
        #endregion
        #region events
        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;

        /// <summary>
        /// Invoked for each wrapped entity with its JSON layer name and its drawing layer,
        /// after the entity has been processed. Invoked synchronously on the same thread as Execute().
        /// </summary>
        public Action<string, string> OnEntityWrapped { get; set; }

        // Raised when an Execute() run ends, either directly (guards, empty worklist, failure)
        // or after ProcessNextChunk has drained the worklist.
        public event EventHandler ProcessingEnded;

        public event EventHandler CloseProgressUIRequested;
        #endregion

        #region properties
        /// <summary>
        /// Re-evaluated on each read, so it reflects the current contents of _allObjectIds.
        /// </summary>
        public bool CanProcess => _canRun;
        private bool _canRun => CanRun();
        #endregion


        #region get methods
        private void GetAllAlignments()
        {
            // Reads alignments from CivilApplication.ActiveDocument rather than from the Document
            // passed to the constructor.
            AlignmentIds = CivilApplication.ActiveDocument.GetAlignmentIds().Cast<ObjectId>().ToList();
        }
        #endregion        

        #region ILongProcessingObject Implementation
        public void ExecuteAction()
        {
            try
            {
                // Autodesk runtime exceptions raised during the run are swallowed here; exceptions
                // of any other type still reach the caller.
                DoWork();
            }

            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
        }
        public override void DoWork()
        {
            // The meter receives this processor and is disposed as soon as Start returns.
            using (var progressMeter = new ProcessingProgressMeter(this))
            {
                progressMeter.Start();
            }
        }
        #endregion ILongProcessingObject Implementation

        #region Raise Events
        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        public void OnProcessingProgressed(string progressDescription)
        {
            // A new args object is built for each report, so a Cancel set during one report never
            // carries over into the next.
            var e = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, e);

            // Check the Cancel property after the event - if subscriber set it to true, user requested cancel
            if (e.Cancel)
            {
                _cancel = true;
            }
        }

        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }

        #endregion
        public bool CanRun()
        {
            // Does not re-check validity; Execute re-filters the IDs before it uses them.
            return _allObjectIds != null && _allObjectIds.Count > 0;
        }

        public void Execute()
        {
            if (ShouldStopForCancellation())
            {
                OnProcessingEnded();
                return;
            }

            // _canRun calls CanRun, so an empty ID list or a cancel from an earlier run ends the
            // call here.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            if (_allObjectIds == null)
            {
                GradingFeatureLinesLogger.Debug("\nNo object collections available.\n");
                OnProcessingEnded();
                return;
            }

            if (_allObjectIds.Count == 0)
            {
                GradingFeatureLinesLogger.Debug("\nNo valid items to process in any collection.\n");
                OnProcessingEnded();
                return;
            }

            // Cleared first so that, for every path ending before chunks are scheduled, the
            // finally block raises ProcessingEnded.
            _chunkedRunScheduled = false;

            var logBuffer = new StringBuilder();

            try
            {
                if (ShouldStopForCancellation())
                {
                    OnProcessingEnded();
                    return;
                }

                // Filter all collections to only include valid ObjectIds with reduced initial logging overhead
                List<ObjectId> validObjectIds = _allObjectIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
                // IDs are filtered again because objects may have been erased between construction
                // and this run; the log shows how many remain.
                GradingFeatureLinesLogger.Debug($"\nValid object IDs: {validObjectIds.Count} of {_allObjectIds.Count}\n");

                // Per-phase profiling for this run.
                _geoProfiler = new WorkflowProfiler("GeometryObjectsProcessor", Common.Types.ProcessType.LineWork3D);
                _geoProfiler.RecordCount("Geo.AllObjectIds", _allObjectIds.Count);
                _geoProfiler.RecordCount("Geo.ValidObjectIds", validObjectIds.Count);

                // First group by type for more efficient processing
                var classifySpan = _geoProfiler.StartOperation("Geo.Classify");
                var objectsByType = new Dictionary<ObjectClassType, List<ObjectId>>();

                int classifiedCount = 0;
                int skippedCount = 0;

                foreach (ObjectId objId in validObjectIds)
                {
                    if (ShouldStopForCancellation())
                    {
                        OnProcessingEnded();
                        return;
                    }

                    // A subscriber cancel stops classification but keeps the partial grouping;
                    // ProcessNextChunk then sees _cancel on its first tick and ends the run.
                    if (_cancel)
                        break;

                    try
                    {
                        // Classification uses only the ID's runtime class, so no object is opened
                        // and no transaction is needed yet.
                        var helper = new ObjectClassTypeHelper(objId.ObjectClass);
                        var type = helper.GetObjectClassType();

                        if (!objectsByType.ContainsKey(type))
                        {
                            objectsByType[type] = new List<ObjectId>();
                        }
                        objectsByType[type].Add(objId);
                        classifiedCount++;

                        // Report progress during classification
                        if (classifiedCount % PROGRESS_UPDATE_FREQUENCY == 0 || classifiedCount == validObjectIds.Count)
                        {
                            // With 12 valid IDs, this reports at 5, 10 and 12.
                            OnProcessingProgressed($"Classifying objects ({classifiedCount} of {validObjectIds.Count})");
                        }
                    }
                    catch (Exception objEx)
                    {
                        // An object whose class cannot be classified is counted and left out of
                        // the worklist, never processed.
                        skippedCount++;
                        logBuffer.AppendLine($"Could not classify object ID {objId.Handle}: {objEx.Message}");

                        if (skippedCount % LOG_FREQUENCY == 0)
                        {
                            GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                            logBuffer.Clear();
                        }
                    }
                }

                GradingFeatureLinesLogger.Debug($"\nClassified {classifiedCount} objects into {objectsByType.Count} types, skipped {skippedCount}\n");
                // The classification span ends here, before the counts are recorded, so it times
                // only the loop above.
                classifySpan.Dispose();
                _geoProfiler.RecordCount("Geo.Classified", classifiedCount);
                _geoProfiler.RecordCount("Geo.Skipped", skippedCount);
                _geoProfiler.RecordCount("Geo.TypeGroups", objectsByType.Count);

                // --- chunked processing setup ---
                // Flatten the worklist so it can be processed incrementally instead of one
                // monolithic loop.
                _flatWorkList = new List<(ObjectClassType Type, ObjectId Id)>();
                // Flattening keeps items of the same type next to each other, so per-type timing
                // and SLOW marks arrive in runs.
                foreach (var kvp in objectsByType)
                {
                    foreach (var objId in kvp.Value)
                    {
                        _flatWorkList.Add((kvp.Key, objId));
                    }
                }

                _totalToProcess = _flatWorkList.Count;
                // Nothing to process: the finally block raises ProcessingEnded.
                if (_totalToProcess == 0)
                {
                    return;
                }

                // The cursor and counters are instance fields shared with ProcessNextChunk, so
                // they are reset on every run before the first chunk is queued.
                _processingIndex = 0;
                _processed = 0;
                _errors = 0;
                _failedEntity = default;
                _logBuffer = new StringBuilder();

                // The loop count passed is the worklist length, matching the "x of total" text of
                // later progress reports.
                OnProcessingStarted("Processing Geometry Objects", _totalToProcess, true);
                GradingFeatureLinesLogger.Debug($"\nStarting processing of {_totalToProcess} items\n");
                foreach (var kvp in objectsByType)
                    GradingFeatureLinesLogger.Debug($"\nProcessing {kvp.Value.Count} objects of type {kvp.Key}\n");

                _geoProfiler.RecordCount("Geo.WorkItems", _totalToProcess);

                // Defer the actual loop body to the dispatcher. Each tick processes one chunk
                // with its own transaction and yields back to the message pump so the host UI
                // stays responsive.
                _chunkedRunScheduled = true;
                // PushFrame runs a nested message loop and returns only after a path in
                // ProcessNextChunk sets Continue to false, so Execute stays synchronous for its
                // caller while chunks run between other messages.
                var frame = new System.Windows.Threading.DispatcherFrame();
                _dispatcherFrame = frame;
                var pipelineSpan = _geoProfiler.StartOperation("Geo.Process");
                // Queued before the frame is pushed, so the first chunk runs inside the nested
                // loop.
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)ProcessNextChunk, ChunkPriority);
                Dispatcher.PushFrame(frame);
                // Disposed only after the frame exits, so the Geo.Process span covers every chunk.
                pipelineSpan.Dispose();
                // Cleared once the frame has exited; ProcessNextChunk tests it for null before
                // touching it.
                _dispatcherFrame = null;
                return;
            }
            catch (Exception ex)
            {
                // Catches failures during validation, classification or scheduling; failures
                // inside chunks are caught in ProcessNextChunk instead.
                GradingFeatureLinesLogger.Debug($"Processing failed: {ex.Message}\nAt entity: {_failedEntity}\n{ex.StackTrace}\n");
                OnProcessingEnded();
                return;
            }
            finally
            {
                // Runs after PushFrame has returned, so the marks that ProcessNextChunk records
                // all land in this run's profiler before it is disposed.
                _geoProfiler?.Dispose();
                _geoProfiler = null;

                // Signal completion when this run will not finish asynchronously — i.e. no
                // chunks were scheduled. Chunked runs are signaled by ProcessNextChunk.
                if (!_chunkedRunScheduled)
                {
                    OnProcessingEnded();
                }
            }
        }

        // Chunked-processing state: the worklist is driven in slices off the dispatcher
        // message pump instead of one monolithic loop.
        private List<(ObjectClassType Type, ObjectId Id)> _flatWorkList;
        private int _processingIndex;       // next item index to process
        private int _totalToProcess;        // total worklist length
        private int _processed;             // items attempted (success + error), in total across chunks
        private int _errors;                // items that threw, in total across chunks
        private Handle _failedEntity;       // handle currently being processed (reported on failure)
        private StringBuilder _logBuffer;   // batched debug log, shared across chunks
        private bool _chunkedRunScheduled;  // true once Execute() hands the worklist to the dispatcher; ProcessNextChunk signals completion when it ends
        /// <summary>
        /// The frame Execute is blocked in; it is null outside a chunked run.
        /// </summary>
        private DispatcherFrame _dispatcherFrame;
        private readonly bool _deferCorridorProcessing;
        private WorkflowProfiler _geoProfiler;  // per-run profiler for phase timing

        /// <summary>
        /// Processes one chunk of the worklist in its own transaction, then re-schedules itself
        /// via the dispatcher until the worklist is exhausted or the user cancels. A per-item
        /// exception is recorded and processing continues with the next item.
        /// </summary>
        private void ProcessNextChunk()
        {
            try
            {
                if (ShouldStopForCancellation())
                {
                    // Ending the frame lets PushFrame return in Execute; without this, Execute
                    // would stay blocked in the nested loop.
                    if (_dispatcherFrame != null) _dispatcherFrame.Continue = false;
                    OnProcessingEnded();
                    return;
                }

                // A null worklist means Execute never got as far as building one.
                if (_cancel || _flatWorkList == null)
                {
                    if (_dispatcherFrame != null) _dispatcherFrame.Continue = false;
                    OnProcessingEnded();
                    return;
                }

                // With preview size 250, index 250 and a total of 600, this tick covers items 250
                // to 499 and the next covers 500 to 599.
                int chunkEnd = Math.Min(_processingIndex + EffectiveChunkSize, _totalToProcess);

                _geoProfiler?.Mark($"CHUNK  [{_processingIndex}..{chunkEnd}) of {_totalToProcess}");

                // Each chunk is its own transaction.
                using (var txContext = TransactionContext.StartTransaction(_doc, "GeometryObjectsProcessor.ProcessNextChunk"))
                {
                    // Every item in the chunk is opened through this one transaction, which is
                    // committed once after the loop.
                    var tr = txContext.Transaction;

                    for (int i = _processingIndex; i < chunkEnd; i++)
                    {
                        if (ShouldStopForCancellation())
                        {
                            // Commit what we have for this partial chunk, but don't request
                            // another slice.
                            txContext.Complete();
                            if (_dispatcherFrame != null) _dispatcherFrame.Continue = false;
                            OnProcessingEnded();
                            return;
                        }

                        // A subscriber cancel breaks out of the loop; the chunk is still committed
                        // below, and the end-of-run branch fires because _cancel is set.
                        if (_cancel)
                            break;

                        var (type, objId) = _flatWorkList[i];
                        // Recorded before the object is opened, so any failure message names this
                        // handle.
                        _failedEntity = objId.Handle;
                        // Counted before the outcome is known, so _processed includes items that
                        // later throw.
                        _processed++;
                        if (PreviewMode) _geoProfiler?.Mark($"ITEM   i={i} type={type} h={objId.Handle}");

                        _itemStopwatch.Restart();

                        // Report progress
                        if (_processed % PROGRESS_UPDATE_FREQUENCY == 0 || _processed == _totalToProcess)
                        {
                            OnProcessingProgressed($"Processing items ({_processed} of {_totalToProcess})");
                        }

                        if (_processed % LOG_FREQUENCY == 0 || _processed == _totalToProcess)
                        {
                            if (_logBuffer != null && _logBuffer.Length > 0)
                            {
                                GradingFeatureLinesLogger.Debug(_logBuffer.ToString());
                                _logBuffer.Clear();
                            }
                        }

                        DBObject obj = null;

                        try
                        {
                            // Opened for read only; the handlers below work from this opened
                            // object.
                            obj = tr.GetObject(objId, OpenMode.ForRead);

                            if (type == ObjectClassType.BlockReference &&
                                obj is BlockReference blockReference)
                            {
                                // Block references skip the layer lookup and are handed the whole
                                // layer selection, and because of the continue, OnEntityWrapped is
                                // not raised for them; the finally block still records their time.
                                ProcessBlockReference(tr, blockReference, false, false, _layerNames);
                                continue;
                            }

                            var layerNames = LayerManager.GetJsonLayerNamesForObject(_layerNames, obj);
                            // Objects that map to no JSON layer are skipped, except corridors,
                            // which go on with an empty layer name.
                            if (layerNames.Count == 0 && obj is not Corridor)
                            {
                                continue;
                            }

                            // When corridors are deferred, a corridor reaching here matches no
                            // switch case and is logged as unhandled.
                            if (type == ObjectClassType.Corridor && !_deferCorridorProcessing && obj is Corridor corridor)
                            {
                                var corridorLayer = layerNames.Count > 0 ? layerNames[0] : string.Empty;
                                ProcessCorridor(corridor, corridorLayer);
                                HasProcessedCorridors = true;
                                continue;
                            }

                            // Splits the names into boundary and other layers; the surface case
                            // ignores this split and uses every name.
                            BoundaryLayer3DProfiles.PartitionJsonLayerNames(
                                layerNames,
                                out var boundaryLayers,
                                out var otherLayers);

                            bool handled = false;

                            switch (type)
                            {
                                case ObjectClassType.Surface:
                                    // A TinSurface is processed once per JSON layer; other surface
                                    // kinds leave handled false and are logged as unhandled.
                                    if (obj is TinSurface tinSurface)
                                    {
                                        foreach (var layerName in layerNames)
                                        {
                                            ProcessSurface(tinSurface, layerName);
                                        }

                                        handled = true;
                                    }

                                    break;

                                case ObjectClassType.Curve:
                                    if (obj is Curve curve)
                                    {
                                        var curveObjectId = curve.ObjectId;
                                        var curveHandleString = curveObjectId.Handle.ToString();
                                        SimplifiedEdgeAttributes curveAttributes = null;
                                        // Looked up by handle string; curveAttributes stays null
                                        // when there is no entry.
                                        _attributesByHandle?.TryGetValue(curveHandleString, out curveAttributes);

                                        foreach (var layerName in otherLayers)
                                        {
                                            // Curves on non-boundary layers are flattened unless
                                            // the layer's profile keeps elevation.
                                            var forceFlatten = !BoundaryLayer3DProfiles.PreservesElevation(layerName);

                                            ProcessCurve(
                                                curve,
                                                forceFlatten,
                                                layerName,
                                                curveAttributes);
                                        }

                                        // A curve on several boundary layers is processed only
                                        // once, with elevation kept, under the canonical name; its
                                        // staged edge is then copied into the sibling layers'
                                        // buckets, limited to this curve's handle, instead of
                                        // being processed again.
                                        if (boundaryLayers.Count > 0)
                                        {
                                            var canonicalBoundaryJsonName =
                                                BoundaryLayer3DProfiles.SelectCanonicalBoundaryJsonName(boundaryLayers);

                                            ProcessCurve(
                                                curve,
                                                false,
                                                canonicalBoundaryJsonName,
                                                curveAttributes);

                                            // Mirror this curve's staged edge into the sibling boundary buckets.
                                            BoundaryLayer3DProfiles.MirrorSiblingBoundaryBuckets(
                                                _edges,
                                                canonicalBoundaryJsonName,
                                                BoundaryLayer3DProfiles.GetSiblingBoundaryJsonNames(
                                                    canonicalBoundaryJsonName,
                                                    boundaryLayers),
                                                new HashSet<string>(
                                                    new[] { curveHandleString },
                                                    StringComparer.OrdinalIgnoreCase));
                                        }

                                        handled = true;
                                    }

                                    break;

                                case ObjectClassType.FeatureLine:
                                    if (obj is FeatureLine featureLine)
                                    {
                                        if (PreviewMode)
                                        {
                                            _geoProfiler?.Mark($"  FL h={objId.Handle} other=[{string.Join(",", otherLayers)}] boundary=[{string.Join(",", boundaryLayers)}]");
                                        }

                                        foreach (var layerName in otherLayers)
                                        {
                                            if (PreviewMode)
                                            {
                                                _geoProfiler?.Mark($"  FL.other {layerName}");
                                            }

                                            // Each non-boundary layer gets its own feature line
                                            // pass, limited by the preview time budget, which is 0
                                            // outside preview.
                                            ProcessFeatureLine(featureLine, layerName, FeatureLineBulgeBudgetMs);
                                        }

                                        if (boundaryLayers.Count > 0)
                                        {
                                            var canonicalBoundaryJsonName =
                                                BoundaryLayer3DProfiles.SelectCanonicalBoundaryJsonName(boundaryLayers);

                                            if (PreviewMode)
                                            {
                                                _geoProfiler?.Mark($"  FL.boundary {canonicalBoundaryJsonName}");
                                            }

                                            // As with curves, the feature line is processed once
                                            // under the canonical boundary name and then mirrored
                                            // to the sibling boundary layers.
                                            ProcessBoundaryFeatureLine(featureLine, canonicalBoundaryJsonName, FeatureLineBulgeBudgetMs);

                                            // Mirror the staged edge into the sibling boundary buckets.
                                            BoundaryLayer3DProfiles.MirrorSiblingBoundaryBuckets(
                                                _edges,
                                                canonicalBoundaryJsonName,
                                                BoundaryLayer3DProfiles.GetSiblingBoundaryJsonNames(
                                                    canonicalBoundaryJsonName,
                                                    boundaryLayers),
                                                new HashSet<string>(
                                                    new[] { featureLine.ObjectId.Handle.ToString() },
                                                    StringComparer.OrdinalIgnoreCase));
                                        }

                                        handled = true;
                                    }

                                    break;
                            }

                            // The message goes into the shared buffer when one exists, so it is
                            // written at the next periodic flush.
                            if (!handled)
                            {
                                // Log entity types that are not processed.
                                var unhandledMessage =
                                    $"Unhandled object class {type} ({objId.ObjectClass?.Name ?? "unknown"}) " +
                                    $"on handle {objId.Handle} for layer(s) [{string.Join(",", layerNames)}] - entity not processed.";
                                if (_logBuffer != null)
                                {
                                    _logBuffer.AppendLine(unhandledMessage);
                                }
                                else
                                {
                                    GradingFeatureLinesLogger.Debug(unhandledMessage);
                                }
                            }

                            // Raised once per JSON layer name whenever at least one exists,
                            // whether or not a case above handled the object; an exception earlier
                            // in the item skips it.
                            if (OnEntityWrapped != null && layerNames.Count > 0)
                            {
                                string entityLayer = (obj as Entity)?.Layer ?? string.Empty;
                                foreach (string layerName in layerNames)
                                {
                                    OnEntityWrapped(layerName, entityLayer);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The item is counted as an error and skipped; the loop then continues
                            // with the next item in the same transaction.
                            _errors++;
                            _logBuffer?.AppendLine($"Could not process the geometry: {_failedEntity} because: {ex.Message}");

                            if (_processed % PROGRESS_UPDATE_FREQUENCY == 0 || _processed == _totalToProcess)
                            {
                                OnProcessingProgressed($"Processing items ({_processed} of {_totalToProcess})");
                            }
                        }
                        finally
                        {
                            // Aggregate elapsed milliseconds per object type.
                            _itemStopwatch.Stop();
                            // The elapsed time is added to its type's running total, e.g. 300 ms
                            // plus 1200 ms gives 1500 ms for that type.
                            var elapsed = _itemStopwatch.ElapsedMilliseconds;
                            long before = _typeElapsedMs.TryGetValue(type, out var v) ? v : 0L;
                            _typeElapsedMs[type] = before + elapsed;
                            // Items taking at least one second get a SLOW mark; for feature lines
                            // the mark adds CurveProcessor's last build statistics.
                            if (elapsed >= 1000L)
                            {
                                string breakdown = type == ObjectClassType.FeatureLine
                                    ? $" (Build Mask={CurveProcessor.LastBuildMaskMs} Loop={CurveProcessor.LastBuildLoopMs} GetBulge={CurveProcessor.LastBuildBulgeCalls}x)"
                                    : string.Empty;
                                _geoProfiler?.Mark($"SLOW item i={i} type={type} h={_failedEntity} points={TryGetPointCount(obj)} elapsed={elapsed}ms{breakdown}");
                            }
                        }
                    } // end chunk loop

                    // Also reached after a cancel break, so the items finished before the cancel
                    // are committed.
                    txContext.Complete();
                }

                // Advance cursor past this chunk.
                _processingIndex = chunkEnd;

                // The run ends once the cursor reaches the total, or after a cancel.
                if (_processingIndex >= _totalToProcess || _cancel)
                {
                    // Flush any remaining buffered log entries
                    if (_logBuffer != null && _logBuffer.Length > 0)
                    {
                        // This final flush writes whatever the periodic flushes left behind, such
                        // as unhandled-object messages from the last items.
                        GradingFeatureLinesLogger.Debug(_logBuffer.ToString());
                    }

                    GradingFeatureLinesLogger.Debug($"\nProcessing complete: {_processed} objects processed, {_errors} errors\n");

                    // Per-type cumulative elapsed time.
                    foreach (var kv in _typeElapsedMs)
                    {
                        _geoProfiler?.Mark($"Geo.TypeTime {kv.Key}={kv.Value}ms");
                    }

                    // Releasing the frame lets Execute resume and dispose the profiler after these
                    // per-type marks are recorded.
                    if (_dispatcherFrame != null) _dispatcherFrame.Continue = false;
                    OnProcessingEnded();
                    return;
                }

                // Re-arm the dispatcher to pick up the next chunk.
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)ProcessNextChunk, ChunkPriority);
            }
            catch (Exception ex)
            {
                // A chunk-level failure, such as in starting the transaction, ends the whole run;
                // per-item failures are caught inside the loop instead.
                GradingFeatureLinesLogger.Debug($"Processing failed in chunk: {ex.Message}\nAt entity: {_failedEntity}\n{ex.StackTrace}\n");
                if (_dispatcherFrame != null) _dispatcherFrame.Continue = false;
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// Returns the point count for polylines and feature lines; -1 otherwise or on failure.
        /// Used by the per-item SLOW profiler mark.
        /// </summary>
        private static int TryGetPointCount(DBObject obj)
        {
            try
            {
                switch (obj)
                {
                    case Polyline pl: return pl.NumberOfVertices;
                    // Polyline3d and Polyline2d expose their vertices only as enumerable IDs, so
                    // the count comes from walking them.
                    case Polyline3d p3d:
                        { int c = 0; foreach (ObjectId vid in p3d) c++; return c; }
                    case Polyline2d p2d:
                        { int c = 0; foreach (ObjectId vid in p2d) c++; return c; }
                    case FeatureLine fl:
#pragma warning disable CA1416
                        // The point collection is disposed once counted; a null result yields -1.
                        using (var pts = fl.GetPoints(Autodesk.Civil.FeatureLinePointType.ElevationPoint))
                        {
                            return pts?.Count ?? -1;
                        }
#pragma warning restore CA1416
                    default: return -1;
                }
            }
            catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception
                                        or ObjectDisposedException
                                        or InvalidOperationException)
            {
                // Only the listed exception types are absorbed; any others reach the SLOW-mark
                // caller, whose finally runs inside the item's catch scope.
                return -1;
            }
        }

        /// <summary>
        /// Processes deferred corridor IDs, each in its own transaction. onProgress and checkCancel
        /// are optional hooks fired between iterations so a caller can drive its progress display
        /// and cancel check.
        /// </summary>
        public void ProcessDeferredCorridors(Action<int, int> onProgress = null, Func<bool> checkCancel = null)
        {
            // Does nothing unless deferral was requested; otherwise corridors have already gone
            // through the worklist.
            if (!_deferCorridorProcessing) return;

            // Corridor IDs are fetched now rather than at construction, so corridors added in
            // between are included.
            GetAllCorridors();

            var corridorIds = _corridorIds;

            if (corridorIds == null || corridorIds.Count == 0) return;

            var validIds = corridorIds
                .Where(id => id.IsValid && !id.IsErased && !id.IsNull)
                .ToList();

            int total = validIds.Count;
            // The initial (0, total) report and yield happen before the first corridor is opened.
            onProgress?.Invoke(0, total);
            Civil3D.Common.Helpers.ProgressUiHelper.YieldToUi();

            for (int i = 0; i < validIds.Count; i++)
            {
                // Cancellation is checked before each corridor; a cancel still leads to
                // HasProcessedCorridors being set below.
                if (checkCancel != null && checkCancel())
                    break;

                int current = i + 1;
                // Progress is reported before the corridor is processed; with 45 corridors the UI
                // yields at 20, 40 and 45.
                onProgress?.Invoke(current, total);
                // Yield to the UI every 20 iterations and on the last one.
                if (current % 20 == 0 || current == total)
                {
                    Civil3D.Common.Helpers.ProgressUiHelper.YieldToUi();
                }

                try
                {
                    using (var txContext = TransactionContext.StartTransaction(_doc, "ProcessDeferredCorridors"))
                    {
                        // Objects are read through the document's top transaction; if there is
                        // none, the corridor is skipped and the context is still completed.
                        var tr = _doc?.Database?.TransactionManager?.TopTransaction;
                        if (tr == null)
                        {
                            txContext.Complete();
                            continue;
                        }

                        // IDs that do not open as a Corridor are skipped, and their transaction is
                        // still completed.
                        if (tr.GetObject(validIds[i], OpenMode.ForRead) is not Corridor corridor)
                        {
                            txContext.Complete();
                            continue;
                        }

                        // A JSON layer name routes the corridor to the named processor; otherwise
                        // ProcessCorridor runs with a callback that re-reports progress and yields
                        // during a long corridor.
                        var jsonLayerName = LayerManager.GetJsonFileNameByObjectType(_layerNames, corridor);
                        if (!string.IsNullOrEmpty(jsonLayerName))
                        {
                            CorridorProcessor.ProcessCorridorJsonName(corridor, _edges, jsonLayerName);
                        }
                        else
                        {
                            CorridorProcessor.ProcessCorridor(corridor, _edges, () =>
                            {
                                onProgress?.Invoke(current, total);
                                Civil3D.Common.Helpers.ProgressUiHelper.YieldToUi();
                            });
                        }

                        txContext.Complete();
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one corridor is logged and the loop moves on to the next.
                    GradingFeatureLinesLogger.Debug($"\nWarning: Failed to process corridor {validIds[i].Handle}: {ex.Message}\n");
                }
            }

            // Set whenever the loop is reached, even after a cancel or when every corridor failed.
            HasProcessedCorridors = true;
        }

        #region IDisposable Support
        private bool disposedValue;

        protected override void Dispose(bool disposing)
        {
            // The guard makes the clearing run only once, while base.Dispose is still called on
            // every call.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    _allObjectIds?.Clear();
                    AlignmentIds?.Clear();
                    _attributesByHandle?.Clear();
                    _flatWorkList?.Clear();
                }
                disposedValue = true;
            }

            // Call base class implementation explicitly
            base.Dispose(disposing);
        }
        #endregion
    }
}
