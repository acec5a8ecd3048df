/*
 * Watches AutoCAD command start, end and cancel events for the grading review panel and sorts each
 * command into three kinds: a manual edit, user view navigation, or a focus ZOOM issued by the
 * review itself. For every command it writes trace events, and for view commands it also writes
 * crash breadcrumbs. User navigation bumps a shared sequence counter and cancels pending autofocus
 * work. For a manual edit, the start handler records which edges belong to active issues and
 * attaches database handlers for the length of the command. Those handlers count object events,
 * mark touched candidate edges dirty and subscribe once to application Idle. The end and cancel
 * handlers stop that trace before scheduling edge reconciliation. All per-command trace state is
 * guarded by _manualCadActiveCommandTraceLock.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Helpers;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        #region AutoFocus Manual CAD Edit Command Monitor

        /// <summary>
        /// Runs when a command is about to start. The classification flags are computed once here,
        /// so the breadcrumb, the trace event and the early return below all agree on them. Only
        /// commands classified as manual edits go on to start an active trace.
        /// </summary>
        private void OnManualCadEditCommandWillStart(
            object sender,
            Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
        {
            // A missing event argument gives an empty name, which goes through the classification
            // helpers instead of throwing here.
            string commandName = e?.GlobalCommandName ?? string.Empty;
            string normalizedCommandName = NormalizeCadCommandName(commandName);
            bool isManualEditCommand = IsManualCadEditCommand(commandName);
            bool isViewNavigationCommand = IsManualCadViewNavigationCommand(commandName);
            // Falls back to the stored event document when the sender is not a Document, so the
            // trace still has a database to attach to.
            Document document = sender as Document ?? _manualCadCommandEventDocument;
            var session = TryGetCadSessionForBreadcrumb(document);
            // A volatile read gives the current counter value without taking a lock. It is
            // replaced below only when this command itself bumps the counter.
            int viewInteractionSequence = Volatile.Read(ref _manualCadViewInteractionSequence);
            long programmaticFocusCommandInstanceId = 0;
            // A ZOOM counts as programmatic only when ZoomHelpers reports a pending focus command
            // instance for this session. Otherwise the out id stays 0 and is logged as 0. Any
            // other command name skips the lookup through short-circuit evaluation.
            bool isProgrammaticFocusViewCommand = string.Equals(normalizedCommandName, "ZOOM", StringComparison.OrdinalIgnoreCase)
                && ZoomHelpers.TryGetProgrammaticFocusViewCommandInstanceId(session?.Id, out programmaticFocusCommandInstanceId);

            // Only user-driven view navigation bumps the sequence and cancels pending autofocus
            // work. A programmatic focus zoom falls to the else branch and leaves both alone, so
            // the review's own zoom does not cancel its own autofocus work.
            if (isViewNavigationCommand && !isProgrammaticFocusViewCommand)
            {
                // Interlocked.Increment returns the new value, so the breadcrumb logs the sequence
                // this command created. For example, a counter at 4 becomes 5, and 5 is recorded.
                viewInteractionSequence = Interlocked.Increment(ref _manualCadViewInteractionSequence);
                CancelPendingAutofocusWork(
                    $"ManualViewNavigation.{normalizedCommandName}",
                    null,
                    true);
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-view-command-started",
                    TryGetCadSessionForBreadcrumb(document),
                    category: "review-view-navigation",
                    message: "started",
                    data: new Dictionary<string, object>
                    {
                        ["commandName"] = commandName,
                        ["normalizedCommandName"] = normalizedCommandName,
                        ["viewInteractionSequence"] = viewInteractionSequence,
                        ["isProgrammaticFocusViewCommand"] = isProgrammaticFocusViewCommand,
                        ["programmaticFocusCommandInstanceId"] = programmaticFocusCommandInstanceId,
                        ["focusedIssueId"] = _currentFocusedIssueId ?? string.Empty,
                        ["processType"] = _currentProcessType.ToString(),
                        ["autoFocusEnabled"] = _autoFocusEnabled
                    },
                    addAsNavigationBoundary: true);
            }
            else if (isProgrammaticFocusViewCommand)
            {
                // Reached for a programmatic focus zoom whether or not that zoom is also
                // classified as view navigation. It only records a breadcrumb with a distinct
                // message.
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-view-command-started",
                    TryGetCadSessionForBreadcrumb(document),
                    category: "review-view-navigation",
                    message: "started_programmatic_focus",
                    data: new Dictionary<string, object>
                    {
                        ["commandName"] = commandName,
                        ["normalizedCommandName"] = normalizedCommandName,
                        ["viewInteractionSequence"] = viewInteractionSequence,
                        ["isProgrammaticFocusViewCommand"] = true,
                        ["programmaticFocusCommandInstanceId"] = programmaticFocusCommandInstanceId,
                        ["focusedIssueId"] = _currentFocusedIssueId ?? string.Empty,
                        ["processType"] = _currentProcessType.ToString(),
                        ["autoFocusEnabled"] = _autoFocusEnabled
                    },
                    addAsNavigationBoundary: true);
            }

            // Every command is traced, with force set, before the filter below, with an outcome of
            // candidate or ignored. Ignored commands therefore still appear in the trace. The
            // active issue count and edge count are recomputed on each call.
            RecordAutofixUiTraceEvent(
                issueId: null,
                eventName: "manual_cad_command_started",
                component: "manual_edge_monitor",
                outcome: isManualEditCommand ? "candidate" : "ignored",
                data: new Dictionary<string, object>
                {
                    ["command_name"] = commandName,
                    ["normalized_command_name"] = normalizedCommandName,
                    ["is_manual_edit_command"] = isManualEditCommand,
                    ["is_view_navigation_command"] = isViewNavigationCommand,
                    ["is_programmatic_focus_view_command"] = isProgrammaticFocusViewCommand,
                    ["view_interaction_sequence"] = viewInteractionSequence,
                    ["active_issue_count"] = _issueStateManager.GetActiveIssues().Count,
                    ["grading_edge_count"] = _gradingLotLines?.OfType<EdgeWrapperBase>().Count() ?? 0,
                    ["programmatic_focus_command_instance_id"] = programmaticFocusCommandInstanceId
                },
                force: true);

            // Commands that are not edits stop here. The view navigation handling above needs
            // nothing after this point.
            if (!isManualEditCommand)
            {
                return;
            }

            // Captures the candidate edges and attaches the database handlers for the duration of
            // this edit command.
            StartManualCadActiveCommandTrace(document, commandName);
        }

        /// <summary>
        /// Runs when a command completes. It repeats the start handler's classification and closes
        /// out any programmatic focus zoom. For manual edits it stops the active trace before
        /// scheduling edge reconciliation.
        /// </summary>
        private void OnManualCadEditCommandEnded(
            object sender,
            Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
        {
            string commandName = e?.GlobalCommandName ?? string.Empty;
            string normalizedCommandName = NormalizeCadCommandName(commandName);
            bool isManualEditCommand = IsManualCadEditCommand(commandName);
            bool isViewNavigationCommand = IsManualCadViewNavigationCommand(commandName);
            Document document = sender as Document ?? _manualCadCommandEventDocument;
            var session = TryGetCadSessionForBreadcrumb(document);
            int viewInteractionSequence = Volatile.Read(ref _manualCadViewInteractionSequence);
            long programmaticFocusCommandInstanceId = 0;
            bool isProgrammaticFocusViewCommand = string.Equals(normalizedCommandName, "ZOOM", StringComparison.OrdinalIgnoreCase)
                && ZoomHelpers.TryGetProgrammaticFocusViewCommandInstanceId(session?.Id, out programmaticFocusCommandInstanceId);

            // Unlike the start handler, ending navigation leaves the sequence counter and
            // autofocus work untouched. It only records the boundary.
            if (isViewNavigationCommand)
            {
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-view-command-ended",
                    TryGetCadSessionForBreadcrumb(document),
                    category: "review-view-navigation",
                    message: isProgrammaticFocusViewCommand
                        ? "ended_programmatic_focus"
                        : "ended",
                    data: new Dictionary<string, object>
                    {
                        ["commandName"] = commandName,
                        ["normalizedCommandName"] = normalizedCommandName,
                        ["viewInteractionSequence"] = viewInteractionSequence,
                        ["isProgrammaticFocusViewCommand"] = isProgrammaticFocusViewCommand,
                        ["programmaticFocusCommandInstanceId"] = programmaticFocusCommandInstanceId,
                        ["focusedIssueId"] = _currentFocusedIssueId ?? string.Empty,
                        ["processType"] = _currentProcessType.ToString(),
                        ["autoFocusEnabled"] = _autoFocusEnabled
                    },
                    addAsNavigationBoundary: true);

                // The focus zoom instance found by the lookup is completed here and also in the
                // cancel handler, so it is marked complete whether the zoom finishes or is
                // cancelled. The call sits inside the navigation branch, so it runs only when ZOOM
                // is also classified as navigation.
                if (isProgrammaticFocusViewCommand)
                {
                    ZoomHelpers.CompleteProgrammaticFocusViewCommand(programmaticFocusCommandInstanceId);
                }
            }

            RecordAutofixUiTraceEvent(
                issueId: null,
                eventName: "manual_cad_command_observed",
                component: "manual_edge_monitor",
                outcome: isManualEditCommand ? "candidate" : "ignored",
                data: new Dictionary<string, object>
                {
                    ["command_name"] = commandName,
                    ["normalized_command_name"] = normalizedCommandName,
                    ["is_manual_edit_command"] = isManualEditCommand,
                    ["is_view_navigation_command"] = isViewNavigationCommand,
                    ["is_programmatic_focus_view_command"] = isProgrammaticFocusViewCommand,
                    ["view_interaction_sequence"] = viewInteractionSequence,
                    ["active_issue_count"] = _issueStateManager.GetActiveIssues().Count,
                    ["grading_edge_count"] = _gradingLotLines?.OfType<EdgeWrapperBase>().Count() ?? 0,
                    ["programmatic_focus_command_instance_id"] = programmaticFocusCommandInstanceId
                },
                force: true);

            // Only manual edits stop the trace and schedule reconciliation.
            if (!isManualEditCommand)
            {
                return;
            }

            // The trace is stopped before reconciliation is scheduled, so its database handlers
            // and Idle subscription are detached and its counters logged first.
            StopManualCadActiveCommandTrace(document, "ended", commandName);

            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.OnManualCadEditCommandEnded",
                "Manual CAD edit command ended; scheduling edge reconciliation",
                new Dictionary<string, object>
                {
                    ["CommandName"] = commandName,
                    ["Disposed"] = _disposed,
                    ["TrimExtendAutofixInProgress"] = _trimExtendAutofixInProgress
                });
            ScheduleManualCadCommandReconcile(commandName);
        }

        /// <summary>
        /// Runs when a command is cancelled or fails. It follows the same flow as the ended
        /// handler, with cancelled_or_failed added to its breadcrumb messages and trace outcomes.
        /// </summary>
        private void OnManualCadEditCommandCancelledOrFailed(
            object sender,
            Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
        {
            string commandName = e?.GlobalCommandName ?? string.Empty;
            string normalizedCommandName = NormalizeCadCommandName(commandName);
            bool isManualEditCommand = IsManualCadEditCommand(commandName);
            bool isViewNavigationCommand = IsManualCadViewNavigationCommand(commandName);
            Document document = sender as Document ?? _manualCadCommandEventDocument;
            var session = TryGetCadSessionForBreadcrumb(document);
            int viewInteractionSequence = Volatile.Read(ref _manualCadViewInteractionSequence);
            long programmaticFocusCommandInstanceId = 0;
            bool isProgrammaticFocusViewCommand = string.Equals(normalizedCommandName, "ZOOM", StringComparison.OrdinalIgnoreCase)
                && ZoomHelpers.TryGetProgrammaticFocusViewCommandInstanceId(session?.Id, out programmaticFocusCommandInstanceId);

            if (isViewNavigationCommand)
            {
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-view-command-ended",
                    TryGetCadSessionForBreadcrumb(document),
                    category: "review-view-navigation",
                    message: isProgrammaticFocusViewCommand
                        ? "cancelled_or_failed_programmatic_focus"
                        : "cancelled_or_failed",
                    data: new Dictionary<string, object>
                    {
                        ["commandName"] = commandName,
                        ["normalizedCommandName"] = normalizedCommandName,
                        ["viewInteractionSequence"] = viewInteractionSequence,
                        ["isProgrammaticFocusViewCommand"] = isProgrammaticFocusViewCommand,
                        ["programmaticFocusCommandInstanceId"] = programmaticFocusCommandInstanceId,
                        ["focusedIssueId"] = _currentFocusedIssueId ?? string.Empty,
                        ["processType"] = _currentProcessType.ToString(),
                        ["autoFocusEnabled"] = _autoFocusEnabled
                    },
                    addAsNavigationBoundary: true);

                if (isProgrammaticFocusViewCommand)
                {
                    ZoomHelpers.CompleteProgrammaticFocusViewCommand(programmaticFocusCommandInstanceId);
                }
            }

            // The event name is the same as on the ended path. Only the outcome suffix tells a
            // cancelled or failed command apart from one that completed.
            RecordAutofixUiTraceEvent(
                issueId: null,
                eventName: "manual_cad_command_observed",
                component: "manual_edge_monitor",
                outcome: isManualEditCommand ? "candidate_cancelled_or_failed" : "ignored_cancelled_or_failed",
                data: new Dictionary<string, object>
                {
                    ["command_name"] = commandName,
                    ["normalized_command_name"] = normalizedCommandName,
                    ["is_manual_edit_command"] = isManualEditCommand,
                    ["is_view_navigation_command"] = isViewNavigationCommand,
                    ["is_programmatic_focus_view_command"] = isProgrammaticFocusViewCommand,
                    ["view_interaction_sequence"] = viewInteractionSequence,
                    ["active_issue_count"] = _issueStateManager.GetActiveIssues().Count,
                    ["grading_edge_count"] = _gradingLotLines?.OfType<EdgeWrapperBase>().Count() ?? 0,
                    ["programmatic_focus_command_instance_id"] = programmaticFocusCommandInstanceId
                },
                force: true);

            if (!isManualEditCommand)
            {
                return;
            }

            StopManualCadActiveCommandTrace(document, "cancelled_or_failed", commandName);

            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.OnManualCadEditCommandCancelledOrFailed",
                "Manual CAD edit command cancelled/failed; scheduling conservative reconciliation",
                new Dictionary<string, object>
                {
                    ["CommandName"] = commandName,
                    ["Disposed"] = _disposed
                });
            // Reconciliation is scheduled on this path as well, so edges are rechecked however the
            // edit command ends.
            ScheduleManualCadCommandReconcile(commandName);
        }

        /// <summary>
        /// Captures the candidate edge ids for this command, resets all per-command state and
        /// attaches the three database handlers. It does nothing after disposal or when there is no
        /// database. The trace then stays off, so later database events and Stop calls return
        /// early.
        /// </summary>
        private void StartManualCadActiveCommandTrace(Document doc, string commandName)
        {
            if (_disposed || doc?.Database == null)
            {
                return;
            }

            // Candidate ids are built outside the lock. Null edges and null or invalid ObjectIds
            // are skipped, and the HashSet drops duplicates.
            var candidateEdges = GetManualCadCommandCandidateEdges();
            var candidateIds = new HashSet<ObjectId>();
            foreach (EdgeWrapperBase edge in candidateEdges)
            {
                if (edge != null && !edge.ObjectId.IsNull && edge.ObjectId.IsValid)
                {
                    candidateIds.Add(edge.ObjectId);
                }
            }

            lock (_manualCadActiveCommandTraceLock)
            {
                // A trace still running from an earlier command is detached from this document
                // first. C# event += adds a second subscription, so attaching twice would run each
                // handler twice and double every count.
                if (_manualCadActiveCommandTraceRunning)
                {
                    DetachManualCadActiveDatabaseTrace(doc);
                }

                // All per-command state is replaced while the lock is held. A database event
                // handled at the same time therefore sees either the old trace or the fully reset
                // new one, never a mix of the two.
                _manualCadActiveCommandTraceRunning = true;
                _manualCadActiveCommandName = commandName ?? string.Empty;
                _manualCadActiveCommandStartedAtUtc = DateTimeOffset.UtcNow;
                _manualCadActiveCommandCandidateIds = candidateIds;
                _manualCadActiveCommandTouchedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Collects the candidate ids touched during this command.
                // ScheduleManualCadActiveCommandIdleReconcile fills it.
                _manualCadActiveDirtyCandidateIds = new HashSet<ObjectId>();
                _manualCadActiveOpenedForModifyCount = 0;
                _manualCadActiveModifiedCount = 0;
                _manualCadActiveErasedCount = 0;
                _manualCadActiveCandidateEventCount = 0;
                // MinValue marks that no candidate has been dirtied yet in this command.
                _manualCadActiveLastDirtyAtUtc = DateTimeOffset.MinValue;

                // Handlers are attached only after the state is reset, so the first event lands in
                // fresh counters.
                doc.Database.ObjectOpenedForModify += OnManualCadDatabaseObjectOpenedForModify;
                doc.Database.ObjectModified += OnManualCadDatabaseObjectModified;
                doc.Database.ObjectErased += OnManualCadDatabaseObjectErased;
            }

            RecordAutofixUiTraceEvent(
                issueId: null,
                eventName: "manual_cad_active_command_trace_started",
                component: "manual_edge_monitor",
                outcome: "started",
                data: new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["candidate_edge_count"] = candidateIds.Count,
                    ["active_issue_count"] = _issueStateManager.GetActiveIssues().Count
                },
                force: true);
        }

        /// <summary>
        /// Returns the lot line edges that belong to an active issue, matching each issue's LineId
        /// through DtoHandleMatchesEdge. The cost is the number of edges times the number of
        /// issues. With no lot lines or no active issues it returns an empty list, so no database
        /// event matches a candidate and no idle reconcile is scheduled. For example, edges A, B
        /// and C with two issues that both point at B yield [B].
        /// </summary>
        private List<EdgeWrapperBase> GetManualCadCommandCandidateEdges()
        {
            var activeIssues = _issueStateManager.GetActiveIssues();
            if (_gradingLotLines == null || activeIssues.Count == 0)
            {
                return new List<EdgeWrapperBase>();
            }

            return _gradingLotLines
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge != null && activeIssues.Any(issue => EdgeWrapperBase.DtoHandleMatchesEdge(
                    issue.LineId,
                    edge)))
                .ToList();
        }

        /// <summary>
        /// Detaches the handlers and the Idle subscription, snapshots the counters and resets state
        /// under the lock, then logs outside it. It returns at once when no trace is running, so a
        /// second stop for the same command does nothing.
        /// </summary>
        private void StopManualCadActiveCommandTrace(Document doc, string outcome, string commandName)
        {
            string activeCommandName;
            DateTimeOffset startedAt;
            int openedForModifyCount;
            int modifiedCount;
            int erasedCount;
            int candidateEventCount;
            int candidateIdCount;
            string touchedHandlesSummary;

            lock (_manualCadActiveCommandTraceLock)
            {
                if (!_manualCadActiveCommandTraceRunning)
                {
                    return;
                }

                // Detaching happens under the lock and before the reset, so a database event that
                // arrives later finds the trace stopped and returns early.
                DetachManualCadActiveDatabaseTrace(doc);
                DetachManualCadActiveIdleReconcile();

                activeCommandName = _manualCadActiveCommandName;
                startedAt = _manualCadActiveCommandStartedAtUtc;
                openedForModifyCount = _manualCadActiveOpenedForModifyCount;
                modifiedCount = _manualCadActiveModifiedCount;
                erasedCount = _manualCadActiveErasedCount;
                candidateEventCount = _manualCadActiveCandidateEventCount;
                candidateIdCount = _manualCadActiveCommandCandidateIds?.Count ?? 0;
                // At most 20 touched handles go into the summary, in HashSet enumeration order,
                // which is not insertion order.
                touchedHandlesSummary = string.Join(
                    ",",
                    _manualCadActiveCommandTouchedHandles.Take(20));

                // Fresh empty collections are assigned instead of null, so later Contains and Add
                // calls on them need no null check.
                _manualCadActiveCommandTraceRunning = false;
                _manualCadActiveCommandName = string.Empty;
                _manualCadActiveCommandStartedAtUtc = DateTimeOffset.MinValue;
                _manualCadActiveCommandCandidateIds = new HashSet<ObjectId>();
                _manualCadActiveCommandTouchedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _manualCadActiveDirtyCandidateIds = new HashSet<ObjectId>();
                _manualCadActiveOpenedForModifyCount = 0;
                _manualCadActiveModifiedCount = 0;
                _manualCadActiveErasedCount = 0;
                _manualCadActiveCandidateEventCount = 0;
                _manualCadActiveLastDirtyAtUtc = DateTimeOffset.MinValue;
            }

            // MinValue means no start time was set and gives 0. Math.Max clamps a negative span
            // from a clock change to 0. For example, a trace started 1.250 s ago gives 1250.
            long durationMs = startedAt == DateTimeOffset.MinValue
                ? 0
                : (long)Math.Max(0, (DateTimeOffset.UtcNow - startedAt).TotalMilliseconds);

            RecordAutofixUiTraceEvent(
                issueId: null,
                eventName: "manual_cad_active_command_trace_stopped",
                component: "manual_edge_monitor",
                durationMs: durationMs,
                outcome: outcome ?? "stopped",
                data: new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["active_command_name"] = activeCommandName ?? string.Empty,
                    ["candidate_edge_count"] = candidateIdCount,
                    ["opened_for_modify_count"] = openedForModifyCount,
                    ["modified_count"] = modifiedCount,
                    ["erased_count"] = erasedCount,
                    ["candidate_event_count"] = candidateEventCount,
                    ["touched_candidate_handles"] = touchedHandlesSummary
                },
                force: true);
        }

        /// <summary>
        /// Removing a handler that is not attached does nothing in C#, so this can run whether or
        /// not the trace attached to this document. Errors are logged, not rethrown, so Stop still
        /// resets its state.
        /// </summary>
        private void DetachManualCadActiveDatabaseTrace(Document doc)
        {
            try
            {
                if (doc?.Database == null)
                {
                    return;
                }

                doc.Database.ObjectOpenedForModify -= OnManualCadDatabaseObjectOpenedForModify;
                doc.Database.ObjectModified -= OnManualCadDatabaseObjectModified;
                doc.Database.ObjectErased -= OnManualCadDatabaseObjectErased;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.DetachManualCadActiveDatabaseTrace",
                    "Error detaching manual CAD active database trace",
                    ex);
            }
        }

        /// <summary>
        /// The subscribed flag keeps Idle -= from running when no Idle handler was attached.
        /// </summary>
        private void DetachManualCadActiveIdleReconcile()
        {
            if (!_manualCadActiveIdleReconcileSubscribed)
            {
                return;
            }

            try
            {
                AcadApp.Idle -= OnManualCadActiveCommandIdleReconcile;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.DetachManualCadActiveIdleReconcile",
                    "Error detaching manual CAD active idle reconcile",
                    ex);
            }
            finally
            {
                // The flag is cleared even if removal throws, so the next dirty candidate
                // subscribes again.
                _manualCadActiveIdleReconcileSubscribed = false;
            }
        }

        /// <summary>
        /// The three database handlers only forward the object and an event kind string. All
        /// filtering and counting happens in RecordManualCadActiveDatabaseEvent.
        /// </summary>
        private void OnManualCadDatabaseObjectOpenedForModify(
            object sender,
            ObjectEventArgs e)
        {
            RecordManualCadActiveDatabaseEvent(e?.DBObject, "opened_for_modify");
        }

        private void OnManualCadDatabaseObjectModified(
            object sender,
            ObjectEventArgs e)
        {
            RecordManualCadActiveDatabaseEvent(e?.DBObject, "modified");
        }

        private void OnManualCadDatabaseObjectErased(
            object sender,
            ObjectErasedEventArgs e)
        {
            // Erased carries the event's flag, which is logged as it is. An erase event still
            // increments the erased count whatever that flag holds.
            RecordManualCadActiveDatabaseEvent(e?.DBObject, "erased", e?.Erased);
        }

        /// <summary>
        /// Counts every opened-for-modify, modified and erased event on the database while a trace
        /// runs. Only events on candidate edges record their handle, bump the candidate count,
        /// schedule an idle reconcile and write a trace event.
        /// </summary>
        private void RecordManualCadActiveDatabaseEvent(
            DBObject dbObject,
            string eventKind,
            bool? erased = null)
        {
            if (dbObject == null)
            {
                return;
            }

            string activeCommandName;
            string handle = string.Empty;
            bool matchesCandidate;
            int candidateEventCount;
            int openedForModifyCount;
            int modifiedCount;
            int erasedCount;
            long durationMs;

            // The handle is read before taking the lock, and any exception falls back to an empty
            // string. The event is still counted and can still schedule a reconcile; only its
            // handle is left out of the touched set.
            try
            {
                handle = dbObject.Handle.ToString();
            }
            catch
            {
                handle = string.Empty;
            }

            lock (_manualCadActiveCommandTraceLock)
            {
                // Events that arrive with no trace running are ignored. This covers handlers that
                // fire after Stop has reset the state.
                if (!_manualCadActiveCommandTraceRunning)
                {
                    return;
                }

                activeCommandName = _manualCadActiveCommandName;
                matchesCandidate = _manualCadActiveCommandCandidateIds != null
                    && _manualCadActiveCommandCandidateIds.Contains(dbObject.ObjectId);

                // The kind string, compared without regard to case, picks the counter. A kind that
                // matches none of the three increments no counter but can still count as a
                // candidate event.
                if (string.Equals(eventKind, "opened_for_modify", StringComparison.OrdinalIgnoreCase))
                {
                    _manualCadActiveOpenedForModifyCount++;
                }
                else if (string.Equals(eventKind, "modified", StringComparison.OrdinalIgnoreCase))
                {
                    _manualCadActiveModifiedCount++;
                }
                else if (string.Equals(eventKind, "erased", StringComparison.OrdinalIgnoreCase))
                {
                    _manualCadActiveErasedCount++;
                }

                // Only candidate matches advance the candidate count and add to the touched
                // handles. Both branches copy the count so it can be logged outside the lock.
                if (matchesCandidate)
                {
                    _manualCadActiveCandidateEventCount++;
                    candidateEventCount = _manualCadActiveCandidateEventCount;
                    if (!string.IsNullOrWhiteSpace(handle))
                    {
                        _manualCadActiveCommandTouchedHandles.Add(handle);
                    }
                }
                else
                {
                    candidateEventCount = _manualCadActiveCandidateEventCount;
                }

                openedForModifyCount = _manualCadActiveOpenedForModifyCount;
                modifiedCount = _manualCadActiveModifiedCount;
                erasedCount = _manualCadActiveErasedCount;
                durationMs = _manualCadActiveCommandStartedAtUtc == DateTimeOffset.MinValue
                    ? 0
                    : (long)Math.Max(0, (DateTimeOffset.UtcNow - _manualCadActiveCommandStartedAtUtc).TotalMilliseconds);
            }

            // Non-candidate events end here, so edits to unrelated objects neither schedule work
            // nor write per-event trace records.
            if (!matchesCandidate)
            {
                return;
            }

            // Scheduling runs after the lock is released, because this call takes the same lock
            // itself.
            ScheduleManualCadActiveCommandIdleReconcile(dbObject.ObjectId, handle, eventKind);

            RecordAutofixUiTraceEvent(
                issueId: null,
                eventName: "manual_cad_active_database_event",
                component: "manual_edge_monitor",
                durationMs: durationMs,
                outcome: "candidate_" + eventKind,
                data: new Dictionary<string, object>
                {
                    ["command_name"] = activeCommandName ?? string.Empty,
                    ["event_kind"] = eventKind ?? string.Empty,
                    ["object_handle"] = handle ?? string.Empty,
                    ["erased"] = erased.HasValue ? (object)erased.Value : string.Empty,
                    ["candidate_event_count"] = candidateEventCount,
                    ["opened_for_modify_count"] = openedForModifyCount,
                    ["modified_count"] = modifiedCount,
                    ["erased_count"] = erasedCount
                },
                force: true);
        }

        /// <summary>
        /// Marks the object dirty, stamps the time and subscribes the Idle handler at most once per
        /// trace. A burst of events on one edge or on many edges therefore leads to a single
        /// subscription. For example, opened_for_modify followed by modified on the same edge
        /// leaves one dirty id and one subscription.
        /// </summary>
        private void ScheduleManualCadActiveCommandIdleReconcile(
            ObjectId objectId,
            string handle,
            string eventKind)
        {
            bool subscribeIdle = false;
            int dirtyCandidateIdCount;
            string activeCommandName;

            lock (_manualCadActiveCommandTraceLock)
            {
                // Scheduling is skipped entirely after disposal or once the trace has stopped.
                if (!_manualCadActiveCommandTraceRunning || _disposed)
                {
                    return;
                }

                if (!objectId.IsNull && objectId.IsValid)
                {
                    _manualCadActiveDirtyCandidateIds.Add(objectId);
                }

                _manualCadActiveLastDirtyAtUtc = DateTimeOffset.UtcNow;
                dirtyCandidateIdCount = _manualCadActiveDirtyCandidateIds.Count;
                activeCommandName = _manualCadActiveCommandName;

                // The flag is set under the lock and the subscription is made outside it, so two
                // concurrent events cannot both decide to subscribe.
                if (!_manualCadActiveIdleReconcileSubscribed)
                {
                    _manualCadActiveIdleReconcileSubscribed = true;
                    subscribeIdle = true;
                }
            }

            if (subscribeIdle)
            {
                try
                {
                    AcadApp.Idle += OnManualCadActiveCommandIdleReconcile;
                }
                catch (Exception ex)
                {
                    // On failure the flag is rolled back so a later dirty event retries the
                    // subscription. This call then returns without logging a scheduled event.
                    lock (_manualCadActiveCommandTraceLock)
                    {
                        _manualCadActiveIdleReconcileSubscribed = false;
                    }

                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.ScheduleManualCadActiveCommandIdleReconcile",
                        "Error subscribing manual CAD active idle reconcile",
                        ex);
                    RecordAutofixUiTraceEvent(
                        issueId: null,
                        eventName: "manual_cad_active_reconcile_fault",
                        component: "manual_edge_monitor",
                        outcome: "idle_subscribe_failed",
                        fault: ex,
                        data: new Dictionary<string, object>
                        {
                            ["command_name"] = activeCommandName ?? string.Empty,
                            ["object_handle"] = handle ?? string.Empty,
                            ["event_kind"] = eventKind ?? string.Empty
                        },
                        force: true);
                    return;
                }
            }

            // Logged for every candidate event, not only the one that subscribed. quiet_ms is a
            // fixed value in the record.
            RecordAutofixUiTraceEvent(
                issueId: null,
                eventName: "manual_cad_active_reconcile_scheduled",
                component: "manual_edge_monitor",
                outcome: "scheduled",
                data: new Dictionary<string, object>
                {
                    ["command_name"] = activeCommandName ?? string.Empty,
                    ["object_handle"] = handle ?? string.Empty,
                    ["event_kind"] = eventKind ?? string.Empty,
                    ["dirty_candidate_count"] = dirtyCandidateIdCount,
                    ["quiet_ms"] = 150
                },
                force: true);
        }

        #endregion
    }
}
