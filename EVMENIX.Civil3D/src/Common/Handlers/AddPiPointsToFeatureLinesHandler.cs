/*
 * Adds PI points to the grading feature lines of a block's lot edges and can then set their
 * elevations from a road surface, recording a result on each edge. It keeps edges that are valid
 * and not fully enclosed, builds a boundary elevation index once, and then handles every edge
 * inside a single transaction. Each edge is skipped, succeeds, or fails on its own, and a failure
 * does not stop the loop. Counters and a buffered error log feed periodic progress updates and a
 * final summary. Cancellation is checked before each edge, and progress reporting is always closed
 * in the finally block.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Extensions;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils.FeatureLine;
using ActionResultType = EVMENIX.Civil3D.Common.Types.ActionResultType;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handler whose Execute runs one pass of PI point addition over the lot edges held in the
    /// shared block-lot elements.
    /// </summary>
    public class AddPiPointsToFeatureLinesHandler : BaseFeatureLineHandler, IAddPiPointsHandler
    {
        /// <summary>
        /// Optional surface. When it is null, the elevation step is skipped even if
        /// ComputeElevations is true.
        /// </summary>
        private readonly SurfaceWrapper _roadSurface;
        private bool _computeElevations;

        public override FeatureLineProcessType FeatureLineProcessType
            => FeatureLineProcessType.AddPiPoints;

        /// <summary>
        /// Can be changed after construction. It is read again for each edge inside the loop.
        /// </summary>
        public bool ComputeElevations
        {
            get { return _computeElevations; }
            set { _computeElevations = value; }
        }

        /// <summary>
        /// By default there is no road surface and elevations are off, so only PI points are added.
        /// </summary>
        public AddPiPointsToFeatureLinesHandler(BlockLotElements blockLotElements, SurfaceWrapper roadSurface = null, bool computeElevations = false) : base(blockLotElements)
        {
            _roadSurface = roadSurface;
            _computeElevations = computeElevations;
        }

        public override void Execute()
        {
            AddPiPointsAction();
        }

        /// <summary>
        /// Reports runnable only when lot lines exist. AddPiPointsAction itself checks _canRun and
        /// does not call this method.
        /// </summary>
        public override bool CanRun()
        {
            return _blockLotElements.LotLines != null;
        }

        private void AddPiPointsAction()
        {
            // The early exit still signals the end of processing so that progress listeners are
            // closed.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            // Initialize tracking
            string progressOperationText = "Adding pi and elevation points for each grading feature line";
            _logger.LogOperation("AddPiPoints", "Starting PI point addition");
                                                                        
            // Get filtered list of edges that need PI points
            var edges = _blockLotElements.LotLines?.Item1
                .Where(e => ((EdgeWrapperBase)e).IsValid && !((EdgeWrapperBase)e).FullyEnclosed)
                .Select(ed => ed as EdgeWrapperBase)
                .ToList() ?? new List<EdgeWrapperBase>();
            // processingEdges is the same list as edges, so totalProcessing equals edges.Count.
            var processingEdges = edges;
            int totalProcessing = processingEdges.Count;
            
            GradingFeatureLinesLogger.Debug($"\nProcessing {totalProcessing} edges needing PI points out of {edges.Count} total edges\n");
            
            _logger.LogOperation("AddPiPoints_Filtered", "Filtered edges for PI point addition", new Dictionary<string, object>
            {
                ["FilteredEdgeCount"] = totalProcessing,
                ["TotalEdges"] = edges.Count
            });

            // Build coordinate dictionary once for O(1) boundary edge lookups
            var elevationIndex = BoundaryElevationIndex.BuildFrom(_blockLotElements);

            // Start progress tracking
            OnProcessingStarted(progressOperationText, totalProcessing);

            // Process data
            int processedCount = 0;
            // Skipped edges also count toward processedCount. Each of the counters below is
            // incremented independently.
            int successCount = 0;
            int skippedCount = 0;
            int errorCount = 0;
            // Messages are buffered here and written to the debug log in batches, not one line per
            // edge.
            var errorLog = new StringBuilder();

            try
            {
                // One transaction covers every edge. It is completed on normal finish and on
                // cancellation.
                using var tr = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddPiPointsAction");

                for (int i = 0; i < totalProcessing; i++)
                {
                    EdgeWrapperBase edge = null;
                    try
                    {
                        // Check for cancellation
                        if (_cancel)
                        {
                            // Cancellation is checked at the start of each edge. The edits made so
                            // far are completed, not abandoned.
                            OnProcessingEnded();
                            tr.Complete();
                            return;
                        }

                        edge = processingEdges[i];
                        // Counted before the erased check, so an edge that is later skipped still
                        // advances the progress count.
                        processedCount++;

                        // Verify feature line exists and is not erased
                        if (edge.ObjectId.IsErased || edge.FeatureLineReference == null)
                        {
                            skippedCount++;
                            errorLog.AppendLine($"Skipping edge without feature line: {edge.ObjectId.Handle.Value}");
                            
                            // The flush triggers when skippedCount reaches 50, 100 and so on. The
                            // buffer can also hold error messages, so a flush may mix both kinds.
                            if (skippedCount % 50 == 0)  // Log batch periodically
                            {
                                GradingFeatureLinesLogger.Debug(errorLog.ToString());
                                errorLog.Clear();
                            }
                            continue;
                        }

                        try
                        {
                            // Add PI points to feature line
                            PiPointsPopulator.AddPiPointsToFeatureLine(edge);

                            // Compute elevations from road surface
                            if (_computeElevations && _roadSurface != null) PiPointsPopulator.AssignElevationFromSurface(edge, _roadSurface, false, true, elevationIndex);

                            successCount++;
                            // Record success
                            edge.Attributes.PiPointsResult.ActionResultType = ActionResultType.Valid;
                            // For a valid result the value is the edge's node count after
                            // insertion, or 0 when Nodes is null.
                            edge.Attributes.PiPointsResult.Value = edge.Nodes?.Count ?? 0;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            // AutoCAD runtime failures on a single feature line mark that edge
                            // invalid and move to the next edge without ending the loop.
                            errorCount++;
                            errorLog.AppendLine($"Error adding PI points to feature line {edge.ObjectId.Handle.Value}: {ex.Message}");
                            
                            if (errorCount % 50 == 0)  // Log batch periodically
                            {
                                GradingFeatureLinesLogger.Debug(errorLog.ToString());
                                errorLog.Clear();
                            }
                            
                            edge.Attributes.PiPointsResult.Value = "Failed to add PI points";
                            edge.Attributes.PiPointsResult.Error = ex.Message;
                            edge.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                            // This continue, like the skip path, bypasses the progress update
                            // below, so those edges never trigger one, even on a multiple of 20.
                            continue;
                        }


                        // Update progress periodically
                        if (processedCount % 20 == 0 || i == totalProcessing - 1)
                        {
                            // Updates on every 20th processed edge and on the last index. For
                            // example, with 45 edges, updates come at 20, 40 and index 44.
                            string statusMessage = $"Adding PI points: {processedCount} of {totalProcessing} processed";
                            UpdateProgressWithThrottling(statusMessage);
                            
                            // The key includes the loop index, so each batch entry is logged under
                            // its own name.
                            _logger.LogOperation($"AddPiPoints_Batch_{i}", "PI point addition progress", 
                                new Dictionary<string, object>
                                {
                                    ["Processed"] = processedCount,
                                    ["Successful"] = successCount,
                                    ["Skipped"] = skippedCount,
                                    ["Errors"] = errorCount,
                                    ["CurrentEdge"] = edge.ObjectId.Handle.Value,
                                    ["PointsAdded"] = edge.Nodes?.Count ?? 0
                                });
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Catches any other exception for this edge, including one thrown before
                        // the edge is assigned.
                        errorCount++;
                        
                        // edge is still null if the failure happened before the list lookup, so
                        // the handle is left empty.
                        string edgeHandle = edge != null ? $"{edge.ObjectId.Handle.Value}" : string.Empty;
                        string errorMessage = $"Failed to process PI points for edge. EdgeId: {edgeHandle}";
                            
                        _logger.LogError($"AddPiPoints_{i}_Process", errorMessage, ex);
                        
                        errorLog.AppendLine($"Critical error adding PI points to edge: {edgeHandle} {ex.Message}");
                        if (errorCount % 50 == 0)  // Log batch periodically
                        {
                            GradingFeatureLinesLogger.Debug(errorLog.ToString());
                            errorLog.Clear();
                        }
                        // A result can be recorded only when the edge was reached.
                        if (edge != null)
                        {
                            edge.Attributes.PiPointsResult.Value = "Failed to process PI points";
                            edge.Attributes.PiPointsResult.Error = ex.Message;
                            edge.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                        }
                    }
                }

                // Log any remaining error messages
                if (errorLog.Length > 0)
                {
                    // Flushes messages that never reached a batch threshold of 50.
                    GradingFeatureLinesLogger.Debug(errorLog.ToString());
                }

                // Log completion statistics
                var completionData = new Dictionary<string, object>
                {
                    ["TotalProcessed"] = processedCount,
                    ["Successful"] = successCount,
                    ["Skipped"] = skippedCount,
                    ["Errors"] = errorCount,
                    ["TotalEdges"] = totalProcessing
                };

                // TotalProcessed and TotalEdges differ only when the loop exits early. That case
                // returns before reaching this point.
                _logger.LogOperation("AddPiPoints_Complete", "PI point addition completed", completionData);
                GradingFeatureLinesLogger.Debug($"\nPI points addition complete: {successCount} feature lines processed, {skippedCount} skipped, {errorCount} errors\n");

                // Reached only when the loop finishes without cancellation.
                tr.Complete();
            }
            catch (System.Exception ex)
            {
                // Critical error handling
                string errorMessage = "Critical failure in PI points addition process";
                // Reached for failures outside the per-edge handlers, such as starting the
                // transaction. The transaction is not completed on this path.
                _logger.LogError("AddPiPoints_Critical", errorMessage, ex);
                GradingFeatureLinesLogger.Debug($"\nCritical error in PI points addition: {ex.Message}\n");
                
                OnProcessingEnded();
                // The exception is rethrown to the caller after logging. The finally block still
                // runs afterwards.
                throw;
            }
            finally
            {
                // Ensure that progress reporting is properly ended
                OnProcessingEnded();
            }
        }
    }
}
