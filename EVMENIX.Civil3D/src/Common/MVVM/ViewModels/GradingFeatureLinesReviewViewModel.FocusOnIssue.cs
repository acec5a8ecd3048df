/*
 * Moves the CAD view and the review panel's focus state onto the drawing flag for one grading
 * issue. FocusOnIssueInternalAsync can first cancel and re-issue the user's running command. It
 * then takes one of three paths: a UI-only track that records the issue id, a lightweight
 * command-zoom path, or a full path that probes the flag's object type and then zooms and/or
 * highlights it. After a full-path focus succeeds, it registers the flag with the flag manager.
 * The fields _focusedFlagObjectId, _currentFocusedIssueId and _isHighlighted carry focus state
 * between calls, and _isHighlighted decides whether the next call must run the full unfocus
 * teardown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Focuses on one issue's flag; the flags pick the path, and every failure is logged or
        /// traced rather than thrown, since the outer catch takes any exception. For example,
        /// performViewportWork true, preferCommandZoomOnly true and applyHighlight false select the
        /// lightweight path, which does no type probing and no flag manager registration.
        /// </summary>
        private async Task FocusOnIssueInternalAsync(
            GradingElementPreparationStatus issue,
            string traceSessionId = null,
            bool performViewportWork = true,
            bool preferCommandZoomOnly = false,
            bool applyHighlight = true,
            bool allowSetCurrentViewFallback = true,
            bool allowCommandZoomFallback = true)
        {
            // Stays null until viewport work starts, so the finally block emits a completion event
            // only for calls that reached the viewport stage.
            Stopwatch? viewportWorkTimer = null;
            bool lightweightFocusPath = false;
            // Starts true; each failure path (failed zoom, non-executed outcome, exception) clears
            // it so the finally block does not report those runs as completed.
            bool recordViewportWorkCompletion = true;

            try
            {
                var doc = DocumentManager.ActiveDocument;
                var editor = doc?.Editor;
                // Command override runs only with an editor and a non-null issue; a null issue
                // falls through to the early return below without any command traffic.
                if (_enableCommandOverride && editor != null && issue != null)
                {
                    // The command name is read once here, so the same value drives both the cancel
                    // and the re-issue below.
                    var currentCommand = doc!.CommandInProgress;
                    if (!string.IsNullOrEmpty(currentCommand))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                            "Canceling active command before focusing on issue",
                            new Dictionary<string, object>
                            {
                                { "CurrentCommand", currentCommand },
                                { "IssueId", issue.IssueId },
                                { "CommandOverrideEnabled", _enableCommandOverride }
                            });
                        // Queues an escape character to the command line to end the running
                        // command, so the zoom work below does not run inside it.
                        doc!.SendStringToExecute("\x1B", true, false, false);
                    }

                    if (!string.IsNullOrEmpty(currentCommand))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                            "Reactivating command after canceling active command",
                            new Dictionary<string, object>
                            {
                                { "CommandToReactivate", currentCommand },
                                { "IssueId", issue.IssueId },
                                { "CommandOverrideEnabled", _enableCommandOverride }
                            });
                        // Re-queues the same command name followed by a space, which the AutoCAD
                        // command line takes as Enter, so the user's command starts again after
                        // the cancel.
                        doc!.SendStringToExecute(currentCommand + " ", true, false, false);
                    }
                }
                else if (!_enableCommandOverride && issue != null)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Command override disabled - skipping command cancellation/reactivation",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "CommandOverrideEnabled", _enableCommandOverride }
                        });
                }

            // This return happens before the timer starts, so the finally block records nothing
            // for a null issue.
            if (issue == null)
            {
                return;
            }

            // A flag that no longer exists in the drawing is not resolved or zoomed to. Focus
            // state is left untouched, and the issue id and trace session go to the autofocus
            // trigger only when autofocus is enabled.
            if (!IsIssueFlagPresentInDatabase(issue))
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue", "Flag missing for issue - skipping zoom without resolving", new Dictionary<string, object>
                {
                    { "IssueId", issue.IssueId },
                    { "FlagId", issue.FlagId }
                });
                if (_autoFocusEnabled)
                {
                    await TriggerAutoFocusIfEnabledAsync(null, issue.IssueId, false, false, traceSessionId);
                }

                return;
            }

            // UI-only track: no unfocus, highlight or zoom happens. The panel's current issue id
            // is updated only if the flag still resolves to a live, non-erased object.
            if (!performViewportWork)
            {
                if (!TryResolveIssueFlagObjectId(
                        issue,
                        "FocusOnIssue.UiTrack",
                        out var trackedFlagObjectId)
                    || trackedFlagObjectId == ObjectId.Null
                    || !trackedFlagObjectId.IsValid
                    || trackedFlagObjectId.IsErased)
                {
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Flag object not found for UI-only autofocus track",
                        null,
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "FlagId", issue.FlagId }
                        });
                    return;
                }

                // The flag id is cleared while the issue id is set, so later code sees an issue as
                // current with no flag object held for it; _isHighlighted is left as it was.
                _focusedFlagObjectId = ObjectId.Null;
                var previousIssueId = _currentFocusedIssueId;
                _currentFocusedIssueId = issue.IssueId;
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "UI-only autofocus track (skipped unfocus/highlight/zoom)",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "FlagId", issue.FlagId },
                        { "PreviousFocusedIssueId", previousIssueId ?? "none" }
                    });
                return;
            }

            // The lightweight path needs all three conditions. With applyHighlight true, or
            // preferCommandZoomOnly false, the full type-probing path runs instead.
            lightweightFocusPath = performViewportWork && preferCommandZoomOnly && !applyHighlight;
            if (performViewportWork)
            {
                // Timing starts only after the early returns above, so the reported duration
                // covers just the viewport work.
                viewportWorkTimer = Stopwatch.StartNew();
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "autofocus_viewport_work_start",
                    "post_fix_autofocus",
                    statusMessage: "started",
                    detailProperties: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "flag_id", issue?.FlagId ?? string.Empty },
                        { "prefer_command_zoom_only", preferCommandZoomOnly },
                        { "allow_setcurrentview_fallback", allowSetCurrentViewFallback },
                        { "apply_highlight", applyHighlight },
                        { "lightweight_focus_path", lightweightFocusPath }
                    },
                    force: true);
            }

            // Both values are captured before any teardown, because the teardown below clears the
            // fields they come from.
            var previousFocusedIssueId = _currentFocusedIssueId;
            // A highlight left by an earlier focus must be undone, so a highlighted state forces
            // the full UnfocusElement path even on lightweight calls.
            var needsRestoration = _isHighlighted;

            // Skip the full unfocus teardown on lightweight autofocus steps.
            if (lightweightFocusPath && !needsRestoration)
            {
                // With nothing highlighted, clearing the three state fields and invalidating
                // pending focus work stands in for the full unfocus.
                ZoomHelpers.InvalidatePendingFocusOperations();
                _focusedFlagObjectId = ObjectId.Null;
                _currentFocusedIssueId = null;
                _isHighlighted = false;
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "Skipped full unfocus teardown for lightweight viewport autofocus",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "FlagId", issue.FlagId },
                        { "PreviousFocusedIssueId", previousFocusedIssueId ?? "none" }
                    });
            }
            else
            {
                // The full teardown is given the previous issue id so it can undo that issue's
                // focus.
                UnfocusElement("FocusOnIssue.BeforeFocus", previousFocusedIssueId);
            }

            // Check if this is the same issue that was already focused before any unfocus operations
            bool isRefocusingAlreadyFocusedIssue = !string.IsNullOrEmpty(previousFocusedIssueId) &&
                                                    string.Equals(previousFocusedIssueId, issue.IssueId, StringComparison.OrdinalIgnoreCase);

            // Get the flag object ID from the GradingElementPreparationStatus
            if (!TryResolveIssueFlagObjectId(
                    issue,
                    "FocusOnIssue.ResolveFlag",
                    out var flagObjectId)
                || flagObjectId == ObjectId.Null
                || !flagObjectId.IsValid
                || flagObjectId.IsErased)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue", "Flag object not found or invalid for issue", null, new Dictionary<string, object>
                {
                    { "IssueId", issue.IssueId },
                    { "FlagId", issue.FlagId },
                    { "IssueType", issue.LotLineIssueType }
                });
                return;
            }

            // Resolve session once for this operation (all focus paths need it)
            var session = CadCommandGate.GetSession(DocumentManager.ActiveDocument);

            // Determine the type of object the flag ID points to
            // Note: We need to get the Handle as a string to pass to ZoomHelpers
            var flagHandle = flagObjectId.Handle;
            // The zoom helpers take the flag's handle as text rather than the ObjectId.
            string handleString = flagHandle.ToString();

            if (lightweightFocusPath)
            {
                // The lightweight path only asks for a command zoom to the handle; it does no type
                // probing and no highlight.
                var zoomSucceeded = await ZoomHelpers.TryCommandZoomToHandleAsync(
                    session,
                    handleString,
                    GetCurrentDocumentTraceKey(),
                    _currentProcessType.ToString(),
                    BuildCadTraceMetadata(issue, "FocusOnIssue.LightweightViewportFocus"));
                if (!zoomSucceeded)
                {
                    // A failed zoom is recorded as a stale focus outcome. Focus state stays as
                    // cleared above, so no issue is marked focused.
                    RecordStaleFocusOutcome(
                        session,
                        issue,
                        "FocusOnIssue.LightweightViewportFocus",
                        "Failed");
                    recordViewportWorkCompletion = false;
                }
                else
                {
                    // On success the flag and issue become current, with _isHighlighted false, so
                    // the next call may take the cheap teardown again.
                    _focusedFlagObjectId = flagObjectId;
                    _currentFocusedIssueId = issue.IssueId;
                    _isHighlighted = false;
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Applied lightweight command-zoom-only focus",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "FlagId", issue.FlagId },
                            { "PreviousFocusedIssueId", previousFocusedIssueId ?? "none" },
                            { "PerformViewportWork", performViewportWork },
                            { "PreferCommandZoomOnly", true },
                            { "AllowSetCurrentViewFallback", allowSetCurrentViewFallback },
                            { "SkippedFullUnfocusTeardown", !needsRestoration },
                            { "CompletedViewportFocus", zoomSucceeded }
                        });
                    if (isRefocusingAlreadyFocusedIssue)
                    {
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.FocusOnIssue",
                            "Re-focused issue that was already focused (lightweight path)",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId },
                                { "PreviousFocusedIssueId", previousFocusedIssueId ?? "none" }
                            });
                    }
                }

                // The lightweight path returns here on both outcomes, so it never registers the
                // flag with the flag manager.
                return;
            }

            // The probe results start at null/false, so a probe that throws or finds no object
            // leaves typeRead false and ends the call below.
            string? objectType = null;
            bool isCurveObject = false;
            bool isMLeaderObject = false;
            bool typeRead = false;

            try
            {
                // A short transaction is opened only to read the flag's runtime type and is
                // completed straight after.
                using var transaction = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument,
                    "FocusOnIssueAsync");
                // The flag is opened ForRead through the top transaction of the active document's
                // database. If any link in that chain is null, dbObject is null and typeRead stays
                // false.
                var dbObject = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction?.GetObject(flagObjectId, AcDb.OpenMode.ForRead);
                if (dbObject != null)
                {
                    objectType = dbObject.GetType().Name;
                    // Curve and MLeader are tested separately, because each one picks a different
                    // focus branch below.
                    isCurveObject = dbObject is AcDb.Curve;
                    isMLeaderObject = dbObject is AcDb.MLeader;
                    typeRead = true;
                }
                transaction.Complete();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "Could not open flag object to determine type",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "FlagId", issue.FlagId }
                    });
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "Unexpected error probing flag object type",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "FlagId", issue.FlagId }
                    });
            }

            // Focus state stays cleared, and the completion event is still emitted because the
            // timer is running and the flag is untouched.
            if (!typeRead)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue", "Flag object not found or invalid for issue", null, new Dictionary<string, object>
                {
                    { "IssueId", issue.IssueId },
                    { "FlagId", issue.FlagId },
                    { "IssueType", issue.LotLineIssueType }
                });
                return;
            }

            // Handle curve objects (arcs, lines, polylines) that can be highlighted
            var focusOutcome = CadWorkOutcome.Executed;
            var focusAppliedHighlight = false;
            _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue", "Focusing on issue flag", new Dictionary<string, object>
            {
                { "IssueId", issue.IssueId },
                { "FlagId", issue.FlagId },
                { "IssueType", issue.LotLineIssueType },
                { "FlagType", objectType },
                { "IsMLeader", isMLeaderObject },
                { "IsCurve", isCurveObject },
                { "PreferCommandZoomOnly", preferCommandZoomOnly },
                { "PerformViewportWork", performViewportWork }
            });

            // The branches are tried in order: curve, then MLeader, then other objects. For other
            // objects, preferCommandZoomOnly chooses between highlight-only and command zoom.
            if (performViewportWork && isCurveObject)
            {
                var shouldHighlight = applyHighlight;
                focusOutcome = await ZoomHelpers.FocusHandle(
                    session,
                    handleString,
                    shouldHighlight,
                    preferCommandZoomOnly,
                    allowSetCurrentViewFallback,
                    GetCurrentDocumentTraceKey(),
                    _currentProcessType.ToString(),
                    BuildCadTraceMetadata(issue, "FocusOnIssue.CurveFocus"),
                    allowCommandZoomFallback,
                    CadWorkPolicy.RequireQuiescence);
                // What is recorded is the requested highlight, not anything reported back by
                // FocusHandle; it becomes _isHighlighted once the outcome is Executed.
                focusAppliedHighlight = shouldHighlight;
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.FocusOnIssue",
                    shouldHighlight
                        ? "Applied ZoomHelpers focus with highlighting"
                        : "Applied command-zoom-only focus for curve (no transient highlight)",
                    new Dictionary<string, object>
                    {
                        { "FlagId", issue.FlagId },
                        { "CurveType", objectType },
                        { "PreferCommandZoomOnly", preferCommandZoomOnly },
                        { "FocusOutcome", focusOutcome.ToString() }
                    });
            }
            else if (performViewportWork && isMLeaderObject)
            {
                // Use ZoomHelpers focus path for MLeader objects with safe fallback
                focusOutcome = await ZoomHelpers.FocusHandle(
                    session,
                    handleString,
                    false, // Skip highlight for MLeader
                    preferCommandZoomOnly,
                    allowSetCurrentViewFallback,
                    GetCurrentDocumentTraceKey(),
                    _currentProcessType.ToString(),
                    BuildCadTraceMetadata(issue, "FocusOnIssue.MLeaderFocus"),
                    allowCommandZoomFallback,
                    CadWorkPolicy.RequireQuiescence);
                focusAppliedHighlight = false;
                _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue", "Applied safe zoom-only focus for MLeader object", new Dictionary<string, object>
                {
                    { "FlagId", issue.FlagId },
                    { "ObjectType", objectType },
                    { "PreferCommandZoomOnly", preferCommandZoomOnly },
                    { "FocusOutcome", focusOutcome.ToString() }
                });
            }
            else if (performViewportWork && !preferCommandZoomOnly)
            {
                // Fallback for non-curve, non-MLeader objects: try basic highlighting only
                focusOutcome = await ZoomHelpers.HighlightHandle(
                    session,
                    handleString,
                    GetCurrentDocumentTraceKey(),
                    _currentProcessType.ToString(),
                    BuildCadTraceMetadata(issue, "FocusOnIssue.HighlightOnly"));
                focusAppliedHighlight = true;
                _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue", "Applied basic highlighting for non-curve object", new Dictionary<string, object>
                {
                    { "FlagId", issue.FlagId },
                    { "ObjectType", objectType },
                    { "HighlightOutcome", focusOutcome.ToString() }
                });
            }
            else if (performViewportWork)
            {
                // Command zoom is forced to true here, because this branch runs only when
                // preferCommandZoomOnly was true for a non-curve, non-MLeader object.
                focusOutcome = await ZoomHelpers.FocusHandle(
                    session,
                    handleString,
                    applyHighlight,
                    true,
                    allowSetCurrentViewFallback,
                    GetCurrentDocumentTraceKey(),
                    _currentProcessType.ToString(),
                    BuildCadTraceMetadata(issue, "FocusOnIssue.CommandZoomOnly"),
                    allowCommandZoomFallback,
                    CadWorkPolicy.RequireQuiescence);
                focusAppliedHighlight = applyHighlight;
                _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue", "Applied command-zoom-only focus for non-curve object", new Dictionary<string, object>
                {
                    { "FlagId", issue.FlagId },
                    { "ObjectType", objectType },
                    { "PreferCommandZoomOnly", true },
                    { "FocusOutcome", focusOutcome.ToString() }
                });
            }
            else
            {
                focusAppliedHighlight = false;
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "Tracked autofocus issue without viewport zoom/highlight",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "FlagId", issue.FlagId }
                    });
            }

            // Any outcome other than Executed is recorded as stale and suppresses the completion
            // event. The call returns before the focus fields are set, so no issue stays marked as
            // focused.
            if (performViewportWork && focusOutcome != CadWorkOutcome.Executed)
            {
                RecordStaleFocusOutcome(
                    session,
                    issue,
                    "FocusOnIssue.ViewportFocus",
                    focusOutcome.ToString());
                recordViewportWorkCompletion = false;
                return;
            }

            // Set the new focused flag first (before registration to ensure state is correct)
            _focusedFlagObjectId = flagObjectId;
            _currentFocusedIssueId = issue.IssueId;
            // This value is read as needsRestoration on the next call and decides whether that
            // call runs the full teardown.
            _isHighlighted = focusAppliedHighlight;

            // Register the existing flag with FlagManager for user interactions
            _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue", "Registering existing flag with FlagManager for atomic management", new Dictionary<string, object>
            {
                { "IssueId", issue.IssueId },
                { "FlagId", issue.FlagId }
            });

            // Registration is keyed by the issue's line id together with the issue and flag ids.
            var edgeId = issue.LineId;  // Use line ID from issue, not Handle
            // ConfigureAwait(false) lets the rest of the method run off the captured context;
            // after this point it only logs.
            var registrationSucceeded = await RegisterExistingFlagWithManagerOnCadLaneAsync(
                    session,
                    issue.IssueId,
                    issue.FlagId,
                    edgeId)
                .ConfigureAwait(false);

            // Both Registered and AlreadyRegistered count as success. Any other outcome is only
            // logged, and the focus state set above is kept.
            if (registrationSucceeded == FlagManagerRegistrationOutcome.Registered ||
                registrationSucceeded == FlagManagerRegistrationOutcome.AlreadyRegistered)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue", "Successfully registered flag via FlagManager", new Dictionary<string, object>
                {
                    { "IssueId", issue.IssueId },
                    { "FlagId", issue.FlagId },
                    { "EdgeId", edgeId },
                    { "RegistrationOutcome", registrationSucceeded.ToString() }
                });
            }
            else
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue", "Could not register existing flag via FlagManager", null, new Dictionary<string, object>
                {
                    { "IssueId", issue.IssueId },
                    { "FlagId", issue.FlagId },
                    { "EdgeId", edgeId },
                    { "RegistrationOutcome", registrationSucceeded.ToString() }
                });
            }

            // A re-focus of the same issue is only logged, and nothing else changes for it.
            if (isRefocusingAlreadyFocusedIssue)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "Re-focused issue that was already focused (no autofocus advance)",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "FlagId", issue.FlagId },
                        { "PreviousFocusedIssueId", previousFocusedIssueId ?? "none" }
                    });
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue", "Successfully focused on issue with highlighting", new Dictionary<string, object>
            {
                { "IssueId", issue.IssueId },
                { "FlagId", issue.FlagId }
            });
            }
            catch (Exception ex)
            {
                // Clearing the flag here stops the finally block from also emitting a completion
                // event for a faulted run.
                recordViewportWorkCompletion = false;
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "autofocus_viewport_work_fault",
                    "post_fix_autofocus",
                    statusMessage: "faulted",
                    exception: ex,
                    force: true,
                    detailProperties: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "flag_id", issue?.FlagId ?? string.Empty },
                        { "prefer_command_zoom_only", preferCommandZoomOnly },
                        { "allow_setcurrentview_fallback", allowSetCurrentViewFallback },
                        { "apply_highlight", applyHighlight },
                        { "perform_viewport_work", performViewportWork },
                        { "lightweight_focus_path", performViewportWork && preferCommandZoomOnly && !applyHighlight }
                    });
                // The issue fields fall back to "null" here, because a fault can be raised before
                // the null-issue return.
                _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue", "Error focusing on issue", ex, new Dictionary<string, object>
                {
                    { "IssueId", issue?.IssueId ?? "null" },
                    { "FlagId", issue?.FlagId ?? "null" },
                    { "IssueType", issue?.LotLineIssueType ?? "null" }
                });
            }
            finally
            {
                // The completion event needs both a started timer and no failure path. For
                // example, a run that returns at the not-found-flag check after 40 ms of work
                // reports "completed" with a duration of 40.
                if (viewportWorkTimer != null && recordViewportWorkCompletion)
                {
                    viewportWorkTimer.Stop();
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "autofocus_viewport_work_complete",
                        "post_fix_autofocus",
                        durationMilliseconds: viewportWorkTimer.ElapsedMilliseconds,
                        statusMessage: "completed",
                        detailProperties: new Dictionary<string, object>
                        {
                            { "issue_id", issue?.IssueId ?? string.Empty },
                            { "flag_id", issue?.FlagId ?? string.Empty },
                            { "prefer_command_zoom_only", preferCommandZoomOnly },
                            { "allow_setcurrentview_fallback", allowSetCurrentViewFallback },
                            { "apply_highlight", applyHighlight },
                            { "lightweight_focus_path", lightweightFocusPath }
                        },
                        force: true);
                }
            }
        }
    }
}
