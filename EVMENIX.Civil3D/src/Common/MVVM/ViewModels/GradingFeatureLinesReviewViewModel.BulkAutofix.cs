/*
 * Runs the review panel's "fix all" batch. It snapshots the active issues, turns each into a
 * planner candidate, and lets BulkAutofixPlanner sort them into dismissals, skips, one overlap
 * group and trim/extend chunks, which are then handled in that order. The overlap group and each
 * chunk run as separate work items queued through CadCommandGate on the session captured at the
 * start. A shared tracker, trace session id and flag cleanup list are passed to the per-item
 * handlers through two context classes, and the collected flags are cleared once after all groups.
 * Setup suspends autofocus, publishing and layer notifications before any fix runs, and the
 * finally block undoes them, ending the publish batch before autofocus is restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Services.Autofix;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel
    {
        /// <summary>
        /// Returns early with no side effects when there is no editor, and after printing the
        /// header when the plan is empty. Any exception inside the batch is caught, logged and
        /// written to the command line instead of being rethrown.
        /// </summary>
        private async Task OnAutoFixAllItems()
        {
            // The session captured here is reused for every queued work item and for the final
            // flag cleanup, rather than looking up the active session again.
            var autoFixAllSession = CadCommandGate.GetActiveSession();
            var editor = autoFixAllSession?.Document?.Editor;
            if (editor is null)
                return;

            // ── Phase A: GetActiveIssues() snapshot → plan candidates ──
            var issuesByCandidate = new Dictionary<BulkAutofixCandidate, GradingElementPreparationStatus>();
            // The dictionary indexer is used, so if BuildBulkAutofixCandidate returns a key equal
            // to an earlier one, only the later issue is kept for that candidate.
            foreach (var issue in _issueStateManager.GetActiveIssues())
                issuesByCandidate[BuildBulkAutofixCandidate(issue, autoFixAllSession)] = issue;

            var until = issuesByCandidate.Keys;
            // The hang-length bounds come from DocumentManager's issue-flagging limits, so the
            // planner uses the same limits that decide whether an issue is flagged.
            var options = new BulkAutofixPlanOptions
            {
                MinHangLength = DocumentManager.MinIssueLengthToFlag,
                MaxHangLength = DocumentManager.MaxIssueLengthToFlag,
            };
            // The planner sees only the candidate keys; every work item it returns is mapped back
            // to its issue through ToIssue.
            var plan = BulkAutofixPlanner.Build(until, options);

            // Throws KeyNotFoundException if a work item carries a candidate that is not among the
            // snapshot keys.
            GradingElementPreparationStatus ToIssue(BulkAutofixWorkItem item) => issuesByCandidate[item.Candidate];

            // The summary is printed before the empty check, so an empty plan still reports zero
            // issues.
            editor.WriteMessage(
                $"\n=== AUTO-FIX ALL: {plan.TotalCount} issues " +
                $"({plan.FixableCount} fixable, {plan.Dismissals.Count} dismissable, " +
                $"{plan.TrimExtendChunks.Count} trim/extend chunks) ===\n");
            if (plan.TotalCount == 0)
                return;

            // The tracker counts outcomes against the plan total. The minInterval argument is
            // passed in for it to limit how often progress is reported.
            var tracker = new BulkAutofixProgressTracker(
                plan.TotalCount,
                minInterval: TimeSpan.FromMilliseconds(250));

            // Filled by the dismissals and by the overlap and trim/extend handlers through their
            // contexts. It is read once, after every group has run, which is why it may hold
            // duplicate pairs.
            var flagCleanupTargets = new List<(string IssueId, string FlagId)>();
            // The trace session is opened with a synthetic "bulk" issue carrying empty line and
            // flag ids. Its returned id is passed to every trace, publish and progress call that
            // follows.
            var traceSessionId = BeginAutofixTraceSession(
                new GradingElementPreparationStatus
                {
                    IssueId = "bulk",
                    LineId = string.Empty,
                    FlagId = string.Empty,
                    LotLineIssueType = "BulkAutofix",
                    Description = "Fix All",
                },
                "2d_review_autofix_all",
                new Dictionary<string, object?>
                {
                    ["process_type"] = _currentProcessType.ToString(),
                    ["total"] = plan.TotalCount,
                    ["fixable"] = plan.FixableCount,
                    ["dismissable"] = plan.Dismissals.Count,
                    ["overlaps"] = plan.Overlaps.Count,
                    ["trim_extend"] = plan.TrimExtendCount,
                    ["pre_skipped"] = plan.Skipped.Count,
                    ["chunk_count"] = plan.TrimExtendChunks.Count,
                });
            // These flags record how far setup got, so the finally block only undoes what was
            // actually started. wasAutoFocusEnabled stays false until it is captured.
            var publishBatchActive = false;
            var webViewPublishSuppressedByBulk = false;
            IDisposable? autofixNotificationSuppression = null;
            bool wasAutoFocusEnabled = false;
            System.Exception? faultedException = null;
            try
            {
                // Reset to false in finally, whatever the outcome.
                _bulkAutofixInProgress = true;
                // The prior autofocus setting is captured here and put back in finally.
                wasAutoFocusEnabled = _autoFocusEnabled;
                // Autofocus-follow is switched off for the batch. The
                // suspend entry records what it interrupted.
                _autoFocusEnabled = false;
                // Clears any pending anchor so that no autofocus target saved earlier is acted on
                // during or after the batch.
                _pendingAutofixAutofocusAnchor = null;
                RecordAutofixTraceEvent(
                    traceSessionId,
                    "bulk_focus_suspended",
                    "bulk_autofix",
                    outcome: "suspended",
                    metadata: new Dictionary<string, object?>
                    {
                        ["autofocus_was_enabled"] = wasAutoFocusEnabled,
                        ["focused_issue_id"] = _currentFocusedIssueId ?? string.Empty,
                    });
                // Cancels autofocus work queued before the batch. The same call runs again in
                // finally for work queued while the batch ran.
                CancelPendingAutofocusWork(
                    "OnAutoFixAllItems.Start",
                    traceSessionId: traceSessionId);
                BeginAutofixPublishBatch(nameof(OnAutoFixAllItems), traceSessionId);
                // Each flag is set only after its begin call returns, so if a begin call throws,
                // finally skips the matching end call.
                publishBatchActive = true;
                EnterWebViewPublishSuppression(nameof(OnAutoFixAllItems), traceSessionId);
                webViewPublishSuppressedByBulk = true;
                // The returned handle is disposed in finally, which ends the suppression.
                autofixNotificationSuppression = ProjectLayersLiveSyncService.Instance.SuppressNotifications();
                _trimExtendAutofixInProgress = true;
                MarkAutofixActivity();
                UpdateAutofixSessionState(
                    isBusy: true,
                    phase: "batch_running",
                    traceSessionId: traceSessionId,
                    reason: "OnAutoFixAllItems.Start");
                // The third argument is the same one passed as force: true in finally, so this
                // first "running" state is published even if a report was made moments earlier.
                PublishBulkAutofixProgress(tracker, "running", true, traceSessionId);
                UnfocusElement("OnAutoFixAllItems.Start");

                // Any outcome other than Completed throws into the catch block before any
                // dismissal or fix has touched an issue.
                var preFixClear = await ZoomHelpers.ClearReviewHighlightsAsync(ObjectId.Null);
                if (preFixClear != CadWorkOutcome.Completed)
                    throw new InvalidOperationException($"Pre-autofix highlight cleanup was not completed: {preFixClear}.");

                // ── Dismissals ──
                foreach (var item in plan.Dismissals)
                {
                    var issue = ToIssue(item);
                    // When ResolveIssue returns false, the item is recorded as Failed with
                    // "dismiss_failed", and its flag is not queued for cleanup.
                    var dismissed = _issueStateManager.ResolveIssue(
                        issue.LineId, issue.FlagId, issue.LotLineIssueType, "Manually resolved - flag cleared and issue removed");
                    if (dismissed)
                    {
                        // Only issues that were actually dismissed get the attribute reset and are
                        // added to the cleanup list.
                        UpdateAttributeToNone(issue);
                        flagCleanupTargets.Add((issue.IssueId, issue.FlagId));
                    }

                    RecordBulkAutofixItem(tracker, traceSessionId, issue, item.Kind,
                        dismissed ? BulkAutofixItemOutcome.Dismissed : BulkAutofixItemOutcome.Failed,
                        dismissed ? "dismissed" : "dismiss_failed");
                }

                // Skipped items are never attempted. Their command status is set to "Error" with a
                // message built from the planner's skip reason, and the null-forgiving operator
                // assumes each skipped item carries one.
                foreach (var item in plan.Skipped)
                {
                    var issue = ToIssue(item);
                    _issueStateManager.UpdateCommandStatus(
                        issue.LineId, issue.FlagId, issue.LotLineIssueType,
                        "Error", false,
                        BulkAutofixSkipMessage(item.SkipReason!, item.Candidate));
                    RecordBulkAutofixItem(tracker, traceSessionId, issue, item.Kind,
                        BulkAutofixItemOutcome.Skipped, item.SkipReason);
                }

                // ── Overlaps: one CAD work item for the whole group ──
                if (plan.Overlaps.Count > 0)
                {
                    // The whole overlap group goes into a single work item, and its issues are
                    // resolved in plan order inside it.
                    var overlapIssues = plan.Overlaps.Select(ToIssue).ToList();
                    var overlapGroupRan = false;
                    // The work key joins the session id with an Interlocked counter, so every
                    // queued work item gets a distinct key.
                    var overlapOutcome = await CadCommandGate.EnqueueAsyncOperation(
                        autoFixAllSession!,
                        $"review-autofix:bulk:overlaps:{autoFixAllSession?.Id ?? string.Empty}:{Interlocked.Increment(ref _reviewCadWorkSequence)}",
                        async _ =>
                        {
                            // Set inside the delegate to tell "never executed" apart from "ran but
                            // the outcome was not Completed". Only the first case aborts the
                            // batch; for example, a Failed outcome with overlapGroupRan true moves
                            // on to the trim/extend chunks.
                            overlapGroupRan = true;
                            var ctx = new EvmenixOverlapFixContext(this, overlapIssues, autoFixAllSession!, tracker, traceSessionId, flagCleanupTargets);
                            await EvmenixCommand_FixOverlappingFeatureLineGroups(ctx);
                            return true;
                        },
                        CancellationToken.None,
                        CadWorkPolicy.RequireQuiescence).ConfigureAwait(false);

                    if (overlapOutcome != CadWorkOutcome.Completed && !overlapGroupRan)
                        throw new InvalidOperationException($"Bulk overlap autofix CAD work was not executed: {overlapOutcome}.");

                    // After the group, activity is marked, progress is republished and the trace
                    // is flushed, so partial results are recorded before the chunks start.
                    MarkAutofixActivity();
                    PublishBulkAutofixProgress(tracker, "running", true, traceSessionId);
                    AutofixTraceService.FlushForDocument(autoFixAllSession!.Document);
                }

                // ── Trim/extend chunks: one CAD work item per chunk, yield between ──
                var chunkIndex = 0;
                foreach (var chunk in plan.TrimExtendChunks)
                {
                    // The 1-based chunk number is used only in the error message below.
                    var currentChunk = ++chunkIndex;
                    var chunkIssues = chunk.Select(ToIssue).ToList();
                    // The map is keyed by issue object. The pipe looks up commandByIssue[issue]
                    // for each chunk issue, so every issue in the chunk must have an entry here or
                    // the lookup throws.
                    var chunkCommandByIssue = new Dictionary<GradingElementPreparationStatus, string>();
                    foreach (var item in chunk)
                        chunkCommandByIssue[ToIssue(item)] = item.Command;
                    var chunkRan = false;

                    // Unlike the overlap group, this delegate is synchronous and is queued with
                    // EnqueueAsync.
                    var chunkOutcome = await CadCommandGate.EnqueueAsync(
                        autoFixAllSession!,
                        $"review-autofix:bulk:trim-extend:{autoFixAllSession?.Id ?? string.Empty}:{Interlocked.Increment(ref _reviewCadWorkSequence)}",
                        _ =>
                        {
                            chunkRan = true;
                            var ctx = new EvmenixExtendingFeaturesToAlignmentContext(this, chunkIssues, autoFixAllSession!, tracker, traceSessionId, flagCleanupTargets);
                            // The depth is raised and lowered in try/finally, so it returns to its
                            // earlier value even if the pipe throws.
                            _trimExtendAutofixChunkDepth++;
                            try
                            {
                                EvmenixCommandPipe_ExtendingFeaturesToAlignment(ctx, commandByIssue: chunkCommandByIssue);
                            }
                            finally
                            {
                                _trimExtendAutofixChunkDepth--;
                            }
                            return true;
                        },
                        CancellationToken.None,
                        CadWorkPolicy.RequireQuiescence,
                        CadWorkOutcome.Failed).ConfigureAwait(false);

                    // As with overlaps, the batch aborts only if the chunk was never executed. A
                    // chunk that ran but reported another outcome does not stop later chunks.
                    if (chunkOutcome != CadWorkOutcome.Completed && !chunkRan)
                        throw new InvalidOperationException($"Bulk trim/extend autofix CAD work was not executed: {chunkOutcome} (chunk {currentChunk}).");

                    MarkAutofixActivity();
                    PublishBulkAutofixProgress(tracker, "running", true, traceSessionId);
                    AutofixTraceService.FlushForDocument(autoFixAllSession!.Document);

                    // Yields between chunks so the caller's context can process other work before
                    // the next chunk is queued.
                    await Task.Yield();
                }

                // Flag-marker cleanup runs once after the batch.
                if (flagCleanupTargets.Count > 0)
                {
                    // Drops pairs where both ids are blank. Distinct compares the value tuples
                    // field by field, so an issue added twice with the same flag is cleared once.
                    var cleanupTargets = flagCleanupTargets
                        .Where(target => !string.IsNullOrWhiteSpace(target.IssueId) || !string.IsNullOrWhiteSpace(target.FlagId))
                        .Distinct()
                        .ToList();
                    // The cleanup delegate returns the cleared count, or 0 when
                    // TryClearFlagsInline reports failure. It runs against the captured session,
                    // not whichever session is active.
                    var cleared = await RunSerializedFlagCleanupAsync(
                        () => _flagManager.TryClearFlagsInline(cleanupTargets, out var clearedFlagCount) ? clearedFlagCount : 0,
                        "ClearBulkAutofixFlags",
                        traceMetadata: new Dictionary<string, object?>
                        {
                            ["flag_count"] = cleanupTargets.Count,
                            ["cleanup_path"] = "autofix_all_cad_gate",
                        },
                        sessionOverride: autoFixAllSession).ConfigureAwait(false);
                    // The outcome is "incomplete" whenever the cleared count differs from the
                    // request; for example, 3 cleared out of 5 requested.
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        "bulk_flag_cleanup_complete",
                        "flag_cleanup",
                        outcome: cleared == cleanupTargets.Count ? "completed" : "incomplete",
                        metadata: new Dictionary<string, object?>
                        {
                            ["requested"] = cleanupTargets.Count,
                            ["cleared"] = cleared,
                        });
                }

                // Resolved is shown against FixableCount only. Dismissed and skipped items are
                // reported separately, although the tracker counted them as well.
                editor.WriteMessage(
                    $"=== AUTO-FIX ALL DONE: {tracker.Resolved}/{plan.FixableCount} fixable issues " +
                    $"resolved, {tracker.Failed} failed, {tracker.Skipped} skipped, {tracker.Dismissed} dismissed ===\n");
            }
            catch (Exception ex)
            {
                // Kept so that finally can report "faulted" and attach the exception to the trace
                // session.
                faultedException = ex;
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnAutoFixAllItems",
                    "=== FAILED TO AUTO-FIX ALL ISSUES ===",
                    ex,
                    new Dictionary<string, object?>
                    {
                        ["Completed"] = tracker.Completed,
                        ["Total"] = tracker.Total
                    });
                // Writing to the command line may itself fail. Non-critical failures there are
                // swallowed so they do not replace the batch failure; critical ones still
                // propagate.
                try
                {
                    editor.WriteMessage($"=== AUTO-FIX ALL FAILED after {tracker.Completed}/{tracker.Total} issues: {ex.Message} ===\n");
                }
                catch (Exception commandLineEx) when (!ExceptionHelper.IsCriticalException(commandLineEx))
                {
                    // Command-line feedback is secondary to preserving the original batch failure.
                }
            }
            finally
            {
                // The finally block releases the trim/extend flag and notification suppression
                // first, and ends web view suppression only if it had started.
                _trimExtendAutofixInProgress = false;
                autofixNotificationSuppression?.Dispose();
                autofixNotificationSuppression = null;
                if (webViewPublishSuppressedByBulk)
                    ExitWebViewPublishSuppression(nameof(OnAutoFixAllItems), traceSessionId);
                // This one value drives the reason strings, the final progress state and whether
                // the trace is faulted or completed.
                var autofixCompletionState = faultedException == null ? "completed" : "faulted";
                var telemetryMetadata = new Dictionary<string, object?>
                {
                    ["total"] = tracker.Total,
                    ["completed"] = tracker.Completed,
                    ["resolved"] = tracker.Resolved,
                    ["failed"] = tracker.Failed,
                    ["skipped"] = tracker.Skipped,
                    ["dismissed"] = tracker.Dismissed,
                };

                // The final state publish is queued only while the view model is not disposed. It
                // persists JSON and refreshes the UI, and its reason says whether the run
                // completed or faulted.
                if (!_disposed)
                {
                    QueueBackgroundTask(
                        PublishStateAsync(
                            uiOperation: nameof(OnAutoFixAllItems),
                            persistJson: true,
                            refreshUi: true,
                            reason: $"Auto-fix all {autofixCompletionState}",
                            traceSessionId: traceSessionId),
                        "AutofixAllPublish");
                }

                // The session state goes back to idle whether or not a final
                // publish could be queued.
                UpdateAutofixSessionState(
                    isBusy: false,
                    phase: "idle",
                    traceSessionId: traceSessionId,
                    reason: $"{nameof(OnAutoFixAllItems)}.{autofixCompletionState}");
                // Forced, so the final completed or faulted state is always published regardless
                // of how recently progress was reported.
                PublishBulkAutofixProgress(tracker, autofixCompletionState, force: true, traceSessionId: traceSessionId);

                // The trace session is closed only when a non-blank id was returned at the start.
                if (!string.IsNullOrWhiteSpace(traceSessionId))
                {
                    if (faultedException != null)
                    {
                        FaultAutofixTraceSession(traceSessionId, faultedException, "faulted", telemetryMetadata);
                    }
                    else
                    {
                        CompleteAutofixTraceSession(traceSessionId, "completed", telemetryMetadata);
                    }
                }

                // Awaited, and only if the batch began. It runs after the final publish is queued
                // and the trace is closed, and before autofocus is restored.
                if (publishBatchActive)
                    await EndAutofixPublishBatchAsync(nameof(OnAutoFixAllItems), traceSessionId).ConfigureAwait(false);
                _bulkAutofixInProgress = false;
                // Restores the setting captured at the start of the try block.
                _autoFocusEnabled = wasAutoFocusEnabled;
                // Cancels autofocus work that was queued while the batch was running.
                CancelPendingAutofocusWork(
                    "OnAutoFixAllItems.End",
                    traceSessionId: traceSessionId);
                // The drawing is refreshed only after a run without a fault.
                if (!_disposed && faultedException == null)
                    ForceDrawingRefresh();
            }
        }

        /// <summary>
        /// Raised while a bulk trim/extend chunk runs its pipe, lowered when it ends.
        /// </summary>
        private int _trimExtendAutofixChunkDepth;

        /// <summary>
        /// Resolves the overlap issues of a bulk run one after another in the run's CAD work
        /// item. Each outcome goes to the tracker, and the flags of resolved rows to the run's
        /// flag cleanup list.
        /// </summary>
        private async Task EvmenixCommand_FixOverlappingFeatureLineGroups(EvmenixOverlapFixContext ctx)
        {
            // Each issue is awaited before the next starts, so the overlap fixes never run
            // concurrently inside the group's single work item.
            foreach (var issue in ctx.Issues)
            {
                await ResolveOverlapForBulkAsync(issue, ctx.Session, ctx.TraceSessionId, ctx.Tracker, ctx.FlagCleanupTargets);
            }
        }

        /// <summary>
        /// Runs one conflict-free trim/extend chunk on the session's drawing: each issue gets the
        /// command planned for it, issues no longer active are skipped, and every item result is
        /// applied to the issue state as it finishes.
        /// </summary>
        private void EvmenixCommandPipe_ExtendingFeaturesToAlignment(
            EvmenixExtendingFeaturesToAlignmentContext ctx,
            IReadOnlyDictionary<GradingElementPreparationStatus, string> commandByIssue)
        {
            // The executor gets a request builder that looks up the planned command per issue,
            // IsIssueStillActive as the filter, the lot lines that are EdgeWrapperBase, and a
            // callback that applies each result to the tracker, trace and cleanup list.
            BulkTrimExtendExecutor.ExecuteChunk(
                ctx.Session.Document,
                ctx.Issues,
                issue => BuildBulkTrimExtendRequest(issue, commandByIssue[issue]),
                IsIssueStillActive,
                _gradingLotLines.OfType<EdgeWrapperBase>(),
                result => ApplyBulkTrimExtendResult(result, ctx.TraceSessionId, ctx.Tracker, ctx.FlagCleanupTargets));
        }

        /// <summary>
        /// The overlap issues of one bulk autofix run, with the run's session, tracker, trace
        /// session and flag cleanup list.
        /// </summary>
        private sealed class EvmenixOverlapFixContext
        {
            /// <summary>
            /// Only references are stored, so handlers that append to FlagCleanupTargets are adding
            /// to the same list the batch clears at the end.
            /// </summary>
            public EvmenixOverlapFixContext(
                GradingFeatureLinesReviewViewModel owner,
                IReadOnlyList<GradingElementPreparationStatus> issues,
                CadDocumentSession session,
                BulkAutofixProgressTracker tracker,
                string traceSessionId,
                List<(string IssueId, string FlagId)> flagCleanupTargets)
            {
                Owner = owner;
                Issues = issues;
                Session = session;
                Tracker = tracker;
                TraceSessionId = traceSessionId;
                FlagCleanupTargets = flagCleanupTargets;
            }

            public GradingFeatureLinesReviewViewModel Owner { get; }
            public IReadOnlyList<GradingElementPreparationStatus> Issues { get; }
            public CadDocumentSession Session { get; }
            public BulkAutofixProgressTracker Tracker { get; }
            public string TraceSessionId { get; }
            public List<(string IssueId, string FlagId)> FlagCleanupTargets { get; }
        }

        /// <summary>
        /// The issues of one bulk trim/extend chunk, with the run's session, tracker, trace
        /// session and flag cleanup list.
        /// </summary>
        private sealed class EvmenixExtendingFeaturesToAlignmentContext
        {
            /// <summary>
            /// Holds the same run-wide references as the overlap context, here with a single
            /// chunk's issues. The cleanup list is shared with the batch in the same way.
            /// </summary>
            public EvmenixExtendingFeaturesToAlignmentContext(
                GradingFeatureLinesReviewViewModel owner,
                IReadOnlyList<GradingElementPreparationStatus> issues,
                CadDocumentSession session,
                BulkAutofixProgressTracker tracker,
                string traceSessionId,
                List<(string IssueId, string FlagId)> flagCleanupTargets)
            {
                Owner = owner;
                Issues = issues;
                Session = session;
                Tracker = tracker;
                TraceSessionId = traceSessionId;
                FlagCleanupTargets = flagCleanupTargets;
            }

            public GradingFeatureLinesReviewViewModel Owner { get; }
            public IReadOnlyList<GradingElementPreparationStatus> Issues { get; }
            public CadDocumentSession Session { get; }
            public BulkAutofixProgressTracker Tracker { get; }
            public string TraceSessionId { get; }
            public List<(string IssueId, string FlagId)> FlagCleanupTargets { get; }
        }
    }
}
