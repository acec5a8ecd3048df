/*
 * Flags failed line splits in the active drawing. Only edge wrappers that are valid and not fully
 * enclosed are considered. For each one whose split result is Invalid, a leader label is placed at
 * a midpoint of the edge's curve, or at the midpoint of its start and end node positions if
 * reading the curve throws. If neither point can be found, the edge is highlighted instead. The
 * handle of the created flag is recorded on the edge's split result. All work runs in one
 * transaction, with cancellation checked per item, progress reported every 15 items, and log lines
 * batched.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EVMENIX.Civil3D.Common.Handlers
{

    public class SplitErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.Splits;

        public SplitErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags) : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
        }

        public override void Execute()
        {
            AddSplitLabelsAction();
        }

        /// <summary>
        /// Checks the unfiltered list, so this can be true even when the filter in
        /// AddSplitLabelsAction leaves no edges to process.
        /// </summary>
        public override bool CanRun()
        {
            return _geometryBase.Any();
        }

        private void AddSplitLabelsAction()
        {
            string message = string.Format(_addingMessage, ProcessType.Splits.ToString());

            // Returns before any transaction exists, still raising the ended notification.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int totalGeometry = 0;
            int processedGeometry = 0;
            int errorCount = 0;

            StringBuilder logMessage = new StringBuilder();

            // The filtered count is the total used for the progress bar and for the percentage
            // shown in progress messages.
            var edgeGeometries = _geometryBase.OfType<EdgeWrapperBase>().Where(edge => edge.IsValid && !edge.FullyEnclosed).ToList();

            OnProcessingStarted(message, edgeGeometries.Count, true);

            logMessage.AppendLine($"\nStarting splits validation for {edgeGeometries.Count} lines");
            GradingFeatureLinesLogger.Debug(logMessage.ToString());
            logMessage.Clear();

            // Holds the edge being processed so the outer catch can log its handle.
            EdgeWrapperBase? currentEdgeWrapperBase = null;

            // The transaction is declared inside the try, so it is disposed before the catch or
            // finally blocks run.
            try
            {
                using TransactionContext transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(AddSplitLabelsAction));

                for (int i = 0; i < edgeGeometries.Count; i++)
                {
                    // Counts every filtered edge reached, whether valid or invalid.
                    totalGeometry++;

                    // Label text, layer and colour are reset for each edge and only filled in for
                    // invalid splits.
                    string? flagLabel = string.Empty;
                    string labelLayer = string.Empty;
                    Color labelColor = new Color();

                    // Process a single item:
                    if (edgeGeometries[i] is EdgeWrapperBase edgeWrapperBase)
                    {
                        // Cancellation completes the transaction before returning, as the normal
                        // path does.
                        if (_cancel)
                        {
                            OnProcessingEnded();
                            transactionContext.Complete();
                            return;
                        }

                        currentEdgeWrapperBase = edgeWrapperBase;
                        // i is zero-based; with 40 edges reports come at i = 0, 15, 30 and 39,
                        // showing 1, 16, 31 and 40 of 40. The first shows 2% because Math.Round
                        // rounds 2.5 to the even number.
                        if (i % 15 == 0 || i == edgeGeometries.Count - 1)
                        {
                            string progress = $"Validating splits: {i + 1} of {edgeGeometries.Count} complete ({Math.Round(((double)(i + 1) / edgeGeometries.Count) * 100)}%)";
                            OnProcessingProgressed(progress);
                        }

                        try
                        {
                            // Attributes is not null-checked here; an exception from this block is
                            // caught by the handler below.
                            if (edgeWrapperBase.Attributes.SplitResult.ActionResultType == ActionResultType.Invalid)
                            {
                                errorCount++;
                                flagLabel = $"Failed Splits for: {edgeWrapperBase.ObjectId.Handle.Value}";
                                labelLayer = LayerManager.InvalidSplitLayerName;
                                labelColor = LayerManager.InvalidSplitLayerColor;

                                Point3dWrapper? flagPoint = null;
                                try
                                {
                                    // The top transaction is the one opened by this method above.
                                    Transaction? tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                                    if (tr != null)
                                    {
                                        Curve? curve = tr.GetObject(edgeWrapperBase.ObjectId, OpenMode.ForRead) as Curve;
                                        if (curve != null)
                                        {
                                            // Uses the point MidPoint.GetMidpointByLength returns
                                            // for the curve; if the transaction or curve is null,
                                            // no point is set and the highlight branch runs.
                                            var middlePoint = MidPoint.GetMidpointByLength(curve);
                                            flagPoint = new Point3dWrapper(middlePoint.X, middlePoint.Y, middlePoint.Z);
                                        }
                                    }
                                }
                                catch
                                {
                                    // Fallback only when reading the curve throws: for start
                                    // (0,0,0) and end (10,4,2) the flag point is (5,2,1).
                                    if (edgeWrapperBase?.StartNode?.OriginalPosition != null && edgeWrapperBase?.EndNode?.OriginalPosition != null)
                                    {
                                        var start = edgeWrapperBase.StartNode.OriginalPosition;
                                        var end = edgeWrapperBase.EndNode.OriginalPosition;
                                        flagPoint = new Point3dWrapper(
                                            (start.X + end.X) / 2.0,
                                            (start.Y + end.Y) / 2.0,
                                            (start.Z + end.Z) / 2.0);
                                    }
                                }

                                if (flagPoint != null)
                                {
                                    // Result object describing the failure, passed to the label
                                    // manager to build the leader label.
                                    var invalidSplitDto = new OperationResult(ProcessType.Splits)
                                    {
                                        ActionResultType = ActionResultType.Invalid,
                                        HandleId = edgeWrapperBase.HandleId,
                                        Value = "Failed to split line"
                                    };

                                    // The leader runs from the flag point to a point offset by 0.3
                                    // in X and Y at the same Z.
                                    _labelManager.CreateLeaderLabel(
                                        invalidSplitDto,
                                        flagPoint,
                                        new Point3dWrapper(flagPoint.X + .3, flagPoint.Y + .3, flagPoint.Z),
                                        labelLayer,
                                        labelColor,
                                        out ObjectId labelObjectId,
                                        edgeWrapperBase.ObjectId,
                                        ProcessType.Splits);

                                    // The new label's handle is stored both on the result object
                                    // and on the edge's split result.
                                    invalidSplitDto.FlagHandleId = labelObjectId.Handle.ToString();
                                    edgeWrapperBase.Attributes.SplitResult.FlagHandleId = labelObjectId.Handle.ToString();
                                }
                                else
                                {
                                    // Used when no flag point could be found; the base class
                                    // highlights the edge and returns the flag's handle.
                                    HandleHighlightEdgeError(
                                        edgeWrapperBase.ObjectId,
                                        labelLayer,
                                        labelColor,
                                        flagLabel,
                                        out string flagHandleId,
                                        ProcessType.Splits);

                                    edgeWrapperBase.Attributes.SplitResult.FlagHandleId = flagHandleId;
                                }

                                edgeWrapperBase.Attributes.SplitResult.HandleId = edgeWrapperBase.HandleId;

                                // Logs only on the 100th, 200th and later invalid splits, to keep
                                // the log short.
                                if (errorCount % 100 == 0)
                                {
                                    logMessage.AppendLine($"Invalid split found: {edgeWrapperBase.ObjectId.Handle.Value}");
                                    GradingFeatureLinesLogger.Debug(logMessage.ToString());
                                    logMessage.Clear();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // This counter counts exceptions, not successfully processed edges;
                            // the buffered messages are flushed every 50 exceptions.
                            processedGeometry++;
                            logMessage.AppendLine($"Error processing split for line {edgeWrapperBase.ObjectId.Handle.Value}: {ex.Message}");
                            if (processedGeometry % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logMessage.ToString());
                                logMessage.Clear();
                            }
                        }
                    }
                }

                // Flushes any messages left over from the batching above.
                if (logMessage.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(logMessage.ToString());
                    logMessage.Clear();
                }

                logMessage.AppendLine($"\nSplit validation complete: {totalGeometry} lines processed");
                logMessage.AppendLine($"Found {errorCount} invalid splits");
                logMessage.AppendLine($"Encountered {processedGeometry} errors during processing\n");
                GradingFeatureLinesLogger.Debug(logMessage.ToString());

                // Reached only when the loop ends without cancellation.
                transactionContext.Complete();
            }
            catch (Exception ex)
            {
                // Unlike the site handler, the exception is logged and not rethrown, and the
                // transaction is not completed.
                logMessage.AppendLine($"\nFailed checking for split errors: {ex.Message} - {currentEdgeWrapperBase?.ObjectId.Handle}\n");
                GradingFeatureLinesLogger.Debug(logMessage.ToString());

                OnProcessingEnded();
                return;
            }
            finally
            {
                OnProcessingEnded();
            }
        }
    }
}
