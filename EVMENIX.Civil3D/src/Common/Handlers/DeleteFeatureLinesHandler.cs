/*
 * Erases the feature lines stored on lot edges and clears each edge's link to them. Edges come
 * from the shared LotLines list, and only edge wrappers holding a valid feature line id are kept.
 * All erasures run inside a single transaction: objects are opened through the database's top
 * transaction, and the context is completed only after the loop. Each erased line resets the
 * wrapper's reference, id and FeatureLineResult. Counters drive throttled progress reports and
 * structured log entries, and Execute adds no cleanup step around the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public class DeleteFeatureLinesHandler : BaseFeatureLineHandler, IDeleteFeatureLinesHandler
    {
        public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.DeleteFeatureLines;
        public DeleteFeatureLinesHandler(BlockLotElements blockLotElements)
            : base(blockLotElements)
        {
        }

        public override void Execute()
        {
            DeleteFeatureLinesAction();
        }

        public override bool CanRun()
        {
            // Deletion runs only when the lot-line tuple exists.
            return _blockLotElements.LotLines != null;
        }

        private void DeleteFeatureLinesAction()
        {
            // Ends processing without opening a transaction when the run cannot start or has
            // already been cancelled.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            string caption = "Deleting feature lines";

            _logger.LogOperation("DeleteFeatureLines", "Starting feature line deletion", null);

            // A null LotLines becomes an empty list, which gives zero edges to delete.
            List<GeometryWrapperBase> blockLotEdges = _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();

            // The as cast drops entries that are not edge wrappers instead of throwing. Edges
            // without a stored valid id are also left out, so totalEdges counts only the lines
            // there are to erase.
            List<EdgeWrapperBase> filteredEdges = blockLotEdges
                                                    .Select(e => e as EdgeWrapperBase)
                                                    .Where(e => e != null && e.FeatureLineObjectId != null && e.FeatureLineObjectId.Value.IsValid)
                                                    .ToList();

            int totalEdges = filteredEdges.Count;
            GradingFeatureLinesLogger.Debug($"\nProcessing {totalEdges} edges with feature lines to delete out of {blockLotEdges.Count} total edges\n");

            _logger.LogOperation(
                operation: "DeleteFeatureLines_Filtered",
                details: "Filtered edges for feature line deletion",
                data: new Dictionary<string, object>
                {
                    { "FilteredEdgeCount", totalEdges },
                    { "TotalEdges", blockLotEdges.Count }
                });

            OnProcessingStarted(caption, totalEdges, true);

            int processed = 0;
            int successful = 0;
            int skipped = 0;
            int errors = 0;

            StringBuilder logMessageBuilder = new StringBuilder();

            try
            {
                // One transaction covers every edge, so all erasures stand or fall together when
                // it is completed after the loop.
                using var transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "DeleteFeatureLinesAction");
                // Objects are opened through the database's current top transaction rather than
                // through the context object.
                Transaction tr = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

                // A cancel requested before the loop ends the run before any erase and completes
                // the still-untouched transaction.
                if (_cancel)
                {
                    OnProcessingEnded();
                    transactionContext.Complete();
                    return;
                }

                for (int i = 0; i < totalEdges; i++)
                {
                    try
                    {
                        // A cancel during the loop completes the shared transaction, so erasures
                        // made in earlier iterations are kept.
                        if (_cancel)
                        {
                            OnProcessingEnded();
                            transactionContext.Complete();
                            return;
                        }

                        var edge = filteredEdges[i];
                        processed++;

                        // Skip if no valid feature line ID saved
                        var fetLineId = edge.FeatureLineObjectId;
                        // The filter already requires a valid id, so this branch only guards
                        // against the id changing afterwards. Skipped edges bypass the progress
                        // report below.
                        if (fetLineId == null || !fetLineId.Value.IsValid)
                        {
                            skipped++;
                            logMessageBuilder.AppendLine($"Skipping edge with invalid feature line ID: {edge.ObjectId.Handle}");
                            if (skipped % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                                logMessageBuilder.Clear();
                            }

                            continue;
                        }

                        try
                        {
                            // The feature line has to be opened for write before it can be erased.
                            DBObject dbObject = tr.GetObject(fetLineId.Value, OpenMode.ForWrite);
                            dbObject.Erase();
                            successful++;

                            // Reset wrapper properties
                            edge.FeatureLineReference = null;
                            // Clearing the id, reference and result leaves the edge with no link
                            // to the erased line and sets its result back to None.
                            edge.FeatureLineObjectId = ObjectId.Null;
                            edge.Attributes.FeatureLineResult.Value = null;
                            edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.None;
                            edge.Attributes.FeatureLineResult.HandleId = string.Empty;

                            // The handle is still read from the erased object. Confirmations flush
                            // at every 50th successful erase.
                            logMessageBuilder.AppendLine($"Feature line deleted: {dbObject.ObjectId.Handle}");
                            if (successful % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                                logMessageBuilder.Clear();
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            // A failed open or erase counts as an error, but it writes no message
                            // and no progress report. The edge keeps its stored id and result.
                            errors++;
                            continue;
                        }

                        // Progress is reported only after a successful erase, when processed
                        // reaches a multiple of 20 or on the last index. With 30 edges it fires at
                        // 20 and at index 29.
                        if (processed % 20 == 0 || i == totalEdges - 1)
                        {
                            string message = $"Deleting feature lines: {processed} of {totalEdges} processed";
                            UpdateProgressWithThrottling(message);

                            _logger.LogOperation(
                                operation: $"DeleteFeatureLines_Batch_{i}",
                                details: "Feature line deletion progress",
                                data: new Dictionary<string, object>
                                {
                                    { "Processed", processed },
                                    { "Successful", successful },
                                    { "Skipped", skipped },
                                    { "Errors", errors },
                                    { "CurrentEdge", edge.ObjectId.Handle.Value }
                                });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are logged for this index, and the loop continues
                        // inside the same shared transaction.
                        errors++;
                        string message = $"Unexpected error during feature line deletion at index {i}";
                        _logger.LogError($"DeleteFeatureLines_{i}_Critical", message, ex);
                        logMessageBuilder.AppendLine($"Critical error in feature line deletion at index {i}: {ex.Message}");
                        if (errors % 50 == 0)
                        {
                            GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                            logMessageBuilder.Clear();
                        }
                    }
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
                    operation: "DeleteFeatureLines_Complete",
                    details: "Feature line deletion completed",
                    data: completionMetadata);

                GradingFeatureLinesLogger.Debug($"\nFeature line deletion complete: {successful} feature lines deleted, {skipped} skipped, {errors} errors\n");
                // The batch of erasures is completed only here, so an exception that reaches the
                // outer catch skips this call.
                transactionContext.Complete();
            }
            catch (Exception ex)
            {
                // Failures outside the per-edge try, such as starting the transaction or reading
                // TopTransaction, are logged and rethrown after processing ends.
                string message = "Critical failure in feature line deletion process";
                _logger.LogError("DeleteFeatureLines_Critical", message, ex);
                GradingFeatureLinesLogger.Debug($"\nCritical error in feature line deletion: {ex.Message}\n");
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
