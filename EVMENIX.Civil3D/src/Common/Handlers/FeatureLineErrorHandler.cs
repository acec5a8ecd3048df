/*
 * Flags open lot lines whose feature-line result status is still None and logs counts. The flag is
 * a leader label at the curve's midpoint, or a highlight of the whole edge when no point can be
 * found. Execute makes one pass over edges that are valid and not fully enclosed, inside one
 * transaction, and reports progress and honors the shared _cancel field through the base-class
 * events. Lines with any other status are left untouched. HandleException is a separate static
 * entry point that records a creation exception on an edge by logging it and marking that edge's
 * result Invalid with the message.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Dtos;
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
    /// Handles validation and error reporting for feature-line creation.
    /// </summary>
    public class FeatureLineErrorHandler : BaseErrorHandler
    {
        /// <summary>
        /// Gets the process type handled by this class.
        /// </summary>
        public override ProcessType ProcessType => ProcessType.FeatureLines;

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureLineErrorHandler"/> class.
        /// </summary>
        /// <param name="editor">The AutoCAD editor.</param>
        /// <param name="layerManager">The layer manager.</param>
        /// <param name="labelManager">The label manager.</param>
        /// <param name="geometryBase">The geometry collection to process.</param>
        /// <param name="displayFlags">Whether to update flag/label artifacts.</param>
        public FeatureLineErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags)
            : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
        }

        /// <summary>
        /// Executes the feature line validation workflow.
        /// </summary>
        public override void Execute()
        {
            AddFeatureLineLabelsAction();
        }

        /// <summary>
        /// Determines whether feature line validation can run.
        /// </summary>
        /// <returns><c>true</c> when geometry is available; otherwise <c>false</c>.</returns>
        public override bool CanRun()
        {
            // Returns true for any non-empty geometry list, even when it holds no edge the pass
            // would visit.
            return _geometryBase.Any();
        }

        /// <summary>
        /// Adds feature-line validation labels for lot lines.
        /// </summary>
        private void AddFeatureLineLabelsAction()
        {
            string startMessage = _addingMessage;
            // _addingMessage is used as a format string whose first argument is the process name.
            var actionName = string.Format(startMessage, ProcessType.FeatureLines.ToString());

            // Returning early still raises the end event, without any start event.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int lineCounter = 0;
            int failedCount = 0;
            int errorCount = 0;
            StringBuilder logBuilder = new StringBuilder();

            // Uses the same filter as the extension check: other geometry, invalid edges and fully
            // enclosed edges are skipped.
            var lotLines = _geometryBase.OfType<EdgeWrapperBase>()
                .Where(edge => edge.IsValid && !edge.FullyEnclosed)
                .ToList();

            OnProcessingStarted(actionName, lotLines.Count, true);

            logBuilder.AppendLine($"\nStarting feature line validation for {lotLines.Count} lines");
            GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            logBuilder.Clear();

            EdgeWrapperBase currentProcessingLine = null;
            try
            {
                using TransactionContext tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddFeatureLineLabelsAction");

                for (int i = 0; i < lotLines.Count; i++)
                {
                    lineCounter++;
                    string markerMessage = string.Empty;
                    string layerToDraw = string.Empty;
                    Color colorToDraw = new Color();

                    if (lotLines[i] is EdgeWrapperBase lotLine)
                    {
                        currentProcessingLine = lotLine;

                        // Progress is reported on every 15th line plus the last one; for 20 lines
                        // it fires at i = 0, 15 and 19, showing 5%, 80% and 100%.
                        if (i % 15 == 0 || i == lotLines.Count - 1)
                        {
                            string progressMessage = $"Validating feature lines: {i + 1} of {lotLines.Count} complete ({Math.Round((double)(i + 1) / lotLines.Count * 100)}%)";
                            OnProcessingProgressed(progressMessage);
                        }

                        // Checked once per line, after progress; the transaction is completed
                        // before returning, and the finally block raises OnProcessingEnded again.
                        if (_cancel)
                        {
                            OnProcessingEnded();
                            tx.Complete();
                            return;
                        }

                        try
                        {
                            // Only a None status counts as a failed feature line; this branch adds
                            // a flag and handles but does not change the status itself.
                            if (lotLine.Attributes.FeatureLineResult.ActionResultType == ActionResultType.None)
                            {
                                failedCount++;

                                // The marker text is used only if the edge-highlight path below
                                // runs.
                                markerMessage = $"Failed Feature line for: {lotLine.ObjectId.Handle.Value}";
                                layerToDraw = LayerManager.InvalidFeatureLineLayerName;
                                colorToDraw = LayerManager.InvalidFeatureLineLayerColor;

                                // Stays null when there is no top transaction or the object is not
                                // a Curve; those cases reach the edge highlight below, not the
                                // endpoint average.
                                Point3dWrapper curveMidLocation = null;

                                try
                                {
                                    using TransactionContext innerTx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddFeatureLineLabelsAction");
                                    var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

                                    if (transaction is not null)
                                    {
                                        var curve = transaction.GetObject(lotLine.ObjectId, OpenMode.ForRead) as Curve;
                                        if (curve is not null)
                                        {
                                            var point3d = MidPoint.GetMidpointByLength(curve);
                                            curveMidLocation = new Point3dWrapper(point3d.X, point3d.Y, point3d.Z);
                                        }
                                    }

                                    // The inner context is completed only when the midpoint read
                                    // did not throw.
                                    innerTx.Complete();
                                }
                                catch
                                {
                                    // Any exception from the midpoint read falls back to the
                                    // average of the two original endpoint positions, e.g. (0,0,0)
                                    // and (10,4,2) give (5,2,1); if either position is missing,
                                    // the location stays null.
                                    if (lotLine?.StartNode?.OriginalPosition != null && lotLine?.EndNode?.OriginalPosition != null)
                                    {
                                        var startPt = lotLine.StartNode.OriginalPosition;
                                        var endPt = lotLine.EndNode.OriginalPosition;
                                        curveMidLocation = new Point3dWrapper(
                                            (startPt.X + endPt.X) / 2,
                                            (startPt.Y + endPt.Y) / 2,
                                            (startPt.Z + endPt.Z) / 2
                                        );
                                    }
                                }

                                if (curveMidLocation is not null)
                                {
                                    var operation = new OperationResult(ProcessType.FeatureLines)
                                    {
                                        ActionResultType = ActionResultType.Invalid,
                                        HandleId = lotLine.HandleId,
                                        Value = "Failed to create feature line"
                                    };

                                    // The leader runs from the midpoint to a point offset by 0.3
                                    // in both X and Y at the same Z.
                                    _labelManager.CreateLeaderLabel(
                                        operation,
                                        curveMidLocation,
                                        new Point3dWrapper(curveMidLocation.X + 0.3, curveMidLocation.Y + 0.3, curveMidLocation.Z),
                                        layerToDraw,
                                        colorToDraw,
                                        out var objectId,
                                        lotLine.ObjectId,
                                        ProcessType.FeatureLines
                                    );

                                    // The stored flag handle is the leader label's handle, not the
                                    // curve's.
                                    operation.FlagHandleId = objectId.Handle.ToString();
                                    lotLine.Attributes.FeatureLineResult.FlagHandleId = objectId.Handle.ToString();
                                }
                                else
                                {
                                    // With no point available, the whole edge is highlighted and
                                    // the returned handle becomes the flag handle.
                                    HandleHighlightEdgeError(lotLine.ObjectId, layerToDraw, colorToDraw, markerMessage, out var handleId, ProcessType.FeatureLines);
                                    lotLine.Attributes.FeatureLineResult.FlagHandleId = handleId;
                                }

                                lotLine.Attributes.FeatureLineResult.HandleId = lotLine.HandleId;

                                // Only every 100th failure is logged by handle; the final totals
                                // count all of them.
                                if (failedCount % 100 == 0)
                                {
                                    logBuilder.AppendLine($"Invalid feature line found: {lotLine.ObjectId.Handle.Value}");
                                    GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                    logBuilder.Clear();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // This catch only counts and logs; unlike the extension check, it
                            // leaves the edge's result as it was.
                            errorCount++;
                            logBuilder.AppendLine($"Error processing feature line {lotLine.ObjectId.Handle.Value}: {ex.Message}");

                            if (errorCount % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }
                        }
                    }
                }

                if (logBuilder.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                    logBuilder.Clear();
                }

                // lineCounter counts every visited line, while failedCount counts only lines whose
                // status was None.
                logBuilder.AppendLine($"\nFeature line validation complete: {lineCounter} lines processed");
                logBuilder.AppendLine($"Found {failedCount} invalid feature lines");
                logBuilder.AppendLine($"Encountered {errorCount} errors during processing\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());

                tx.Complete();
            }
            catch (Exception ex)
            {
                // Exceptions outside the per-line try land here; the handle prints empty if no
                // line had been reached, and OnProcessingEnded runs here and again in the finally
                // block.
                logBuilder.AppendLine($"\nFailed checking for errors: {ex.Message} - {currentProcessingLine?.ObjectId.Handle}\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                OnProcessingEnded();
            }
            finally
            {
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// Handles feature-line creation exceptions and updates edge state.
        /// </summary>
        /// <param name="ex">The exception to handle.</param>
        /// <param name="editor">The AutoCAD editor.</param>
        /// <param name="lotLine">The lot line being processed.</param>
        public static void HandleException(Exception ex, Editor editor, EdgeWrapperBase lotLine)
        {
            // Matching is by exact message text: eNotNewlyCreated and the duplicate-name message
            // are not logged, the non-planar message gets a hint naming the curve's handle, and
            // every other message is logged as a generic creation error.
            if (ex.Message != "eNotNewlyCreated" && ex.Message != "The feature line name is duplicated." &&
                ex.Message != "The entity isn't planar to the World Coordinate System and can't be converted.")
            {
                GradingFeatureLinesLogger.Debug("\nError creating Feature Line: " + ex.Message + "\n");
            }
            else if (ex.Message == "The entity isn't planar to the World Coordinate System and can't be converted.")
            {
                GradingFeatureLinesLogger.Debug($"\nTry flattening manually the curve or draw manually the feature line of curve: {lotLine.ObjectId.Handle} - {ex.Message}\n");
            }

            // Whatever the message, the result is marked Invalid and the message is stored as its
            // error; the value keeps the feature line name a later run resumes.
            lotLine.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
            lotLine.Attributes.FeatureLineResult.Error = ex.Message;
        }
    }
}
