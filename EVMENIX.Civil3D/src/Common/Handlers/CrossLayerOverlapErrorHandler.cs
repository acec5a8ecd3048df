/*
 * Checks each lot line against edges on other layers and marks a lot line Invalid when one of
 * those edges fully encloses it along its length. AddCrossLayerOverlapLabels first filters both
 * lists down to live edges. It then builds a spatial lookup over the other-layer edges inside one
 * transaction and queries candidate edges for each lot line. Each pair goes to
 * TryRecordEnclosedLotLine until one qualifies. A qualifying pair records an OperationResult on
 * the lot line, and when flags are displayed, CreateOverlapFlag places a leader label at the
 * overlap's midpoint.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils.CurveUtils;
using Utils.FeatureLine;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Flags lot lines (<see cref="EdgeWrapperBase"/>) that are fully enclosed by edges on other layers.
    /// </summary>
    public class CrossLayerOverlapErrorHandler : OverlapErrorHandler
    {
        /// <summary>
        /// Distance passed both when building the spatial lookup and when querying candidates, so
        /// the two steps use the same search margin.
        /// </summary>
        private const double OverlapTolerance = 1.0;
        private readonly List<GeometryWrapperBase> _otherLayerGeometry;

        private static readonly GradingFeatureLinesLogger _log = GradingFeatureLinesLogger.Instance;

        public CrossLayerOverlapErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> lotLines, List<GeometryWrapperBase> otherLayerGeometry, bool displayFlags)
            : base(editor, layerManager, labelManager, lotLines, displayFlags)
        {
            // A null list becomes empty so CanRun and the filtering below can call Any and OfType
            // on it directly.
            _otherLayerGeometry = otherLayerGeometry ?? new List<GeometryWrapperBase>();
            // The {0} placeholder is filled with ProcessType when processing starts.
            _addingMessage = "Checking lot lines against other layers for duplicate {0}";
        }

        public override bool CanRun()
        {
            // Both sides must be non-empty, because with no other-layer geometry there is nothing
            // to compare against.
            return _geometryBase != null && _geometryBase.Any() && _otherLayerGeometry.Any();
        }

        public override void Execute()
        {
            AddCrossLayerOverlapLabels();
        }

        /// <summary>
        /// Keeps only edge wrappers whose ObjectId is valid and not erased. Other geometry types
        /// and null entries are dropped, so a non-empty source can still give an empty result.
        /// </summary>
        private static List<EdgeWrapperBase> UsableEdges(IEnumerable<GeometryWrapperBase> source)
        {
            return source.OfType<EdgeWrapperBase>()
                         .Where(edge => edge != null && edge.ObjectId.IsValid && !edge.ObjectId.IsErased)
                         .ToList();
        }

        private void AddCrossLayerOverlapLabels()
        {
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            var lotLines = UsableEdges(_geometryBase);
            // Other-layer edges that PiPointsPopulator identifies as lot line edges are excluded,
            // so a lot line is compared only against edges of other kinds.
            var otherLayerEdges = UsableEdges(_otherLayerGeometry)
                .Where(edge => !PiPointsPopulator.IsLotLineEdge(edge))
                .ToList();

            // Filtering can empty either list even when CanRun passed, so this is checked again
            // before any transaction is opened.
            if (lotLines.Count == 0 || otherLayerEdges.Count == 0)
            {
                OnProcessingEnded();
                return;
            }

            var message = string.Format(_addingMessage, ProcessType.ToString());
            OnProcessingStarted(message, lotLines.Count, true);

            var logBuffer = new StringBuilder();
            logBuffer.AppendLine($"\nStarting cross-layer overlap validation: {lotLines.Count} lot lines vs {otherLayerEdges.Count} other-layer curves");
            GradingFeatureLinesLogger.Debug(logBuffer.ToString());
            logBuffer.Clear();

            int validationsPerformed = 0;
            int overlapsFound = 0;
            int errors = 0;

            try
            {
                using (var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddCrossLayerOverlapLabels"))
                {
                    var transaction = context.Transaction;
                    if (transaction == null)
                    {
                        GradingFeatureLinesLogger.Debug("\n[CrossLayerOverlap] No active transaction — skipping cross-layer overlap pass");
                        OnProcessingEnded();
                        return;
                    }

                    // The lookup, extents cache and safety factor are built once from the
                    // other-layer edges and then reused for every lot line's candidate query.
                    var (spatialLookup, extentsCache, safetyFactor) = CreateSpatialLookupForOverlaps(otherLayerEdges, transaction, OverlapTolerance);

                    // Adds each lot line's geometric extents to the cache that the candidate query
                    // later receives alongside that lot line. Entries already present are kept,
                    // and lot lines that are not usable curves are left out.
                    foreach (var edge in lotLines)
                    {
                        if (_cancel) break;

                        if (extentsCache.ContainsKey(edge.ObjectId))
                            continue;

                        if (transaction.GetObject(edge.ObjectId, OpenMode.ForRead) is Curve curve && Checker.IsCurveUsable(curve))
                        {
                            extentsCache[edge.ObjectId] = curve.GeometricExtents;
                        }
                    }

                    int edgesProcessed = 0;
                    foreach (var lotLine in lotLines)
                    {
                        if (_cancel) break;
                        edgesProcessed++;

                        // The throttled message is sent only on every 15th lot line, so with 40
                        // lot lines it goes out at 15 and 30. OnProcessingProgressed below still
                        // runs for every lot line.
                        if (edgesProcessed % 15 == 0)
                        {
                            UpdateProgressWithThrottling($"Checking lot line {edgesProcessed} of {lotLines.Count} against other layers");
                        }

                        // A failure on one lot line is logged with its handle and layer and
                        // counted, and the loop moves on to the next lot line.
                        try
                        {
                            foreach (var otherEdge in GetCandidateEdgesForOverlaps(spatialLookup, extentsCache, lotLine, OverlapTolerance, safetyFactor))
                            {
                                if (_cancel) break;
                                validationsPerformed++;

                                // Stopping at the first qualifying edge means each lot line is
                                // recorded and counted at most once, even if several other-layer
                                // edges enclose it.
                                if (TryRecordEnclosedLotLine(transaction, lotLine, otherEdge, logBuffer))
                                {
                                    overlapsFound++;
                                    break; // handled this lot line
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            errors++;
                            _log.LogError("CrossLayerOverlapErrorHandler.Edge",
                                "Error checking lot line against other layers", ex,
                                new Dictionary<string, object> { { "EdgeId", lotLine.HandleId }, { "LayerName", lotLine.LayerName } });
                        }

                        OnProcessingProgressed($"Checked {edgesProcessed}/{lotLines.Count} lot lines against other layers");
                    }

                    // Reached after the loop ends normally or by cancellation; an exception
                    // escaping the loop skips it.
                    context.Complete();
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-lot-line catch, such as while starting the transaction
                // or building the lookup, land here and count as one error.
                errors++;
                _log.LogError("CrossLayerOverlapErrorHandler.Execute", "Cross-layer overlap validation failed", ex,
                    new Dictionary<string, object>());
            }

            // The summary is written after both completed and failed passes, but not after the
            // early returns above.
            logBuffer.AppendLine($"\nCross-layer overlap validation complete: {lotLines.Count} lot lines processed, {overlapsFound} enclosed in another layer, {validationsPerformed} comparisons made, {errors} errors\n");
            GradingFeatureLinesLogger.Debug(logBuffer.ToString());
            OnProcessingEnded();
        }

        /// <summary>
        /// Runs the fully-enclosed check for one lot line / other-layer pair and, on a qualifying
        /// full enclosure, flags the lot line. Returns true when the lot line was handled.
        /// </summary>
        private bool TryRecordEnclosedLotLine(Transaction transaction, EdgeWrapperBase lotLine, EdgeWrapperBase otherEdge, StringBuilder logBuffer)
        {
            // Same entity on two layers, or the enclosing edge is shorter than the enclosed one.
            if (lotLine.ObjectId.Equals(otherEdge.ObjectId) || lotLine.GetLength() > otherEdge.GetLength())
                return false;

            // Points are compared with the document-wide equality tolerance; a null result or a
            // null overlap curve means there is no shared segment.
            var overlap = OverlapDetector.CheckForOverlappingSegments(lotLine, otherEdge, DocumentManager.GlobalEqualPointTolerance);
            if (overlap?.OverlapCurve == null) return false;

            // Only a full enclosure qualifies, and only when its length reaches the minimum flag
            // length. An existing overlap operation on either edge for this overlap leaves the
            // pair alone.
            if (overlap.OverlapType != OverlapErrorType.FullyEnclosed) return false;
            if (overlap.OverlapLength < DocumentManager.MinIssueLengthToFlag) return false;
            if (HasExistingOverlapOperation(lotLine, overlap) || HasExistingOverlapOperation(otherEdge, overlap)) return false;

            // The lot line is marked Invalid whether or not a flag is drawn.
            lotLine.Attributes.OverlapResult.ActionResultType = ActionResultType.Invalid;

            // With flags off, the handle is empty and the stored result carries no flag handle.
            var flagHandleId = _displayFlags ? CreateOverlapFlag(transaction, lotLine, overlap, logBuffer) : string.Empty;
            overlap.FlagHandleId = flagHandleId;

            var operationResult = new OperationResult(ProcessType)
            {
                HandleId = lotLine.HandleId,
                FlagHandleId = flagHandleId,
                ActionResultType = ActionResultType.Invalid,
                Value = overlap
            };

            // OverlapResult.Value may already hold a list of results;
            // append to that list instead of overwriting it.
            if (lotLine.Attributes.OverlapResult.Value is List<OperationResult> existingResults)
            {
                ResetNullList(existingResults);
                existingResults.Add(operationResult);
            }
            else if (!string.IsNullOrEmpty(flagHandleId))
            {
                // When no list exists, a new one is stored only if a flag was created. With flags
                // off or a failed label, Value is left as it was, yet the lot line stays Invalid
                // and the method returns true.
                lotLine.Attributes.OverlapResult.Value = new List<OperationResult> { operationResult };
            }

            logBuffer.AppendLine($"Lot line {lotLine.HandleId} is fully enclosed by {otherEdge.LayerName} {otherEdge.HandleId} over {overlap.OverlapLength:F4}");
            return true;
        }

        private string CreateOverlapFlag(Transaction transaction, EdgeWrapperBase lotLine, OverlapSegmentDto overlap, StringBuilder logBuffer)
        {
            Point3d midpoint;
            try
            {
                // Prefers the overlap's midpoint measured on the lot line's own curve. If the
                // entity is not a Curve, or that calculation throws, the overlap curve's midpoint
                // by length is used instead, and a thrown error is logged.
                midpoint = transaction.GetObject(lotLine.ObjectId, OpenMode.ForRead) is Curve originalCurve
                    ? MidPoint.GetOverlapMidpointOnOriginalCurve(originalCurve, overlap.OverlapCurve, DocumentManager.GlobalEqualPointTolerance)
                    : MidPoint.GetMidpointByLength(overlap.OverlapCurve);
            }
            catch (Exception ex)
            {
                midpoint = MidPoint.GetMidpointByLength(overlap.OverlapCurve);
                logBuffer.AppendLine($"Error calculating cross-layer overlap midpoint: {ex.Message}");
            }

            var mid = new Point3dWrapper(midpoint.X, midpoint.Y, midpoint.Z);
            // The leader ends 0.3 units up and right of the midpoint, so a midpoint at (100, 50,
            // 0) gives a label point at (100.3, 50.3, 0), placed on the invalid-overlap layer with
            // its color.
            _labelManager.CreateLeaderLabel(overlap, mid, new Point3dWrapper(mid.X + 0.3, mid.Y + 0.3, mid.Z),
                LayerManager.InvalidOverlapLayerName, LayerManager.OverlappingCurvesLayerColor,
                out ObjectId labelID, lotLine.ObjectId, ProcessType);

            // Returns the new label's handle as a string, or an empty string when no usable label
            // id came back.
            if (labelID.IsValid && !labelID.IsNull && !labelID.IsErased)
            {
                return labelID.Handle.ToString();
            }

            logBuffer.AppendLine($"Warning: Failed to create leader label for cross-layer overlap on {lotLine.HandleId}");
            return string.Empty;
        }
    }
}
