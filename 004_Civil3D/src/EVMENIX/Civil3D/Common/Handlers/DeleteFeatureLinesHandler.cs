/*
 * Erases the feature lines linked to lot-line edges and clears those links on each edge wrapper.
 * Only edges whose FeatureLineObjectId holds a valid id are processed, and elements that are not
 * EdgeWrapperBase are dropped. All erasures run inside one shared transaction that is completed
 * once, after the loop, or on cancellation. Counters, throttled progress and a buffered debug log
 * follow the same pattern as feature line creation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.UI;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Dtos.Horizontal;
using EVMENIX.Civil3D.Common.Handlers;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public class DeleteFeatureLinesHandler : BaseFeatureLineHandler, IDeleteFeatureLinesHandler
    {
        public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.DeleteFeatureLines;

        public DeleteFeatureLinesHandler(BlockLotElements blockLotElements) : base(blockLotElements)
        {
        }

        public override void Execute()
        {
            DeleteFeatureLinesAction();
        }

        public override bool CanRun()
        {
            // True whenever LotLines has a value, even if it holds no edges with linked feature
            // lines.
            return _blockLotElements.LotLines != null;
        }

        private void DeleteFeatureLinesAction()
        {
            if (!_canRun || _cancel) { OnProcessingEnded(); return; }

            const string progressLabel = "Deleting feature lines";
            _logger.LogOperation("DeleteFeatureLines", "Starting feature line deletion", null);

            var allEdges = _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
            // The `as` cast turns non-edge elements into null, and the null check drops them, so
            // mixed geometry lists pass through without a cast error.
            var edges = allEdges.Select(e => e as EdgeWrapperBase).Where(e => e != null && e.FeatureLineObjectId.HasValue && e.FeatureLineObjectId.Value.IsValid).ToList();
            int totalEdges = edges.Count;

            GradingFeatureLinesLogger.Debug($"\nProcessing {totalEdges} edges with feature lines to delete out of {allEdges.Count} total edges\n");
            _logger.LogOperation("DeleteFeatureLines_Filtered", "Filtered edges for feature line deletion", new Dictionary<string, object>
            {
                ["FilteredEdgeCount"] = totalEdges,
                ["TotalEdges"] = allEdges.Count
            });

            OnProcessingStarted(progressLabel, totalEdges, true);

            int processed = 0;
            int successful = 0;
            int skipped = 0;
            int errors = 0;
            var batchDebugLog = new StringBuilder();

            try
            {
                // Unlike creation, a single transaction covers every edge, and Complete is only
                // called at the end of the loop or on a cancel return.
                using (var tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "DeleteFeatureLinesAction"))
                {
                    // GetObject in the loop goes through the database's top transaction instead of
                    // the context object.
                    var transaction = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

                    // Returning here also runs the outer finally, so OnProcessingEnded is reached
                    // again there.
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        tx.Complete();
                        return;
                    }

                    for (int i = 0; i < totalEdges; i++)
                    {
                        try
                        {
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                tx.Complete();
                                return;
                            }

                            var edgeW = edges[i];
                            processed++;

                            var linkedFLId = edgeW.FeatureLineObjectId;
                            // This repeats the filter's test on each edge, counting a failure as
                            // skipped instead of attempting the erase.
                            if (!linkedFLId.HasValue || !linkedFLId.Value.IsValid)
                            {
                                skipped++;
                                batchDebugLog.AppendLine($"Skipping edge with invalid feature line ID: {edgeW.ObjectId.Handle}");
                                if (skipped % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(batchDebugLog.ToString());
                                    batchDebugLog.Clear();
                                }
                                continue;
                            }

                            try
                            {
                                // The object must be opened for write before Erase can be called
                                // on it.
                                var featureLineDbObj = transaction.GetObject(linkedFLId.Value, OpenMode.ForWrite);
                                featureLineDbObj.Erase();
                                successful++;

                                // Update edge wrapper
                                edgeW.FeatureLineReference = null;
                                // The field is nullable, so it is set to ObjectId.Null rather than
                                // cleared; Null is not a valid id, so the filter above will
                                // exclude this edge on a later run.
                                edgeW.FeatureLineObjectId = ObjectId.Null;
                                edgeW.Attributes.FeatureLineResult.Value = null;
                                edgeW.Attributes.FeatureLineResult.ActionResultType = ActionResultType.None;
                                edgeW.Attributes.FeatureLineResult.HandleId = string.Empty;

                                // The handle is read from the erased object, and its ObjectId
                                // remains readable after Erase.
                                batchDebugLog.AppendLine($"Feature line deleted: {featureLineDbObj.ObjectId.Handle}");
                                if (successful % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(batchDebugLog.ToString());
                                    batchDebugLog.Clear();
                                }
                            }
                            catch (Exception)
                            {
                                errors++;
                                continue;
                            }

                            // Reached only after a successful erase, so skipped or failed edges,
                            // including a failed last edge, send no progress update from this
                            // block.
                            if (processed % 20 == 0 || i == totalEdges - 1)
                            {
                                string progressMsg = $"Deleting feature lines: {processed} of {totalEdges} processed";
                                UpdateProgressWithThrottling(progressMsg);
                                _logger.LogOperation($"DeleteFeatureLines_Batch_{i}", "Feature line deletion progress", new Dictionary<string, object>
                                {
                                    ["Processed"] = processed,
                                    ["Successful"] = successful,
                                    ["Skipped"] = skipped,
                                    ["Errors"] = errors,
                                    ["CurrentEdge"] = edgeW.ObjectId.Handle.Value
                                });
                            }
                        }
                        catch (System.Exception ex)
                        {
                            errors++;
                            string errorContext = $"Unexpected error during feature line deletion at index {i}";
                            _logger.LogError($"DeleteFeatureLines_{i}_Critical", errorContext, ex);
                            batchDebugLog.AppendLine($"Critical error in feature line deletion at index {i}: {ex.Message}");
                            if (errors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(batchDebugLog.ToString());
                                batchDebugLog.Clear();
                            }
                        }
                    }

                    // Writes out whatever is left in the buffer, since the periodic flushes only
                    // fire at multiples of 50.
                    if (batchDebugLog.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(batchDebugLog.ToString());
                    }

                    var completionDetails = new Dictionary<string, object>
                    {
                        ["TotalProcessed"] = processed,
                        ["Successful"] = successful,
                        ["Skipped"] = skipped,
                        ["Errors"] = errors,
                        ["TotalEdges"] = totalEdges
                    };
                    _logger.LogOperation("DeleteFeatureLines_Complete", "Feature line deletion completed", completionDetails);
                    GradingFeatureLinesLogger.Debug($"\nFeature line deletion complete: {successful} feature lines deleted, {skipped} skipped, {errors} errors\n");

                    // The only Complete call on the normal path, so every erase in the loop is
                    // finished together here.
                    tx.Complete();
                }
            }
            catch (System.Exception ex)
            {
                var errorMsg = $"Critical failure in feature line deletion process";
                _logger.LogError("DeleteFeatureLines_Critical", errorMsg, ex);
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
