/*
 * Rebuilds the lot and block edges of a 2D line-work run for review, taking them either from the
 * live 2D session or from the saved JSON, and then reattaches the issue labels drawn on them.
 * TryLoadBlockLotElementsForReview prefers the live dictionary when it belongs to the same drawing
 * file, and otherwise falls back to LoadAndRestoreUnresolved2DIssues, which reads the JSON and
 * rebuilds the edges layer by layer. Both paths end in RestoreLabelsFromJson. It uses one
 * transaction to rebind each flagged node or overlap label that is still in the drawing, or to
 * draw a new one and write its handle back into the result, and it refreshes the label event
 * handlers after that transaction closes. LoadUnresolved2DIssuesAndOpenReview repeats the same
 * loading steps and then opens a modeless review palette.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Commands.Production;
using Dtos;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Service to reconstruct and review unresolved 2D issues from JSON
    /// </summary>
    public class UnresolvedIssuesReviewService
    {
        /// <summary>
        /// Shared logger instance; every public entry point logs start, counts and errors through
        /// it.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger;
        /// <summary>
        /// Turns each saved simplified edge into a geometry wrapper; one instance is reused for
        /// every edge this service rebuilds.
        /// </summary>
        private readonly SimplifiedEdgeReconstructionService _reconstructionService;

        public UnresolvedIssuesReviewService()
        {
            _logger = GradingFeatureLinesLogger.Instance;
            _reconstructionService = new SimplifiedEdgeReconstructionService();
        }

        /// <summary>
        /// Returns true with either the live or the reconstructed elements; returns false with a
        /// null out value when the live session does not apply and the JSON yields no edges.
        /// </summary>
        public bool TryLoadBlockLotElementsForReview(
            Document doc,
            out Dictionary<string, List<GeometryWrapperBase>> blockLotElementsOut)
        {
            // The live dictionary is tried first, so a review in the same session works on the
            // in-memory edges instead of a rebuild from disk.
            blockLotElementsOut = TryGetLiveBlockLotElementsFromCurrent2DSession(doc);
            if (blockLotElementsOut != null && blockLotElementsOut.Any())
            {
                _logger.LogOperation(
                    $"{nameof(UnresolvedIssuesReviewService)}.{nameof(TryLoadBlockLotElementsForReview)}",
                    "Using live block lot elements from current 2D session",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "LayerCount", blockLotElementsOut.Count },
                        { "TotalEdges", blockLotElementsOut.Values.Sum(list => list.Count) }
                    });

                // The dictionary passed here is the session's own object, so the handle updates
                // made while recreating labels change the live session's results directly.
                RestoreLabelsFromJson(blockLotElementsOut, doc);
                return true;
            }

            return LoadAndRestoreUnresolved2DIssues(doc, out blockLotElementsOut);
        }

        /// <summary>
        /// Returns null unless the 2D work instance holds a non-empty dictionary and its recorded
        /// document name matches this drawing; the result is therefore null or non-empty, never
        /// empty.
        /// </summary>
        private static Dictionary<string, List<GeometryWrapperBase>> TryGetLiveBlockLotElementsFromCurrent2DSession(Document doc)
        {
            var workInstance = GradingStateManager.GradingFeatureLines2DWorkInstance;
            var dict = workInstance?.BlockLotObjectsDict;

            // When dict is non-null, workInstance is non-null too, so reading DocumentName here
            // cannot hit a null instance.
            if (dict == null || !dict.Any() || doc == null || string.IsNullOrEmpty(workInstance.DocumentName))
                return null;

            var fileName = Path.GetFileName(doc.Name);
            // Only file names are compared, ignoring folder and case, so "C:\A\Site.dwg" and
            // "D:\b\site.DWG" count as the same drawing.
            if (!string.Equals(Path.GetFileName(workInstance.DocumentName), fileName, StringComparison.OrdinalIgnoreCase))
                return null;

            return dict;
        }

        /// <summary>
        /// Loads unresolved 2D issues from JSON, reconstructs edges and restores their labels
        /// </summary>
        public bool LoadAndRestoreUnresolved2DIssues(Document doc)
        {
            // The reconstructed elements are discarded; callers get only the success flag.
            return LoadAndRestoreUnresolved2DIssues(doc, out _);
        }

        /// <summary>
        /// Loads unresolved 2D issues from JSON, reconstructs edges, and returns BlockLotElements for review launch.
        /// </summary>
        public bool LoadAndRestoreUnresolved2DIssues(
            Document doc,
            out Dictionary<string, List<GeometryWrapperBase>> blockLotElementsOut)
        {
            // The out value is set to null first, so every false return, the catch included,
            // leaves it null.
            blockLotElementsOut = null;

            try
            {
                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadAndRestoreUnresolved2DIssues)}", "Starting to load unresolved 2D issues from JSON");

                // Read JSON
                var operations = new GradingFeatureLineFilesOperations(doc);
                var previousData = operations.ReadFromJson();

                // A missing file and a file without lot block elements are treated the same:
                // nothing to review.
                if (previousData == null || previousData.LotBlockElements == null)
                {
                    _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadAndRestoreUnresolved2DIssues)}", "No JSON data found or no lot block elements");
                    GradingFeatureLinesLogger.Debug("\nNo previous data found. Please run 2D line work first.\n");
                    return false;
                }

                // Reconstruct all edges from JSON
                var blockLotElements = ReconstructAllEdgesFromJson(previousData, doc);

                // Layers whose edges all failed to rebuild are dropped, so an empty result means
                // no edge in the JSON could be rebuilt.
                if (!blockLotElements.Any())
                {
                    _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadAndRestoreUnresolved2DIssues)}", "No edges found in JSON");
                    GradingFeatureLinesLogger.Debug("\nNo edges found in JSON file.\n");
                    return false;
                }

                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadAndRestoreUnresolved2DIssues)}",
                    "Reconstructed edges from JSON",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "LayerCount", blockLotElements.Count },
                        { "TotalEdges", blockLotElements.Values.Sum(list => list.Count) }
                    });

                // Restore labels from JSON for unresolved errors and overlaps
                RestoreLabelsFromJson(blockLotElements, doc);

                // RestoreLabelsFromJson catches its own errors, so a label failure still lets this
                // method return true with the edges.
                blockLotElementsOut = blockLotElements;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadAndRestoreUnresolved2DIssues)}", "Error loading unresolved 2D issues", ex);
                GradingFeatureLinesLogger.Debug($"\nError loading unresolved issues: {ex.Message}\n");
                return false;
            }
        }

        /// <summary>
        /// Loads unresolved 2D issues from JSON, reconstructs edges, and opens the review modal
        /// </summary>
        public void LoadUnresolved2DIssuesAndOpenReview(Document doc)
        {
            // Runs the same load, rebuild and label steps as LoadAndRestoreUnresolved2DIssues,
            // then opens the review; it returns nothing, and every failure is only logged and
            // written to the debug output.
            try
            {
                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadUnresolved2DIssuesAndOpenReview)}", "Starting to load unresolved 2D issues from JSON");

                // Read JSON
                var operations = new GradingFeatureLineFilesOperations(doc);
                var previousData = operations.ReadFromJson();

                if (previousData == null || previousData.LotBlockElements == null)
                {
                    _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadUnresolved2DIssuesAndOpenReview)}", "No JSON data found or no lot block elements");
                    GradingFeatureLinesLogger.Debug("\nNo previous data found. Please run 2D line work first.\n");
                    return;
                }

                // Reconstruct all edges from JSON
                var blockLotElements = ReconstructAllEdgesFromJson(previousData, doc);

                if (!blockLotElements.Any())
                {
                    _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadUnresolved2DIssuesAndOpenReview)}", "No edges found in JSON");
                    GradingFeatureLinesLogger.Debug("\nNo edges found in JSON file.\n");
                    return;
                }

                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadUnresolved2DIssuesAndOpenReview)}",
                    "Reconstructed edges from JSON",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "LayerCount", blockLotElements.Count },
                        { "TotalEdges", blockLotElements.Values.Sum(list => list.Count) }
                    });

                // Restore labels from JSON for unresolved errors and overlaps
                RestoreLabelsFromJson(blockLotElements, doc);

                // Open review modal
                OpenReviewModal(blockLotElements, doc);
            }
            catch (Exception ex)
            {
                _logger.LogError($"{nameof(UnresolvedIssuesReviewService)}.{nameof(LoadUnresolved2DIssuesAndOpenReview)}", "Error loading unresolved 2D issues", ex);
                GradingFeatureLinesLogger.Debug($"\nError loading unresolved issues: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Reconstructs all edges from JSON data
        /// </summary>
        private Dictionary<string, List<GeometryWrapperBase>> ReconstructAllEdgesFromJson(
            GradingFeatureLineData previousData,
            Document doc)
        {
            // The result holds only layers that produced at least one edge; for example, a layer
            // with three saved edges where one fails to rebuild maps to a list of two, and a layer
            // where all three fail is absent.
            var result = new Dictionary<string, List<GeometryWrapperBase>>();

            foreach (var kvp in previousData.LotBlockElements)
            {
                var layerName = kvp.Key;
                var simplifiedEdges = kvp.Value;

                var edges = new List<GeometryWrapperBase>();

                foreach (var simplifiedEdge in simplifiedEdges)
                {
                    // A null result means that saved edge could not be rebuilt; it is skipped
                    // without stopping the rest of the layer.
                    var edge = _reconstructionService.ReconstructEdgeFromSimplified(simplifiedEdge, doc, layerName);
                    if (edge != null)
                    {
                        edges.Add(edge);
                    }
                }

                if (edges.Any())
                {
                    result[layerName] = edges;
                }
            }

            return result;
        }

        /// <summary>
        /// Restores labels from JSON for unresolved errors and overlaps
        /// </summary>
        private void RestoreLabelsFromJson(
            Dictionary<string, List<GeometryWrapperBase>> blockLotElements,
            Document doc)
        {
            try
            {
                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(RestoreLabelsFromJson)}", "Starting to restore labels from JSON");

                // The label manager is bound to this document's database and editor and draws
                // every label recreated in this pass.
                var labelManager = new LabelManager(doc.Database, doc.Editor);
                var restoredCount = 0;
                var recreatedCount = 0;

                // All lookups and new labels share this transaction; the helper methods open
                // existing labels through the database's top transaction, so they rely on being
                // called while this block is open.
                using (var tx = TransactionContext.StartTransaction(doc, nameof(RestoreLabelsFromJson)))
                {
                    foreach (var elements in blockLotElements.Values)
                    {
                        // Only edge wrappers carry node and overlap results; other geometry in the
                        // lists is skipped.
                        foreach (var edge in elements.OfType<EdgeWrapperBase>())
                        {
                            // Restore/recreate node label
                            var nodesResult = edge.Attributes?.NodesResult?.Value as List<OperationResult>;
                            if (nodesResult != null)
                            {
                                // Only results that hold a point distance error and carry a flag
                                // handle are processed; a result without a handle had no label to
                                // restore.
                                foreach (var nodeResult in nodesResult.Where(nr =>
                                    nr.Value is PointDistanceError && !string.IsNullOrEmpty(nr.FlagHandleId)))
                                {
                                    var pointError = (PointDistanceError)nodeResult.Value;
                                    // True means an existing label was rebound; false is counted
                                    // as recreated, and this includes attempts where the helper
                                    // failed and returned false from its catch.
                                    if (RestoreOrRecreateNodeLabel(nodeResult.FlagHandleId, pointError, edge, labelManager, doc))
                                    {
                                        restoredCount++;
                                    }
                                    else
                                    {
                                        recreatedCount++;
                                    }
                                }
                            }

                            // Restore/recreate overlap label
                            var overlapResult = edge.Attributes?.OverlapResult?.Value as List<OperationResult>;
                            if (overlapResult != null)
                            {
                                // For overlaps the handle is read from the OverlapSegmentDto, not
                                // from the OperationResult as it is for nodes.
                                foreach (var overlapOp in overlapResult.Where(or =>
                                    or.Value is OverlapSegmentDto overlapError && !string.IsNullOrEmpty(overlapError.FlagHandleId)))
                                {
                                    var overlapError = (OverlapSegmentDto)overlapOp.Value;
                                    if (RestoreOrRecreateOverlapLabel(overlapError.FlagHandleId, overlapError, edge, labelManager, doc))
                                    {
                                        restoredCount++;
                                    }
                                    else
                                    {
                                        recreatedCount++;
                                    }
                                }
                            }
                        }
                    }

                    // Commit transaction before refreshing handlers to ensure disposal doesn't happen during commit
                    tx.Complete();
                }
                // Transaction is now disposed, safe to refresh handlers

                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(RestoreLabelsFromJson)}", "Finished restoring labels from JSON", new System.Collections.Generic.Dictionary<string, object>
                {
                    { "RestoredCount", restoredCount },
                    { "RecreatedCount", recreatedCount }
                });

                // Refresh event handlers after label restoration to ensure new labels are monitored
                LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
            }
            catch (Exception ex)
            {
                // A failure here, including one from the transaction, skips the summary log and
                // the handler refresh; the caller still goes on with its edges.
                _logger.LogError($"{nameof(UnresolvedIssuesReviewService)}.{nameof(RestoreLabelsFromJson)}", "Error restoring labels from JSON", ex);
            }
        }

        /// <summary>
        /// Restores an existing node label or recreates it if deleted
        /// </summary>
        private bool RestoreOrRecreateNodeLabel(
            string flagHandleId,
            PointDistanceError pointError,
            EdgeWrapperBase edge,
            LabelManager labelManager,
            Document doc)
        {
            // Returns true only when the handle resolves to an object that opens without being
            // erased; otherwise it draws a new circle label on the invalid adjacent layer,
            // coloured with InvalidAdjacentLayerColor for an underhang and InvalidSplitLayerColor
            // for any other error type, and returns false, as it also does on any exception.
            try
            {
                // Try to get the existing label by handle
                if (ObjectHelpers.TryGetObjectIdFromHandle(flagHandleId, out var labelId, null, null, null))
                {
                    // With no active transaction the existing label cannot be checked, so the code
                    // falls through and draws a new one.
                    var transaction = doc.Database.TransactionManager.TopTransaction;
                    if (transaction != null)
                    {
                        try
                        {
                            // Any error opening the object is swallowed below, so an unreadable
                            // handle leads to recreation instead of an exception.
                            var dbObject = transaction.GetObject(labelId, OpenMode.ForRead);
                            if (dbObject != null && !dbObject.IsErased)
                            {
                                // Label exists, rebind it
                                LabelObjectEventMonitor.RegisterLabel(labelId, edge.ObjectId, ProcessType.Nodes);
                                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(RestoreOrRecreateNodeLabel)}", "Restored existing node label and rebound events", new System.Collections.Generic.Dictionary<string, object>
                                {
                                    { "FlagHandleId", flagHandleId },
                                    { "EdgeId", edge.ObjectId.Handle.ToString() }
                                });
                                return true;
                            }
                        }
                        catch
                        {
                            // Label doesn't exist or can't be accessed
                        }
                    }
                }

                // Label was deleted, recreate it
                labelManager.DrawLabelCircleWithLayer(
                    pointError,
                    LayerManager.InvalidAdjacentLayerName,
                    pointError.ErrorType == NodeErrorType.Underhang
                        ? LayerManager.InvalidAdjacentLayerColor
                        : LayerManager.InvalidSplitLayerColor,
                    out var newLabelId,
                    edge.ObjectId,
                    ProcessType.Nodes);

                // Register and bind the new label
                if (newLabelId.IsValid)
                {
                    // Event registration happens only for a valid new id, so a failed draw leaves
                    // no handler pointing at it.
                    LabelObjectEventMonitor.RegisterLabel(newLabelId, edge.ObjectId, ProcessType.Nodes);
                }

                // Update the flag handle ID in the error object
                var nodesResult = edge.Attributes?.NodesResult?.Value as List<OperationResult>;
                if (nodesResult != null)
                {
                    // The matching result is found by an equal point and a distance within
                    // 0.000001; for example, 2.5 and 2.5000004 differ by 0.0000004 and match, and
                    // only the first match is updated.
                    var nodeResult = nodesResult.FirstOrDefault(r => 
                        r.Value is PointDistanceError pde && 
                        pde.Point.Equals(pointError.Point) &&
                        Math.Abs(pde.Distance - pointError.Distance) < 0.000001);
                    if (nodeResult != null)
                    {
                        // The result now points at the newly drawn label instead of the missing
                        // one.
                        nodeResult.FlagHandleId = newLabelId.Handle.ToString();
                    }
                }

                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(RestoreOrRecreateNodeLabel)}", "Recreated node label and bound events", new System.Collections.Generic.Dictionary<string, object>
                {
                    { "OldFlagHandleId", flagHandleId },
                    { "NewFlagHandleId", newLabelId.Handle.ToString() },
                    { "EdgeId", edge.ObjectId.Handle.ToString() }
                });

                // False tells the caller to count this label as recreated, not restored.
                return false; // Recreated
            }
            catch (Exception ex)
            {
                _logger.LogError($"{nameof(UnresolvedIssuesReviewService)}.{nameof(RestoreOrRecreateNodeLabel)}", "Error restoring/recreating node label", ex, new System.Collections.Generic.Dictionary<string, object>
                {
                    { "FlagHandleId", flagHandleId }
                });
                // Errors also return false, so the caller counts them as recreated.
                return false;
            }
        }

        /// <summary>
        /// Restores an existing overlap label or recreates it if deleted
        /// </summary>
        private bool RestoreOrRecreateOverlapLabel(
            string flagHandleId,
            OverlapSegmentDto overlapError,
            EdgeWrapperBase edge,
            LabelManager labelManager,
            Document doc)
        {
            // Follows the same restore-or-recreate steps as the node version, but a missing label
            // is replaced with a leader label on the invalid overlap layer and registered for
            // overlap processing.
            try
            {
                // Try to get the existing label by handle
                if (ObjectHelpers.TryGetObjectIdFromHandle(flagHandleId, out var labelId, null, null, null))
                {
                    var transaction = doc.Database.TransactionManager.TopTransaction;
                    if (transaction != null)
                    {
                        try
                        {
                            var dbObject = transaction.GetObject(labelId, OpenMode.ForRead);
                            if (dbObject != null && !dbObject.IsErased)
                            {
                                // Label exists, rebind it
                                LabelObjectEventMonitor.RegisterLabel(labelId, edge.ObjectId, ProcessType.Overlaps);
                                // Logging follows registration, so a rebound label is already
                                // monitored when this entry is written.
                                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(RestoreOrRecreateOverlapLabel)}", "Restored existing overlap label and rebound events", new System.Collections.Generic.Dictionary<string, object>
                                {
                                    { "FlagHandleId", flagHandleId },
                                    { "EdgeId", edge.ObjectId.Handle.ToString() }
                                });
                                return true;
                            }
                        }
                        catch
                        {
                            // Label doesn't exist or can't be accessed
                        }
                    }
                }

                // Label was deleted, recreate it
                var overlapStart = overlapError.Start.Point;
                var overlapEnd = overlapError.End.Point;
                // The leader points at the overlap midpoint; for example, a start of (0,0,0) and
                // an end of (10,4,2) give a midpoint of (5,2,1).
                var overlapMidPoint = new Point3dWrapper(
                    (overlapStart.X + overlapEnd.X) / 2,
                    (overlapStart.Y + overlapEnd.Y) / 2,
                    (overlapStart.Z + overlapEnd.Z) / 2);
                // The label text sits 0.3 units up and right of the midpoint at the same
                // elevation, giving (5.3,2.3,1) in that example.
                var overlapLabelPosition = new Point3dWrapper(
                    overlapMidPoint.X + 0.3,
                    overlapMidPoint.Y + 0.3,
                    overlapMidPoint.Z);

                // The new label's id comes back through the out parameter; the code below uses its
                // handle whether or not it is valid.
                labelManager.CreateLeaderLabel(
                    overlapError,
                    overlapMidPoint,
                    overlapLabelPosition,
                    LayerManager.InvalidOverlapLayerName,
                    LayerManager.OverlappingCurvesLayerColor,
                    out var newLabelId,
                    edge.ObjectId,
                    ProcessType.Overlaps);

                // Register and bind the new label
                if (newLabelId.IsValid)
                {
                    LabelObjectEventMonitor.RegisterLabel(newLabelId, edge.ObjectId, ProcessType.Overlaps);
                }

                // Update the flag handle ID in the error object
                overlapError.FlagHandleId = newLabelId.Handle.ToString();

                // Update the matching operation result with the new label ID
                var overlapResult = edge.Attributes?.OverlapResult?.Value as List<OperationResult>;
                if (overlapResult != null)
                {
                    // Overlap results are matched by the pair of current and testing curve
                    // handles, since they have no single point to compare; the first match takes
                    // the new handle alongside the DTO itself.
                    var overlapOp = overlapResult.FirstOrDefault(r =>
                    {
                        if (r.Value is OverlapSegmentDto dto)
                        {
                            return dto.CurrentCurveHandleId == overlapError.CurrentCurveHandleId &&
                                   dto.TestingCurveHandleId == overlapError.TestingCurveHandleId;
                        }
                        return false;
                    });
                    if (overlapOp != null)
                    {
                        overlapOp.FlagHandleId = newLabelId.Handle.ToString();
                    }
                }

                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(RestoreOrRecreateOverlapLabel)}", "Recreated overlap label and bound events", new System.Collections.Generic.Dictionary<string, object>
                {
                    { "OldFlagHandleId", flagHandleId },
                    { "NewFlagHandleId", newLabelId.Handle.ToString() },
                    { "EdgeId", edge.ObjectId.Handle.ToString() }
                });

                // False tells the caller to count this label as recreated.
                return false; // Recreated
            }
            catch (Exception ex)
            {
                _logger.LogError($"{nameof(UnresolvedIssuesReviewService)}.{nameof(RestoreOrRecreateOverlapLabel)}", "Error restoring/recreating overlap label", ex, new System.Collections.Generic.Dictionary<string, object>
                {
                    { "FlagHandleId", flagHandleId }
                });
                return false;
            }
        }

        /// <summary>
        /// Opens the review modal with reconstructed edges
        /// </summary>
        private void OpenReviewModal(
            Dictionary<string, List<GeometryWrapperBase>> blockLotElements,
            Document doc)
        {
            // Create view model with reconstructed edges, but DO NOT set CodeFilesFolder
            // This ensures the review modal doesn't scan for temp files
            var reviewViewModel = new EVMENIX.Civil3D.Common.MVVM.ViewModels.GradingFeatureLinesReviewViewModel(
                blockLotElements,
                EVMENIX.Civil3D.Common.Types.ProcessType.LineWork2D,
                string.Empty); // CodeFilesFolder = null/empty - this is critical

            // Manually build report from reconstructed edges
            // This loads issues from JSON but doesn't scan for temp files
            reviewViewModel.BuildGradingFeatureLinesReport();

            // If CanExecute is false, skip opening the modal
            if (!reviewViewModel.CanExecute)
            {
                // The report built just above decides whether to show anything; when it has
                // nothing to show, no palette is opened and only a debug message is written.
                _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(OpenReviewModal)}", "Modal not launched - CanExecute returned false (no issues found)");
                GradingFeatureLinesLogger.Debug("\nNo issues found to review.\n");
                return;
            }

            // The instance is discarded; it is created just before the static
            // GradingPreparationReview path is read below.
            _ = new ModalManager();

            // The web view hosts the review view model and loads the review page from that path.
            var web2View = new Web2ViewControl(
                reviewViewModel,
                ModalManager.GradingPreparationReview.Path);

            // Get form title for current file (use per-file titles keyed by base filename)
            string fileNameKey = WindowFocusHelper.GetC3DFileName();
            // Titles are kept per drawing file; a missing or empty entry for this file falls back
            // to the shared GradingStateManager.FormTitle.
            string formTitle = GradingStateManager.FormTitlesByFile.TryGetValue(fileNameKey, out var title) && !string.IsNullOrEmpty(title)
                ? title
                : GradingStateManager.FormTitle;

            // Use PaletteSetServices to open modeless palette
            PaletteSetServices.ShowProgressPalette(
                formTitle,
                web2View,
                false, // false = modeless
                100,
                true,
                true
            );

            // Reached only after the palette call returns, so this entry marks a modal that was
            // actually shown.
            _logger.LogOperation($"{nameof(UnresolvedIssuesReviewService)}.{nameof(OpenReviewModal)}", "Successfully opened review modal with unresolved issues");
        }
    }
}
