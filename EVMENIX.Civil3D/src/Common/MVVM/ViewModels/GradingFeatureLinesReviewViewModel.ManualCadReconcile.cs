/*
 * Detects manual CAD edits to edges that carry active review issues and brings the review state
 * back in line with the drawing. There are two entry points: an idle handler that waits for a 150
 * ms quiet period after edges are marked dirty, and a command-time path that runs at once. Both
 * take a number from a shared sequence counter and capture a result synchronously by probing each
 * candidate edge's CAD object. The capture sorts each edge as deleted, changed or unchanged.
 * Processing is then queued and marshalled onto the UI dispatcher, where it resolves issues for
 * deleted edges, writes new geometry into changed edges, persists and refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        // ==================== MANUAL CAD EDIT RECONCILIATION ====================
        private void OnManualCadActiveCommandIdleReconcile(object sender, EventArgs e)
        {
            // The handler detaches itself when disposed or while the trim-extend autofix flag is
            // set, so it does not stay subscribed to every idle event.
            if (_disposed || _trimExtendAutofixInProgress)
            {
                DetachManualCadActiveIdleReconcile();
                return;
            }

            string commandName;
            int dirtyCandidateCount;
            DateTimeOffset activeLastDirtyAtUtc;
            // The shared trace fields are copied under the lock, so the rest of the handler works
            // on a consistent snapshot and does not hold the lock during CAD reads.
            lock (_manualCadActiveCommandTraceLock)
            {
                if (!_manualCadActiveCommandTraceRunning)
                {
                    DetachManualCadActiveIdleReconcile();
                    return;
                }

                dirtyCandidateCount = _manualCadActiveDirtyCandidateIds.Count;
                // An empty dirty set leaves nothing to reconcile, so the handler detaches instead
                // of rechecking on each idle event.
                if (dirtyCandidateCount == 0)
                {
                    DetachManualCadActiveIdleReconcile();
                    return;
                }

                commandName = _manualCadActiveCommandName;
                activeLastDirtyAtUtc = _manualCadActiveLastDirtyAtUtc;
            }

            // This is the quiet time since the last dirty mark. MinValue means no mark time was
            // stamped, and it counts as exactly 150 so the check passes at once. Math.Max clamps a
            // stamp that lies in the future to 0.
            long activeQuietMs = activeLastDirtyAtUtc == DateTimeOffset.MinValue
                ? 150L
                : (long)Math.Max(0, (DateTimeOffset.UtcNow - activeLastDirtyAtUtc).TotalMilliseconds);

            // Example: the last dirty mark was 40 ms ago, so 40 < 150 and the handler returns
            // while still attached, and a later idle event checks again.
            if (activeQuietMs < 150L)
            {
                return;
            }

            lock (_manualCadActiveCommandTraceLock)
            {
                // The dirty ids only act as a trigger. The capture scans every edge with an active
                // issue, not just these ids, so the set is simply emptied here.
                _manualCadActiveDirtyCandidateIds.Clear();
            }

            // Detaching before the synchronous capture means one quiet period produces one
            // reconcile request.
            DetachManualCadActiveIdleReconcile();
            // The counter is shared with the command-time path. Interlocked gives each request a
            // distinct number, which ties together its requested, captured, evaluated and complete
            // trace events.
            int sequence = Interlocked.Increment(ref _manualCadCommandReconcileSequence);
            RecordAutofixUiTraceEvent(
                faultId: null,
                action: "manual_cad_active_reconcile_requested",
                triggerSurface: "manual_edge_monitor",
                durationMs: null,
                result: "requested",
                exception: null,
                extraData: new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["sequence"] = sequence,
                    ["dirty_candidate_count"] = dirtyCandidateCount,
                    ["quiet_ms"] = activeQuietMs,
                    ["execution_path"] = "application_idle_inline"
                });

            ManualCadCommandReconcileResult captured;
            try
            {
                // The capture runs inline on the thread that raised the idle event and reads CAD
                // state synchronously.
                captured = CaptureManualCadCommandReconcileResult(commandName ?? string.Empty, sequence);
            }
            catch (Exception ex)
            {
                // On failure nothing is processed. The dirty set was already cleared and the
                // handler detached, so this batch is not retried here.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnManualCadActiveCommandIdleReconcile",
                    "Manual CAD active command reconciliation failed while reading CAD state",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "CommandName", commandName ?? string.Empty },
                        { "Sequence", sequence }
                    });

                RecordAutofixUiTraceEvent(
                    faultId: null,
                    action: "manual_cad_active_reconcile_fault",
                    triggerSurface: "manual_edge_monitor",
                    durationMs: null,
                    result: "capture_failed",
                    exception: ex,
                    extraData: new Dictionary<string, object>
                    {
                        ["command_name"] = commandName ?? string.Empty,
                        ["sequence"] = sequence
                    });
                return;
            }

            if (_disposed || captured == null)
            {
                return;
            }

            RecordAutofixUiTraceEvent(
                faultId: null,
                action: "manual_cad_active_reconcile_captured",
                triggerSurface: "manual_edge_monitor",
                durationMs: null,
                result: captured.ChangedEdges.Count > 0 || captured.DeletedEdges.Count > 0 ? "changes_found" : "no_changes_found",
                exception: null,
                extraData: new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["sequence"] = sequence,
                    ["candidate_edge_count"] = captured.CandidateEdgeCount,
                    ["changed_edge_count"] = captured.ChangedEdges.Count,
                    ["deleted_edge_count"] = captured.DeletedEdges.Count
                });

            // Unlike the command-time path, the idle path only queues processing when the capture
            // found a change or a deletion.
            if (captured.ChangedEdges.Count == 0 && captured.DeletedEdges.Count == 0)
            {
                return;
            }

            QueueBackgroundTask(
                ProcessManualCadCommandReconcileResultOnDispatcherAsync(commandName, sequence, captured),
                "ManualCadActiveCommandReconcile.Process");
        }

        /// <summary>
        /// This is the command-time path. It has no quiet window and no dirty set. It queues
        /// processing even when nothing changed, so a "no_changes" completion trace is still
        /// recorded.
        /// </summary>
        private void ScheduleManualCadCommandReconcile(string commandName)
        {
            if (_disposed || _trimExtendAutofixInProgress)
            {
                return;
            }

            int sequence = Interlocked.Increment(ref _manualCadCommandReconcileSequence);
            RecordAutofixUiTraceEvent(
                faultId: null,
                action: "manual_cad_command_reconcile_requested",
                triggerSurface: "manual_edge_monitor",
                durationMs: null,
                result: "requested",
                exception: null,
                extraData: new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["sequence"] = sequence,
                    ["execution_path"] = "command_event_inline"
                });
            ManualCadCommandReconcileResult captured;
            try
            {
                // A null command name is passed through as is. The capture only uses it in logs,
                // where it becomes an empty string.
                captured = CaptureManualCadCommandReconcileResult(commandName, sequence);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.ScheduleManualCadCommandReconcile",
                    "Manual CAD command reconciliation failed while reading CAD state",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "CommandName", commandName ?? string.Empty },
                        { "Sequence", sequence }
                    });

                RecordAutofixUiTraceEvent(
                    faultId: null,
                    action: "manual_cad_command_reconcile_fault",
                    triggerSurface: "manual_edge_monitor",
                    durationMs: null,
                    result: "faulted",
                    exception: ex,
                    extraData: new Dictionary<string, object>
                    {
                        ["command_name"] = commandName ?? string.Empty,
                        ["sequence"] = sequence,
                        ["phase"] = "capture"
                    });
                return;
            }

            if (_disposed || captured == null)
            {
                return;
            }

            QueueBackgroundTask(
                ProcessManualCadCommandReconcileResultOnDispatcherAsync(commandName, sequence, captured),
                "ManualCadCommandReconcile.Process");
        }

        /// <summary>
        /// Processing runs on the owning UI dispatcher, falling back to the application dispatcher.
        /// If neither exists, if shutdown has begun, or if the caller is already on that thread,
        /// the work runs directly on the current thread. On that direct path, exceptions travel
        /// through the returned task without the logging below.
        /// </summary>
        private Task ProcessManualCadCommandReconcileResultOnDispatcherAsync(
            string commandName,
            int sequence,
            ManualCadCommandReconcileResult result)
        {
            var dispatcher = _owningUiDispatcher ?? System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished || dispatcher.CheckAccess())
            {
                return ProcessManualCadCommandReconcileResultAsync(commandName, sequence, result);
            }

            // An async lambda passed as an Action is async void, so BeginInvoke cannot report when
            // it ends or whether it threw. The TaskCompletionSource carries both back to the
            // queued task.
            var completion = new TaskCompletionSource<object>();
            dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    await ProcessManualCadCommandReconcileResultAsync(commandName, sequence, result);
                    completion.SetResult(null);
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.ProcessManualCadCommandReconcileResultOnDispatcher",
                        "Manual CAD command reconciliation failed while processing review state",
                        ex,
                        new Dictionary<string, object>
                        {
                            { "CommandName", commandName ?? string.Empty },
                            { "Sequence", sequence }
                        });
                    RecordAutofixUiTraceEvent(
                        faultId: null,
                        action: "manual_cad_command_reconcile_fault",
                        triggerSurface: "manual_edge_monitor",
                        durationMs: null,
                        result: "faulted",
                        exception: ex,
                        extraData: new Dictionary<string, object>
                        {
                            ["command_name"] = commandName ?? string.Empty,
                            ["sequence"] = sequence,
                            ["phase"] = "process_on_dispatcher"
                        });
                    // The fault is logged and traced first, then forwarded so the task handed to
                    // QueueBackgroundTask also faults.
                    completion.SetException(ex);
                }
            }), System.Windows.Threading.DispatcherPriority.Normal);
            return completion.Task;
        }

        /// <summary>
        /// Deleted edges are handled first, then changed edges. JSON persistence follows only when
        /// something was deleted, then a UI refresh if anything changed, and a completion trace is
        /// always written.
        /// </summary>
        private async Task ProcessManualCadCommandReconcileResultAsync(
            string commandName,
            int sequence,
            ManualCadCommandReconcileResult result)
        {
            if (_disposed || result == null)
            {
                return;
            }

            int resolvedDeletedCount = 0;
            foreach (var edge in result.DeletedEdges)
            {
                // Deleted edges are awaited one at a time. Each call resolves that edge's issues,
                // removes the edge from the collection and adds its resolved count to the total.
                resolvedDeletedCount += await ResolveIssuesForCommandDeletedEdgeAsync(edge, commandName);
            }

            foreach (var change in result.ChangedEdges)
            {
                var edge = change.Edge;
                // The wrapper takes the captured CAD geometry first. The original points in the
                // event args come from clones made during capture, so this overwrite does not
                // alter them.
                ApplyCapturedManualEdgeGeometry(edge, change.NewStartPoint, change.NewEndPoint);

                // The event args stored on the edge carry both the before and after endpoints of
                // this manual edit.
                edge.ModifiedEventArgs = new EdgeModifiedEventArgs
                {
                    Edge = edge,
                    ModificationType = "Modified",
                    OriginalStartPoint = change.OriginalStartPoint,
                    OriginalEndPoint = change.OriginalEndPoint,
                    NewStartPoint = change.NewStartPoint,
                    NewEndPoint = change.NewEndPoint
                };

                // Flag cleanup, the collection update and the viewer refresh all run after the
                // wrapper holds its new geometry and event args.
                CleanupFlagsForEdgeModification(edge, "Modified");
                UpdateEdgeInCollection(edge);
                ScheduleManualEdgeModifiedViewerRefresh(edge, "Modified");
            }

            // Only deletions call UpdateJsonDataAsync. A run with changed edges alone does not
            // persist here.
            if (result.DeletedEdges.Count > 0)
            {
                await UpdateJsonDataAsync("ManualCadCommandReconcile.DeletedEdges");
            }

            // Disposal is checked again because the awaits above may have yielded control first.
            if ((result.ChangedEdges.Count > 0 || result.DeletedEdges.Count > 0) && !_disposed)
            {
                RefreshUI("Manual CAD edit reconciled");
            }

            RecordAutofixUiTraceEvent(
                faultId: null,
                action: "manual_cad_command_reconcile_complete",
                triggerSurface: "manual_edge_monitor",
                durationMs: null,
                result: result.ChangedEdges.Count > 0 || result.DeletedEdges.Count > 0 ? "changes_found" : "no_changes",
                exception: null,
                extraData: new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["sequence"] = sequence,
                    ["candidate_edge_count"] = result.CandidateEdgeCount,
                    ["changed_edge_count"] = result.ChangedEdges.Count,
                    ["deleted_edge_count"] = result.DeletedEdges.Count,
                    ["resolved_deleted_issue_count"] = resolvedDeletedCount
                });
        }

        /// <summary>
        /// Endpoints and node original positions each receive their own clone, so the edge and its
        /// two nodes never share a point instance. A null captured point leaves the field null.
        /// </summary>
        private static void ApplyCapturedManualEdgeGeometry(
            EdgeWrapperBase edge,
            Point3dWrapper newStartPoint,
            Point3dWrapper newEndPoint)
        {
            if (edge == null)
            {
                return;
            }

            edge.StartPoint = ClonePoint(newStartPoint);
            edge.EndPoint = ClonePoint(newEndPoint);

            if (edge.StartNode != null)
            {
                edge.StartNode.OriginalPosition = ClonePoint(newStartPoint);
            }

            if (edge.EndNode != null)
            {
                edge.EndNode.OriginalPosition = ClonePoint(newEndPoint);
            }
        }

        /// <summary>
        /// Candidates are lot-line edges that match at least one active issue by LineId through
        /// DtoHandleMatchesEdge. For example, with ten lot lines and active issues on three,
        /// CandidateEdgeCount is 3. When disposed or with no collection, an empty result is
        /// returned, which both callers treat as nothing to process.
        /// </summary>
        private ManualCadCommandReconcileResult CaptureManualCadCommandReconcileResult(
            string commandName,
            int sequence)
        {
            var result = new ManualCadCommandReconcileResult();
            if (_disposed || _gradingLotLines == null)
            {
                return result;
            }

            var activeIssues = _issueStateManager.GetActiveIssues();
            var candidateEdges = _gradingLotLines
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge != null && activeIssues.Any(issue => EdgeWrapperBase.DtoHandleMatchesEdge(issue.LineId, edge)))
                .ToList();

            // Every edge is tested against every active issue, so the cost grows with edges times
            // issues.
            result.CandidateEdgeCount = candidateEdges.Count;
            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.CaptureManualCadCommandReconcileResult",
                "Reconciling manual CAD command against active review edges",
                new Dictionary<string, object>
                {
                    { "CommandName", commandName ?? string.Empty },
                    { "Sequence", sequence },
                    { "ActiveIssueCount", activeIssues.Count },
                    { "CandidateEdgeCount", candidateEdges.Count }
                });

            foreach (var edge in candidateEdges)
            {
                // An edge counts as deleted when its CAD object is erased or gone. A failed probe
                // does not prove that, so the edge is kept.
                if (IsEdgeCadObjectUnavailable(edge))
                {
                    result.DeletedEdges.Add(edge);
                    continue;
                }

                // The originals are cloned before the CAD read. The comparison and the later event
                // args then keep the pre-edit values even after the wrapper's points are replaced.
                var originalStartPoint = ClonePoint(edge.StartPoint);
                var originalEndPoint = ClonePoint(edge.EndPoint);
                // An edge whose endpoints cannot be read is neither deleted nor changed. It is
                // only traced as "read_failed" and left as it was.
                if (!TryReadCurrentEdgeEndpoints(
                        edge,
                        out var newStartPoint,
                        out var newEndPoint))
                {
                    RecordAutofixUiTraceEvent(
                        faultId: null,
                        action: "manual_cad_command_edge_evaluated",
                        triggerSurface: "manual_edge_monitor",
                        durationMs: null,
                        result: "read_failed",
                        exception: null,
                        extraData: new Dictionary<string, object>
                        {
                            ["command_name"] = commandName ?? string.Empty,
                            ["sequence"] = sequence,
                            ["edge_id"] = edge.ObjectId.Handle.ToString(),
                            ["edge_handle_id"] = edge.HandleId ?? string.Empty
                        });
                    continue;
                }

                // Either endpoint differing marks the edge as changed. The comparison rule itself
                // lives in HasPointChanged.
                bool pointsChanged =
                    HasPointChanged(originalStartPoint, newStartPoint) ||
                    HasPointChanged(originalEndPoint, newEndPoint);

                if (pointsChanged)
                {
                    result.ChangedEdges.Add(new ManualCadCommandChangedEdge
                    {
                        Edge = edge,
                        OriginalStartPoint = originalStartPoint,
                        OriginalEndPoint = originalEndPoint,
                        NewStartPoint = newStartPoint,
                        NewEndPoint = newEndPoint
                    });
                }

                // Each readable edge gets one trace entry, whether changed or unchanged, with all
                // four points formatted.
                RecordAutofixUiTraceEvent(
                    faultId: null,
                    action: "manual_cad_command_edge_evaluated",
                    triggerSurface: "manual_edge_monitor",
                    durationMs: null,
                    result: pointsChanged ? "changed" : "unchanged",
                    exception: null,
                    extraData: new Dictionary<string, object>
                    {
                        ["command_name"] = commandName ?? string.Empty,
                        ["sequence"] = sequence,
                        ["edge_id"] = edge.ObjectId.Handle.ToString(),
                        ["edge_handle_id"] = edge.HandleId ?? string.Empty,
                        ["original_start"] = FormatPoint(originalStartPoint),
                        ["new_start"] = FormatPoint(newStartPoint),
                        ["original_end"] = FormatPoint(originalEndPoint),
                        ["new_end"] = FormatPoint(newEndPoint)
                    });
            }

            return result;
        }

        /// <summary>
        /// Null, invalid or erased ids fail before any transaction is opened. Non-critical
        /// exceptions are logged and return false, while critical ones pass through the exception
        /// filter.
        /// </summary>
        private bool TryReadCurrentEdgeEndpoints(
            EdgeWrapperBase edge,
            out Point3dWrapper startPoint,
            out Point3dWrapper endPoint)
        {
            startPoint = null;
            endPoint = null;
            if (edge == null || edge.ObjectId.IsNull || !edge.ObjectId.IsValid || edge.ObjectId.IsErased)
            {
                return false;
            }

            try
            {
                var document = DocumentManager.ActiveDocument;
                if (document?.Database == null)
                {
                    return false;
                }

                // TransactionContext starts the scope, and the database transaction itself is
                // taken from TopTransaction. Both normal return paths inside the using call
                // Complete.
                using (var transaction = TransactionContext.StartTransaction(document, "ReviewManualCommandEndpointRead"))
                {
                    var cadTransaction = document.Database.TransactionManager.TopTransaction;
                    // GetObject is called with openErased false. The "as Curve" cast turns a
                    // non-curve object into null, which reports failure.
                    var readCurve = cadTransaction?.GetObject(edge.ObjectId, OpenMode.ForRead, false) as Curve;
                    if (readCurve == null || readCurve.IsErased)
                    {
                        transaction.Complete();
                        return false;
                    }

                    var owningBlock = cadTransaction.GetObject(readCurve.BlockId, OpenMode.ForRead, false) as BlockTableRecord;
                    // BlockTableRecord.IsLayout is true for model space and for paper space
                    // layouts alike. The transform therefore applies only to block-insert edges
                    // whose curve is owned by a non-layout block definition.
                    bool isPaperspaceBlock = owningBlock != null && owningBlock.IsLayout;

                    if (edge.IsGeometryFromBlockInsert && !isPaperspaceBlock)
                    {
                        // The curve is cloned so that TransformBy moves an in-memory copy, not the
                        // database object opened for read. The using disposes the copy once both
                        // endpoints are read.
                        using (var transformedCurve = (Curve)readCurve.Clone())
                        {
                            transformedCurve.TransformBy(edge.BlockDefinitionToWorld);
                            startPoint = new Point3dWrapper(
                                transformedCurve.StartPoint.X,
                                transformedCurve.StartPoint.Y,
                                transformedCurve.StartPoint.Z);
                            endPoint = new Point3dWrapper(
                                transformedCurve.EndPoint.X,
                                transformedCurve.EndPoint.Y,
                                transformedCurve.EndPoint.Z);
                        }
                    }
                    else
                    {
                        startPoint = new Point3dWrapper(
                            readCurve.StartPoint.X,
                            readCurve.StartPoint.Y,
                            readCurve.StartPoint.Z);
                        endPoint = new Point3dWrapper(
                            readCurve.EndPoint.X,
                            readCurve.EndPoint.Y,
                            readCurve.EndPoint.Z);
                    }

                    transaction.Complete();
                    return true;
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // The handle is logged only when the ObjectId is valid and non-null, so this log
                // call does not dereference a bad id.
                _logger.LogWarning(
                    "SimplifiedGradingReviewViewModel.TryReadCurrentEdgeEndpoints",
                    "Failed to read current edge endpoints during manual command reconciliation",
                    new Dictionary<string, object>
                    {
                        { "EdgeId", edge.ObjectId.IsValid && !edge.ObjectId.IsNull ? edge.ObjectId.Handle.ToString() : string.Empty },
                        { "EdgeHandleId", edge.HandleId ?? string.Empty },
                        { "Message", ex.Message }
                    });
                return false;
            }
        }

        /// <summary>
        /// Resolves the deleted edge's active issues, moves focus off it when needed, and removes
        /// it from the collection. It returns how many issues ResolveIssue accepted.
        /// </summary>
        private async Task<int> ResolveIssuesForCommandDeletedEdgeAsync(EdgeWrapperBase edge, string commandName)
        {
            if (edge == null)
            {
                return 0;
            }

            var issuesForEdge = GetActiveIssuesForEdgeModification(edge);
            bool wasCurrentElement = issuesForEdge.Any(IsFocusedOnIssue);
            // When none of the edge's issues is focused, the focused id falls back to the current
            // one, and autofocus continues from it.
            string focusedIssueId = issuesForEdge.FirstOrDefault(IsFocusedOnIssue)?.IssueId
                ?? _currentFocusedIssueId;

            int resolvedCount = 0;
            // Example: a command name of "_.erase" normalizes to "ERASE", so the reason reads
            // "Edge manually deleted by ERASE".
            string resolutionReason = "Edge manually deleted by " + NormalizeCadCommandName(commandName);
            foreach (var issue in issuesForEdge)
            {
                // Only issues that ResolveIssue accepts are counted and given a deferred flag
                // cleanup. Whether the edge held focus travels with each request.
                if (_issueStateManager.ResolveIssue(issue.LineId, issue.FlagId, issue.LotLineIssueType, resolutionReason))
                {
                    QueueDeferredFlagCleanup(CreateDeferredFlagCleanupRequest(
                        issue,
                        resolutionReason,
                        "ManualCadCommandReconcile",
                        _activeAutofixTraceSessionId,
                        wasCurrentElement));
                    resolvedCount++;
                }
            }

            // Focus is dropped only if the edge held it and at least one issue actually resolved.
            // Autofocus then advances from that focused id and schedules a CAD zoom.
            if (resolvedCount > 0 && wasCurrentElement)
            {
                UnfocusElement("ManualCadCommandReconcile.DeletedEdge", focusedIssueId);

                if (_autoFocusEnabled)
                {
                    TriggerAutofixChainAutofocus(focusedIssueId, scheduleCadZoom: true);
                }
            }

            // The edge is removed and the viewer refreshed even when no issue was resolved.
            RemoveEdgeFromCollection(edge);
            ScheduleManualEdgeModifiedViewerRefresh(edge, "Deleted");

            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.ResolveIssuesForCommandDeletedEdge",
                "Resolved issues for edge deleted during manual CAD command reconciliation",
                new Dictionary<string, object>
                {
                    { "CommandName", commandName ?? string.Empty },
                    { "EdgeId", edge.ObjectId.IsValid && !edge.ObjectId.IsNull ? edge.ObjectId.Handle.ToString() : string.Empty },
                    { "EdgeHandleId", edge.HandleId ?? string.Empty },
                    { "ActiveIssueCount", issuesForEdge.Count },
                    { "ResolvedCount", resolvedCount }
                });

            // The method has no other awaits. Awaiting an already completed task continues
            // synchronously, so the caller stays on its current thread.
            await Task.CompletedTask.ConfigureAwait(false);
            return resolvedCount;
        }

        /// <summary>
        /// Null, invalid or erased ids count as unavailable. If there is no active document, or the
        /// edge belongs to another database, the edge counts as available because it cannot be
        /// probed here. Otherwise a read-only open decides the result.
        /// </summary>
        private bool IsEdgeCadObjectUnavailable(EdgeWrapperBase edge)
        {
            if (edge == null || edge.ObjectId.IsNull || !edge.ObjectId.IsValid)
            {
                return true;
            }

            try
            {
                if (edge.ObjectId.IsErased)
                {
                    return true;
                }

                var document = DocumentManager.ActiveDocument;
                if (document?.Database == null || edge.ObjectId.Database != document.Database)
                {
                    return false;
                }

                using (var transaction = TransactionContext.StartTransaction(document, "ReviewManualCommandEdgeProbe"))
                {
                    var cadTransaction = document.Database.TransactionManager.TopTransaction;
                    // GetObject with openErased false is read in the active document's
                    // transaction. A null or erased result marks the edge as deleted.
                    var readObject = cadTransaction?.GetObject(edge.ObjectId, OpenMode.ForRead, false);
                    transaction.Complete();
                    return readObject == null || readObject.IsErased;
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogWarning(
                    "SimplifiedGradingReviewViewModel.IsEdgeCadObjectUnavailable",
                    "Could not confirm edge availability after CAD probe failed",
                    new Dictionary<string, object>
                    {
                        { "EdgeId", edge.ObjectId.IsValid && !edge.ObjectId.IsNull ? edge.ObjectId.Handle.ToString() : string.Empty },
                        { "EdgeHandleId", edge.HandleId ?? string.Empty },
                        { "Message", ex.Message }
                    });
                // A non-critical failure does not prove the edge was erased, so the edge is kept
                // and its issues stay active.
                return false;
            }
        }

        /// <summary>
        /// Example: "_trim" normalizes to "TRIM" and matches. Only TRIM, EXTEND and ERASE qualify.
        /// </summary>
        private static bool IsManualCadEditCommand(string commandName)
        {
            string normalized = NormalizeCadCommandName(commandName);
            return string.Equals(normalized, "TRIM", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "EXTEND", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "ERASE", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsManualCadViewNavigationCommand(string commandName)
        {
            // The set is looked up with the normalized name, so prefixes and case in the raw
            // command name do not matter.
            return ManualCadViewNavigationCommands.Contains(NormalizeCadCommandName(commandName));
        }

        /// <summary>
        /// Every exception from GetSession is swallowed and null is returned, so callers must
        /// accept a missing session.
        /// </summary>
        private static CadDocumentSession TryGetCadSessionForBreadcrumb(Document document)
        {
            try
            {
                return CadCommandGate.GetSession(document);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only these two reason strings count, compared without regard to case.
        /// </summary>
        private static bool IsManualEdgeViewerRefreshReason(string reason)
        {
            return string.Equals(reason, "manual_edge_modified", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(reason, "manual_edge_modified_delayed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank input gives an empty string. Example: " _.acad.Trim " is trimmed, loses "_." and
        /// becomes "ACAD.TRIM". The text after the last dot then gives "TRIM". A trailing dot, as
        /// in "FOO.", is left in place. The final TrimStart strips prefixes that follow the dot, so
        /// "X._LINE" gives "LINE".
        /// </summary>
        private static string NormalizeCadCommandName(string commandName)
        {
            if (string.IsNullOrWhiteSpace(commandName))
            {
                return string.Empty;
            }

            string normalized = commandName.Trim().TrimStart('_', '.', '\'', '-').ToUpperInvariant();
            int lastDot = normalized.LastIndexOf('.');
            if (lastDot >= 0 && lastDot < normalized.Length - 1)
            {
                normalized = normalized.Substring(lastDot + 1);
            }

            return normalized.TrimStart('_', '.', '\'', '-');
        }

        private static Point3dWrapper ClonePoint(Point3dWrapper point)
        {
            // Returns a new instance, so later changes to the copy never reach the source. Null
            // stays null.
            return point == null ? null : new Point3dWrapper(point.X, point.Y, point.Z);
        }

        private static string FormatPoint(Point3dWrapper point)
        {
            // Each coordinate is written with six decimals using the current culture. For example,
            // (1.5, 2, 0) becomes "(1.500000, 2.000000, 0.000000)". Null gives an empty string.
            return point == null ? string.Empty : $"({point.X:F6}, {point.Y:F6}, {point.Z:F6})";
        }
    }
}
