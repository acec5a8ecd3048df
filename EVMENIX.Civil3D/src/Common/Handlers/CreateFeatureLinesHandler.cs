/*
 * Creates a grading feature line for each suitable lot edge in the block-lot elements and records
 * the outcome on that edge. Execute runs the creation pass and then calls
 * FeatureLineUtils.Cleanup, even when the pass throws. The pass filters the shared LotLines list
 * down to edges that are not erased, are valid and are not fully enclosed. It handles each of
 * those edges in its own transaction: FeatureLineUtils.CreateFeatureLine builds the line, the
 * edge's FeatureLineResult is marked Valid or Invalid, and a successful edge is written back into
 * the shared list. Counts of processed, successful, skipped and failed edges drive throttled
 * progress updates and structured log entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public class CreateFeatureLinesHandler : BaseFeatureLineHandler, ICreateFeatureLinesHandler
    {
        /// <summary>
        /// This is the site the creation pass hands to FeatureLineUtils. It is set once from the
        /// constructor argument, so reassigning the public Site afterwards does not change where
        /// feature lines are built.
        /// </summary>
        private readonly Site _site;
        private readonly SiteManager _siteManager;

        public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.CreateFeatureLine;

        /// <summary>
        /// Starts out equal to _site, but the creation pass does not read it.
        /// </summary>
        public Site Site { get; set; }

        public CreateFeatureLinesHandler(BlockLotElements blockLotElements, Site selectedSite, SiteManager siteManager)
            : base(blockLotElements)
        {
            _site = selectedSite;
            _siteManager = siteManager;
            Site = selectedSite;
        }

        public override void Execute()
        {
            try
            {
                CreateFeatureLinesAction();
            }
            finally
            {
                FeatureLineUtils.Cleanup();
            }
        }

        public override bool CanRun()
        {
            // Creation needs the lot-line tuple, because without it there are no edges to work on.
            return _blockLotElements.LotLines != null;
        }

        private void CreateFeatureLinesAction()
        {
            // A run that cannot start, or was cancelled before it began, still calls
            // OnProcessingEnded and returns without touching any edge.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            string caption = "Create grading feature lines";

            // A null LotLines becomes an empty list, so the pass runs zero iterations and only
            // logs and ends.
            List<GeometryWrapperBase> blockLotEdges = _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();

            // Get edges that haven't been enclosed and are valid
            List<GeometryWrapperBase> validEdges = blockLotEdges
                .Where(e => !((EdgeWrapperBase)e).ObjectId.IsErased && ((EdgeWrapperBase)e).IsValid && !((EdgeWrapperBase)e).FullyEnclosed)
                .ToList();

            // The count after filtering, not the size of the full list, sets both the progress
            // total and the loop bound. For example, 120 edges with 15 erased or enclosed gives
            // 105.
            int totalEdges = validEdges.Count;

            GradingFeatureLinesLogger.Debug($"\nProcessing {totalEdges} valid edges out of {blockLotEdges.Count} total edges\n");

            OnProcessingStarted(caption, totalEdges, true);

            // Log operation start
            _logger.LogOperation(
                operation: "CreateFeatureLines",
                details: "Starting feature line creation",
                data: new Dictionary<string, object>
                {
                    { "TotalEdges", blockLotEdges.Count },
                    { "ValidEdges", totalEdges }
                });

            int processed = 0;
            int successful = 0;
            int skipped = 0;
            int errors = 0;

            StringBuilder logMessageBuilder = new StringBuilder();

            try
            {
                for (int i = 0; i < totalEdges; i++)
                {
                    // Each edge gets its own transaction, which is disposed at the end of the
                    // iteration. A failure on one edge is therefore aborted without undoing edges
                    // already completed.
                    using var transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CreateFeatureLinesAction");
                    EdgeWrapperBase edgeWrapper = null;

                    try
                    {
                        // Cancellation is checked before each edge, so edges finished in earlier
                        // iterations keep their results when the loop returns here.
                        if (_cancel)
                        {
                            OnProcessingEnded();
                            transactionContext.Complete();
                            return;
                        }

                        var edge = (EdgeWrapperBase)validEdges[i];
                        edgeWrapper = edge;

                        // Counts every edge that is attempted, including skipped and failed ones,
                        // so it can run ahead of successful.
                        processed++;

                        _logger.LogOperation(
                            operation: $"CreateFeatureLine_{i}",
                            details: "Processing edge",
                            data: new Dictionary<string, object>
                            {
                                { "EdgeId", edge.ObjectId.Handle.Value },
                                { "IsErased", edge.ObjectId.IsErased }
                            });

                        // An edge that has been erased since the filter ran is counted as skipped.
                        // Its buffered messages flush to the debug log at every 50th skip.
                        if (edge.ObjectId.IsErased)
                        {
                            skipped++;
                            logMessageBuilder.AppendLine($"Skipping erased edge with handle {edge.ObjectId.Handle}");
                            if (skipped % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                                logMessageBuilder.Clear();
                            }

                            transactionContext.Abort();
                            transactionContext.Complete();
                            continue;
                        }

                        try
                        {
                            // The edge is passed by ref, so the helper may replace the wrapper.
                            // The code below reads its results from whatever edge holds after the
                            // call.
                            FeatureLineUtils.CreateFeatureLine(ref edge, _site, _siteManager, true);
                            successful++;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            // An AutoCAD error leaves the edge marked Invalid, with the message
                            // and an empty handle. This edge's transaction is aborted and
                            // completed before the next edge. The error counter is shared with the
                            // general catch below, so the 50th error of either kind flushes the
                            // buffer.
                            errors++;
                            logMessageBuilder.AppendLine($"Error creating feature line for edge {edge.ObjectId.Handle.Value}: {ex.Message}");
                            if (errors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                                logMessageBuilder.Clear();
                            }

                            edge.Attributes.FeatureLineResult.Error = ex.Message;
                            edge.Attributes.FeatureLineResult.HandleId = "";
                            edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;

                            transactionContext.Abort();
                            transactionContext.Complete();
                            continue;
                        }

                        // A null reference or a null object id leaves Value null or HandleId
                        // empty, while the result is still marked Valid.
                        edge.Attributes.FeatureLineResult.Value = edge.FeatureLineReference?.Name;
                        edge.Attributes.FeatureLineResult.HandleId = edge.FeatureLineObjectId?.Handle.ToString() ?? "";
                        edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Valid;

                        if (_blockLotElements.LotLines != null)
                        {
                            // The slot is found using the original entry from validEdges. This way
                            // a replaced wrapper lands in the same position of the shared list the
                            // edges came from.
                            _blockLotElements.LotLines.Value.Item1[blockLotEdges.IndexOf(validEdges[i])] = edge;
                        }

                        // Progress is reported when processed reaches a multiple of 20 or on the
                        // last index, and only on this success path. With 45 edges it fires at 20,
                        // at 40 and at index 44, provided those edges succeed.
                        if (processed % 20 == 0 || i == totalEdges - 1)
                        {
                            string message = $"Creating feature lines: {processed} of {totalEdges} processed";
                            UpdateProgressWithThrottling(message);
                            _logger.LogOperation(
                                operation: $"CreateFeatureLine_Batch_{i}",
                                details: "Feature line creation progress",
                                data: new Dictionary<string, object>
                                {
                                    { "Processed", processed },
                                    { "Successful", successful },
                                    { "Skipped", skipped },
                                    { "Errors", errors },
                                    { "CurrentEdgeId", edge.ObjectId.Handle.Value }
                                });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches any other failure in this iteration. edgeWrapper is still null
                        // if the failure happened before it was assigned, and in that case no
                        // result is recorded on an edge.
                        errors++;
                        string message = $"Failed to create grading feature line. FailedEdgeId: {edgeWrapper?.HandleId}";
                        _logger.LogError($"CreateFeatureLine_{i}_Critical", message, ex);
                        logMessageBuilder.AppendLine($"Critical error creating feature line: {edgeWrapper?.HandleId} {ex.Message}");
                        if (errors % 50 == 0)
                        {
                            GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                            logMessageBuilder.Clear();
                        }

                        if (edgeWrapper != null)
                        {
                            edgeWrapper.Attributes.FeatureLineResult.Error = ex.Message;
                            edgeWrapper.Attributes.FeatureLineResult.HandleId = "";
                            edgeWrapper.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                        }

                        transactionContext.Abort();
                        transactionContext.Complete();
                        continue;
                    }

                    // Reached only after a success, because every other branch completes the
                    // transaction itself and then continues or returns.
                    transactionContext.Complete();
                }

                // Flushes the messages that never reached a 50-count boundary.
                if (logMessageBuilder.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                }

                var completionMetadata = new Dictionary<string, object>
                {
                    { "TotalProcessed", processed },
                    { "Successful", successful },
                    { "Skipped", skipped },
                    { "Errors", errors },
                    { "TotalEdges", totalEdges }
                };

                _logger.LogOperation(
                    operation: "CreateFeatureLines_Complete",
                    details: "Feature line creation completed",
                    data: completionMetadata);

                GradingFeatureLinesLogger.Debug($"\nFeature lines creation complete: {successful} feature lines created, {skipped} skipped, {errors} errors\n");
            }
            catch (Exception ex)
            {
                // Reached by failures outside the per-edge try, such as starting an edge's
                // transaction. The exception is logged and rethrown, and Execute's finally still
                // runs Cleanup.
                string message = $"Failed to create feature lines, ErrorStatus: {ex.Source}";
                _logger.LogError("CreateFeatureLines_Creation", message, ex);
                GradingFeatureLinesLogger.Debug($"\nCritical error in feature line creation: {ex.Message}\n");
                OnProcessingEnded();
                throw;
            }
            finally
            {
                OnProcessingEnded();
            }
        }
    }
}
