/*
 * Checks that the open ends of edges have an elevation and flags the ends that lack one. Only
 * valid edges that are not fully enclosed are checked. An endpoint is checked when it is naked, is
 * not self-enclosed, does not overlap and does not match a duplicate in the shared fully-enclosed
 * endpoint index. Before the check, any missing endpoint value is filled from the node, then from
 * its original position, then from the feature line read through the database's top transaction.
 * Edges that still lack an elevation become Invalid, and a square flag is drawn at each bad end,
 * or the edge is highlighted when no end position can be found. All of this runs in one
 * transaction, with progress, cancellation and logging going through base-class events and the
 * grading logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Types;
using Utils.FeatureLine;
using Exception = System.Exception;
using Point3dWrapper = EVMENIX.Civil3D.Common.Wrappers.Point3dWrapper;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Uses the editor, managers, geometry list, display flag and the _canRun, _cancel and message
    /// state it inherits from BaseErrorHandler.
    /// </summary>
    public class ElevationErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.Elevations;

        public ElevationErrorHandler(Editor editor, 
            Managers.LayerManager layerManager, 
            Managers.LabelManager labelManager,
            List<Wrappers.GeometryWrapperBase> geometryBase,
            Boolean displayFlags) : base(editor, 
                layerManager,
                labelManager,
                geometryBase,
                displayFlags)
        { }
        public override void Execute()
        {
            AddElevationLabelsAction();
        }

        /// <summary>
        /// Checks only that the geometry list has items, of any type. Edges dropped later by the
        /// validity and enclosure filter still count, so a run can start and then find zero lines.
        /// </summary>
        public override bool CanRun()
        {
            return _geometryBase.Any();
        }

        #region Elevation Actions
        /// <summary>
        /// Writes a two-entry start/end elevation result onto each checked edge and draws flags for
        /// failures. Every exit path raises the processing-ended event so listeners are not left
        /// waiting.
        /// </summary>
        private void AddElevationLabelsAction()
        {
            string addingMessage = _addingMessage;
            // The shared adding-message template is filled with the process type name for the
            // started event.
            var message = string.Format(addingMessage, ProcessType.Elevations.ToString());

            // If the handler cannot run or was cancelled before starting, it still reports that
            // processing ended.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int processCount = 0;
            int invalidCount = 0;
            int errorCount = 0;
            var logMessageBuilder = new StringBuilder();

            // Edges that are invalid or fully enclosed are never touched, so their elevation
            // results keep whatever value they already had.
            var filteredLineNotFullyEnclosed = _geometryBase.OfType<EdgeWrapperBase>()
                .Where(edge => edge.IsValid && !edge.FullyEnclosed)
                .ToList();

            // The shared duplicate-endpoint index is read once and reused for every edge in the
            // loop.
            var duplicateEndpoints = FullyEnclosedEndpointIndex.Current;

            OnProcessingStarted(message, filteredLineNotFullyEnclosed.Count, true);

            logMessageBuilder.AppendLine($"\nStarting elevation validation for {filteredLineNotFullyEnclosed.Count} lines");
            Loggers.GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
            logMessageBuilder.Clear();

            // Track the last processed line for error reporting
            EdgeWrapperBase lastProcessedLine = null;

            try
            {
                // The helpers read feature lines through the database's top transaction, so a
                // transaction must stay open for the whole loop. This one is completed only after
                // the summary log, or on cancellation.
                using var transactionContext = Managers.TransactionContext.StartTransaction(Managers.DocumentManager.ActiveDocument, "AddElevationLabelsAction");

                for (var i = 0; i < filteredLineNotFullyEnclosed.Count; i++)
                {
                    processCount++;
                    var lotLine = filteredLineNotFullyEnclosed[i] as EdgeWrapperBase;

                    string errorMessage = string.Empty;
                    string layerName = string.Empty;
                    var labelColor = new Autodesk.AutoCAD.Colors.Color();

                    if (lotLine == null)
                        continue;

                    // Store current line for exception handling
                    lastProcessedLine = lotLine;

                    // Report progress at regular intervals
                    if (i % 15 == 0 || i == filteredLineNotFullyEnclosed.Count - 1)
                    {
                        // Progress is reported at indexes 0, 15, 30 and so on, and at the last
                        // index. For example, with 40 lines at i = 0, Math.Round(1 / 40 * 100) =
                        // Math.Round(2.5) = 2 under the default banker's rounding, and the last
                        // report reads 40 of 40 (100%).
                        var progressPercentage = Math.Round((double)(i + 1) / filteredLineNotFullyEnclosed.Count * 100);
                        var progressMessage =
                            $"Validating elevations: {i + 1} of {filteredLineNotFullyEnclosed.Count} complete ({progressPercentage}%)";

                        // Update progress UI
                        OnProcessingProgressed(progressMessage);
                    }

                    // Cancellation commits the results already written to earlier edges rather
                    // than discarding them, then returns.
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        transactionContext.Complete();
                        return;
                    }

                    try
                    {
                        // The stored value may be missing, of another type, or shorter than two
                        // entries. In any of those cases both ends start as empty default entries.
                        var elevationList = lotLine.Attributes.ElevationResult.Value as List<Dtos.EdgeElevation>;

                        var startEdge = elevationList != null && elevationList.Count >= 2 ? elevationList[0] : new Dtos.EdgeElevation();
                        var endEdge = elevationList != null && elevationList.Count >= 2 ? elevationList[1] : new Dtos.EdgeElevation();

                        if (elevationList == null || elevationList.Count < 2)
                        {
                            // The list is rebuilt to exactly two entries so the sync step can
                            // write to index 0 and index 1.
                            elevationList = new List<Dtos.EdgeElevation> { startEdge, endEdge };
                        }

                        // A node that is missed but not overlapping counts as closed by the edge
                        // itself and is never treated as naked.
                        var startNodeSelfEnclosed = lotLine.StartNode.IsMissed && !lotLine.StartNode.IsOverlapping;
                        var endNodeSelfEnclosed = lotLine.EndNode.IsMissed && !lotLine.EndNode.IsOverlapping;

                        // Only a naked end that is neither self-enclosed, overlapping nor matched
                        // as a duplicate endpoint needs its own elevation.
                        var startNodeIsNaked = lotLine.StartNode.IsNaked && !startNodeSelfEnclosed
                                                                       && !lotLine.StartNode.IsOverlapping
                                                                       && !duplicateEndpoints.MeetsDuplicate(lotLine.StartNode);
                        var endNodeIsNaked = lotLine.EndNode.IsNaked && !endNodeSelfEnclosed
                                                                     && !lotLine.EndNode.IsOverlapping
                                                                     && !duplicateEndpoints.MeetsDuplicate(lotLine.EndNode);

                        // Syncing must come before the check below. Through ref it replaces both
                        // the local startEdge/endEdge and the list slot with a resolved entry, so
                        // the check sees the filled-in value.
                        SyncEdgeElevationFromResolvedSources(lotLine, true, startNodeIsNaked, ref startEdge, elevationList, 0);
                        SyncEdgeElevationFromResolvedSources(lotLine, false, endNodeIsNaked, ref endEdge, elevationList, 1);
                        lotLine.Attributes.ElevationResult.Value = elevationList;

                        // Because each missing flag already includes the naked test, a non-naked
                        // end can never produce an elevation error.
                        var missingStartElevation =
                            startNodeIsNaked && !EndpointHasElevation(lotLine, true, startEdge);
                        var missingEndElevation =
                            endNodeIsNaked && !EndpointHasElevation(lotLine, false, endEdge);

                        var starthasElevationError = startNodeIsNaked && missingStartElevation;
                        var endhasElevationError = endNodeIsNaked && missingEndElevation;

                        // With no error at either end, the synced list stays as the result, which
                        // may include elevations filled in just above.
                        if (!starthasElevationError && !endhasElevationError)
                        {
                            lotLine.Attributes.ElevationResult.Value = elevationList;
                            lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                            continue;
                        }

                        invalidCount++;
                        // The message uses the handle's numeric Value, while the handle IDs stored
                        // below use Handle.ToString().
                        errorMessage = $"Failed Elevation for: {lotLine.ObjectId.Handle.Value}";
                        layerName = Managers.LayerManager.InvalidElevationLayerName;
                        labelColor = Managers.LayerManager.InvalidElevationLayerColor;

                        var feaLineHandleId = lotLine.ObjectId.Handle.ToString();

                        // A failing end gets the feature line's handle, an Invalid state and an
                        // error text. A passing end keeps its own fields, and falls back to the
                        // line handle only if it has none.
                        var startElevationObject = new Dtos.EdgeElevation
                        {
                            Name = startEdge.Name ?? "Start",
                            Distance = startEdge.Distance,
                            HandleId = starthasElevationError ? feaLineHandleId : startEdge.HandleId ?? feaLineHandleId,
                            ActionResultType = starthasElevationError ? ActionResultType.Invalid : startEdge.ActionResultType,
                            Error = starthasElevationError
                                ? DescribeMissingElevation(lotLine, startEdge, true)
                                : startEdge.Error
                        };

                        var endElevationObject = new Dtos.EdgeElevation
                        {
                            Name = endEdge.Name ?? "End",
                            Distance = endEdge.Distance,
                            HandleId = endhasElevationError ? feaLineHandleId : endEdge.HandleId ?? feaLineHandleId,
                            ActionResultType = endhasElevationError ? ActionResultType.Invalid : endEdge.ActionResultType,
                            Error = endhasElevationError
                                ? DescribeMissingElevation(lotLine, endEdge, false)
                                : endEdge.Error
                        };

                        // Invalid edges get a fresh pair of entries in place of the synced list.
                        // Any elevation resolved for a passing end is kept only through its copied
                        // Distance.
                        var nodeElevationList = new List<Dtos.EdgeElevation> { startElevationObject, endElevationObject };
                        lotLine.Attributes.ElevationResult.Value = nodeElevationList;

                        lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                        // Holds the first flag drawn, so the start end's flag wins when both ends
                        // fail.
                        string? flagHandleId = null;

                        if (starthasElevationError)
                        {
                            // A failing end with no resolvable position gets no square. If neither
                            // end gets one, the edge is highlighted instead.
                            var labelPosition = ResolveNakedEndpointPosition(lotLine, true);
                            if (labelPosition != null)
                            {
                                _labelManager.DrawLabelSquareWithLayer(
                                    labelPosition,
                                    layerName,
                                    labelColor,
                                    out var flagId,
                                    lotLine.ObjectId,
                                    Types.ProcessType.Elevations);
                                // EdgeElevation is a reference type, so setting the flag handle
                                // here also updates the entry already placed in the stored list.
                                startElevationObject.FlagHandleId = flagId.Handle.ToString();
                                flagHandleId ??= startElevationObject.FlagHandleId;
                            }
                        }

                        if (endhasElevationError)
                        {
                            var labelPosition = ResolveNakedEndpointPosition(lotLine, false);
                            if (labelPosition != null)
                            {
                                _labelManager.DrawLabelSquareWithLayer(
                                    labelPosition,
                                    layerName,
                                    labelColor,
                                    out var flagId,
                                    lotLine.ObjectId,
                                    Types.ProcessType.Elevations);
                                endElevationObject.FlagHandleId = flagId.Handle.ToString();
                                flagHandleId ??= endElevationObject.FlagHandleId;
                            }
                        }

                        if (flagHandleId == null)
                        {
                            // This fallback also covers edges where the positions could not be
                            // resolved, so every invalid edge ends up with a flag handle.
                            HandleHighlightEdgeError(
                                lotLine.ObjectId,
                                layerName,
                                labelColor,
                                errorMessage,
                                out var midpointFlagHandle,
                                Types.ProcessType.Elevations);
                            flagHandleId = midpointFlagHandle;
                        }

                        lotLine.Attributes.ElevationResult.FlagHandleId = flagHandleId;
                        lotLine.Attributes.ElevationResult.HandleId = lotLine.HandleId;
                        lotLine.Attributes.ElevationResult.Error = errorMessage;
                        // Sync is called only after the flag, handle and error fields are set, so
                        // it sees the final Invalid state.
                        lotLine.Attributes.SyncProcessResult(ProcessType.Elevations);

                        // Add occasional progress log for error case
                        if (invalidCount % 100 == 0)
                        {
                            // Logs only on every 100th invalid line (100, 200, ...), so most
                            // invalid lines leave no individual log entry.
                            logMessageBuilder.AppendLine($"Invalid elevation found: {lotLine.ObjectId.Handle.Value}");
                            Loggers.GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                            logMessageBuilder.Clear();
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        // AutoCAD errors on a single line are contained here so the loop moves on
                        // to the next line. The failed line is left Valid with two empty entries
                        // instead of a partly built result.
                        errorCount++;
                        logMessageBuilder.AppendLine($"Error processing elevation for line {lotLine.ObjectId.Handle.Value}: {ex.Message}");

                        // Ensure default values are set
                        lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                        lotLine.Attributes.ElevationResult.Value = new List<Dtos.EdgeElevation>
                        {
                            new Dtos.EdgeElevation(),
                            new Dtos.EdgeElevation()
                        };

                        // Periodically log errors to prevent huge log messages
                        if (errorCount % 50 == 0)
                        {
                            // The buffered error messages are flushed on every 50th error; the
                            // rest are written by the final flush after the loop.
                            Loggers.GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                            logMessageBuilder.Clear();
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Handled exactly like AutoCAD runtime errors: counted, logged, and the
                        // line reset to Valid with two empty entries.
                        errorCount++;
                        logMessageBuilder.AppendLine($"Error processing elevation for line {lotLine.ObjectId.Handle.Value}: {ex.Message}");

                        // Ensure default values are set
                        lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                        lotLine.Attributes.ElevationResult.Value = new List<Dtos.EdgeElevation>
                        {
                            new Dtos.EdgeElevation(),
                            new Dtos.EdgeElevation()
                        };

                        // Periodically log errors to prevent huge log messages
                        if (errorCount % 50 == 0)
                        {
                            Loggers.GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                            logMessageBuilder.Clear();
                        }
                    }
                }


                // Final log message
                if (logMessageBuilder.Length > 0)
                {
                    // Writes any per-line messages still buffered from the loop before the
                    // summary.
                    Loggers.GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());
                    logMessageBuilder.Clear();
                }

                // processCount counts every loop pass, including passes skipped by the null check,
                // so it can exceed valid plus invalid plus error counts.
                logMessageBuilder.AppendLine($"\nElevation validation complete: {processCount} lines processed");
                logMessageBuilder.AppendLine($"Found {invalidCount} invalid elevations");
                logMessageBuilder.AppendLine($"Encountered {errorCount} errors during processing\n");
                Loggers.GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());

                // Reached only after the loop runs without cancellation or an escaping exception.
                transactionContext.Complete();
            }
            catch (Exception ex) when (!Helpers.ExceptionHelper.IsCriticalException(ex))
            {
                // Enhanced error reporting with last known line information
                logMessageBuilder.AppendLine($"\nFailed checking for elevation errors: {ex.Message} - {lastProcessedLine?.ObjectId.Handle}\n");
                // Reached by non-critical exceptions that escape the per-line handlers, including
                // a failure to start the transaction. Critical exceptions, as judged by
                // ExceptionHelper, pass through this filter uncaught.
                Loggers.GradingFeatureLinesLogger.Debug(logMessageBuilder.ToString());

                // Reset action result type to avoid partial state
                if (lastProcessedLine != null)
                {
                    // Only the line being processed when the exception escaped is reset. Earlier
                    // lines keep the results already written to them.
                    lastProcessedLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                    lastProcessedLine.Attributes.ElevationResult.Value = new List<Dtos.EdgeElevation>
                    {
                        new Dtos.EdgeElevation(),
                        new Dtos.EdgeElevation()
                    };
                }

                OnProcessingEnded();
            }
            finally
            {
                OnProcessingEnded();
            }
        }

        #endregion

        #region Elevation Resolution Helpers

        /// <summary>
        /// Whether a value counts as a real elevation is decided entirely by
        /// ElevationResolutionPolicy, and every check in this class uses this rule.
        /// </summary>
        private static bool HasResolvedElevation(double elevation) =>
            ElevationResolutionPolicy.HasResolvedElevation(elevation);

        /// <summary>
        /// A null entry, or one with a blank or whitespace error, counts as having no recorded
        /// failure.
        /// </summary>
        private static bool HasRecordedFailure(Dtos.EdgeElevation? endpoint) =>
            endpoint != null && !string.IsNullOrWhiteSpace(endpoint.Error);

        /// <summary>
        /// A recorded error wins even over a valid entry. Otherwise a valid entry whose Distance is
        /// resolved is enough, and only then are the node and feature-line sources tried.
        /// </summary>
        private static bool EndpointHasElevation(EdgeWrapperBase lotLine, bool isStart, Dtos.EdgeElevation edgeElevation)
        {
            if (HasRecordedFailure(edgeElevation))
                return false;

            if (edgeElevation is { ActionResultType: ActionResultType.Valid } &&
                HasResolvedElevation(edgeElevation.Distance))
                return true;

            return TryResolveEndpointElevationZ(lotLine, isStart, out var resolvedZ) &&
                   HasResolvedElevation(resolvedZ);
        }

        /// <summary>
        /// An existing error text is reused as is. Otherwise a generic message names the end and
        /// the edge's numeric handle.
        /// </summary>
        private static string DescribeMissingElevation(EdgeWrapperBase lotLine, Dtos.EdgeElevation endpoint, bool isStart)
        {
            if (!string.IsNullOrWhiteSpace(endpoint?.Error))
                return endpoint.Error!;

            return $"{(isStart ? "Start" : "End")} node (naked) has no elevation for edge {lotLine.ObjectId.Handle.Value}";
        }

        /// <summary>
        /// Leaves the entry unchanged if it has a recorded error, if the end is not naked, if it is
        /// already valid with a resolved elevation, or if no source yields a resolved Z. For
        /// example, a naked start with a default entry and node elevation 12.5 becomes a Valid
        /// "Start" entry with Distance 12.5 at index 0.
        /// </summary>
        private static void SyncEdgeElevationFromResolvedSources(
            EdgeWrapperBase lotLine,
            bool isStart,
            bool isNakedEndpoint,
            ref Dtos.EdgeElevation edgeElevation,
            List<Dtos.EdgeElevation> elevationList,
            int index)
        {
            if (HasRecordedFailure(edgeElevation))
                return;

            if (!isNakedEndpoint)
                return;

            if (edgeElevation.ActionResultType == ActionResultType.Valid && HasResolvedElevation(edgeElevation.Distance))
                return;

            if (!TryResolveEndpointElevationZ(lotLine, isStart, out var resolvedZ) ||
                !HasResolvedElevation(resolvedZ))
                return;

            // The rebuilt entry keeps only the name and drops any other fields of the old entry.
            edgeElevation = new Dtos.EdgeElevation
            {
                Name = edgeElevation.Name ?? (isStart ? "Start" : "End"),
                Distance = resolvedZ,
                HandleId = lotLine.ObjectId.Handle.ToString(),
                ActionResultType = ActionResultType.Valid
            };
            elevationList[index] = edgeElevation;
        }

        /// <summary>
        /// Sources are tried in order: node Elevation, then the original position's Z, then the
        /// feature line's start or end point Z. When a branch before the feature-line read fails,
        /// elevationZ stays 0.
        /// </summary>
        private static bool TryResolveEndpointElevationZ(EdgeWrapperBase lotLine, bool isStart, out double elevationZ)
        {
            elevationZ = 0;

            var node = isStart ? lotLine.StartNode : lotLine.EndNode;
            if (node != null && HasResolvedElevation(node.Elevation))
            {
                elevationZ = node.Elevation;
                return true;
            }

            if (node?.OriginalPosition != null && HasResolvedElevation(node.OriginalPosition.Z))
            {
                elevationZ = node.OriginalPosition.Z;
                return true;
            }

            // With no feature line linked, the lookup stops once the node has no usable value.
            if (!lotLine.FeatureLineObjectId.HasValue)
                return false;

            // Returns false when no document or transaction is open, since the feature line can
            // only be read inside a transaction.
            var tr = Managers.DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (tr == null)
                return false;

            try
            {
                var fLine = FeatureLineUtils.GetFeatureLineForRead(tr, lotLine.FeatureLineObjectId.Value);
                if (fLine == null)
                    return false;

                // On this path, elevationZ holds the read Z even when the policy rejects it and
                // the method returns false.
                elevationZ = isStart ? fLine.StartPoint.Z : fLine.EndPoint.Z;
                return HasResolvedElevation(elevationZ);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // An AutoCAD error while reading the feature line is treated as having no
                // elevation, not as a failure of the edge.
                return false;
            }
        }

        /// <summary>
        /// Prefers the node's original position, then falls back to the feature line's start or end
        /// point. Returns null when neither is available, which makes the caller skip drawing the
        /// square for that end.
        /// </summary>
        private static Point3dWrapper? ResolveNakedEndpointPosition(EdgeWrapperBase lotLine, bool isStart)
        {
            var node = isStart ? lotLine.StartNode : lotLine.EndNode;
            if (node?.OriginalPosition != null)
                return node.OriginalPosition;

            if (!lotLine.FeatureLineObjectId.HasValue)
                return null;

            var tr = Managers.DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (tr == null)
                return null;

            try
            {
                var fLine = FeatureLineUtils.GetFeatureLineForRead(tr, lotLine.FeatureLineObjectId.Value);
                if (fLine == null)
                    return null;

                // The feature-line point is wrapped so it matches the type that
                // DrawLabelSquareWithLayer takes.
                return Point3dWrapper.ToPoint3dWrapper(isStart ? fLine.StartPoint : fLine.EndPoint);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
        }

        #endregion
    }

}
