/*
 * Computes where each lot line edge of a block extends to on the surrounding layers and stores the
 * results on the edge wrappers. The layers are road center line, right of way, property line, pond
 * top of bank, limits of grade and exclusion, and basin, plus edge of pavement, sidewalk and curb
 * in the 3D pass. Execute picks the 2D or 3D pass from a flag fixed at construction. Both passes
 * read layer collections from the inherited block-lot elements, open one transaction on the active
 * document, and walk the edges in batches of 100 with throttled progress and cancellation checks.
 * Center line results come first and, when either entry is valid, become the starting point for
 * later layers; the 3D pass prefers edge of pavement results over them. Per-edge failures are
 * logged and recorded on the edge, a failure outside the edge loop is logged as critical, and
 * OnProcessingEnded runs on every exit path.
 */
using EVMENIX.Civil3D.Common.Extensions;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dtos;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Relies on inherited state from BaseExtensionHandler: _blockLotElements supplies the layers,
    /// _canRun and _cancel gate the work, and _logger, _collectProcessMessage, _lastProgressUpdate
    /// and the progress methods report on it.
    /// </summary>
    public class CollectExtensionDataHandler : BaseExtensionHandler, ICollectExtensionDataHandler
    {
        /// <summary>
        /// GlobalExtensions returns this same list instance, so every caller shares it and can
        /// change its contents.
        /// </summary>
        private readonly List<ExtensionInfo> _globalExtensions = new List<ExtensionInfo>();
        /// <summary>
        /// Starts at double.MaxValue and is passed as the limit to every ExtendToShortest and
        /// SupplementWithNearestLayerPoints call, so the largest double is used unless a caller
        /// sets ExtensionAverageLimit before Execute.
        /// </summary>
        private double _extensionAverageLimit = double.MaxValue;
        /// <summary>
        /// Set once in the constructor; it selects the pass in Execute and is written into the skip
        /// log as "2D" or "3D".
        /// </summary>
        private readonly bool _is2D;

        public List<ExtensionInfo> GlobalExtensions => _globalExtensions;
        public double ExtensionAverageLimit
        {
            get => _extensionAverageLimit;
            set => _extensionAverageLimit = value;
        }

        /// <summary>
        /// projectionElements is optional and goes to the base constructor together with the
        /// block-lot elements; only is2D is kept by this class.
        /// </summary>
        public CollectExtensionDataHandler(
            BlockLotElements blockLotElements,
            SurfaceElements projectionElements = null,
            bool is2D = false)
            : base(blockLotElements, projectionElements)
        {
            _is2D = is2D;
        }

        /// <summary>
        /// Runs exactly one pass per call; the two passes share no results with each other.
        /// </summary>
        public override void Execute()
        {
            if (_is2D)
                CollectExtensionsDataAction2d();
            else
                CollectExtensionsDataAction3d();
        }

        /// <summary>
        /// True when at least one endpoint is both missed and naked. A start node that is missed
        /// but not naked gives false for that end, while an end node that is both gives true
        /// whatever the start node is.
        /// </summary>
        private static bool ShouldSkipForMissedNodes(EdgeWrapperBase edgeWrapper)
        {
            return (edgeWrapper.StartNode.IsMissed && edgeWrapper.StartNode.IsNaked) ||
                   (edgeWrapper.EndNode.IsMissed && edgeWrapper.EndNode.IsNaked);
        }

        // Checks for any lot lines as the fulcrum edges to extend
        public override bool CanRun() =>
            _blockLotElements.LotLines?.Item1 is { } v && v.Any();

        /// <summary>
        /// Runs the 2D pass over seven target layers: center line, right of way, property line,
        /// pond top of bank, limit of grade, limit of exclusion and basin. Each edge's results are
        /// stored on the edge and counted for the summary log.
        /// </summary>
        private void CollectExtensionsDataAction2d()
        {
            _logger.LogOperation("CollectExtensionsData", "Starting 2D extension data collection");
            var processedCount = 0;
            var extensionsFoundCount = 0;
            var errorCount = 0;
            var logBuilder = new StringBuilder();

            // Each layer is the first item of a tuple on _blockLotElements. A missing tuple yields
            // null here, and later steps test each layer for null or empty before using it.
            var lotLines = _blockLotElements.LotLines?.Item1;
            var rightOfWays = _blockLotElements.RightOfWays?.Item1;
            var roadCenterLines = _blockLotElements.RoadCL?.Item1;
            var propertyLines = _blockLotElements.PropertyLines?.Item1;
            var pondTopOfBanks = _blockLotElements.PondTopOfBanks?.Item1;
            var limitOfGrades = _blockLotElements.LimitOfGrades?.Item1;
            var limitOfExclusions = _blockLotElements.LimitOfExclusions?.Item1;
            var basins = _blockLotElements.Basins?.Item1;

            // The ?? 0 keeps absent layers in the log as zero counts instead of failing on a null
            // collection.
            _logger.LogOperation("GeometryCollection", "Collected geometry elements",
                new Dictionary<string, object>
                {
                    { "LotLines", lotLines?.Count ?? 0 },
                    { "RightOfWays", rightOfWays?.Count ?? 0 },
                    { "RoadCenterLines", roadCenterLines?.Count ?? 0 },
                    { "PropertyLines", propertyLines?.Count ?? 0 },
                    { "PondTopOfBanks", pondTopOfBanks?.Count ?? 0 },
                    { "LimitOfGrades", limitOfGrades?.Count ?? 0 },
                    { "LimitOfExclusions", limitOfExclusions?.Count ?? 0 },
                    { "Basins", basins?.Count ?? 0 }
                });

            // _canRun comes from the base class. This exit returns before OnProcessingStarted, so
            // progress is only ended, never started, on this path.
            if (!_canRun || lotLines == null)
            {
                OnProcessingEnded();
                return;
            }

            // Handle missing road center lines with fallback extension logic
            if (roadCenterLines == null || !roadCenterLines.Any())
            {
                // This only logs. The fallback itself is the placeholder pair built per edge
                // below, which leaves hasClExtension false so later layers extend from the
                // original edge.
                _logger.LogOperation("CollectExtensionsDataAction2d.NoRoadCenterLines",
                    "Road center lines not found - will use fallback extensions to RW/property/pond/basin",
                    new Dictionary<string, object>
                    {
                        { "WillUseFallback", true }
                    });
            }

            // A plain copy of the lot lines; no filter is applied, so total equals the lot line
            // count.
            var filteredEdges = lotLines.ToList();
            var total = filteredEdges.Count;
            logBuilder.AppendLine($"\nProcessing {total} lot lines (filtering temporarily disabled)");
            GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            logBuilder.Clear();

            // Opens progress reporting with total as the step count; cancelAndFinish lets the base
            // class set _cancel, which the loops below poll.
            OnProcessingStarted(_collectProcessMessage, total, cancelAndFinish: true);
            // Resets the throttle timestamp so the first UpdateProgressWithThrottling call is
            // measured from the start of this run.
            _lastProgressUpdate = DateTime.Now;
            // Declared outside the loops so the per-edge catch can name and mark the edge being
            // handled when the failure happened.
            EdgeWrapperBase lastProcessed = null;

            try
            {
                // One transaction covers every edge. The using declaration disposes it when the
                // try block is left, whether or not Complete was reached.
                using var tx = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument,
                    "CollectExtensionsDataAction2d");

                // Process in batches of 100 for progress updates
                var batchSize = 100;
                // Ceiling division. With total 250 this gives (250 + 99) / 100 = 3 batches
                // covering 0–99, 100–199 and 200–249, and with total 0 it gives 0, so the loop
                // body never runs.
                var batches = (total + batchSize - 1) / batchSize;

                // _cancel is checked once per batch here and again for each edge inside.
                for (var batch = 0; batch < batches && !_cancel; batch++)
                {
                    var startIdx = batch * batchSize;
                    var endIdx = Math.Min(startIdx + batchSize, total);

                    // Throttled progress update
                    UpdateProgressWithThrottling($"Processing batch {batch + 1}/{batches} (lines {startIdx + 1}-{endIdx})");

                    // endIdx is clamped to total, so the last batch may be short: for 250 edges
                    // the third batch runs i from 200 to 249.
                    for (var i = startIdx; i < endIdx; i++)
                    {
                        // Counted before the skip and before any failure, so skipped and failed
                        // edges are included in the "lines processed" total.
                        processedCount++;
                        // Process each edge
                        try
                        {
                            // A list element that is not an EdgeWrapperBase throws here, and the
                            // exception goes to the per-edge catch.
                            var edgeWrapper = (EdgeWrapperBase)filteredEdges[i];
                            lastProcessed = edgeWrapper;

                            // Check for cancellation before processing
                            if (_cancel)
                            {
                                // Completes the transaction before returning, so edges already
                                // handled keep their stored results; the finally block still runs
                                // on this return.
                                OnProcessingEnded();
                                tx.Complete();
                                return;
                            }

                            // Throttled progress update every 15 edges
                            if (i % 15 == 0 || i == endIdx - 1)
                            {
                                // Fires at every 15th index and at the last index of each batch.
                                // Example: i = 49 with total 200 shows "50/200" and Math.Round(50
                                // / 200 * 100) = 25%.
                                UpdateProgressWithThrottling($"Processing edge {i + 1}/{total}: {edgeWrapper.GetType().Name} ({Math.Round((i + 1.0) / total * 100)}%)");
                            }

                            // Logged for every edge, keyed by index, with the handle value of its
                            // object id.
                            _logger.LogOperation($"ProcessEdge_{i}", "Processing edge for extensions",
                                new Dictionary<string, object>
                                {
                                    { "EdgeId", edgeWrapper.ObjectId.Handle.Value },
                                    { "EdgeType", edgeWrapper.GetType().Name }
                                });

                            // Extend to layers in order: Center Line -> RW -> Property Line -> Pond -> Limits -> Basin
                            List<ExtensionInfo> clExtensions;
                            // Without center lines, a pair of default ExtensionInfo objects stands
                            // in, keeping the two-entry shape that the indexing below expects.
                            if (roadCenterLines == null || !roadCenterLines.Any())
                            {
                                // No center lines present - use default empty extensions
                                clExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                // A null source argument means the extension starts from the edge
                                // itself rather than from earlier results.
                                clExtensions = edgeWrapper.ExtendToShortest(roadCenterLines, null, _extensionAverageLimit);
                            }
                            // Reads entries 0 and 1 directly, so ExtendToShortest must return at
                            // least two entries. A shorter list throws here and is handled by the
                            // per-edge catch.
                            var hasClExtension = clExtensions[0].IsValid || clExtensions[1].IsValid;

                            // Skip the edge if either node is missed AND naked (dangling)
                            if (ShouldSkipForMissedNodes(edgeWrapper))
                            {
                                // The center line result was already computed, but a skipped edge
                                // stores nothing, adds nothing to the found count and keeps any
                                // extension info it had before.
                                _logger.LogOperation($"CenterLineExtension_{i}_Skip", "Skipping edge with missed nodes",
                                    new Dictionary<string, object>
                                    {
                                        { "StartMissed", edgeWrapper.StartNode.IsMissed },
                                        { "EndMissed", edgeWrapper.EndNode.IsMissed },
                                        { "StartNaked", edgeWrapper.StartNode.IsNaked },
                                        { "EndNaked", edgeWrapper.EndNode.IsNaked },
                                        { "Pass", _is2D ? "2D" : "3D" }
                                    });
                                // Skips the rest of this edge only; the batch loop goes on with
                                // the next index.
                                continue;
                            }

                            // Use CL closest point for the layers after RW if CL exists, otherwise use original edge
                            var rwExtensionSource = hasClExtension ? clExtensions : null;
                            // Right of way always extends from the original edge. The first result
                            // is then passed with the layer and the limit to
                            // SupplementWithNearestLayerPoints, and its return value is what gets
                            // stored.
                            var rwExtensions = Extender.SupplementWithNearestLayerPoints(
                                edgeWrapper,
                                edgeWrapper.ExtendToShortest(rightOfWays, null, _extensionAverageLimit),
                                rightOfWays,
                                _extensionAverageLimit);

                            List<ExtensionInfo> propLineExtensions;
                            // In this pass property lines, like right of way, go through
                            // SupplementWithNearestLayerPoints; the pond, limit and basin layers
                            // use the plain ExtendToShortest result.
                            if (propertyLines == null || !propertyLines.Any())
                            {
                                // No property lines present - use default empty extensions
                                propLineExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                propLineExtensions = Extender.SupplementWithNearestLayerPoints(
                                    edgeWrapper,
                                    edgeWrapper.ExtendToShortest(propertyLines, rwExtensionSource, _extensionAverageLimit),
                                    propertyLines,
                                    _extensionAverageLimit);
                            }

                            List<ExtensionInfo> pondExtensions;
                            if (pondTopOfBanks == null || !pondTopOfBanks.Any())
                            {
                                // No pond top of banks present - use default empty extensions
                                pondExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                // Pond, both limit layers and basin all start from
                                // rwExtensionSource, which holds either the center line results or
                                // null.
                                pondExtensions = edgeWrapper.ExtendToShortest(pondTopOfBanks, rwExtensionSource, _extensionAverageLimit);
                            }

                            List<ExtensionInfo> limitOfGradeExtensions;
                            if (limitOfGrades == null || !limitOfGrades.Any())
                            {
                                // No limit of grades present - use default empty extensions
                                limitOfGradeExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                limitOfGradeExtensions = edgeWrapper.ExtendToShortest(limitOfGrades, rwExtensionSource, _extensionAverageLimit);
                            }

                            List<ExtensionInfo> limitOfExclusionExtensions;
                            if (limitOfExclusions == null || !limitOfExclusions.Any())
                            {
                                // No limit of exclusions present - use default empty extensions
                                limitOfExclusionExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                limitOfExclusionExtensions = edgeWrapper.ExtendToShortest(limitOfExclusions, rwExtensionSource, _extensionAverageLimit);
                            }

                            List<ExtensionInfo> basinsExtensions;
                            if (basins == null || !basins.Any())
                            {
                                // No basins present - use default empty extensions
                                basinsExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                basinsExtensions = edgeWrapper.ExtendToShortest(basins, rwExtensionSource, _extensionAverageLimit);
                            }

                            // Track stats
                            var extensions = clExtensions.Count(e => e.IsValid) +
                                            rwExtensions.Count(e => e.IsValid) +
                                            propLineExtensions.Count(e => e.IsValid) +
                                            pondExtensions.Count(e => e.IsValid) +
                                            limitOfGradeExtensions.Count(e => e.IsValid) +
                                            limitOfExclusionExtensions.Count(e => e.IsValid) +
                                            basinsExtensions.Count(e => e.IsValid);

                            // Sums valid entries across all seven layer results, center line
                            // included. Example: one valid center line entry, two valid right of
                            // way entries and none elsewhere add 3.
                            extensionsFoundCount += extensions;

                            // Store extensions on the edge
                            edgeWrapper.CLExtensionInfo = clExtensions;
                            // Each assignment replaces the edge's earlier list for that layer, so
                            // running the pass again overwrites the previous results.
                            edgeWrapper.RightOfWaysExtensionInfo = rwExtensions;
                            edgeWrapper.PropertyLineExtensionInfo = propLineExtensions;
                            edgeWrapper.PondTopOfBankExtensionInfo = pondExtensions;
                            edgeWrapper.LimitOfGradeExtensionInfo = limitOfGradeExtensions;
                            edgeWrapper.LimitOfExclusionExtensionInfo = limitOfExclusionExtensions;
                            edgeWrapper.BasinExtensionInfo = basinsExtensions;

                            // Log every 50th edge or when extensions are found
                            if (processedCount % 50 == 0 || extensions > 0)
                            {
                                // Written when processedCount is a multiple of 50, or when this
                                // edge found any valid extension. Because skipped edges raise
                                // processedCount too, the 50th edge counted may be one that was
                                // skipped, in which case nothing is logged for it here.
                                _logger.LogOperation($"ExtensionResults_{i}", "Extension results",
                                    new Dictionary<string, object>
                                    {
                                        { "CL_Valid", clExtensions.Count(e => e.IsValid) },
                                        { "RW_Valid", rwExtensions.Count(e => e.IsValid) },
                                        { "PropertyLine_Valid", propLineExtensions.Count(e => e.IsValid) },
                                        { "PondTopOfBank_Valid", pondExtensions.Count(e => e.IsValid) },
                                        { "LimitOfGrade_Valid", limitOfGradeExtensions.Count(e => e.IsValid) },
                                        { "LimitOfExclusion_Valid", limitOfExclusionExtensions.Count(e => e.IsValid) },
                                        { "Basin_Valid", basinsExtensions.Count(e => e.IsValid) }
                                    });

                                if (extensions > 0)
                                {
                                    // Writing and clearing the builder here also writes any error
                                    // lines still buffered from earlier failures.
                                    logBuilder.AppendLine($"Found {extensions} valid extensions for edge {edgeWrapper.ObjectId.Handle.Value}");

                                    // Immediate logging for debugging
                                    if (logBuilder.Length > 0)
                                    {
                                        GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                        logBuilder.Clear();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Counts only failures inside a single edge; the loop goes on with the
                            // next index.
                            errorCount++;

                            // lastProcessed is null only if a failure comes before any edge has
                            // been assigned to it.
                            var message = "Failure in extension collection for edge: " + lastProcessed?.HandleId;

                            _logger.LogError($"CollectExtensionError_{i}", message, ex);

                            // Record the error
                            logBuilder.AppendLine($"Error processing edge {lastProcessed?.HandleId}: {ex.Message}");

                            // Flush log for every 25 errors
                            if (errorCount % 25 == 0)
                            {
                                // Error lines are written in groups of 25. Fewer than 25 stay
                                // buffered until the next flush, which may be an extension-found
                                // log or the final summary.
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }

                            // Mark the edge as having an error
                            if (lastProcessed != null)
                            {
                                // Records the message on the edge and marks its extend result
                                // Invalid, so later steps can tell this edge failed.
                                lastProcessed.Attributes.ExtendResult.Error = ex.Message;
                                lastProcessed.Attributes.ExtendResult.ActionResultType = ActionResultType.Invalid;
                            }
                        }
                    }

                    // Update progress after batch
                    UpdateProgressWithThrottling($"Completed batch {batch + 1}/{batches}");
                }

                // Log final results
                logBuilder.AppendLine($"\nExtension collection complete: {processedCount} lines processed");
                // These summary lines share the builder with any unflushed error lines, so both
                // are written together in one Debug call.
                logBuilder.AppendLine($"Found {extensionsFoundCount} valid extensions across all edges");
                logBuilder.AppendLine($"Encountered {errorCount} errors during processing\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());

                // Complete the transaction
                tx.Complete();
            }
            catch (Exception ex)
            {
                // Reached when the transaction cannot be started or something outside the per-edge
                // try fails. tx.Complete is then skipped.
                const string message = "Critical failure in extension collection process";
                _logger.LogError("CollectExtensionError_Critical", message, ex);
                GradingFeatureLinesLogger.Debug("\nCritical error in extension collection: " + ex.Message + "\n");
            }
            finally
            {
                // Runs on normal completion, after a critical failure and after the cancellation
                // return inside the loop.
                OnProcessingEnded();
            }
        }
        /// <summary>
        /// Runs the 3D pass, which adds edge of pavement, sidewalk and curb to the layers of the 2D
        /// pass. Center line results are stored on the edge but left out of the extension count.
        /// </summary>
        private void CollectExtensionsDataAction3d()
        {
            _logger.LogOperation("CollectExtensionsData", "Starting 3D extension data collection");
            var processedCount = 0;
            var extensionsFoundCount = 0;
            var errorCount = 0;
            var logBuilder = new StringBuilder();

            var lotLines = _blockLotElements.LotLines?.Item1;
            var rightOfWays = _blockLotElements.RightOfWays?.Item1;
            // Sidewalks, curbs and edges of pavement are read here only; the 2D pass does not use
            // them.
            var sidewalks = _blockLotElements.Sidewalks?.Item1;
            var curbs = _blockLotElements.Curbs?.Item1;
            var edgeOfPavements = _blockLotElements.EdgeOfPavements?.Item1;
            var roadCenterLines = _blockLotElements.RoadCL?.Item1;
            var propertyLines = _blockLotElements.PropertyLines?.Item1;
            var pondTopOfBanks = _blockLotElements.PondTopOfBanks?.Item1;
            var limitOfGrades = _blockLotElements.LimitOfGrades?.Item1;
            var limitOfExclusions = _blockLotElements.LimitOfExclusions?.Item1;
            var basins = _blockLotElements.Basins?.Item1;

            _logger.LogOperation("GeometryCollection", "Collected geometry elements",
                new Dictionary<string, object>
                {
                    { "LotLines", lotLines?.Count ?? 0 },
                    { "RightOfWays", rightOfWays?.Count ?? 0 },
                    { "Sidewalks", sidewalks?.Count ?? 0 },
                    { "Curbs", curbs?.Count ?? 0 },
                    { "EdgeOfPavements", edgeOfPavements?.Count ?? 0 },
                    { "RoadCenterLines", roadCenterLines?.Count ?? 0 },
                    { "PropertyLines", propertyLines?.Count ?? 0 },
                    { "PondTopOfBanks", pondTopOfBanks?.Count ?? 0 },
                    { "LimitOfGrades", limitOfGrades?.Count ?? 0 },
                    { "LimitOfExclusions", limitOfExclusions?.Count ?? 0 },
                    { "Basins", basins?.Count ?? 0 }
                });

            // Same exit as the 2D pass: progress is ended without having been started.
            if (!_canRun || lotLines == null)
            {
                OnProcessingEnded();
                return;
            }

            // Handle missing road center lines with fallback extension logic
            if (roadCenterLines == null || !roadCenterLines.Any())
            {
                // Only logs. Without center lines, fromCenterLine stays null, so edge of pavement
                // starts from the original edge.
                _logger.LogOperation("CollectExtensionsDataAction3d.NoRoadCenterLines",
                    "Road center lines not found - will use fallback extensions to EOP/RW/curb/property/pond/basin",
                    new Dictionary<string, object>
                    {
                        { "WillUseFallback", true }
                    });
            }

            // A plain copy with no filtering applied, as in the 2D pass.
            var filteredEdges = lotLines.ToList();
            var total = filteredEdges.Count;
            logBuilder.AppendLine($"\nProcessing {total} lot lines (filtering temporarily disabled)");
            GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            logBuilder.Clear();

            // Progress is sized by the lot line count and can be cancelled through _cancel.
            OnProcessingStarted(_collectProcessMessage, total, cancelAndFinish: true);
            _lastProgressUpdate = DateTime.Now;
            EdgeWrapperBase lastProcessed = null;

            try
            {
                // One transaction named for this pass covers every edge and is disposed when the
                // try block is left.
                using var tx = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument,
                    "CollectExtensionsDataAction3d");

                // Process in batches of 100 for progress updates
                var batchSize = 100;
                // Same ceiling division as the 2D pass: 101 edges make (101 + 99) / 100 = 2
                // batches, the second holding one edge.
                var batches = (total + batchSize - 1) / batchSize;

                // A cancel set during a batch also stops the loop before the next batch begins.
                for (var batch = 0; batch < batches && !_cancel; batch++)
                {
                    var startIdx = batch * batchSize;
                    var endIdx = Math.Min(startIdx + batchSize, total);

                    // Throttled progress update
                    UpdateProgressWithThrottling($"Processing batch {batch + 1}/{batches} (lines {startIdx + 1}-{endIdx})");

                    for (var i = startIdx; i < endIdx; i++)
                    {
                        processedCount++;
                        // Process each edge
                        try
                        {
                            // A failed cast is handled by the per-edge catch below.
                            var edgeWrapper = (EdgeWrapperBase)filteredEdges[i];
                            lastProcessed = edgeWrapper;

                            // Check for cancellation before processing
                            if (_cancel)
                            {
                                // Returns with the transaction completed, keeping the results
                                // stored so far; the finally block then ends processing.
                                OnProcessingEnded();
                                tx.Complete();
                                return;
                            }

                            // Throttled progress update every 15 edges
                            if (i % 15 == 0 || i == endIdx - 1)
                            {
                                // Same throttled message as the 2D pass, shown at every 15th index
                                // and at the last index of each batch.
                                UpdateProgressWithThrottling($"Processing edge {i + 1}/{total}: {edgeWrapper.GetType().Name} ({Math.Round((i + 1.0) / total * 100)}%)");
                            }

                            _logger.LogOperation($"ProcessEdge_{i}", "Processing edge for extensions",
                                new Dictionary<string, object>
                                {
                                    { "EdgeId", edgeWrapper.ObjectId.Handle.Value },
                                    { "EdgeType", edgeWrapper.GetType().Name }
                                });

                            // Extend to layers FIRST: Center Line (before EOP)
                            List<ExtensionInfo> clExtensions;
                            if (roadCenterLines == null || !roadCenterLines.Any())
                            {
                                // No center lines present - use default empty extensions
                                clExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                // Center line extends from the edge itself, since no earlier
                                // result exists yet.
                                clExtensions = edgeWrapper.ExtendToShortest(roadCenterLines, null, _extensionAverageLimit);
                            }
                            // Needs at least two entries in the result; a shorter list throws into
                            // the per-edge catch.
                            var hasClExtension = clExtensions[0].IsValid || clExtensions[1].IsValid;

                            // Skip the edge if either node is missed AND naked (dangling)
                            if (ShouldSkipForMissedNodes(edgeWrapper))
                            {
                                _logger.LogOperation($"CenterLineExtension_{i}_Skip", "Skipping edge with missed nodes",
                                    new Dictionary<string, object>
                                    {
                                        { "StartMissed", edgeWrapper.StartNode.IsMissed },
                                        { "EndMissed", edgeWrapper.EndNode.IsMissed },
                                        { "StartNaked", edgeWrapper.StartNode.IsNaked },
                                        { "EndNaked", edgeWrapper.EndNode.IsNaked },
                                        { "Pass", _is2D ? "2D" : "3D" }
                                    });
                                // A skipped edge stores nothing and counts nothing beyond
                                // processedCount.
                                continue;
                            }

                            // Use CL closest point for EOP onwards if CL exists, otherwise use lot lines
                            var fromCenterLine = hasClExtension ? clExtensions : null;

                            // Extend lot lines to EOP layer, using CL closest point if available
                            var eopExtensions = edgeWrapper.ExtendToShortest(edgeOfPavements, fromCenterLine, _extensionAverageLimit);

                            // Use EOP closest point if valid, otherwise use CL closest point if valid, otherwise use original edge
                            var eopExtensionSource = (eopExtensions != null && (eopExtensions[0].IsValid || eopExtensions[1].IsValid))
                                ? eopExtensions
                                : fromCenterLine;

                            // Extend to RW from the original edge
                            var rwExtensions = Extender.SupplementWithNearestLayerPoints(
                                edgeWrapper,
                                edgeWrapper.ExtendToShortest(rightOfWays, null, _extensionAverageLimit),
                                rightOfWays,
                                _extensionAverageLimit);

                            // Start points follow a chain. Edge of pavement results are used when
                            // either entry is valid; failing that, center line results when either
                            // is valid; failing both, null, meaning the original edge. Example: no
                            // valid edge of pavement but one valid center line entry means
                            // sidewalks start from the center line results.
                            List<ExtensionInfo> walkExtensions;
                            if (sidewalks == null || !sidewalks.Any())
                            {
                                // No sidewalks present - use default empty extensions
                                walkExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                // Sidewalks start from the edge of pavement, center line or
                                // original edge source chosen above.
                                walkExtensions = edgeWrapper.ExtendToShortest(sidewalks, eopExtensionSource, _extensionAverageLimit);
                            }

                            // Unlike the neighboring layers, curbs have no placeholder branch and
                            // always go straight to ExtendToShortest with the chosen source.
                            var curbExtensions = edgeWrapper.ExtendToShortest(curbs, eopExtensionSource, _extensionAverageLimit);

                            List<ExtensionInfo> propLineExtensions;
                            if (propertyLines == null || !propertyLines.Any())
                            {
                                // No property lines present - use default empty extensions
                                propLineExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                // In this pass property lines use the plain ExtendToShortest
                                // result, without the SupplementWithNearestLayerPoints step the 2D
                                // pass applies.
                                propLineExtensions = edgeWrapper.ExtendToShortest(propertyLines, eopExtensionSource, _extensionAverageLimit);
                            }

                            List<ExtensionInfo> pondExtensions;
                            if (pondTopOfBanks == null || !pondTopOfBanks.Any())
                            {
                                // No pond top of banks present - use default empty extensions
                                pondExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                // Pond, both limit layers and basin share the same chosen source
                                // as sidewalks and curbs.
                                pondExtensions = edgeWrapper.ExtendToShortest(pondTopOfBanks, eopExtensionSource, _extensionAverageLimit);
                            }

                            List<ExtensionInfo> limitOfGradeExtensions;
                            if (limitOfGrades == null || !limitOfGrades.Any())
                            {
                                // No limit of grades present - use default empty extensions
                                limitOfGradeExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                limitOfGradeExtensions = edgeWrapper.ExtendToShortest(limitOfGrades, eopExtensionSource, _extensionAverageLimit);
                            }

                            List<ExtensionInfo> limitOfExclusionExtensions;
                            if (limitOfExclusions == null || !limitOfExclusions.Any())
                            {
                                // No limit of exclusions present - use default empty extensions
                                limitOfExclusionExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                limitOfExclusionExtensions = edgeWrapper.ExtendToShortest(limitOfExclusions, eopExtensionSource, _extensionAverageLimit);
                            }

                            List<ExtensionInfo> basinsExtensions;
                            if (basins == null || !basins.Any())
                            {
                                // No basins present - use default empty extensions
                                basinsExtensions = new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                            }
                            else
                            {
                                basinsExtensions = edgeWrapper.ExtendToShortest(basins, eopExtensionSource, _extensionAverageLimit);
                            }

                            // Track stats
                            var extensions = eopExtensions.Count(e => e.IsValid) +
                                            rwExtensions.Count(e => e.IsValid) +
                                            walkExtensions.Count(e => e.IsValid) +
                                            curbExtensions.Count(e => e.IsValid) +
                                            propLineExtensions.Count(e => e.IsValid) +
                                            pondExtensions.Count(e => e.IsValid) +
                                            limitOfGradeExtensions.Count(e => e.IsValid) +
                                            limitOfExclusionExtensions.Count(e => e.IsValid) +
                                            basinsExtensions.Count(e => e.IsValid);

                            // Sums valid entries over nine layers; center line is not among them.
                            // Example: two valid edge of pavement entries and one valid curb entry
                            // add 3, whatever the center line result is.
                            extensionsFoundCount += extensions;

                            // Store extensions on the edge
                            edgeWrapper.CLExtensionInfo = clExtensions;
                            // Replaces the edge's earlier lists, including the center line list
                            // left out of the count.
                            edgeWrapper.EdgeOfPavementExtensionInfo = eopExtensions;
                            edgeWrapper.RightOfWaysExtensionInfo = rwExtensions;
                            edgeWrapper.SidewalkExtensionInfo = walkExtensions;
                            edgeWrapper.CurbExtensionInfo = curbExtensions;
                            edgeWrapper.PropertyLineExtensionInfo = propLineExtensions;
                            edgeWrapper.PondTopOfBankExtensionInfo = pondExtensions;
                            edgeWrapper.LimitOfGradeExtensionInfo = limitOfGradeExtensions;
                            edgeWrapper.LimitOfExclusionExtensionInfo = limitOfExclusionExtensions;
                            edgeWrapper.BasinExtensionInfo = basinsExtensions;

                            // Log every 50th edge or when extensions are found
                            if (processedCount % 50 == 0 || extensions > 0)
                            {
                                // The condition matches the 2D pass, but the fields list edge of
                                // pavement, sidewalk and curb and leave out center line.
                                _logger.LogOperation($"ExtensionResults_{i}", "Extension results",
                                    new Dictionary<string, object>
                                    {
                                        { "EOP_Valid", eopExtensions.Count(e => e.IsValid) },
                                        { "RW_Valid", rwExtensions.Count(e => e.IsValid) },
                                        { "Sidewalk_Valid", walkExtensions.Count(e => e.IsValid) },
                                        { "Curb_Valid", curbExtensions.Count(e => e.IsValid) },
                                        { "PropertyLine_Valid", propLineExtensions.Count(e => e.IsValid) },
                                        { "PondTopOfBank_Valid", pondExtensions.Count(e => e.IsValid) },
                                        { "LimitOfGrade_Valid", limitOfGradeExtensions.Count(e => e.IsValid) },
                                        { "LimitOfExclusion_Valid", limitOfExclusionExtensions.Count(e => e.IsValid) },
                                        { "Basin_Valid", basinsExtensions.Count(e => e.IsValid) }
                                    });

                                if (extensions > 0)
                                {
                                    // Flushing here also writes any buffered error lines from
                                    // earlier edges.
                                    logBuilder.AppendLine($"Found {extensions} valid extensions for edge {edgeWrapper.ObjectId.Handle.Value}");

                                    // Immediate logging for debugging
                                    if (logBuilder.Length > 0)
                                    {
                                        GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                        logBuilder.Clear();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Per-edge failures are counted and the loop continues with the next
                            // index.
                            errorCount++;

                            var message = "Failure in extension collection for edge: " + lastProcessed?.HandleId;

                            _logger.LogError($"CollectExtensionError_{i}", message, ex);

                            // Record the error
                            logBuilder.AppendLine($"Error processing edge {lastProcessed?.HandleId}: {ex.Message}");

                            // Flush log for every 25 errors
                            if (errorCount % 25 == 0)
                            {
                                // Written in groups of 25; any remainder is written with the final
                                // summary or an earlier extension-found flush.
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }

                            // Mark the edge as having an error
                            if (lastProcessed != null)
                            {
                                // The edge is marked Invalid with the exception message, the same
                                // way as in the 2D pass.
                                lastProcessed.Attributes.ExtendResult.Error = ex.Message;
                                lastProcessed.Attributes.ExtendResult.ActionResultType = ActionResultType.Invalid;
                            }
                        }
                    }

                    // Update progress after batch
                    UpdateProgressWithThrottling($"Completed batch {batch + 1}/{batches}");
                }

                // Log final results
                logBuilder.AppendLine($"\nExtension collection complete: {processedCount} lines processed");
                // The counts include skipped and failed edges in the processed total, and only the
                // nine counted layers in the found total.
                logBuilder.AppendLine($"Found {extensionsFoundCount} valid extensions across all edges");
                logBuilder.AppendLine($"Encountered {errorCount} errors during processing\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());

                // Complete the transaction
                tx.Complete();
            }
            catch (Exception ex)
            {
                // Covers failures outside the per-edge catch, such as starting the transaction;
                // tx.Complete is then skipped.
                const string message = "Critical failure in extension collection process";
                _logger.LogError("CollectExtensionError_Critical", message, ex);
                GradingFeatureLinesLogger.Debug("\nCritical error in extension collection: " + ex.Message + "\n");
            }
            finally
            {
                // Ends processing on completion, on a critical failure and after the cancellation
                // return.
                OnProcessingEnded();
            }
        }
    }
}
