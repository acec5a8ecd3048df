/*
 * Finds overlapping edges among the handler's geometry, flags nodes on each overlapping pair,
 * optionally places a leader label at each overlap, and records one result on the shorter edge of
 * the pair. Execute runs AddOverlapLabelsAction, which builds a uniform grid index over curve
 * extents (CreateSpatialLookupForOverlaps with ComputeAdaptiveGridCellSize). It then pre-caches
 * polylines and, for each edge, asks the grid for nearby edges (GetCandidateEdgesForOverlaps). For
 * each pair it reuses a stored overlap segment or runs the overlap detector, filters by length
 * limits and existing results, then attaches the result (AttachOverlapOperation). After the pair
 * loop, one node-flagging pass runs over all edges, inside the document's top transaction or in
 * one started just for this run.
 */
namespace EVMENIX.Civil3D.Common.Handlers;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using global::Dtos;

/// <summary>
/// Handler for the Overlaps process type; it adds no fields of its own, and all shared state
/// (geometry list, managers, cancel and display switches) comes from the base handler.
/// </summary>
public class OverlapErrorHandler : BaseErrorHandler
{
    /// <summary>
    /// This value appears in the progress message and is stamped onto every OperationResult and
    /// leader label this handler creates.
    /// </summary>
    public override ProcessType ProcessType => ProcessType.Overlaps;

