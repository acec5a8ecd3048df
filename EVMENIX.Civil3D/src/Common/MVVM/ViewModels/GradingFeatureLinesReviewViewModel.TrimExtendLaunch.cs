/*
 * Runs a trim or extend autofix for one grading hang issue using two pre-selected curves, then
 * decides from measured geometry whether the issue is resolved. It also drives the follow-up
 * state, cleanup and UI work. The whole run sits inside an in-progress flag, a web view publish
 * suppression and a diagnostic scope; all three are opened before the try and closed in the
 * finally. Inside the try it validates input, snapshots the edge endpoints and hang node, runs the
 * combined promotion and trim/extend through HangingIssueAutofixService, and reads the endpoints
 * again. It hands the measurements to TrimExtendResolutionVerdict, and that verdict alone picks
 * the resolved branch or the unresolved one.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Services.Autofix;
using EVMENIX.Civil3D.Common.Wrappers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel
    {
        /// <summary>
        /// Takes the command name, exactly two curve ids, the issue being resolved and a trace
        /// session id that ties every trace event of this run together. The body contains no await,
        /// so it runs to completion on the calling thread and returns an already finished task. The
        /// result's status string is "resolved", "not_resolved", "input_validation_failed" or
        /// "faulted".
        /// </summary>
        private async System.Threading.Tasks.Task<AutofixExecutionResult> LaunchTrimExtendWithCurvesAsync(string command, List<ObjectId> curveIds, GradingElementPreparationStatus issue, string traceSessionId)
        {
            // Uses null-conditional access throughout, so this entry can be written for any input,
            // including a null issue or a null curve list.
            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                $"=== STARTING TRIM/EXTEND OPERATION WITH PRE-SELECTED CURVES ===",
                new Dictionary<string, object>
                {
                    { "Command", command },
                    { "CurveCount", curveIds?.Count ?? 0 },
                    { "IssueId", issue?.IssueId ?? "null" },
                    { "IssueType", issue?.LotLineIssueType ?? "null" },
                    { "Description", issue?.Description ?? "null" }
                });

            // Initialised only because they are out arguments. BeginAutofixDiagnosticScope assigns
            // both, and the finally hands them back to CompleteAutofixDiagnosticScope.
            var diagnosticsAutofixId = 0;
            Stopwatch? diagnosticsAutofixStopwatch = null;
            // Opened before the in-progress flag and suppression are set, and closed in the
            // finally before either is undone.
            var diagnosticScope = BeginAutofixDiagnosticScope(
                nameof(LaunchTrimExtendWithCurvesAsync),
                issue,
                0,
                out diagnosticsAutofixId,
                out diagnosticsAutofixStopwatch);

            // Overwritten only by the validation-failure branch and the catch. A run that reaches
            // the verdict therefore reports "Completed" whether or not the issue was resolved.
            var trimExtendDiagnosticsOutcome = "Completed";

            // The flag is set before the try and reset in the finally, so it is cleared on every
            // exit path, including faults. It is also written into trace data, so the
            // edge-modified refresh appears as suppressed for the whole run.
            _trimExtendAutofixInProgress = true;
            // Called once per run before validation, so even a call with rejected input counts as
            // autofix activity.
            MarkAutofixActivity();
            // Enters web view publish suppression before the try. The matching exit is the last
            // step of the finally, so the suppression depth returns to its prior value however the
            // method leaves.
            EnterWebViewPublishSuppression(nameof(LaunchTrimExtendWithCurvesAsync), traceSessionId);
            // Validation, the geometry call and all follow-up work sit inside this try. An
            // exception from any of them goes to the catch and then to the finally.
            try
            {
                // Logs the raw inputs, including every curve handle, before validation, so a
                // rejected call can be diagnosed from the log alone.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                    "STEP 1: Validating input parameters",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "Command", command },
                        { "IsTrimCommand", command == "_TRIM" || command == "_.TRIM" },
                        { "CurveIdsNull", curveIds == null },
                        { "CurveCount", curveIds?.Count ?? 0 },
                        { "CurveHandles", curveIds != null ? string.Join(", ", curveIds.Select(id => id.Handle.ToString())) : "null" }
                    });

                // Validate input parameters
                if ((command == "_TRIM" || command == "_EXTEND") && curveIds != null && curveIds.Count == 2)
                {
                    // Reached only for "_TRIM" or "_EXTEND" with exactly two curve ids. Later
                    // lines rely on this when they index curveIds[0] and curveIds[1].
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                        "STEP 2: Input validation passed - finding associated edge",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "LineId", issue.LineId },
                            { "GradingLotLinesCount", _gradingLotLines?.Count ?? 0 }
                        });

                    // Find the selected edge to trim/extend, this is the associated edge
                    EdgeWrapperBase selectedEdge = FindGradingEdgeByIssueLineId(issue?.LineId);

                    // A null edge does not stop the run. The geometry call still receives it, and
                    // the endpoint snapshots and hang distance are then skipped.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                        "STEP 3: Associated edge lookup result",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "AssociatedEdgeFound", selectedEdge != null },
                            { "AssociatedEdgeHandleId", selectedEdge?.HandleId ?? "null" },
                            { "AssociatedEdgeObjectId", selectedEdge?.ObjectId.Handle.ToString() ?? "null" }
                        });

                    // Captures the hang node reference and the original hang distance before any
                    // geometry changes, so the verdict compares the line before and after against
                    // the same fixed point. Either may be absent, and the verdict input flags that
                    // case.
                    var hangNodeReferenceWcs = TryResolveHangNodeReferenceWcs(issue, selectedEdge, out var originalHangDistance);

                    // Only records whether an active document exists; nothing here halts the run
                    // when it is missing.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                        "STEP 4: Preparing combined curve promotion and trim/extend transaction",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "ActiveDocumentExists", Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != null }
                        });

                    // Outcome markers filled in the resolved branch and read after the if/else. UI
                    // refresh and autofocus therefore run only once all issue state updates are
                    // done.
                    bool trimExtendCompleted = false;
                    string trimExtendOperation = null;
                    // Set only when auto-focus is enabled at the moment of resolution.
                    // issueIdForFocus carries the issue id to the scheduler.
                    bool shouldFocusOnSuccess = false;
                    string issueIdForFocus = null;

                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                        "STEP 5: Launching combined promotion and trim/extend transaction",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "CurveCount", curveIds.Count },
                            { "DescriptionLower", (issue.Description ?? "").ToLowerInvariant() }
                        });

                    // Execute the trim/extend operation (assumes no transaction is active)
                    var description = (issue.Description ?? "").ToLowerInvariant();

                    // Logs each keyword test, but only "overhang" changes behaviour later. The
                    // underhang and shorthand results are for diagnosis only.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                        "STEP 6: Analyzing description for operation type",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "DescriptionLower", description },
                            { "ContainsOverhang", description.Contains("overhang") },
                            { "ContainsUnderhang", description.Contains("underhang") },
                            { "ContainsShorthand", description.Contains("shorthand") }
                        });

                    // Both stay null when a read is skipped. FormatPoint is then the only helper
                    // that receives them, because the comparisons and distances are guarded by the
                    // has-data flags.
                    Point3dWrapper? originalStartWrapper = null;
                    Point3dWrapper? originalEndWrapper = null;
                    // Takes the endpoint snapshot before the geometry command runs, because the
                    // edge is modified in place. When no edge was found the snapshot is skipped,
                    // and every later comparison becomes NaN or false instead of throwing.
                    var hasOriginalEndpointData = selectedEdge != null
                        && TryReadCurrentEdgeEndpoints(selectedEdge, out originalStartWrapper, out originalEndWrapper);

                    // Times only the promotion and trim/extend call, apart from the diagnostic
                    // stopwatch that covers the whole method.
                    var geometryCommandStopwatch = Stopwatch.StartNew();
                    // Paired with geometry_command_complete after the call. If the call throws,
                    // only this start event is written, and the catch records the fault.
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        "geometry_command_start",
                        "geometry_command",
                        null,
                        "started",
                        null,
                        new Dictionary<string, object>
                        {
                            { "command", command },
                            { "curve_count", curveIds.Count }
                        },
                        false);

                    // Promotion and trim/extend run together in one call. The code after it
                    // assumes no transaction is still open, so the edge endpoints are read afresh
                    // from the database.
                    var result = HangingIssueAutofixService.RunPromoteAndTrimExtend(
                        curveIds,
                        _gradingLotLines?.OfType<EdgeWrapperBase>(),
                        selectedEdge,
                        hangNodeReferenceWcs,
                        description);

                    // Indexing both curve handles is valid here because validation required
                    // exactly two ids.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                        "STEP 7 COMPLETE: Combined trim/extend autofix completed",
                        new Dictionary<string, object>
                        {
                            { "Success", result.Success },
                            { "Status", result.Status.ToString() },
                            { "IssueId", issue.IssueId },
                            { "ErrorMessage", result.ErrorMessage ?? "none" },
                            { "AssociatedEdgeFound", selectedEdge != null },
                            { "Curve1Handle", curveIds[0].Handle.ToString() },
                            { "Curve2Handle", curveIds[1].Handle.ToString() }
                        });

                    // Stopped after the step 7 log entry, so the recorded time includes that
                    // logging as well as the command.
                    geometryCommandStopwatch.Stop();
                    // Uses the same three-part test as commandLaunchedSuccessfully, so the trace
                    // status and the verdict input agree on whether the command worked.
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        "geometry_command_complete",
                        "geometry_command",
                        elapsedMilliseconds: geometryCommandStopwatch.ElapsedMilliseconds,
                        status: result != null && result.Success && result.Status == PromptStatus.OK ? "success" : "not_ok",
                        stateSummary: new Dictionary<string, object>
                        {
                            { "command", command },
                            { "command_status", result?.Status.ToString() ?? "null" },
                            { "command_success", result?.Success ?? false },
                            { "command_error", result?.ErrorMessage ?? string.Empty }
                        });

                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                        "STEP 7D: Geometry transaction completed - continuing post-command resolution without an open transaction",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "CommandSuccess", result?.Success ?? false },
                            { "CommandStatus", result?.Status.ToString() ?? "null" }
                        });

                    // Written after the geometry call has already returned. Success, Status and
                    // ErrorMessage describe the finished command, and nothing waits here.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                        "STEP 8: Command launched - waiting for user to complete operation",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "Success", result.Success },
                            { "Status", result.Status.ToString() },
                            { "StatusOK", result.Status == PromptStatus.OK },
                            { "ErrorMessage", result.ErrorMessage ?? "none" }
                        });

                    // Success needs three things: a non-null result, Success set, and
                    // PromptStatus.OK. A cancelled or non-OK prompt counts as a failed command
                    // even when Success is true.
                    var commandLaunchedSuccessfully = result != null && result.Success && result.Status == PromptStatus.OK;

                    // Declared outside the condition so they can be logged and traced as null when
                    // no read happens.
                    Point3dWrapper? updatedStartWrapper = null;
                    Point3dWrapper? updatedEndWrapper = null;
                    // Reads the updated endpoints only after a successful command. A failed
                    // command therefore leaves the updated wrappers null and endpointChanged
                    // false.
                    var hasUpdatedEndpointData = commandLaunchedSuccessfully
                        && selectedEdge != null
                        && TryReadCurrentEdgeEndpoints(selectedEdge, out updatedStartWrapper, out updatedEndWrapper);

                    // Either endpoint is enough: an unchanged start with a moved end still gives
                    // true. When either snapshot is missing, the result is false before any
                    // comparison runs.
                    var endpointChanged = hasOriginalEndpointData
                        && hasUpdatedEndpointData
                        && (HasPointChanged(originalStartWrapper, updatedStartWrapper)
                            || HasPointChanged(originalEndWrapper, updatedEndWrapper));
                    // True whenever either snapshot is missing. An unchanged endpoint and an
                    // uninspected one are then told apart in the logs and in the returned data.
                    var endpointInspectionSkipped = !(hasOriginalEndpointData && hasUpdatedEndpointData);

                    // Needs a resolved hang node and updated endpoints, but not the original
                    // endpoints. For example, a successful command on an issue whose hang node
                    // could not be resolved gives false, so the nearest distance below becomes
                    // NaN.
                    var hasHangDistance = hangNodeReferenceWcs.HasValue && hasUpdatedEndpointData;
                    // Takes the distance from the nearer updated endpoint to the hang node. For
                    // example, with the start 0.4 away and the end 12.0 away the value is 0.4. It
                    // is NaN when the node or the updated endpoints are unknown.
                    var nearestEndpointToNakedNode = hasHangDistance
                        ? Math.Min(
                            DistanceFromWrapperToPoint(updatedStartWrapper, hangNodeReferenceWcs!.Value),
                            DistanceFromWrapperToPoint(updatedEndWrapper, hangNodeReferenceWcs!.Value))
                        : double.NaN;

                    // Every measured value stays NaN or null unless its inputs exist. The verdict
                    // must treat NaN as unknown, not as zero movement.
                    var verdictInput = new TrimExtendVerdictInput
                    {
                        CommandSuccessful = commandLaunchedSuccessfully,
                        EndsMatched = commandLaunchedSuccessfully ? result.EndsMatched : (bool?)null,
                        NakedNodeKnown = hasHangDistance,
                        NearestEndpointToNakedNode = nearestEndpointToNakedNode,
                        OriginalHangDistance = originalHangDistance,
                        StartEndpointMove = hasOriginalEndpointData && hasUpdatedEndpointData
                            ? DistanceBetweenWrappers(originalStartWrapper, updatedStartWrapper)
                            : double.NaN,
                        EndEndpointMove = hasOriginalEndpointData && hasUpdatedEndpointData
                            ? DistanceBetweenWrappers(originalEndWrapper, updatedEndWrapper)
                            : double.NaN,
                        EqualPointTolerance = DocumentManager.GlobalEqualPointTolerance,
                        VerySmallNodeIssueLength = 0.001
                    };

                    // Only the verdict decides resolution. A command can succeed and still leave
                    // the issue unresolved, and that case takes the Error branch below.
                    var trimExtendVerdict = TrimExtendResolutionVerdict.Decide(verdictInput);
                    // Resolved alone decides the status update, cleanup, focus and UI refresh
                    // below, whatever the command result or endpointChanged say.
                    var operationSuccessful = trimExtendVerdict.Resolved;
                    // Reported as issue_resolution_path only when resolved; otherwise "none" is
                    // written in its place.
                    var operationSuccessReason = trimExtendVerdict.Reason;
                    // Gives the default cleanup path. On success it is narrowed below to either
                    // deferred cleanup or "already_gone", depending on whether the flag object
                    // still exists.
                    var cleanupPath = operationSuccessful
                        ? "flag_manager_cleanup"
                        : "no_op";

                    // Logs the endpoint comparison together with both snapshots, so a verdict can
                    // be checked against the raw coordinates.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                        "STEP 10B: Operation success check",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "ResultSuccess", result?.Success ?? false },
                            { "ResultStatus", result?.Status.ToString() ?? "null" },
                            { "CommandSuccessful", commandLaunchedSuccessfully },
                            { "OperationSuccessful", operationSuccessful },
                            { "EndpointChanged", endpointChanged },
                            { "EndpointInspectionSkipped", endpointInspectionSkipped },
                            { "OriginalStart", FormatPoint(originalStartWrapper) },
                            { "NewStart", FormatPoint(updatedStartWrapper) },
                            { "OriginalEnd", FormatPoint(originalEndWrapper) },
                            { "NewEnd", FormatPoint(updatedEndWrapper) },
                            { "SuccessReason", operationSuccessReason }
                        });

                    // Written as "resolved_candidate" because the state transition further down
                    // can still refuse resolution after this event.
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        "endpoint_check_complete",
                        "post_command_evaluation",
                        status: operationSuccessful ? "resolved_candidate" : "not_resolved",
                        stateSummary: new Dictionary<string, object>
                        {
                            { "endpoint_changed", endpointChanged },
                            { "endpoint_inspection_skipped", endpointInspectionSkipped },
                            { "command_successful", commandLaunchedSuccessfully },
                            { "operation_successful", operationSuccessful },
                            { "issue_resolution_path", operationSuccessful ? operationSuccessReason : "none" },
                            { "original_start", FormatPoint(originalStartWrapper) },
                            { "new_start", FormatPoint(updatedStartWrapper) },
                            { "original_end", FormatPoint(originalEndWrapper) },
                            { "new_end", FormatPoint(updatedEndWrapper) },
                            { "on_edge_modified_refresh_suppressed", _trimExtendAutofixInProgress }
                        });

                    // Runs in a fixed order: Success status, focus tracking release, focus and
                    // flag checks, command cancel, label refresh, attribute update, then the state
                    // transition that may still withdraw the UI refresh.
                    if (operationSuccessful)
                    {
                        // Update command status to Success
                        _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Success");

                        // Picks the operation wording by keyword: "overhang" means shortening, and
                        // anything else, "underhang" included, means extension.
                        var operationTypeWhenChanged = description != null && description.Contains("overhang")
                            ? "Curve shortening"
                            : "Curve extension";

                        // Mark for post-transaction UI update
                        trimExtendCompleted = true;
                        // Uses the same overhang test as operationTypeWhenChanged, so the UI
                        // message and the state transition name the same operation. description is
                        // never null here because it was built with ?? "".
                        trimExtendOperation = description.Contains("overhang")
                            ? "Issue resolved by curve shortening"
                            : "Issue resolved by curve extension";

                        // Check if we should auto-focus after operation success
                        if (_autoFocusEnabled)
                        {
                            // Requested whenever auto-focus is enabled, whether or not this issue
                            // was the focused one. wasIssueCurrentlyFocused is used only for the
                            // cleanup request and logging.
                            shouldFocusOnSuccess = true;
                            issueIdForFocus = issue.IssueId;
                        }

                        // Releases trim/extend focus tracking before checking whether the issue
                        // was focused. The focus check below therefore reflects the current focus
                        // state, not the tracking held during the command.
                        ReleaseTrimExtendFocusTracking();

                        // ===== FOCUS PRESERVATION AND CLEANUP LOGIC =====
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                            "STEP 11: Endpoint changed - checking if issue was currently focused",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId }
                            });

                        // Captured before any flag cleanup is queued and passed into the cleanup
                        // request, so it records focus as it was at resolution time.
                        var wasIssueCurrentlyFocused = IsFocusedOnIssue(issue);

                        // FlagObjectValid only tests whether the flag handle still maps to an
                        // object id, for the log. The cleanup decision uses
                        // IsIssueFlagPresentInDatabase instead.
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                            "STEP 12: Focus check result",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "WasCurrentlyFocused", wasIssueCurrentlyFocused },
                                { "FlagObjectValid", ObjectHelpers.TryGetObjectIdFromHandle(issue.FlagId, out _) }
                            });

                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                            "STEP 13: Preparing deferred cleanup request for issue artifacts",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId }
                            });

                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                            "STEP 14: Resolving immediately and moving flag deletion onto deferred reconciliation lane",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId },
                                { "EndpointInspectionSkipped", endpointInspectionSkipped },
                                { "ResultSuccess", result.Success },
                                { "CleanupStrategy", "DeferredCleanupQueue" }
                            });

                        // Checks the flag's existence now, on the command thread. Only a flag that
                        // still exists is queued for deletion, and one that is already gone takes
                        // no cleanup.
                        cleanupPath = IsIssueFlagPresentInDatabase(issue)
                            ? "deferred_flag_cleanup"
                            : "already_gone";

                        // CancelActiveCommand is called in both verdict branches, so no command is
                        // left pending whether or not the issue was resolved.
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                            "STEP 16: Canceling active command",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId }
                            });

                        // Cancel active command since operation completed successfully
                        CancelActiveCommand();

                        // Logs _disposed at this point. A disposed view model skips the UI refresh
                        // later, but the state updates in this branch have already run.
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                            "STEP 17: Refreshing UI",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "Disposed", _disposed }
                            });


                        try
                        {
                            // Refreshes the label event handlers after the curves are modified. A
                            // failure here is logged and swallowed, so it cannot undo a geometry
                            // fix that already succeeded.
                            LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                            _logger.LogOperation(
                                "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                                "Label event handlers refreshed after curve modification command",
                                new Dictionary<string, object>
                                {
                                    { "IssueId", issue.IssueId },
                                    { "Command", command }
                                });
                        }
                        catch (Exception ex)
                        {
                            // Only logged; the branch goes on to the attribute update and the
                            // state transition.
                            _logger.LogError(
                                "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                                "Error refreshing label event handlers after curve modification",
                                ex);
                        }

                        // Update the associated attribute
                        if (selectedEdge != null)
                        {
                            // Without an edge the attribute is left as it is, while the rest of
                            // the branch still runs.
                            UpdateAttributeToValid(issue, selectedEdge);
                        }

                        // The geometry can be fixed while the state change is rejected. In that
                        // case the UI refresh below is cancelled by clearing trimExtendCompleted,
                        // and the flag cleanup is not queued.
                        if (!TryResolveIssueInState(issue, operationTypeWhenChanged))
                        {
                            // Clearing both markers means the post-transaction block skips
                            // RefreshUI, highlight clearing and the viewer refresh.
                            // shouldFocusOnSuccess is not cleared, so autofocus is still
                            // scheduled.
                            trimExtendCompleted = false;
                            trimExtendOperation = null;
                            _logger.LogWarning(
                                "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                                "Geometry command succeeded but issue did not transition to resolved state",
                                new Dictionary<string, object>
                                {
                                    { "IssueId", issue.IssueId },
                                    { "FlagId", issue.FlagId },
                                    { "CleanupPath", cleanupPath },
                                    { "Command", command }
                                });
                        }
                        else if (string.Equals(cleanupPath, "deferred_flag_cleanup", StringComparison.OrdinalIgnoreCase))
                        {
                            // Passes the operation wording and the focus snapshot taken earlier,
                            // so the deferred request matches what the state transition recorded.
                            QueueDeferredFlagCleanup(
                                CreateDeferredFlagCleanupRequest(
                                    issue,
                                    operationTypeWhenChanged,
                                    nameof(LaunchTrimExtendWithCurvesAsync),
                                    traceSessionId,
                                    wasIssueCurrentlyFocused));
                        }

                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                            "=== CURVE OPERATION COMPLETED SUCCESSFULLY - FLAG CLEANUP DEFERRED ===",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId },
                                { "CleanupQueued", string.Equals(cleanupPath, "deferred_flag_cleanup", StringComparison.OrdinalIgnoreCase) },
                                { "WasCurrentlyFocused", wasIssueCurrentlyFocused },
                                { "AutoFocusTriggered", wasIssueCurrentlyFocused && _autoFocusEnabled },
                                { "Note", "Geometry resolve is immediate; flag deletion is reconciled later on the app-thread queue" }
                            });
                    }
                    else
                    {
                        // Command did not report success - keep the issue in Autofix so the user can retry.
                        _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error");

                        // In this branch cleanupPath stays "no_op" and trimExtendCompleted and
                        // shouldFocusOnSuccess stay false, so none of the follow-up UI work below
                        // runs.
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                            "=== USER DID NOT COMPLETE THE OPERATION - COMMAND DID NOT REPORT SUCCESS - KEEPING ISSUE ACTIVE ===",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId },
                                { "EndpointInspectionSkipped", endpointInspectionSkipped },
                                { "EndpointChanged", endpointChanged },
                                { "ResultSuccess", result?.Success ?? false },
                                { "ResultStatus", result?.Status.ToString() ?? "null" }
                            });

                        // Cancel active command since command did not complete successfully
                        CancelActiveCommand();
                    }

                    // Schedule autofocus on the post-command lane instead of inside the geometry transaction unwind.
                    if (shouldFocusOnSuccess)
                    {
                        // Scheduled before and apart from the refresh block. Focus can therefore
                        // be requested even when a rejected state transition cleared
                        // trimExtendCompleted.
                        ScheduleDelayedAutofocusAfterTrimExtend(issueIdForFocus, traceSessionId);
                    }

                    // Only do post-transaction operations if the operation was successful
                    if (trimExtendCompleted && !_disposed)
                    {
                        // Guarded by !_disposed, so no refresh, highlight clear or viewer refresh
                        // is dispatched from a disposed view model.
                        var refreshStopwatch = Stopwatch.StartNew();
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "ui_refresh_start",
                            "post_fix_ui",
                            status: "started",
                            stateSummary: new Dictionary<string, object>
                            {
                                { "operation", trimExtendOperation ?? string.Empty }
                            });
                        // RefreshUI only dispatches the refresh. The trace event after it records
                        // "queued", not "completed".
                        RefreshUI(trimExtendOperation, traceSessionId);
                        refreshStopwatch.Stop();
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "ui_refresh_dispatched",
                            "post_fix_ui",
                            elapsedMilliseconds: refreshStopwatch.ElapsedMilliseconds,
                            status: "queued",
                            stateSummary: new Dictionary<string, object>
                            {
                                { "operation", trimExtendOperation ?? string.Empty }
                            });

                        // Stopped in both the success path and the catch, so the complete and
                        // fault events each carry the elapsed time.
                        var clearHighlightsStopwatch = Stopwatch.StartNew();
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "highlight_clear_start",
                            "post_fix_ui",
                            status: "started");
                        // A failed highlight clear is logged and traced but does not stop the
                        // viewer refresh queued below. Critical exceptions are not caught here and
                        // still propagate.
                        try
                        {
                            // Runs only after a resolution the state accepted, once RefreshUI has
                            // been dispatched.
                            ZoomHelpers.ClearReviewHighlightsSync();
                            clearHighlightsStopwatch.Stop();
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "highlight_clear_complete",
                                "post_fix_ui",
                                elapsedMilliseconds: clearHighlightsStopwatch.ElapsedMilliseconds,
                                status: "completed");
                        }
                        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                        {
                            clearHighlightsStopwatch.Stop();
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "highlight_clear_fault",
                                "post_fix_ui",
                                elapsedMilliseconds: clearHighlightsStopwatch.ElapsedMilliseconds,
                                status: "faulted",
                                exception: ex);
                            _logger.LogError(
                                "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                                "Post-transaction highlight clear failed",
                                ex);
                        }

                        // The viewer refresh is always queued after a successful fix. When
                        // autofocus is also scheduled, this refresh is tagged as its fallback.
                        QueueTrimExtendViewerRefreshAfterBatch(
                            traceSessionId,
                            shouldFocusOnSuccess ? "trim_extend_post_fix_autofocus_fallback" : "trim_extend_post_fix");

                        // Marks in the trace that two follow-up paths were set up, with autofocus
                        // as the primary one and the viewer refresh as its fallback.
                        if (shouldFocusOnSuccess)
                        {
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "viewer_refresh_batch_queued_with_autofocus",
                                "post_fix_ui",
                                status: "queued",
                                stateSummary: new Dictionary<string, object>
                                {
                                    { "reason", "autofocus_primary_with_viewer_refresh_fallback" },
                                    { "anchor_issue_id", issueIdForFocus ?? string.Empty }
                                });
                        }
                    }

                    // Volatile.Read takes the current suppression depth without letting the read
                    // be cached or reordered, so each trace event shows the depth at that moment.
                    // These three unwind events are written in sequence just before returning, so
                    // a trace that stops between them shows how far the return got.
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "trim_extend_completion_ready",
                        "autofix_unwind",
                        status: operationSuccessful ? "resolved" : "not_resolved",
                        stateSummary: new Dictionary<string, object>
                        {
                            { "issue_id", issue?.IssueId ?? string.Empty },
                            { "command", command ?? string.Empty },
                            { "cleanup_path", cleanupPath ?? string.Empty },
                            { "post_trim_extend_ui_update", trimExtendCompleted },
                            { "post_trim_extend_autofocus", shouldFocusOnSuccess },
                            { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
                        });

                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "trim_extend_return_ready",
                        "autofix_unwind",
                        status: operationSuccessful ? "resolved" : "not_resolved",
                        stateSummary: new Dictionary<string, object>
                        {
                            { "issue_id", issue?.IssueId ?? string.Empty },
                            { "command", command ?? string.Empty },
                            { "cleanup_path", cleanupPath ?? string.Empty },
                            { "post_trim_extend_ui_update", trimExtendCompleted },
                            { "post_trim_extend_autofocus", shouldFocusOnSuccess },
                            { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
                        });

                    // The last event before the result is built. Unlike the two before it, it
                    // omits the UI and suppression fields.
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "trim_extend_return_prepare",
                        "autofix_unwind",
                        status: operationSuccessful ? "resolved" : "not_resolved",
                        stateSummary: new Dictionary<string, object>
                        {
                            { "issue_id", issue?.IssueId ?? string.Empty },
                            { "command", command ?? string.Empty },
                            { "cleanup_path", cleanupPath ?? string.Empty }
                        });

                    // Returns Success for both resolved and not-resolved outcomes. Only an
                    // exception in this method produces a Fault result, and the status string
                    // carries the verdict.
                    return AutofixExecutionResult.Success(
                        operationSuccessful ? "resolved" : "not_resolved",
                        new Dictionary<string, object>
                        {
                            { "command", command },
                            { "endpoint_changed", endpointChanged },
                            { "endpoint_inspection_skipped", endpointInspectionSkipped },
                            { "cleanup_path", cleanupPath },
                            { "issue_resolution_path", operationSuccessful ? operationSuccessReason : "none" },
                            { "trim_extend_autofocus_suppressed", false },
                            { "on_edge_modified_refresh_suppressed", _trimExtendAutofixInProgress }
                        });
                }
                else
                {
                    // The command must be "_TRIM" or "_EXTEND" and exactly two curve ids must be
                    // given. Anything else, including null curveIds, lands here without touching
                    // geometry.
                    trimExtendDiagnosticsOutcome = "InputValidationFailed";
                    // The message carries the rejected inputs, for example "command=_TRIM,
                    // curveCount=3", or curveCount=0 when the list is null.
                    ReportAutofixCommandFailure(
                        issue,
                        $"Trim/extend input validation failed (command={command}, curveCount={curveIds?.Count ?? 0})");

                    // Written in place of the verdict and UI events, which this path never
                    // reaches; the finally events still follow.
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "trim_extend_return_ready",
                        "autofix_unwind",
                        status: "input_validation_failed",
                        stateSummary: new Dictionary<string, object>
                        {
                            { "issue_id", issue?.IssueId ?? string.Empty },
                            { "command", command ?? string.Empty },
                            { "curve_count", curveIds?.Count ?? 0 },
                            { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
                        });

                    // Reports the validation failure through the command failure path above, but
                    // still returns a Success result with a distinct status.
                    return AutofixExecutionResult.Success("input_validation_failed", new Dictionary<string, object>
                    {
                        { "command", command },
                        { "curve_count", curveIds?.Count ?? 0 }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception in the try marks the issue's command status as Error before the
                // fault result is returned.
                trimExtendDiagnosticsOutcome = "Faulted";
                // Update command status to Error for this issue
                _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error");

                // Logs the exception type, message and stack trace. The exception object itself
                // travels on through AutofixExecutionResult.Fault.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.LaunchTrimExtendWithCurvesAsync",
                    $"=== ERROR LAUNCHING TRIM/EXTEND COMMAND WITH PRE-SELECTED CURVES ===",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "Command", command },
                        { "IssueId", issue?.IssueId ?? "null" },
                        { "CurveCount", curveIds?.Count ?? 0 },
                        { "ExceptionMessage", ex.Message },
                        { "ExceptionType", ex.GetType().Name },
                        { "StackTrace", ex.StackTrace }
                    });

                // Written before the finally runs, so a faulted run's trace shows return_ready
                // with status "faulted" followed by the finally events.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "trim_extend_return_ready",
                    "autofix_unwind",
                    status: "faulted",
                    exception: ex,
                    stateSummary: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "command", command ?? string.Empty },
                        { "curve_count", curveIds?.Count ?? 0 },
                        { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
                    });

                // Fault is the only result that signals an exception. Its data holds just the
                // command, with no curve or endpoint detail.
                return AutofixExecutionResult.Fault(ex, "faulted", new Dictionary<string, object>
                {
                    { "command", command }
                });
            }
            finally
            {
                // Runs after each of the three returns. Each unwind step gets its own event
                // carrying the current suppression depth, so a stall or failure during unwind can
                // be placed.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "trim_extend_finally_enter",
                    "autofix_unwind",
                    status: "entered",
                    stateSummary: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "command", command ?? string.Empty },
                        { "diagnostic_outcome", trimExtendDiagnosticsOutcome ?? string.Empty },
                        { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) },
                        { "trim_extend_in_progress", _trimExtendAutofixInProgress }
                    });

                // Disposes the diagnostic scope before completing it. Completion uses the outcome
                // set by whichever path ran: "Completed", "InputValidationFailed" or "Faulted".
                diagnosticScope.Dispose();
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "trim_extend_finally_after_diagnostic_scope_dispose",
                    "autofix_unwind",
                    status: "completed",
                    stateSummary: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "command", command ?? string.Empty },
                        { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
                    });

                // Receives the same method name, issue and 0 as the begin call, plus the id and
                // stopwatch that call produced, so both calls describe one scope.
                CompleteAutofixDiagnosticScope(
                    nameof(LaunchTrimExtendWithCurvesAsync),
                    issue,
                    0,
                    diagnosticsAutofixId,
                    diagnosticsAutofixStopwatch,
                    trimExtendDiagnosticsOutcome);

                // Falls back to "completed" only if the outcome were null; every path sets one of
                // three non-null values.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "trim_extend_finally_after_diagnostic_complete",
                    "autofix_unwind",
                    status: trimExtendDiagnosticsOutcome ?? "completed",
                    stateSummary: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "command", command ?? string.Empty },
                        { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
                    });

                // This event and the one after the reset bracket it, so the trace shows
                // trim_extend_in_progress going from true to false.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "trim_extend_finally_before_inprogress_reset",
                    "autofix_unwind",
                    status: "pending",
                    stateSummary: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "command", command ?? string.Empty },
                        { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) },
                        { "trim_extend_in_progress", _trimExtendAutofixInProgress }
                    });

                // Clears the in-progress flag before the publish gate is exited, so a publish
                // released by the exit sees no trim/extend still in progress.
                _trimExtendAutofixInProgress = false;
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "trim_extend_finally_after_inprogress_reset",
                    "autofix_unwind",
                    status: "completed",
                    stateSummary: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "command", command ?? string.Empty },
                        { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) },
                        { "trim_extend_in_progress", _trimExtendAutofixInProgress }
                    });
                // Recorded with the depth still held by this run, as a baseline for the event
                // after the exit.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "trim_extend_finally_before_publish_gate_exit",
                    "autofix_unwind",
                    status: "pending",
                    stateSummary: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "command", command ?? string.Empty },
                        { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
                    });

                // Must remain the last step, matching the enter call made before the try. Skipping
                // it leaves web view publishing suppressed for later operations.
                ExitWebViewPublishSuppression(nameof(LaunchTrimExtendWithCurvesAsync), traceSessionId);
                // Reads the depth after the exit has run. Comparing it with the previous event
                // shows the change the exit made.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "trim_extend_finally_after_publish_gate_exit",
                    "autofix_unwind",
                    status: "completed",
                    stateSummary: new Dictionary<string, object>
                    {
                        { "issue_id", issue?.IssueId ?? string.Empty },
                        { "command", command ?? string.Empty },
                        { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
                    });
            }
        }
    }
}
