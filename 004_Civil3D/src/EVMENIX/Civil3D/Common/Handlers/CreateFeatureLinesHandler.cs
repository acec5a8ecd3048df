/*
 * Creates a grading feature line for each usable lot-line edge and records the outcome on that
 * edge's attributes. Edges are kept only if their object is not erased, the wrapper is valid and
 * the edge is not fully enclosed. Each edge is handled in its own transaction through
 * FeatureLineUtils.CreateFeatureLine, with the handler's site and site manager. Progress, counters
 * and a buffered debug log are updated as the loop runs. Cancellation is checked before each edge,
 * and Execute always ends with FeatureLineUtils.Cleanup, even when creation throws.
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
    public class CreateFeatureLinesHandler : BaseFeatureLineHandler, ICreateFeatureLinesHandler
    {
        /// <summary>
        /// Set from the same constructor argument as Site, but creation only reads this field, so
        /// assigning Site later does not change which site feature lines go into.
        /// </summary>
        private readonly Site _site;
        private readonly SiteManager _siteManager;

        public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.CreateFeatureLine;

        public Site Site { get; set; }

        public CreateFeatureLinesHandler(BlockLotElements blockLotElements, Site selectedSite, SiteManager siteManager)
            : base(blockLotElements)
        {
            _site = selectedSite;
            _siteManager = siteManager;
            Site = selectedSite;
        }

        /// <summary>
        /// The finally block runs Cleanup after every outcome: normal end, early return on cancel,
        /// or a rethrown exception.
        /// </summary>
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
            // True whenever LotLines has a value, even if its edge list is empty; an empty list
            // gives zero iterations and only the start and completion logging.
            return _blockLotElements.LotLines != null;
        }

        private void CreateFeatureLinesAction()
        {
            // Both flags are set outside this method; if either stops the run, the progress
            // session is still closed before returning.
            if (!_canRun || _cancel) { OnProcessingEnded(); return; }

            const string progressLabel = "Create grading feature lines";

            var allEdges = _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
            // Every element is cast straight to EdgeWrapperBase, so a non-edge element throws
            // here, before the try block and before OnProcessingStarted.
            var edges = allEdges.Where(e => !((EdgeWrapperBase)e).ObjectId.IsErased && ((EdgeWrapperBase)e).IsValid && !((EdgeWrapperBase)e).FullyEnclosed).ToList();
            int totalEdges = edges.Count;

            GradingFeatureLinesLogger.Debug($"\nProcessing {totalEdges} valid edges out of {allEdges.Count} total edges\n");

            OnProcessingStarted(progressLabel, totalEdges, true);

            // Log operation start
            _logger.LogOperation("CreateFeatureLines", "Starting feature line creation", new Dictionary<string, object>
            {
                ["TotalEdges"] = allEdges.Count,
                ["ValidEdges"] = totalEdges
            });

            int processed = 0;
            int successful = 0;
            int skipped = 0;
            int errors = 0;
            var batchDebugLog = new StringBuilder();

            try
            {
                // Each edge opens its own transaction, so an edge ended with Abort does not touch
                // transactions already completed for earlier edges.
                for (int i = 0; i < totalEdges; i++)
                {
                    using (var tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CreateFeatureLinesAction"))
                    {
                        EdgeWrapperBase edgeWrapper = null;
                        try
                        {
                            // Returning here also runs the outer finally, so OnProcessingEnded is
                            // reached again there.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                tx.Complete();
                                return;
                            }

                            var edgeW = (EdgeWrapperBase)edges[i];
                            edgeWrapper = edgeW;
                            // Counted before the skip and failure checks, so processed includes
                            // skipped and failed edges as well as successful ones.
                            processed++;

                            _logger.LogOperation($"CreateFeatureLine_{i}", "Processing edge", new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeW.ObjectId.Handle.Value,
                                ["IsErased"] = edgeW.ObjectId.IsErased
                            });

                            if (edgeW.ObjectId.IsErased)
                            {
                                skipped++;
                                batchDebugLog.AppendLine($"Skipping erased edge with handle {edgeW.ObjectId.Handle}");
                                // The buffer is flushed on every 50th skip, for example the 50th
                                // and the 100th, and the flush includes any error lines appended
                                // since the last flush.
                                if (skipped % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(batchDebugLog.ToString());
                                    batchDebugLog.Clear();
                                }
                                // Abort is called before Complete on the skip and failure paths,
                                // while the success path only calls Complete.
                                tx.Abort();
                                tx.Complete();
                                continue;
                            }

                            try
                            {
                                // edgeW is passed by ref, and the wrapper left in edgeW after the
                                // call is the one stored back into the lot-line list below.
                                FeatureLineUtils.CreateFeatureLine(ref edgeW, _site, _siteManager, true);
                                successful++;
                            }
                            catch (Exception ex)
                            {
                                errors++;
                                batchDebugLog.AppendLine($"Error creating feature line for edge {edgeW.ObjectId.Handle.Value}: {ex.Message}");
                                if (errors % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(batchDebugLog.ToString());
                                    batchDebugLog.Clear();
                                }

                                edgeW.Attributes.FeatureLineResult.Value = "Failed to create feature line";
                                edgeW.Attributes.FeatureLineResult.Error = ex.Message;
                                edgeW.Attributes.FeatureLineResult.HandleId = "";
                                edgeW.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;

                                tx.Abort();
                                tx.Complete();
                                continue;
                            }

                            // Update results
                            edgeW.Attributes.FeatureLineResult.Value = edgeW.FeatureLineReference?.Name;
                            // An empty HandleId means the call returned without leaving a feature
                            // line ObjectId on the wrapper.
                            edgeW.Attributes.FeatureLineResult.HandleId = edgeW.FeatureLineObjectId.HasValue ? edgeW.FeatureLineObjectId.Value.Handle.ToString() : "";
                            edgeW.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Valid;

                            // Save the updated wrapper back
                            if (_blockLotElements.LotLines != null)
                            {
                                // The slot is found by looking up the original edge in the
                                // unfiltered list; for example, if edges[i] sits at index 7 of
                                // allEdges, slot 7 gets the updated wrapper. Only the success path
                                // writes back.
                                _blockLotElements.LotLines.Value.Item1[allEdges.IndexOf(edges[i])] = edgeW;
                            }

                            // Reached only on the success path, so a skipped or failed last edge
                            // sends no final progress update from this block.
                            if (processed % 20 == 0 || i == totalEdges - 1)
                            {
                                string progressMsg = $"Creating feature lines: {processed} of {totalEdges} processed";
                                UpdateProgressWithThrottling(progressMsg);
                                _logger.LogOperation($"CreateFeatureLine_Batch_{i}", "Feature line creation progress", new Dictionary<string, object>
                                {
                                    ["Processed"] = processed,
                                    ["Successful"] = successful,
                                    ["Skipped"] = skipped,
                                    ["Errors"] = errors,
                                    ["CurrentEdgeId"] = edgeW.ObjectId.Handle.Value
                                });
                            }
                        }
                        catch (System.Exception ex)
                        {
                            errors++;
                            string errorContext = $"Failed to create grading feature line. FailedEdgeId: {edgeWrapper?.HandleId}";
                            _logger.LogError($"CreateFeatureLine_{i}_Critical", errorContext, ex);
                            batchDebugLog.AppendLine($"Critical error creating feature line: {edgeWrapper?.HandleId} {ex.Message}");
                            if (errors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(batchDebugLog.ToString());
                                batchDebugLog.Clear();
                            }

                            // edgeWrapper is still null if the exception came before the edge was
                            // read, and then no result is recorded.
                            if (edgeWrapper != null)
                            {
                                edgeWrapper.Attributes.FeatureLineResult.Value = "Failed to create grading feature line";
                                edgeWrapper.Attributes.FeatureLineResult.Error = ex.Message;
                                edgeWrapper.Attributes.FeatureLineResult.HandleId = "";
                                edgeWrapper.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                            }

                            // Don't rethrow - continue processing other features, but ensure cleanup
                            tx.Abort();
                            tx.Complete();
                            continue;
                        }
                        tx.Complete();
                    }
                }

                // Writes out whatever is left in the buffer after the loop, since the periodic
                // flushes only fire at multiples of 50.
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
                _logger.LogOperation("CreateFeatureLines_Complete", "Feature line creation completed", completionDetails);
                GradingFeatureLinesLogger.Debug($"\nFeature lines creation complete: {successful} feature lines created, {skipped} skipped, {errors} errors\n");
            }
            catch (System.Exception ex)
            {
                var errorMsg = $"Failed to create feature lines, ErrorStatus: {ex.Source}";
                _logger.LogError("CreateFeatureLines_Creation", errorMsg, ex);
                GradingFeatureLinesLogger.Debug($"\nCritical error in feature line creation: {ex.Message}\n");
                // Ensure cleanup happens even on critical failure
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
