/*
 * Registers flags that already exist in the drawing with the flag manager, erases flag objects,
 * and resolves issues after a user edits an edge. RegisterExistingFlagWithManager reads a flag's
 * live position by handle and seeds the manager's container; the CAD-lane wrapper and
 * RehydrateActiveIssueFlagsWithManager drive it for a single focused issue or for every active
 * issue. On an edge modification, CleanupFlagsForEdgeModification matches active issues to the
 * edge and asks ShouldResolveIssueForManualEdgeModification whether each should be resolved.
 * Resolved issues are marked valid and queued for deferred flag cleanup instead of being erased
 * inline. Focus state is cleared before a focused flag is erased, either directly or through the
 * callback from CreateBeforeFlagEraseCallback.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Resolvers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the Grading Feature Lines Review panel.
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns a typed outcome instead of throwing, so callers can count results; every path
        /// except AlreadyRegistered also records a "review_flag_manager_registration_complete"
        /// trace event whose outcome string matches the returned value.
        /// </summary>
        private FlagManagerRegistrationOutcome RegisterExistingFlagWithManager(string issueId, string flagHandleId, string edgeHandleId, string source = null)
        {
            // A blank or null source is replaced with the method name so that trace metadata
            // always carries a non-empty origin.
            source = string.IsNullOrWhiteSpace(source)
                ? "RegisterExistingFlagWithManager"
                : source;

            // The issue id and flag handle are required, but the edge handle is not; a blank edge
            // handle is passed through to the manager unchanged.
            if (string.IsNullOrWhiteSpace(issueId) || string.IsNullOrWhiteSpace(flagHandleId))
            {
                RecordAutofixUiTraceEvent(
                    bridge: null,
                    eventName: "review_flag_manager_registration_complete",
                    phase: "review_flag_manager",
                    durationMs: null,
                    outcome: "missing_input",
                    exception: null,
                    metadata: BuildFlagRegistrationTraceMetadata(
                        issueId,
                        flagHandleId,
                        edgeHandleId,
                        operationName: "RegisterExistingFlagWithManager",
                        source: source));
                return FlagManagerRegistrationOutcome.MissingInput;
            }

            // Any exception in the lookup, database read or registration below is caught and
            // reported as Faulted, so callers such as the rehydrate loop keep running.
            try
            {
                 // Check if FlagManager already has a flag for this issue
                 var existingContainer = _flagManager.GetFlag(issueId);

                 // Handles are compared case-insensitively. A container whose flag id differs, for
                 // example after a flag was recreated under a new handle, does not short-circuit
                 // and is re-registered with the live handle below.
                 if (existingContainer != null && string.Equals(existingContainer.FlagId, flagHandleId, StringComparison.OrdinalIgnoreCase))
                 {
                    // Containers are immutable; keep the existing container as the current source of truth.
                    return FlagManagerRegistrationOutcome.AlreadyRegistered;
                 }

                 // Get current position from the flag object in the database
                 var flagPosition = Autodesk.AutoCAD.Geometry.Point3d.Origin;
                 // The type name and resolution flag are captured by the read callback; if the
                 // callback never runs they keep these defaults.
                 var objectTypeName = string.Empty;
                 var positionResolved = false;

                 // The flag is opened read-only by its handle string. A false result is treated as
                 // the object being missing or unopenable and ends the method with
                 // FlagUnavailable.
                 if (!ObjectHelpers.WithObjectByHandle<DBObject>(
                     flagHandleId,
                     OpenMode.ForRead,
                     flagObject =>
                     {
                         objectTypeName = flagObject.GetType().Name;
                         // The type name is recorded before the position lookup so the trace can
                         // report which object type could not supply a position.
                         positionResolved = TryGetFlagPositionFromObject(flagObject, out flagPosition);
                     },
                     documentKey: GetCurrentDocumentTraceKey(),
                     processType: _currentProcessType.ToString(),
                     traceMetadata: BuildFlagRegistrationTraceMetadata(
                         issueId,
                         flagHandleId,
                         edgeHandleId,
                         operationName: "RegisterExistingFlagWithManager.ReadPosition",
                         source: source)))
                 {
                     RecordAutofixUiTraceEvent(
                         bridge: null,
                         eventName: "review_flag_manager_registration_complete",
                         phase: "review_flag_manager",
                         durationMs: null,
                         outcome: "flag_unavailable",
                         exception: null,
                         metadata: BuildFlagRegistrationTraceMetadata(
                             issueId,
                             flagHandleId,
                             edgeHandleId,
                             operationName: "RegisterExistingFlagWithManager",
                             source: source));
                     return FlagManagerRegistrationOutcome.FlagUnavailable;
                 }

                 // The object opened but no position could be read from it, so its type is
                 // reported as unsupported rather than registering it at the origin placeholder.
                 if (!positionResolved)
                 {
                    RecordAutofixUiTraceEvent(
                        bridge: null,
                        eventName: "review_flag_manager_registration_complete",
                        phase: "review_flag_manager",
                        durationMs: null,
                        outcome: "unsupported_object_type",
                        exception: null,
                        metadata: BuildFlagRegistrationTraceMetadata(
                            issueId,
                            flagHandleId,
                            edgeHandleId,
                            operationName: "RegisterExistingFlagWithManager",
                            source: source,
                            extra: new Dictionary<string, object>
                            {
                                ["object_type"] = objectTypeName ?? string.Empty
                            }));
                    // Returning here means the manager keeps whatever container it already had for
                    // this issue, which may be none.
                    return FlagManagerRegistrationOutcome.UnsupportedObjectType;
                 }

                 // Currently open drawings can wake up on the CAD lane with stale FlagManager
                 // state. Always seed the authoritative container from the live flag identity.
                  var registered = _flagManager.RegisterExistingFlag(
                      issueId,
                      flagHandleId,
                      flagPosition,
                      edgeHandleId);
                  // The manager declined the registration; the position is added to the trace so
                  // the rejected input can be inspected.
                  if (!registered)
                  {
                      RecordAutofixUiTraceEvent(
                          bridge: null,
                          eventName: "review_flag_manager_registration_complete",
                          phase: "review_flag_manager",
                            durationMs: null,
                            outcome: "register_failed",
                            exception: null,
                            metadata: BuildFlagRegistrationTraceMetadata(
                                issueId,
                                flagHandleId,
                                edgeHandleId,
                                operationName: "RegisterExistingFlagWithManager",
                                source: source,
                             extra: new Dictionary<string, object>
                             {
                                 ["position"] = flagPosition.ToString()
                             }));
                      // A rejected registration has no outcome of its own and is reported as
                      // Faulted, so the rehydrate counters group it with exceptions.
                      return FlagManagerRegistrationOutcome.Faulted;
                  }
                  // On success, the operation log and the trace event below both record the
                  // resolved position as a string.
                  _logger.LogOperation("SimplifiedGradingReviewViewModel.RegisterExistingFlagWithManager",
                      "Successfully registered existing flag with FlagManager",
                      new Dictionary<string, object> {
                          { "IssueId", issueId },
                          { "FlagId", flagHandleId },
                          { "EdgeId", edgeHandleId },
                          { "Position", flagPosition.ToString() },
                          { "Source", source }
                      });
                  RecordAutofixUiTraceEvent(
                      bridge: null,
                      eventName: "review_flag_manager_registration_complete",
                      phase: "review_flag_manager",
                      durationMs: null,
                      outcome: "registered",
                      exception: null,
                      metadata: BuildFlagRegistrationTraceMetadata(
                          issueId,
                          flagHandleId,
                          edgeHandleId,
                          operationName: "RegisterExistingFlagWithManager",
                          source: source,
                          extra: new Dictionary<string, object>
                          {
                              ["position"] = flagPosition.ToString()
                          }));
                  // Only this path guarantees that the manager now holds a container built from
                  // the live flag handle and position.
                  return FlagManagerRegistrationOutcome.Registered;
            }
            catch (Exception ex)
            {
                // The trace metadata here has no position, because the failure may have happened
                // before it was read.
                RecordAutofixUiTraceEvent(
                    bridge: null,
                    eventName: "review_flag_manager_registration_complete",
                    phase: "review_flag_manager",
                    durationMs: null,
                    outcome: "faulted",
                    exception: ex,
                    metadata: BuildFlagRegistrationTraceMetadata(
                        issueId,
                        flagHandleId,
                        edgeHandleId,
                        operationName: "RegisterExistingFlagWithManager",
                        source: source));
                _logger.LogError("SimplifiedGradingReviewViewModel.RegisterExistingFlagWithManager",
                    "Error registering existing flag with FlagManager", ex,
                    new Dictionary<string, object> {
                        { "IssueId", issueId },
                        { "FlagId", flagHandleId },
                        { "EdgeId", edgeHandleId },
                        { "Source", source }
                    });
                return FlagManagerRegistrationOutcome.Faulted;
            }
        }

        /// <summary>
        /// Async wrapper for the focus path that runs the registration on the application thread
        /// for the given session and logs the manager state afterwards.
        /// </summary>
        private async System.Threading.Tasks.Task<FlagManagerRegistrationOutcome> RegisterExistingFlagWithManagerOnCadLaneAsync(
            CadDocumentSession session,
            string issueId,
            string flagHandleId,
            string edgeHandleId)
        {
            // Without a session there is no lane to marshal onto, so the method returns Faulted at
            // once and records no trace or log.
            if (session == null)
            {
                return FlagManagerRegistrationOutcome.Faulted;
            }

            try
            {
                // FlagManager.RegisterExistingFlag reads the AutoCAD database
                // and must be marshaled onto the CAD document lane of the session.
                return await RunOnApplicationThreadAsync(() =>
                {
                    // The source is fixed to the post-focus caller so that traces from this path
                    // can be told apart from rehydration.
                    var outcome = RegisterExistingFlagWithManager(
                        issueId,
                        flagHandleId,
                        edgeHandleId,
                        source: "FocusOnIssue.PostFocus");

                    (int totalFlags, int validFlags) stats = _flagManager.GetStats();
                    // The container is read back after registration to log whether it exists and
                    // reports itself valid, whatever the outcome value.
                    var flagContainer = _flagManager.GetFlag(issueId);
                    // The stats and container state are logged inside the lambda, on the same
                    // thread that did the registration, so they reflect that call's result.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "FlagManager state after CAD-lane registration",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issueId ?? string.Empty },
                            { "FlagId", flagHandleId ?? string.Empty },
                            { "TotalFlags", stats.totalFlags },
                            { "ValidFlags", stats.validFlags },
                            { "FlagContainerFound", flagContainer != null },
                            { "FlagContainerIsValid", flagContainer?.IsValid() ?? false },
                            { "RegistrationOutcome", outcome.ToString() }
                        });
                    // The registration outcome is passed back through the marshaled call
                    // unchanged; the logged stats do not affect it.
                    return outcome;
                }, "FocusOnIssue.RegisterExistingFlag", null, null, session).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // This handler covers failures in marshaling or in the stats and logging inside
                // the lambda, since the registration itself already catches its own errors.
                // Critical exceptions are excluded by the filter and propagate.
                _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "CAD-lane flag registration did not complete", ex,
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueId ?? string.Empty },
                        { "FlagId", flagHandleId ?? string.Empty },
                        { "EdgeId", edgeHandleId ?? string.Empty },
                        { "CadSessionId", session.Id }
                    });
                // Callers see the same Faulted value whether the registration or the marshaling
                // failed; only the log tells them apart.
                return FlagManagerRegistrationOutcome.Faulted;
            }
        }

        /// <summary>
        /// Rehydrate the authoritative backend flag container for every active persisted issue.
        /// </summary>
        private void RehydrateActiveIssueFlagsWithManager(string source)
        {
            // The active issues are copied into a list once, so the start count, the loop and the
            // final count all refer to the same set.
            var activeIssues = _issueStateManager.GetActiveIssues().ToList();
            (int totalFlags, int validFlags) initialStats = _flagManager.GetStats();

            // The start event records the manager's stats before any registration, so they can be
            // compared with the final stats in the completion event.
            RecordAutofixUiTraceEvent(
                bridge: null,
                eventName: "review_flag_manager_rehydrate_start",
                phase: "review_flag_manager",
                durationMs: null,
                outcome: "started",
                exception: null,
                metadata: new Dictionary<string, object>
                {
                    ["source"] = source ?? string.Empty,
                    ["active_issue_count"] = activeIssues.Count,
                    ["initial_total_flags"] = initialStats.totalFlags,
                    ["initial_valid_flags"] = initialStats.validFlags
                });

            // One counter per outcome; because each of the six shown outcomes has its own case,
            // the counters add up to attempted for those outcomes.
            var attempted = 0;
            var registered = 0;
            var alreadyRegistered = 0;
            var missingInput = 0;
            var flagUnavailable = 0;
            var unsupportedObjectType = 0;
            var faulted = 0;

            // Issues are registered one at a time, synchronously, on the calling thread; the
            // registration method opens database objects and so needs a thread that can read the
            // drawing.
            foreach (var issue in activeIssues)
            {
                attempted++;

                // The issue's line id is used as the edge handle, and the source is suffixed with
                // ".Rehydrate", giving "unknown.Rehydrate" when no source was given.
                switch (RegisterExistingFlagWithManager(
                    issue.IssueId,
                    issue.FlagId,
                    issue.LineId,
                    source: $"{source ?? "unknown"}.Rehydrate"))
                {
                    case FlagManagerRegistrationOutcome.Registered:
                        registered++;
                        break;
                    case FlagManagerRegistrationOutcome.AlreadyRegistered:
                        alreadyRegistered++;
                        break;
                    case FlagManagerRegistrationOutcome.MissingInput:
                        missingInput++;
                        break;
                    case FlagManagerRegistrationOutcome.FlagUnavailable:
                        flagUnavailable++;
                        break;
                    case FlagManagerRegistrationOutcome.UnsupportedObjectType:
                        unsupportedObjectType++;
                        break;
                    case FlagManagerRegistrationOutcome.Faulted:
                        faulted++;
                        break;
                }
            }

            (int totalFlags, int validFlags) finalStats = _flagManager.GetStats();
            // Only faults change the completion outcome. For example, 5 issues with 3 Registered,
            // 1 AlreadyRegistered and 1 Faulted give attempted 5 and "completed_with_faults",
            // while missing inputs or unavailable flags alone still give "completed".
            RecordAutofixUiTraceEvent(
                bridge: null,
                eventName: "review_flag_manager_rehydrate_complete",
                phase: "review_flag_manager",
                durationMs: null,
                outcome: faulted == 0
                    ? "completed"
                    : "completed_with_faults",
                exception: null,
                metadata: new Dictionary<string, object>
                {
                    ["source"] = source ?? string.Empty,
                    ["active_issue_count"] = activeIssues.Count,
                    ["attempted_count"] = attempted,
                    ["registered_count"] = registered,
                    ["already_registered_count"] = alreadyRegistered,
                    ["missing_input_count"] = missingInput,
                    ["flag_unavailable_count"] = flagUnavailable,
                    ["unsupported_object_type_count"] = unsupportedObjectType,
                    ["fault_count"] = faulted,
                    ["final_total_flags"] = finalStats.totalFlags,
                    ["final_valid_flags"] = finalStats.validFlags
                });
        }

        /// <summary>
        /// Simplified direct flag erase for ESC cleanup (does not trigger chains)
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EraseFlagDirectly(
            string flagId,
            ObjectEraser.EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            bool allowFocusCleanupBeforeErase = false,
            bool executeInlineOnCurrentThread = false)
        {
            // A null or empty handle returns false without erasing, tracing or logging.
            if (string.IsNullOrEmpty(flagId))
                return false;

            try
            {
                // The stopwatch spans the whole erase call, including any before-erase focus
                // callback it runs.
                var directEraseStopwatch = Stopwatch.StartNew();
                // The focus-clearing callback is built only when the caller allows it, and it may
                // still be null when the flag is not the focused one.
                var result = await ObjectEraser.EraseFlagAsync(
                    flagId,
                    beforeEraseAction: allowFocusCleanupBeforeErase
                        ? CreateBeforeFlagEraseCallback(null, flagId, nameof(EraseFlagDirectly) + ".BeforeErase")
                        : null,
                    traceObserver: traceObserver,
                    traceMetadata: traceMetadata,
                    executeInlineOnCurrentThread: executeInlineOnCurrentThread);
                // The observer gets a completion event with the elapsed time whether the erase
                // succeeded or failed; only an exception takes the fault path below.
                directEraseStopwatch.Stop();
                traceObserver?.Invoke(
                    "flag_cleanup_direct_erase_complete",
                    directEraseStopwatch.ElapsedMilliseconds,
                    result.Success
                        ? "completed"
                        : "failed",
                    null,
                    MergeCleanupTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["status"] = result.Status.ToString(),
                            ["error_message"] = result.ErrorMessage ?? string.Empty
                        }));
                // The result's success flag is the return value; status and error message go only
                // to the trace.
                return result.Success;
            }
            catch (Exception ex)
            {
                // The fault event has no duration and reuses the caller's metadata without
                // merging, since no erase result exists.
                traceObserver?.Invoke(
                    "flag_cleanup_direct_erase_fault",
                    null,
                    "faulted",
                    ex,
                    traceMetadata);
                // Only the exception path writes to the error log; a failed erase with no
                // exception is reported only through the observer.
                _logger.LogError("SimplifiedGradingReviewViewModel.EraseFlagDirectly",
                    "Error in direct flag cleanup", ex,
                    new Dictionary<string, object> { { "FlagId", flagId } });
                // An exception is reported as a false result, the same as a failed erase.
                return false;
            }
        }

        /// <summary>
        /// Synchronous sibling of EraseFlagDirectly that calls the inline erase; it has the same
        /// guards, and its completion trace is tagged "inline_sync".
        /// </summary>
        private bool EraseFlagDirectlyInline(
            string flagId,
            ObjectEraser.EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            bool allowFocusCleanupBeforeErase = false)
        {
            // Same rule as the async version: a null or empty handle returns false with no trace.
            if (string.IsNullOrEmpty(flagId))
                return false;

            try
            {
                // The timing spans the inline erase and its optional before-erase callback.
                var directEraseStopwatch = Stopwatch.StartNew();
                // The eraser runs on the current thread and returns a result directly, so no await
                // or thread change happens here.
                var result = ObjectEraser.EraseFlagInline(
                    flagId,
                    beforeEraseAction: allowFocusCleanupBeforeErase
                        ? CreateBeforeFlagEraseCallback(null, flagId, nameof(EraseFlagDirectlyInline) + ".BeforeErase")
                        : null,
                    traceObserver: traceObserver,
                    traceMetadata: traceMetadata);
                directEraseStopwatch.Stop();
                // Uses the same event name as the async path, so the "execution_mode" entry is
                // what tells the two apart.
                traceObserver?.Invoke(
                    "flag_cleanup_direct_erase_complete",
                    directEraseStopwatch.ElapsedMilliseconds,
                    result.Success
                        ? "completed"
                        : "failed",
                    null,
                    MergeCleanupTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["status"] = result.Status.ToString(),
                            ["error_message"] = result.ErrorMessage ?? string.Empty,
                            ["execution_mode"] = "inline_sync"
                        }));
                // The result's success flag is returned unchanged.
                return result.Success;
            }
            catch (Exception ex)
            {
                // The fault event omits duration and the merged status fields, as in the async
                // version.
                traceObserver?.Invoke(
                    "flag_cleanup_direct_erase_fault",
                    null,
                    "faulted",
                    ex,
                    traceMetadata);
                // The exception is logged with the flag handle only, because no issue is known
                // here.
                _logger.LogError("SimplifiedGradingReviewViewModel.EraseFlagDirectlyInline",
                    "Error in inline direct flag cleanup", ex,
                    new Dictionary<string, object> { { "FlagId", flagId } });
                // A thrown exception is reported as false, the same as a failed erase.
                return false;
            }
        }

        /// <summary>
        /// Clear unified focus only when the soon-to-be-erased flag is the currently focused element.
        /// Keep unrelated unified focus intact during cleanup operations.
        /// </summary>
        private Action CreateBeforeFlagEraseCallback(
            EVMENIX.Civil3D.Common.Dtos.GradingElementPreparationStatus issue,
            string flagId,
            string caller)
        {
            // Focus is checked once, when the callback is built, not when the eraser invokes it.
            // With an issue the check is by issue; otherwise it is by flag handle.
            var focusedOnTargetFlag = issue != null
                ? IsFocusedOnIssue(issue)
                : IsFocusedOnIssueFlag(flagId);

            // Returning null lets the eraser skip the before-erase step entirely when the target
            // is not focused, which leaves unrelated focus as it is.
            if (!focusedOnTargetFlag)
            {
                return null;
            }

            // The returned action captures the issue, flag id and caller, and logs the focused
            // issue id as it is when the action runs.
            return () =>
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CreateBeforeFlagEraseCallback",
                    "Clearing review focus before flag erase", new Dictionary<string, object>
                    {
                        { "Caller", caller ?? "unknown" },
                        { "IssueId", issue?.IssueId ?? "none" },
                        { "FlagId", flagId ?? issue?.FlagId ?? "none" },
                        { "CurrentFocusedIssueId", _currentFocusedIssueId ?? "none" }
                    });

                if (issue != null)
                {
                    // With an issue, unfocusing is conditional and leaves focus alone if it has
                    // moved to something else since the callback was built.
                    UnfocusIfFocusedOnIssue(issue, caller ?? "BeforeFlagErase");
                }
                else
                {
                    // With no issue, the element is unfocused outright, passing no issue id.
                    UnfocusElement(caller ?? "BeforeFlagErase", null);
                }
            };
        }

        /// <summary>
        /// Cleanup flags when any edge is modified using flag-position-first approach
        /// Event handlers already identified the modified handles via obj.ObjectId.Handle
        /// So we can directly check if our stored issues reference those handles
        /// </summary>
        private void CleanupFlagsForEdgeModification(EdgeWrapperBase edge, string modificationType)
        {
            // A null edge ends the cleanup with no log or trace.
            if (edge == null)
                return;

            // While the trim-extend flag is set, manual-edge cleanup is skipped entirely, so edits
            // made during that operation never resolve issues here.
            if (_trimExtendAutofixInProgress)
                return;

            // The handle string is used in logs and traces; issue matching is done separately in
            // GetActiveIssuesForEdgeModification.
            var modifiedObjectId = edge.ObjectId;
            var modifiedHandle = modifiedObjectId.Handle;
            var modifiedHandleString = modifiedHandle.ToString();

            _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification",
                "Checking flag positions after edge modification", new Dictionary<string, object> {
                    { "EdgeId", modifiedHandleString },
                    { "ModificationType", modificationType }
                });

            // Ordinal, case-sensitive comparison: only the exact strings "NoChange" and "Undo" are
            // skipped.
            if (modificationType == "NoChange" ||
                modificationType == "Undo")
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification",
                    "Skipping flag cleanup for non-geometric change", new Dictionary<string, object>
                    {
                        { "EdgeId", modifiedHandleString },
                        { "ModificationType", modificationType }
                    });
                return;
            }

            // Issues are matched before the event-args check so that the skip log below can report
            // how many active issues were affected.
            var activeIssues = GetActiveIssuesForEdgeModification(edge);

            // Without event args the endpoint-change checks have nothing to compare, so nothing is
            // resolved for this edge.
            if (edge.ModifiedEventArgs == null)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification",
                    "No modification event args available - skipping flag cleanup",
                    new Dictionary<string, object> {
                        { "EdgeId", modifiedHandleString },
                        { "ActiveIssuesCount", activeIssues.Count }
                    });
                return;
            }

            // Counts only issues whose state the issue manager actually changed, not every resolve
            // candidate.
            int itemsChanged = 0;

            foreach (var issue in activeIssues)
            {
                // The strategy out value is recorded in the trace for every issue, including
                // issues that stay active.
                var shouldResolve = ShouldResolveIssueForManualEdgeModification(
                    issue,
                    edge,
                    modificationType,
                    out var resolutionStrategy);

                RecordAutofixUiTraceEvent(
                    bridge: null,
                    eventName: "manual_edge_issue_evaluated",
                    phase: "manual_edge_monitor",
                    durationMs: null,
                    outcome: shouldResolve
                        ? "resolve_candidate"
                        : "kept_active",
                    exception: null,
                    metadata: new Dictionary<string, object>
                    {
                        ["edge_id"] = modifiedHandleString,
                        ["edge_handle_id"] = edge.HandleId ?? string.Empty,
                        ["issue_id"] = issue.IssueId ?? string.Empty,
                        ["line_id"] = issue.LineId ?? string.Empty,
                        ["flag_id"] = issue.FlagId ?? string.Empty,
                        ["issue_type"] = issue.LotLineIssueType ?? string.Empty,
                        ["modification_type"] = modificationType ?? string.Empty,
                        ["resolution_strategy"] = resolutionStrategy ?? string.Empty
                    });

                if (shouldResolve)
                {
                    // The reason embeds the lowercased modification type, for example "Modified"
                    // gives "Flag position no longer valid after modified".
                    string reason = "Flag position no longer valid after " + modificationType.ToLower();
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification.ResolveFlag", "Cleaning up flag due to invalid position", new Dictionary<string, object> {
                        { "IssueId", issue.IssueId },
                        { "FlagId", issue.FlagId },
                        { "IssueType", issue.LotLineIssueType },
                        { "Reason", reason }
                    });

                    // Check what is focused BEFORE any cleanup
                    bool wasFocusedOnThisIssue = IsFocusedOnIssue(issue);

                    // Unfocus before cleanup so the flag being erased is not focused
                    if (wasFocusedOnThisIssue || _autoFocusEnabled)
                    {
                        // Focus is cleared when this issue is focused, and also whenever autofocus
                        // is on, so the autofocus chain restarts from a clean state.
                        UnfocusElement(nameof(CleanupFlagsForEdgeModification) + ".BeforeFlagCleanup", issue.IssueId);
                    }

                    // The flag is not erased here; if the issue manager reports no change, nothing
                    // else happens for this issue.
                    if (_issueStateManager.ResolveIssue(issue.LineId, issue.FlagId, issue.LotLineIssueType, reason))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification.ResolveAfterQueue", "Issue resolved immediately - deferring flag cleanup to serialized host reconciliation", new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "FlagId", issue.FlagId },
                            { "IssueType", issue.LotLineIssueType },
                            { "Reason", reason }
                        });

                        // The edge's attribute is set to valid only after the state change
                        // succeeded.
                        UpdateAttributeToValid(issue, edge);
                        // The flag erase is queued instead of done inline. The earlier focus state
                        // is passed along so the queued cleanup knows whether this issue was
                        // focused.
                        QueueDeferredFlagCleanup(CreateDeferredFlagCleanupRequest(
                            issue,
                            reason,
                            "OnEdgeModified",
                            _activeAutofixTraceSessionId,
                            wasFocusedOnThisIssue));

                        // Counted only on a successful state change, so the completion trace
                        // reports "resolved" only when at least one issue changed.
                        itemsChanged++;

                        // Continue the autofocus chain after flag cleanup when enabled
                        if (_autoFocusEnabled)
                        {
                            // The chain is advanced from this issue id after its cleanup has been
                            // queued, not after the erase has finished.
                            TriggerAutofixChainAutofocus(issue.IssueId);
                        }
                    }
                    else
                    {
                        // The issue stays active; it was unfocused above but its flag is not
                        // queued for cleanup.
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification.ResolveSkipped", "Issue state was not updated during deferred cleanup scheduling", new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "FlagId", issue.FlagId },
                            { "IssueType", issue.LotLineIssueType }
                        });
                    }
                }
            }

            // The completion trace compares the number of matched issues with the number actually
            // resolved for this edge.
            RecordAutofixUiTraceEvent(
                bridge: null,
                eventName: "manual_edge_cleanup_complete",
                phase: "manual_edge_monitor",
                durationMs: null,
                outcome: itemsChanged > 0
                    ? "resolved"
                    : "no_resolution",
                exception: null,
                metadata: new Dictionary<string, object>
                {
                    ["edge_id"] = modifiedHandleString,
                    ["edge_handle_id"] = edge.HandleId ?? string.Empty,
                    ["modification_type"] = modificationType ?? string.Empty,
                    ["active_issue_count"] = activeIssues.Count,
                    ["resolved_count"] = itemsChanged
                });

        }

        /// <summary>
        /// Returns the active issues whose line id refers to the given edge, as a new list the
        /// caller can change.
        /// </summary>
        private List<EVMENIX.Civil3D.Common.Dtos.GradingElementPreparationStatus> GetActiveIssuesForEdgeModification(EdgeWrapperBase edge)
        {
            // A null edge gives an empty list without logging or tracing.
            var matchedIssues = new List<EVMENIX.Civil3D.Common.Dtos.GradingElementPreparationStatus>();
            if (edge == null)
            {
                return matchedIssues;
            }

            // An invalid or null ObjectId gives an empty handle string, which turns off the
            // fallback comparison below.
            var modifiedHandleString = edge.ObjectId.IsValid && !edge.ObjectId.IsNull
                ? edge.ObjectId.Handle.ToString()
                : string.Empty;

            var activeIssues = _issueStateManager.GetActiveIssues();

            foreach (var issue in activeIssues)
            {
                // Null entries from the issue manager are skipped instead of being matched.
                if (issue == null)
                {
                    continue;
                }

                // An issue matches if the edge's own DTO matcher accepts its line id, or, as a
                // fallback, if the line id equals the edge's handle string ignoring case.
                var issueMatches = EdgeWrapperBase.DtoHandleMatchesEdge(issue.LineId, edge) ||
                    (!string.IsNullOrEmpty(modifiedHandleString) &&
                     string.Equals(issue.LineId, modifiedHandleString, StringComparison.OrdinalIgnoreCase));

                if (issueMatches)
                {
                    matchedIssues.Add(issue);
                }
            }

            // The matched ids are joined with ", " in the log and "," in the trace; an empty match
            // list gives an empty string.
            _logger.LogOperation("SimplifiedGradingReviewViewModel.GetActiveIssuesForEdgeModification",
                "Matched active issues for modified edge",
                new Dictionary<string, object>
                {
                    { "EdgeId", modifiedHandleString },
                    { "EdgeHandleId", edge.HandleId ?? string.Empty },
                    { "ActiveIssueCount", activeIssues.Count },
                    { "MatchedIssueCount", matchedIssues.Count },
                    { "MatchedIssueIds", string.Join(", ", matchedIssues.Select(issue => issue.IssueId)) }
                });

            RecordAutofixUiTraceEvent(
                bridge: null,
                eventName: "manual_edge_issue_match_complete",
                phase: "manual_edge_monitor",
                durationMs: null,
                outcome: matchedIssues.Count > 0
                    ? "matched"
                    : "no_match",
                exception: null,
                metadata: new Dictionary<string, object>
                {
                    ["edge_id"] = modifiedHandleString,
                    ["edge_handle_id"] = edge.HandleId ?? string.Empty,
                    ["active_issue_count"] = activeIssues.Count,
                    ["matched_issue_count"] = matchedIssues.Count,
                    ["matched_issue_ids"] = string.Join(
                        ",",
                        matchedIssues.Select(issue => issue.IssueId))
                });

            // Matched issues keep the order in which the issue manager returned them.
            return matchedIssues;
        }

        /// <summary>
        /// Decides whether a manual edge change resolves an issue, and reports through
        /// resolutionStrategy which rule decided it.
        /// </summary>
        private bool ShouldResolveIssueForManualEdgeModification(
            EVMENIX.Civil3D.Common.Dtos.GradingElementPreparationStatus issue,
            EdgeWrapperBase edge,
            string modificationType,
            out string resolutionStrategy)
        {
            // The default strategy stays "flag_position" for every path that falls back to the
            // flag-position test, including null inputs.
            resolutionStrategy = "flag_position";
            if (issue == null || edge == null)
            {
                return false;
            }

            // Any type other than "Modified" (compared ignoring case) is judged only by whether
            // the flag's position is now invalid.
            if (!string.Equals(modificationType, "Modified", StringComparison.OrdinalIgnoreCase))
            {
                return IsFlagAtInvalidPosition(issue, edge);
            }

            // An endpoint change is any moved start or end point of the edge or its feature line,
            // taken from the modification event args.
            var hasEndpointChange = HasManualEdgeEndpointChange(edge);

            // An overlap issue is resolved whenever an endpoint moved, without checking the flag's
            // position.
            if (string.Equals(issue.LotLineIssueType, "Overlap", StringComparison.OrdinalIgnoreCase) &&
                hasEndpointChange)
            {
                resolutionStrategy = "overlap_edge_geometry_changed";
                return true;
            }

            // A node issue counts as hanging only when its text mentions overhang or underhang;
            // other node issues fall through to the flag-position test.
            if (string.Equals(issue.LotLineIssueType, "Node", StringComparison.OrdinalIgnoreCase) &&
                hasEndpointChange &&
                IsHangingNodeIssue(issue))
            {
                // For a hanging node both branches return true; the flag-position check only
                // chooses which strategy name is reported.
                if (IsFlagAtInvalidPosition(issue, edge))
                {
                    resolutionStrategy = "hanging_node_flag_position";
                    return true;
                }

                resolutionStrategy = "hanging_node_endpoint_changed";
                return true;
            }

            // Remaining cases, such as a modified edge with no endpoint change, depend only on the
            // flag-position test.
            return IsFlagAtInvalidPosition(issue, edge);
        }

        /// <summary>
        /// Returns true if any of the four start or end point pairs in the event args changed;
        /// missing args give false.
        /// </summary>
        private static bool HasManualEdgeEndpointChange(EdgeWrapperBase edge)
        {
            var modifiedArgs = edge?.ModifiedEventArgs;
            if (modifiedArgs == null)
            {
                return false;
            }

            // The checks short-circuit, so the first changed pair decides and later pairs are not
            // compared.
            return HasPointChanged(modifiedArgs.OriginalStartPoint, modifiedArgs.NewStartPoint) ||
                   HasPointChanged(modifiedArgs.OriginalEndPoint, modifiedArgs.NewEndPoint) ||
                   HasPointChanged(modifiedArgs.FeatureLineOriginalStartPoint, modifiedArgs.FeatureLineNewStartPoint) ||
                   HasPointChanged(modifiedArgs.FeatureLineOriginalEndPoint, modifiedArgs.FeatureLineNewEndPoint);
        }

        /// <summary>
        /// Tolerance-based change test between two optional wrapped points.
        /// </summary>
        private static bool HasPointChanged(Point3dWrapper originalPoint, Point3dWrapper newPoint)
        {
            if (originalPoint == null || newPoint == null)
            {
                // Both null counts as unchanged; exactly one null counts as changed.
                return !ReferenceEquals(originalPoint, newPoint);
            }

            // The wrappers are converted to AutoCAD points so the shared point-equality helper can
            // apply the document's global tolerance.
            var originalAutoCadPoint = new Autodesk.AutoCAD.Geometry.Point3d(
                originalPoint.X,
                originalPoint.Y,
                originalPoint.Z);
            var newAutoCadPoint = new Autodesk.AutoCAD.Geometry.Point3d(
                newPoint.X,
                newPoint.Y,
                newPoint.Z);

            // Differences within the global tolerance count as unchanged, so tiny numeric drift
            // does not count as an endpoint move.
            return !IsPointEqual(
                originalAutoCadPoint,
                newAutoCadPoint,
                DocumentManager.GlobalEqualPointTolerance);
        }

        private static bool HasMovedAtLeast(Point3dWrapper a, Point3dWrapper b, double minDistance)
        {
            if (a == null || b == null) return false;
            var dx = a.X - b.X; var dy = a.Y - b.Y; var dz = a.Z - b.Z;
            // The threshold is inclusive, so a distance of exactly minDistance counts as moved.
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) >= minDistance;
        }

        /// <summary>
        /// 3D distance from a wrapped point to an AutoCAD point.
        /// </summary>
        private static double DistanceFromWrapperToPoint(Point3dWrapper w, Autodesk.AutoCAD.Geometry.Point3d p)
        {
            // A null wrapper gives positive infinity, so "within distance" comparisons against it
            // are false.
            if (w == null) return double.PositiveInfinity;
            var dx = w.X - p.X; var dy = w.Y - p.Y; var dz = w.Z - p.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// A null point gives NaN, and every ordered comparison with NaN is false.
        /// </summary>
        private static double DistanceBetweenWrappers(Point3dWrapper a, Point3dWrapper b)
        {
            if (a == null || b == null) return double.NaN;
            var dx = a.X - b.X; var dy = a.Y - b.Y; var dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static bool IsHangingNodeIssue(EVMENIX.Civil3D.Common.Dtos.GradingElementPreparationStatus issue)
        {
            // Description and Content are joined with a space and lowercased, and null parts are
            // treated as empty.
            var issueText = ((issue.Description ?? string.Empty) + " " + (issue.Content ?? string.Empty)).ToLowerInvariant();
            // Plain substring test, so "Edge overhangs the lot line" matches "overhang", and so
            // would any text that merely contains either word.
            return issueText.Contains("overhang") || issueText.Contains("underhang");
        }

        /// <summary>
        /// Requests a viewer refresh after a manual edge edit, unless the model is disposed or an
        /// autofix operation is running.
        /// </summary>
        private void ScheduleManualEdgeModifiedViewerRefresh(EdgeWrapperBase edge, string modificationType)
        {
            // During trim-extend or bulk operations no refresh is requested and no trace is
            // recorded.
            if (_disposed || _trimExtendAutofixInProgress || _bulkAutofixInProgress)
            {
                return;
            }

            // The edge id is empty for a null edge or an invalid or null ObjectId, so the trace
            // and the delayed refresh still get a string.
            var edgeId = edge?.ObjectId.IsValid == true && !edge.ObjectId.IsNull
                ? edge.ObjectId.Handle.ToString()
                : string.Empty;
            const string reason = "manual_edge_modified";

            RecordAutofixUiTraceEvent(
                bridge: null,
                eventName: "manual_edge_viewer_refresh_requested",
                phase: "manual_edge_monitor",
                durationMs: null,
                outcome: "requested",
                exception: null,
                metadata: new Dictionary<string, object>
                {
                    ["reason"] = reason,
                    ["edge_id"] = edgeId,
                    ["edge_handle_id"] = edge?.HandleId ?? string.Empty,
                    ["modification_type"] = modificationType ?? string.Empty
                });

            // Two refreshes are requested: a post-fix refresh scheduled now with no trace session,
            // and a delayed one queued as a background task.
            SchedulePostFixViewerRefresh(traceSessionId: null, reason: reason);
            // The delayed refresh task is created here and handed to the background queue under a
            // named label, and the method returns without awaiting it.
            QueueBackgroundTask(
                ScheduleDelayedManualEdgeModifiedViewerRefreshAsync(edgeId, edge?.HandleId, modificationType),
                "ManualEdgeModifiedViewerRefresh.Delay");
        }
    }
}