    public OverlapErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags) : base(editor, layerManager, labelManager, geometryBase, displayFlags)
    {
    }

    /// <summary>
    /// Results are not returned; they land on edge attributes, on the overlap DTOs and as labels in
    /// the drawing.
    /// </summary>
    public override void Execute()
    {
        AddOverlapLabelsAction();
    }

    /// <summary>
    /// Returns true if there are geometries to process.
    /// </summary>
    public override bool CanRun()
    {
        // Any wrapper counts here, not only edges, so a list holding no EdgeWrapperBase still
        // passes and the action then finds zero edges to process.
        return _geometryBase.Any();
    }

    /// <summary>
    /// Detects overlapping curves/segments among all EdgeWrapperBase instances in _geometryBase
    /// and attaches OperationResult entries to the shorter edge of each overlapping pair (AttachOverlapOperation).
    /// This method does NOT call ApplyActionsAndDisplayFlags.
    /// </summary>
    private void AddOverlapLabelsAction()
    {
        // Clone the base message and insert the ProcessType.
        string addingMessage = string.Format(_addingMessage, ProcessType);

        // The end notification fires even on this early exit, although OnProcessingStarted was
        // never called.
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        // These counters only feed progress messages and the final log summary; processedLines
        // counts edges entered, including those whose processing throws.
        int processedLines = 0;
        int overlapsFound = 0;
        int errors = 0;
        int comparisons = 0;
        // Log lines are buffered here and written to the logger at a few points: the start, every
        // 50th error, and the end.
        StringBuilder sb = new StringBuilder();

        // Only edges with a valid, non-erased ObjectId take part; the list order decides batch
        // ranges and which edge of a pair is "current".
        List<EdgeWrapperBase> edgeList = _geometryBase.OfType<EdgeWrapperBase>().Where(edge => edge is { ObjectId.IsValid: true, ObjectId.IsErased: false }).ToList();

        // Notify the UI that processing has started
        OnProcessingStarted(addingMessage, edgeList.Count, true);

        sb.AppendLine($"\nStarting overlap validation for {edgeList.Count} lines");
        GradingFeatureLinesLogger.Debug(sb.ToString());
        sb.Clear();
        // Holds the edge being processed so the outer catch can name its handle in the failure
        // log.
        EdgeWrapperBase? current = null;
        try
        {
            // Null-propagation makes this null when there is no active document, database or open
            // transaction, which is what triggers starting a new one below.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            // A transaction is only started when none is open; when one already exists the
            // detection runs inside it and leaves committing to its owner.
            {
                // The using declaration disposes the started transaction at the end of the
                // enclosing braces; when an outer transaction exists, tr is null and nothing is
                // disposed here.
                using var tr = transaction == null ? TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddOverlapLabelsAction") : null;

                // Read again so that, when a transaction was just started, the local variable
                // refers to the transaction now at the top rather than the earlier null.
                transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

                long spatialIndexStart = Stopwatch.GetTimestamp();

                // Create spatial lookup for faster spatial queries
                var (spatialLookup, boundsCache, cellSize) =
                    CreateSpatialLookupForOverlaps(edgeList, transaction,
                        1.0);

                // Converts elapsed timer ticks to milliseconds, for example 25,000,000 ticks at a
                // frequency of 10,000,000 per second gives 2500 ms.
                long spatialIndexMs = (long)((Stopwatch.GetTimestamp() - spatialIndexStart) * 1000d / Stopwatch.Frequency);
                // LiveMarkSink is an optional callback; when it is null the timing mark is simply
                // not emitted.
                global::Utils.CurveUtils.OverlapDetector.LiveMarkSink?.Invoke(
                    $"OVERLAP spatialIndex edges={edgeList.Count} cells={spatialLookup.Count} cellSize={cellSize.ToString("G4", CultureInfo.InvariantCulture)} ms={spatialIndexMs}");

                UpdateProgressWithThrottling($"Spatial index created for {edgeList.Count} edges");

                // Pre-cache all polylines to avoid expensive rebuilding during comparison
                UpdateProgressWithThrottling("Pre-caching polylines for overlap detection...");

                // Cancel stops the caching loop early; the batch loop below checks _cancel again,
                // so a cancelled run skips pair processing too.
                int cachedCount = 0;

                foreach (var edge in edgeList)
                {
                    if (_cancel) break;

                    // Trigger polyline caching by accessing the cached polyline property
                    _ = edge.GetCachedPolyline();
                    cachedCount++;

                    // Reports every hundredth cached polyline, so 250 edges produce messages at
                    // 100 and 200 plus the final count.
                    if (cachedCount % 100 == 0)
                    {
                        UpdateProgressWithThrottling($"Pre-cached polylines: {cachedCount}/{edgeList.Count}");
                    }
                }

                UpdateProgressWithThrottling($"Pre-cached {cachedCount} polylines");

                // Process in batches for progress reporting and memory management
                int batchSize = 100;
                // For 250 edges this gives 3 batches covering indices 0 to 99, 100 to 199 and 200
                // to 249; batches only group progress messages.
                int totalBatches = (int)Math.Ceiling((double)edgeList.Count / batchSize);
                // Number of unordered pairs, n(n-1)/2; 250 edges gives 31,125, which is used only
                // as the progress denominator.
                int totalPairsToCompare = edgeList.Count * (edgeList.Count - 1) / 2;

                // Notify UI for the overall operation with pair count as denominator
                OnProcessingStarted(addingMessage, totalPairsToCompare, true);

                for (int batchIndex = 0; batchIndex < totalBatches && !_cancel; batchIndex++)
                {
                    // endIdx is exclusive and clamped, so the last batch may be shorter than
                    // batchSize.
                    int startIdx = batchIndex * batchSize;
                    int endIdx = Math.Min(startIdx + batchSize, edgeList.Count);         

                    UpdateProgressWithThrottling($"Processing overlap batch {batchIndex + 1}/{totalBatches} ({startIdx}-{endIdx})");

                    for (int i = startIdx; i < endIdx && !_cancel; i++)
                    {
                        processedLines++;

                        // Regular progress update
                        if (processedLines % 15 == 0) // Update every 15 lines processed
                        {
                            UpdateProgressWithThrottling($"Processing line {processedLines} of {edgeList.Count}");
                        }
                        try
                        {
                            // Stored in the outer variable before any work so a failure anywhere
                            // below can still be traced to this edge.
                            var currentEdge = edgeList[i];
                            current = currentEdge;

                            // Use spatial index to get nearby edges instead of ALL edges
                            var candidateEdges = GetCandidateEdgesForOverlaps(spatialLookup, boundsCache, currentEdge, 1.0,
                                cellSize);

                            // Track processed pairs to avoid duplicate checks
                            HashSet<(string, string)> processedPairs = new HashSet<(string, string)>();

                            foreach (var otherEdge in candidateEdges)
                            {
                                if (_cancel) break;

                                comparisons++;

                                if (comparisons % 5000 == 0) // Update every 5000 comparisons
                                {
                                    UpdateProgressWithThrottling($"Made {comparisons} comparisons, found {overlapsFound} overlaps");
                                }

                                // Skip self-comparison
                                if (currentEdge.ObjectId.Equals(otherEdge.ObjectId))
                                {
                                    continue;
                                }

                                var handleA = currentEdge.HandleId;
                                var handleB = otherEdge.HandleId;

                                // Create a canonical ordering for the pair.
                                var pair = string.Compare(handleA, handleB) < 0 ? (handleA, handleB) : (handleB, handleA);

                                if (!processedPairs.Add(pair))
                                {
                                    continue;
                                }

                                OverlapSegmentDto? overlap = null;

                                // An edge that already reports an overlap with the other edge
                                // reuses the stored segment from either edge's list; if neither
                                // list has one, the pair is skipped entirely and no fresh
                                // detection is run.
                                if (currentEdge.HasOverlapWith(otherEdge))
                                {
                                    overlap = GetExistingOverlapSegment(currentEdge, otherEdge) ?? GetExistingOverlapSegment(otherEdge, currentEdge);

                                    if (overlap == null)
                                    {
                                        continue;
                                    }

                                    currentEdge.AddOverlapSegment(overlap);
                                    otherEdge.AddOverlapSegment(overlap);

                                    // Returns zero for fully enclosed overlaps, so those
                                    // contribute no immediate node flags.
                                    var nodesFlaggedNow = FlagOverlapPairNodes(currentEdge, otherEdge, overlap);

                                    if (nodesFlaggedNow > 0)
                                    {
                                        sb.AppendLine($"Immediately flagged {nodesFlaggedNow} nodes for {overlap.OverlapType} overlap between {currentEdge.HandleId} and {otherEdge.HandleId}");
                                    }
                                }
                                else
                                {
                                    // With no known overlap, the detector compares the two edges
                                    // using the document's point tolerance and returns null when
                                    // they do not overlap.
                                    overlap = global::Utils.CurveUtils.OverlapDetector.CheckForOverlappingSegments(currentEdge, otherEdge,
                                    DocumentManager.GlobalEqualPointTolerance);

                                    if (overlap != null)
                                    {
                                        var nodesFlaggedNow = FlagOverlapPairNodes(currentEdge, otherEdge, overlap);

                                        if (nodesFlaggedNow > 0)
                                        {
                                            sb.AppendLine($"Immediately flagged {nodesFlaggedNow} nodes for newly detected {overlap.OverlapType} overlap between {currentEdge.HandleId} and {otherEdge.HandleId}");
                                        }
                                    }
                                }
                                // Overlaps without a curve get no label and no result, although
                                // their nodes may already have been flagged above.
                                if (overlap?.OverlapCurve != null)
                                {
                                    // Checks both edges because the earlier result may have been
                                    // attached to either one, and the match ignores which handle
                                    // is "current".
                                    bool overlapExists = HasExistingOverlapOperation(currentEdge, overlap) ||
                                                         HasExistingOverlapOperation(otherEdge, overlap);
                                    var overlapLength = overlap.OverlapLength;
                                    // Because && binds tighter than ||, this is true when the
                                    // length is under the minimum for any type, or over the
                                    // maximum only for GeomtricalError; with a minimum of 0.01 and
                                    // a maximum of 5, a 0.005 overlap is always skipped, while an
                                    // 8-unit one is skipped only for that type.
                                    bool overlapLengthIsBelowThreshold =
                                        overlapLength < DocumentManager.MinIssueLengthToFlag ||
                                        overlapLength > DocumentManager.MaxIssueLengthToFlag && overlap.OverlapType == OverlapErrorType.GeomtricalError;
                                    if (!overlapExists && !overlapLengthIsBelowThreshold)
                                    {
                                        overlapsFound++;

                                        ObjectId flagId = ObjectId.Null;
                                        // Create a label marker (e.g., a small circle or leader) at the overlap's midpoint.
                                        var currentLength = currentEdge.GetLength();
                                        var otherLength = otherEdge.GetLength();
                                        bool isCurrentShorter = currentLength < otherLength;
                                        // The current edge is marked invalid even when the result
                                        // goes to the other edge; AttachOverlapOperation also
                                        // marks the target edge invalid.
                                        currentEdge.Attributes.OverlapResult.ActionResultType = ActionResultType.Invalid;

                                        if (_displayFlags)
                                        {
                                            Point3d midPoint;

                                            try
                                            {
                                                // Get the original curves
                                                if (transaction.GetObject(currentEdge.ObjectId, OpenMode.ForRead) is Curve original1 &&
                                                    transaction.GetObject(otherEdge.ObjectId, OpenMode.ForRead) is Curve original2)
                                                {
                                                    // Calculate midpoint on the original overlapping curve
                                                    midPoint = MidPoint.GetOverlapMidpointOnOriginalCurve(
                                                        original1,
                                                        overlap.OverlapCurve,
                                                        DocumentManager.GlobalEqualPointTolerance);
                                                }
                                                else
                                                {
                                                    // Fallback if we can't get the original curves
                                                    midPoint = MidPoint.GetMidpointByLength(overlap.OverlapCurve);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Fallback to simple calculation
                                                midPoint = MidPoint.GetMidpointByLength(overlap.OverlapCurve);
                                                sb.AppendLine($"Error calculating midpoint on original curve: {ex.Message}");
                                            }

                                            // The arrow tip sits on the overlap midpoint, and the
                                            // text point is offset by 0.3 in X and Y at the same
                                            // Z.
                                            var arrowHead = new Point3dWrapper(midPoint.X, midPoint.Y, midPoint.Z);

                                            // The label is linked to the current edge even when
                                            // the result is attached to the other edge.
                                            _labelManager.CreateLeaderLabel(
                                                        overlap,
                                                        arrowHead,
                                                        new Point3dWrapper(arrowHead.X + 0.3, arrowHead.Y + 0.3, arrowHead.Z),
                                                        LayerManager.InvalidOverlapLayerName,
                                                        LayerManager.OverlappingCurvesLayerColor,
                                                        out flagId,
                                                        currentEdge.ObjectId,  // Pass the link
                                                        ProcessType);

                                            // Only set FlagHandleId if label creation succeeded
                                            if (flagId.IsValid && !flagId.IsNull && !flagId.IsErased)
                                            {
                                                // The handle string links the result back to the
                                                // label entity in the drawing.
                                                overlap.FlagHandleId = flagId.Handle.ToString();
                                            }
                                            else
                                            {
                                                // Label wasn't created properly, don't set FlagHandleId
                                                sb.AppendLine($"Warning: Failed to create leader label for overlap between {currentEdge.ObjectId.Handle.Value} and {otherEdge.ObjectId.Handle.Value}");
                                                // With flags displayed, an empty handle means
                                                // ResetNullList will drop this result from the
                                                // edge's list the next time another overlap is
                                                // attached to that edge.
                                                overlap.FlagHandleId = string.Empty;
                                            }
                                        }
                                        else
                                        {
                                            // If we're not displaying flags, still set it to empty string, not null
                                            overlap.FlagHandleId = string.Empty;
                                        }

                                        // Create a result object for this overlap using full OverlapSegmentDto
                                        var errorResult = new OperationResult(ProcessType)
                                        {
                                            HandleId = isCurrentShorter ? currentEdge.HandleId : otherEdge.HandleId,
                                            FlagHandleId = overlap.FlagHandleId,
                                            ActionResultType = ActionResultType.Invalid,
                                            Value = overlap
                                        };

                                        var targetEdge = isCurrentShorter ? currentEdge : otherEdge;
                                        AttachOverlapOperation(targetEdge, errorResult);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            errors++;
                            // Uses edgeList[i] rather than current, which may still point at the
                            // previous edge if the failure came before it was set.
                            sb.AppendLine($"Error processing overlap for line {edgeList[i].ObjectId.Handle.Value}: {ex.Message}");

                            // Log errors to file but continue processing
                            if (errors % 50 == 0) // Log every 50 errors
                            {
                                // Buffered messages are written and cleared every 50th error, so
                                // the buffer cannot grow without bound on a run with many
                                // failures.
                                GradingFeatureLinesLogger.Debug(sb.ToString());
                                sb.Clear();
                            }
                        }
                    }

                    // Report batch progress
                    UpdateProgressWithThrottling($"Batch {batchIndex + 1}/{totalBatches}: {endIdx - startIdx} edges processed");
                }

                // After all overlap detection is complete, ONE-TIME node flagging pass
                long flagNodesStart = Stopwatch.GetTimestamp();

                // This pass runs over every edge even after a cancel, flagging nodes that lie
                // inside recorded overlaps and returning how many were flagged out of how many
                // there are.
                int nodesFlagged, totalNodes;

                (nodesFlagged, totalNodes) = global::Utils.CurveUtils.OverlapDetector.FlagNodesInsideOverlaps(edgeList,
                        DocumentManager.GlobalEqualPointTolerance,
                        progressMessage => { UpdateProgressWithThrottling(progressMessage); }
                    );

                long flagNodesMs = (long)((Stopwatch.GetTimestamp() - flagNodesStart) * 1000d / Stopwatch.Frequency);
                global::Utils.CurveUtils.OverlapDetector.LiveMarkSink?.Invoke(
                    $"OVERLAP flagNodes edges={edgeList.Count} nodesFlagged={nodesFlagged} totalNodes={totalNodes} ms={flagNodesMs}");

                sb.AppendLine($"\nNode flagging complete: {nodesFlagged} nodes flagged as overlapping out of {totalNodes} total nodes\n");

                // Add summary of the entire operation
                sb.AppendLine($"\nOverlap validation complete: {processedLines} processed, {overlapsFound} overlaps found, {comparisons} comparisons made, {errors} errors\n");
                GradingFeatureLinesLogger.Debug(sb.ToString());

                // Complete is reached only when nothing threw inside the block and is called only
                // on a transaction started here; an outer transaction is left to its owner.
                tr?.Complete();
            }

            // Final logging flush
            if (sb.Length > 0)
            {
                // Writes whatever is still buffered once the transaction block has closed.
                GradingFeatureLinesLogger.Debug(sb.ToString());
                sb.Clear();
            }
        }
        catch (Exception ex)
        {
            // Logs the handle of the last edge being processed, or nothing after the dash if the
            // failure happened before any edge was reached.
            sb.AppendLine($"\nFailed to process overlaps: {ex.Message} - {current?.ObjectId.Handle}\n");
            GradingFeatureLinesLogger.Debug(sb.ToString());
            // Notify the UI that processing has ended
            OnProcessingEnded();
        }
        finally
        {
            // Notify the UI that processing has ended
            OnProcessingEnded();
        }
    }

    /// <summary>
    /// Attach an overlap operation (ActionResult) to the given EdgeWrapperBase.
    /// </summary>
    private void AttachOverlapOperation(EdgeWrapperBase edge, OperationResult operation)
    {
        // Missing edge attributes, a missing overlap result or a null operation leave the edge
        // untouched.
        if (edge?.Attributes?.OverlapResult == null || operation == null)
        {
            return;
        }

        // The operation's type should already be set to OverlapError in the calling code,
        // so we just need to attach it to the edge attributes.
        var result = edge.Attributes.OverlapResult;
        result.ActionResultType = ActionResultType.Invalid;

        // When flags are displayed, an existing list is filtered before the new result is added, so
        // entries without a flag handle or without an overlap value are removed each time another is attached.
        if (result.Value is List<OperationResult> list)
        {
            // With flags displayed, the stored list is replaced by a filtered copy before the new
            // operation is added; without flags, the operation is appended to the existing list in
            // place.
            var existingList = _displayFlags ? ResetNullList(list) : list;

            existingList.Add(operation);
            result.Value = existingList;
        }
        else
        {
            // Any value that is not a list, including null, is overwritten by a new single-item
            // list.
            result.Value = new List<OperationResult>
            {
                operation
            };
        }
    }

    /// <summary>
    /// Returns a new list holding only entries that have a non-empty FlagHandleId and an
    /// OverlapSegmentDto value; the input list is not changed.
    /// </summary>
    protected List<OperationResult> ResetNullList(List<OperationResult> listA)
    {
        List<OperationResult> resultA = new List<OperationResult>();
        foreach (var ov in listA)
        {
            // Only keep OverlapError operations with a valid flag
            if (!string.IsNullOrEmpty(ov.FlagHandleId) && ov.Value is OverlapSegmentDto)
            {
                resultA.Add(ov);
            }
        }

        return resultA;
    }

    /// <summary>
    /// Creates a spatial lookup dictionary for efficient overlap detection queries
    /// </summary>
    protected (Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
     Dictionary<ObjectId, Extents3d> boundsCache,
     double cellSize) CreateSpatialLookupForOverlaps(
     List<EdgeWrapperBase> edges,
     Transaction transaction,
     double tolerance)
    {
        var spatialLookup = new Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>();
        var boundsCache = new Dictionary<ObjectId, Extents3d>();
        int processedEdges = 0;
        int totalEdges = edges.Count;

        UpdateProgressWithThrottling("Creating spatial index for overlaps...");

        foreach (var curveWrapper in edges)
        {
            // Only entities that open as curves get cached bounds; any other id is left out of the
            // grid and later yields no candidates.
            if (transaction.GetObject(curveWrapper.ObjectId, OpenMode.ForRead) is Curve entity)
            {
                boundsCache[curveWrapper.ObjectId] = entity.GeometricExtents;
            }
        }

        // Compute adaptive cell size while preserving the minimum detection radius.
        double minCellSize = Math.Max(tolerance * 3.0, 1.0);
        double cellSize = ComputeAdaptiveGridCellSize(boundsCache.Values, minCellSize);

        foreach (var curveWrapper in edges)
        {
            processedEdges++;

            // Update progress every 100 edges
            if (processedEdges % 100 == 0)
            {
                UpdateProgressWithThrottling($"Indexing edges for overlaps: {processedEdges}/{totalEdges}");
            }

            if (boundsCache.TryGetValue(curveWrapper.ObjectId, out var bounds))
            {
                // Calculate grid cell range that intersects with this edge's bounds
                int minCellX = (int)Math.Floor(bounds.MinPoint.X / cellSize);
                int minCellY = (int)Math.Floor(bounds.MinPoint.Y / cellSize);
                int maxCellX = (int)Math.Ceiling(bounds.MaxPoint.X / cellSize);
                int maxCellY = (int)Math.Ceiling(bounds.MaxPoint.Y / cellSize);

                // Add this edge to all grid cells it overlaps with
                for (int x = minCellX; x <= maxCellX; x++)
                {
                    for (int y = minCellY; y <= maxCellY; y++)
                    {
                        var key = Tuple.Create(x, y);

                        // Cell lists are created only when an edge first lands in that cell, so
                        // empty cells take no space in the dictionary.
                        if (!spatialLookup.TryGetValue(key, out var cellEdges))
                        {
                            cellEdges = [];
                            spatialLookup[key] = cellEdges;
                        }

                        cellEdges.Add(curveWrapper);
                    }
                }
            }
        }

        return (spatialLookup, boundsCache, cellSize);
    }

    /// <summary>
    /// Uses the average 2D diagonal of all bounds divided by 8, but never less than the minimum:
    /// diagonals of 40 and 56 average 48 and give 6, while an average of 16 gives 2, which is
    /// raised to the minimum.
    /// </summary>
    private static double ComputeAdaptiveGridCellSize(IEnumerable<Extents3d> boundsList, double minCellSize)
    {
        double averageDiagonal = 0.0;
        int count = 0;

        foreach (var bounds in boundsList)
        {
            double width = bounds.MaxPoint.X - bounds.MinPoint.X;
            double height = bounds.MaxPoint.Y - bounds.MinPoint.Y;
            averageDiagonal += Math.Sqrt((width * width) + (height * height));
            count++;
        }

        // With no bounds at all, the minimum is returned and the division by count is avoided.
        if (count == 0)
        {
            return minCellSize;
        }

        double adaptiveCellSize = (averageDiagonal / count) / 8.0;
        return Math.Max(minCellSize, adaptiveCellSize);
    }

    /// <summary>
    /// Gets candidate edges for overlap detection from the spatial lookup
    /// </summary>
    protected IEnumerable<EdgeWrapperBase> GetCandidateEdgesForOverlaps(
        Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
        Dictionary<ObjectId, Extents3d> boundsCache,
        EdgeWrapperBase currentEdge,
double tolerance,
        double cellSize)
    {
        // Get the bounds of the current edge
        if (!boundsCache.TryGetValue(currentEdge.ObjectId, out var bounds))
        {
            // No cached bounds: no candidates
            yield break;
        }

        // A zero or negative cell size is replaced by the same minimum formula the index builder
        // uses, which avoids dividing by zero below.
        if (cellSize <= 0.0)
        {
            cellSize = Math.Max(tolerance * 3.0, 1.0);
        }

        // Calculate grid cell range that intersects with this edge's bounds (with tolerance)
        int minCellX = (int)Math.Floor((bounds.MinPoint.X - tolerance) / cellSize);
        int minCellY = (int)Math.Floor((bounds.MinPoint.Y - tolerance) / cellSize);
        int maxCellX = (int)Math.Ceiling((bounds.MaxPoint.X + tolerance) / cellSize);
        int maxCellY = (int)Math.Ceiling((bounds.MaxPoint.Y + tolerance) / cellSize);

        // Edges stored in several cells are yielded once; the edge itself is also recorded here,
        // so it is never yielded.
        var processedIds = new HashSet<ObjectId>();

        // Check all grid cells that could contain potential overlaps
        for (int x = minCellX; x <= maxCellX; x++)
        {
            for (int y = minCellY; y <= maxCellY; y++)
            {
                var key = Tuple.Create(x, y);

                if (spatialLookup.TryGetValue(key, out var cellEdges))
                {
                    foreach (var edge in cellEdges)
                    {
                        // Avoid duplicate checking and self-comparison
                        if (!processedIds.Contains(edge.ObjectId))
                        {
                            processedIds.Add(edge.ObjectId);
                            if (!edge.ObjectId.Equals(currentEdge.ObjectId))
                            {
                                // The method is an iterator, so the cell scan runs lazily while
                                // the caller's foreach pulls candidates.
                                yield return edge;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sums the nodes flagged on both edges for the overlap type; null input and fully enclosed
    /// overlaps give zero without flagging anything.
    /// </summary>
    private static int FlagOverlapPairNodes(
        EdgeWrapperBase currentEdge,
        EdgeWrapperBase otherEdge,
        OverlapSegmentDto overlapError)
    {
        if (currentEdge == null || otherEdge == null || overlapError == null)
        {
            return 0;
        }

        if (overlapError.OverlapType == OverlapErrorType.FullyEnclosed)
        {
            return 0;
        }

        return currentEdge.FlagNodesForOverlap(overlapError.OverlapType) +
               otherEdge.FlagNodesForOverlap(overlapError.OverlapType);
    }

    /// <summary>
    /// Looks only in edgeA's stored segments and returns the first one linking the two handles in
    /// either role, or null when there is none.
    /// </summary>
    private static OverlapSegmentDto? GetExistingOverlapSegment(EdgeWrapperBase edgeA, EdgeWrapperBase edgeB)
    {
        if (edgeA?.OverlappingSegments == null || edgeA.OverlappingSegments.Count == 0 || edgeB == null)
        {
            return null;
        }

        string handleA = edgeA.HandleId;
        string handleB = edgeB.HandleId;

        return edgeA.OverlappingSegments.FirstOrDefault(overlap => (overlap.CurrentCurveHandleId == handleA && overlap.TestingCurveHandleId == handleB) ||
                                 (overlap.CurrentCurveHandleId == handleB && overlap.TestingCurveHandleId == handleA));
    }

    /// <summary>
    /// Returns false when the edge's overlap value is not a list of results, including when it is
    /// null.
    /// </summary>
    protected static bool HasExistingOverlapOperation(EdgeWrapperBase edge, OverlapSegmentDto overlapSegment)
    {
        if (edge?.Attributes?.OverlapResult?.Value is not List<OperationResult> overlapOperations)
        {
            return false;
        }

        return overlapOperations.Any(result => result.Value is OverlapSegmentDto existingOverlap &&
            AreSameOverlapHandles(existingOverlap, overlapSegment));
    }

    /// <summary>
    /// Two segments match when they join the same two handles in either order; the overlap geometry
    /// itself is not compared, so a second overlap between the same pair counts as already present.
    /// </summary>
    private static bool AreSameOverlapHandles(OverlapSegmentDto? first, OverlapSegmentDto? second)
    {
        if (first == null || second == null)
        {
            return false;
        }

        bool directMatch = first.CurrentCurveHandleId == second.CurrentCurveHandleId &&
                       first.TestingCurveHandleId == second.TestingCurveHandleId;

        bool reverseMatch = first.CurrentCurveHandleId == second.TestingCurveHandleId &&
                        first.TestingCurveHandleId == second.CurrentCurveHandleId;

        return directMatch || reverseMatch;
    }

    /// <summary>
    /// Forwards to the base class's throttled progress update.
    /// </summary>
    private void ReportProgress(string message)
    {
        UpdateProgressWithThrottling(message);
    }
}
