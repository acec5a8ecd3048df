/*
 * Checks the extension results already stored on each open lot line. For each line it either marks
 * the extension result Valid or flags the failed endpoints in the drawing, and it writes counts to
 * the debug log. Execute runs one pass over edges that are valid and not fully enclosed, inside
 * one transaction, and reports progress and cancellation through the base-class events and the
 * shared _cancel and _canRun fields. An endpoint whose extension is Invalid still passes when an
 * elevation can be found for it, first from the stored elevation result, then from the node, then
 * from the linked feature line. Per-line exceptions are counted and logged, and that line is reset
 * to Valid with two empty extension entries.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handles validation and error reporting for lot line extensions.
    /// </summary>
    public class ExtensionErrorHandler : BaseErrorHandler
    {
        /// <summary>
        /// Gets the process type handled by this class.
        /// </summary>
        public override ProcessType ProcessType => ProcessType.Extensions;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtensionErrorHandler"/> class.
        /// </summary>
        /// <param name="editor">The AutoCAD editor.</param>
        /// <param name="layerManager">The layer manager.</param>
        /// <param name="labelManager">The label manager.</param>
        /// <param name="geometryBase">The geometry collection to process.</param>
        /// <param name="displayFlags">Whether to update flag/label artifacts.</param>
        public ExtensionErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags)
            : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
        }

        /// <summary>
        /// Executes the extension validation workflow.
        /// </summary>
        public override void Execute()
        {
            // Runs the pass synchronously; CanRun is not called here, and the action reads the
            // _canRun field instead.
            AddExtensionsLabelsAction();
        }

        /// <summary>
        /// Determines whether extension validation can run.
        /// </summary>
        /// <returns><c>true</c> when geometry is available; otherwise <c>false</c>.</returns>
        public override bool CanRun()
        {
            // Any non-empty geometry list returns true, even when it holds no edge the pass would
            // visit; the pass then simply covers zero lines.
            return _geometryBase.Any();
        }

        /// <summary>
        /// Adds extension validation labels for lot lines.
        /// </summary>
        private void AddExtensionsLabelsAction()
        {
            string startMessage = _addingMessage;
            // _addingMessage is used as a format string whose first argument is the process name.
            var actionName = string.Format(startMessage, ProcessType.Extensions.ToString());

            // Returning here still raises the end event, even though no start event was raised.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int lineCounter = 0;
            int failedCount = 0;
            int errorCount = 0;
            StringBuilder logBuilder = new StringBuilder();

            // Other geometry types, invalid edges and fully enclosed edges are skipped and keep
            // whatever extension result they already hold.
            var lotLines = _geometryBase.OfType<EdgeWrapperBase>()
                .Where(edge => edge.IsValid && !edge.FullyEnclosed)
                .ToList();

            // The line count passed as the progress total matches the denominator used in the
            // progress messages below.
            OnProcessingStarted(actionName, lotLines.Count, true);

            logBuilder.AppendLine($"\nStarting extension validation for {lotLines.Count} lines");
            GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            logBuilder.Clear();

            // Declared outside the try so the outer catch can log and reset the line that was
            // being handled when an exception escaped the per-line handling.
            EdgeWrapperBase currentProcessingLine = null;

            try
            {
                using TransactionContext tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddExtensionsLabelsAction");
                for (int i = 0; i < lotLines.Count; i++)
                {
                    lineCounter++;
                    string markerMessage = string.Empty;
                    string layerToDraw = string.Empty;
                    Color colorToDraw = new Color();

                    if (lotLines[i] is EdgeWrapperBase lotLine)
                    {
                        currentProcessingLine = lotLine;
                        // Progress is reported on every 15th line and on the last one; with 30
                        // lines it fires at i = 0, 15 and 29, showing 1 of 30 (3%), 16 of 30 (53%)
                        // and 30 of 30 (100%).
                        if (i % 15 == 0 || i == lotLines.Count - 1)
                        {
                            string progressMessage = $"Validating extensions: {i + 1} of {lotLines.Count} complete ({Math.Round((double)(i + 1) / lotLines.Count * 100)}%)";
                            OnProcessingProgressed(progressMessage);
                        }

                        // Cancellation is checked once per line, after the progress message; the
                        // transaction is completed before returning, as on the normal path, and
                        // the finally block raises OnProcessingEnded a second time.
                        if (_cancel)
                        {
                            OnProcessingEnded();
                            tx.Complete();
                            return;
                        }

                        try
                        {
                            // Get the extension results
                            List<Dtos.EdgeExtension> extensionResult = lotLine.Attributes.ExtendResult.Value as List<Dtos.EdgeExtension>;
                            List<Dtos.EdgeElevation> elevationResult = lotLine.Attributes.ElevationResult.Value as List<Dtos.EdgeElevation>;

                            // Access start and end results
                            var startResult = (extensionResult != null && extensionResult.Count >= 2) ? extensionResult[0] : new Dtos.EdgeExtension();
                            // Both ends use the same length check, so a list with a single entry
                            // is ignored entirely rather than used for the start.
                            var endResult = (extensionResult != null && extensionResult.Count >= 2) ? extensionResult[1] : new Dtos.EdgeExtension();

                            // Elevations are read with the same [start, end] fallback; a default
                            // elevation DTO counts only if EndpointHasUsableElevation can resolve
                            // an elevation from the node or the feature line.
                            var startElevation = (elevationResult != null && elevationResult.Count >= 2) ? elevationResult[0] : new Dtos.EdgeElevation();
                            var endElevation = (elevationResult != null && elevationResult.Count >= 2) ? elevationResult[1] : new Dtos.EdgeElevation();
                            // Both endpoint elevations are resolved before the branch because the
                            // Valid test and the failure test below both need them.
                            var startHasResolvedElevation = EndpointHasUsableElevation(lotLine, true, startElevation);
                            var endHasResolvedElevation = EndpointHasUsableElevation(lotLine, false, endElevation);

                            // Check whether either end has an invalid extension result
                            bool startInvalid = startResult.ActionResultType == ActionResultType.Invalid;
                            bool endInvalid = endResult.ActionResultType == ActionResultType.Invalid;
                            // An endpoint fails only when its extension is Invalid and no usable
                            // elevation exists for it; for example, an Invalid start whose node
                            // already has a usable elevation is not flagged.
                            bool startFailed = startInvalid && !startHasResolvedElevation;
                            bool endFailed = endInvalid && !endHasResolvedElevation;

                            // A line-level status of None passes only when no endpoint failed and
                            // at least one endpoint has an elevation, so a line with no Invalid
                            // ends but no elevation at either end is still flagged.
                            if (lotLine.Attributes.ExtendResult.ActionResultType == ActionResultType.None)
                            {
                                if (!startFailed && !endFailed && (startHasResolvedElevation || endHasResolvedElevation))
                                {
                                    lotLine.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                                    lotLine.Attributes.ExtendResult.Error = null;
                                    lotLine.Attributes.ExtendResult.FlagHandleId = null;
                                    lotLine.Attributes.SyncProcessResult(ProcessType.Extensions);
                                    // continue skips the failure handling below; the progress and
                                    // cancel checks have already run for this line.
                                    continue;
                                }

                                failedCount++;
                                markerMessage = $"Failed Extender for: {lotLine.ObjectId.Handle.Value}";
                                layerToDraw = LayerManager.InvalidExtendLayerName;
                                colorToDraw = LayerManager.InvalidExtendLayerColor;

                                // Holds the handle of the first flag drawn; ??= keeps the start
                                // flag's handle when both ends are flagged, so only one handle is
                                // stored per line.
                                string flagHandleId = null;

                                // Create flag for each invalid node
                                if (startFailed)
                                {
                                    // A failed endpoint without an original position gets no flag
                                    // of its own.
                                    if (lotLine.StartNode?.OriginalPosition != null)
                                    {
                                        _labelManager.DrawLabelSquareWithLayer(lotLine.StartNode.OriginalPosition, layerToDraw, colorToDraw, out var flagObjectId, lotLine.ObjectId, ProcessType.Extensions);
                                        flagHandleId ??= flagObjectId.Handle.ToString();
                                    }
                                }

                                if (endFailed)
                                {
                                    if (lotLine.EndNode?.OriginalPosition != null)
                                    {
                                        _labelManager.DrawLabelSquareWithLayer(lotLine.EndNode.OriginalPosition, layerToDraw, colorToDraw, out var flagObjectId, lotLine.ObjectId, ProcessType.Extensions);
                                        flagHandleId ??= flagObjectId.Handle.ToString();
                                    }
                                }

                                // No node flag was drawn, either because no endpoint failed (the
                                // no-elevation case) or because the failed nodes had no positions;
                                // GetFailedNodePoint supplies a point instead, and when it returns
                                // null the stored flag handle stays null.
                                if (flagHandleId == null)
                                {
                                    var failedNodePoint = GetFailedNodePoint(lotLine);
                                    if (failedNodePoint != null)
                                    {
                                        _labelManager.DrawLabelSquareWithLayer(failedNodePoint, layerToDraw, colorToDraw, out var flagObjectId, lotLine.ObjectId, ProcessType.Extensions);
                                        flagHandleId = flagObjectId.Handle.ToString();
                                    }
                                }

                                // Both handles are set before syncing, so the synced Extensions
                                // result carries the flag handle and the edge handle.
                                lotLine.Attributes.ExtendResult.FlagHandleId = flagHandleId;
                                lotLine.Attributes.ExtendResult.HandleId = lotLine.HandleId;
                                lotLine.Attributes.SyncProcessResult(ProcessType.Extensions);

                                // Only every 100th failure is logged by handle (the 100th, the
                                // 200th and so on); the totals written after the loop cover every
                                // failure.
                                if (failedCount % 100 == 0)
                                {
                                    logBuilder.AppendLine($"Invalid extension found: {lotLine.ObjectId.Handle.Value}");
                                    GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                    logBuilder.Clear();
                                }
                            }
                            else if (extensionResult != null && extensionResult.Count >= 2)
                            {
                                // Reached when the line already has a non-None status and two
                                // extension entries; a non-None line with a missing or short list
                                // matches neither branch and keeps its result as it was.
                                if (startFailed || endFailed)
                                {
                                    failedCount++;
                                    markerMessage = $"Failed Extender for: {lotLine.ObjectId.Handle.Value}";
                                    layerToDraw = LayerManager.InvalidExtendLayerName;
                                    colorToDraw = LayerManager.InvalidExtendLayerColor;

                                    string flagHandleId = null;

                                    // Create flag for each invalid node
                                    if (startFailed)
                                    {
                                        if (lotLine.StartNode?.OriginalPosition != null)
                                        {
                                            _labelManager.DrawLabelSquareWithLayer(lotLine.StartNode.OriginalPosition, layerToDraw, colorToDraw, out var flagObjectId, lotLine.ObjectId, ProcessType.Extensions);
                                            flagHandleId ??= flagObjectId.Handle.ToString();
                                        }
                                    }

                                    if (endFailed)
                                    {
                                        if (lotLine.EndNode?.OriginalPosition != null)
                                        {
                                            _labelManager.DrawLabelSquareWithLayer(lotLine.EndNode.OriginalPosition, layerToDraw, colorToDraw, out var flagObjectId, lotLine.ObjectId, ProcessType.Extensions);
                                            flagHandleId ??= flagObjectId.Handle.ToString();
                                        }
                                    }

                                    // Without a node flag, this branch highlights the whole edge
                                    // rather than calling GetFailedNodePoint, and stores the
                                    // handle that HandleHighlightEdgeError returns.
                                    if (flagHandleId == null)
                                    {
                                        HandleHighlightEdgeError(lotLine.ObjectId, layerToDraw, colorToDraw, markerMessage, out var handleId, ProcessType.Extensions);
                                        flagHandleId = handleId;
                                    }

                                    lotLine.Attributes.ExtendResult.FlagHandleId = flagHandleId;
                                    lotLine.Attributes.ExtendResult.HandleId = lotLine.HandleId;
                                    lotLine.Attributes.ExtendResult.ActionResultType = ActionResultType.Invalid;
                                    lotLine.Attributes.SyncProcessResult(ProcessType.Extensions);

                                    if (failedCount % 100 == 0)
                                    {
                                        logBuilder.AppendLine($"Invalid extension found: {lotLine.ObjectId.Handle.Value}");
                                        GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                        logBuilder.Clear();
                                    }
                                }
                                else
                                {
                                    // Both ends passed, so any earlier Invalid status, error text
                                    // and flag handle stored on the result are cleared.
                                    lotLine.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                                    lotLine.Attributes.ExtendResult.Error = null;
                                    lotLine.Attributes.ExtendResult.FlagHandleId = null;
                                    lotLine.Attributes.SyncProcessResult(ProcessType.Extensions);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one line is counted and logged, and the loop then moves
                            // on to the next line.
                            errorCount++;
                            logBuilder.AppendLine($"Error processing extension for line {lotLine.ObjectId.Handle.Value}: {ex.Message}");

                            // Reset extension result to valid to allow processing to continue
                            lotLine.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                            // Two default entries replace the value so later readers find a
                            // [start, end] list of the expected length.
                            lotLine.Attributes.ExtendResult.Value = new List<Dtos.EdgeExtension>
                            {
                                new Dtos.EdgeExtension(),
                                new Dtos.EdgeExtension()
                            };

                            // Error messages accumulate and are flushed every 50 errors; any
                            // remainder is flushed after the loop.
                            if (errorCount % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }
                        }
                    }
                }

                // Final log message
                if (logBuilder.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                    logBuilder.Clear();
                }

                // lineCounter counts every visited line, including those that passed, failedCount
                // counts flagged lines only, and errorCount counts lines whose checks threw.
                logBuilder.AppendLine($"\nExtension validation complete: {lineCounter} lines processed");
                logBuilder.AppendLine($"Found {failedCount} invalid extensions");
                logBuilder.AppendLine($"Encountered {errorCount} errors during processing\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());

                tx.Complete();
            }
            catch (Exception ex)
            {
                // Reached for exceptions outside the per-line try, such as opening the
                // transaction; the handle prints empty when no line had been reached yet.
                logBuilder.AppendLine($"\nFailed checking for extension errors: {ex.Message} - {currentProcessingLine?.ObjectId.Handle}\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());

                // Reset extension result to valid to allow processing to continue
                if (currentProcessingLine != null)
                {
                    currentProcessingLine.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                    currentProcessingLine.Attributes.ExtendResult.Value = new List<Dtos.EdgeExtension>
                    {
                        new Dtos.EdgeExtension(),
                        new Dtos.EdgeExtension()
                    };
                }
                OnProcessingEnded();
            }
            finally
            {
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// Every elevation test in this class goes through this wrapper, so
        /// ElevationResolutionPolicy alone decides what counts as resolved.
        /// </summary>
        private static bool HasUsableElevation(double elevation)
        {
            return ElevationResolutionPolicy.HasResolvedElevation(elevation);
        }

        /// <summary>
        /// A Valid elevation DTO with a usable Distance wins; otherwise the elevation is looked up
        /// from the node or the feature line, so a Valid DTO with an unusable Distance still falls
        /// through to that lookup.
        /// </summary>
        private static bool EndpointHasUsableElevation(EdgeWrapperBase lotLine, bool isStart, Dtos.EdgeElevation edgeElevation)
        {
            if (edgeElevation?.ActionResultType == ActionResultType.Valid && HasUsableElevation(edgeElevation.Distance))
            {
                return true;
            }

            return TryResolveEndpointElevationZ(lotLine, isStart, out double resolvedElevation)
                && HasUsableElevation(resolvedElevation);
        }

        /// <summary>
        /// Tries the node's Elevation, then the Z of its original position, then the linked feature
        /// line's start or end Z. It returns false when none is usable, when there is no feature
        /// line id or top transaction, or when the read throws an AutoCAD runtime exception;
        /// elevationZ may then hold 0 or an unusable feature-line Z, so callers must go by the
        /// return value.
        /// </summary>
        private static bool TryResolveEndpointElevationZ(EdgeWrapperBase lotLine, bool isStart, out double elevationZ)
        {
            elevationZ = 0d;

            var node = isStart ? lotLine.StartNode : lotLine.EndNode;
            if (node != null)
            {
                if (HasUsableElevation(node.Elevation))
                {
                    elevationZ = node.Elevation;
                    return true;
                }

                if (node.OriginalPosition != null && HasUsableElevation(node.OriginalPosition.Z))
                {
                    elevationZ = node.OriginalPosition.Z;
                    return true;
                }
            }

            if (!lotLine.FeatureLineObjectId.HasValue)
            {
                return false;
            }

            // No transaction is opened here; the read goes through whichever transaction is
            // currently on top and gives up when there is none.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction is null)
            {
                return false;
            }

            try
            {
                var featureLine = FeatureLineUtils.GetFeatureLineForRead(transaction, lotLine.FeatureLineObjectId.Value);
                if (featureLine is null)
                {
                    return false;
                }

                elevationZ = isStart ? featureLine.StartPoint.Z : featureLine.EndPoint.Z;
                return HasUsableElevation(elevationZ);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }
    }
}
