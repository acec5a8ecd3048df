/*
 * Routes one grading review issue either to an automated trim or extend fix or to a recorded
 * refusal with a reason. It first needs an active CAD session from CadCommandGate and an editor on
 * DocumentManager's active document. Only Overhang and Node issues go further: they are filtered
 * by flagged hang length, must yield exactly two curve IDs, and need a _TRIM or _EXTEND command
 * before RunTrimExtendAutofixAsync takes over. Each refusal calls ReportAutofixCommandFailure and
 * returns an AutofixExecutionResult.Success carrying a reason code and a resolution_path entry.
 * This method itself builds a Fault only when the session is missing or an exception is caught.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Helpers;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel
    {
        /// <summary>
        /// Invokes the appropriate AutoCAD command based on the issue type
        /// </summary>
        /// <param name="issue">Issue to evaluate and invoke command for</param>
        private async Task<AutofixExecutionResult> InvokeCommandForErrorType(EVMENIX.Civil3D.Common.Dtos.GradingElementPreparationStatus issue, string traceSessionId)
        {
            // The start log uses null-conditional access, so it runs even for a null issue; the
            // later step logs do not.
            _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"=== STARTING COMMAND INVOCATION FOR ERROR TYPE ===", 
                new Dictionary<string, object> { 
                    { "IssueId", issue?.IssueId ?? "null" }, 
                    { "IssueType", issue?.LotLineIssueType ?? "null" }, 
                    { "Description", issue?.Description ?? "null" } 
                });
            
            // Everything below runs in one try, so any exception thrown by the helpers, the logger
            // or the trim/extend run becomes a "faulted" result and is never rethrown to the
            // caller.
            try
            {
                // The session is taken once, before any other check, and the same instance is
                // later passed to RunTrimExtendAutofixAsync so the fix runs against it.
                var activeSession = CadCommandGate.GetActiveSession();
                // A missing session is returned as a Fault rather than a Success with a reason,
                // and unlike the other early exits it does not call ReportAutofixCommandFailure.
                if (activeSession == null)
                {
                    return AutofixExecutionResult.Fault(
                        new InvalidOperationException("Autofix command has no active CAD document session."),
                        "cad_session_missing",
                        new Dictionary<string, object>
                        {
                            { "resolution_path", "command_dispatch" }
                        });
                }

                // Check if editor is available
                _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 1: Checking editor availability", 
                    new Dictionary<string, object> { 
                        { "IssueId", issue.IssueId }, 
                        { "ActiveDocumentExists", DocumentManager.ActiveDocument != null }, 
                        { "EditorExists", DocumentManager.ActiveDocument?.Editor != null } 
                    });
                
                // The editor is checked separately from the session because the command path needs
                // DocumentManager's active document to have an editor, which a present session
                // alone does not establish.
                if (DocumentManager.ActiveDocument?.Editor == null)
                {
                    ReportAutofixCommandFailure(issue, "Editor not available for command invocation");
                    _logger.LogError("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"=== EDITOR NOT AVAILABLE FOR COMMAND INVOCATION ===", null,
                        new Dictionary<string, object> { 
                            { "IssueId", issue?.IssueId ?? "null" },
                            { "ActiveDocumentExists", DocumentManager.ActiveDocument != null }
                        });
                    // The outcome is returned as a Success whose reason code,
                    // editor_not_available, tells the caller why nothing was run; the failure
                    // itself is reported through ReportAutofixCommandFailure just above.
                    return AutofixExecutionResult.Success(
                        "editor_not_available",
                        new Dictionary<string, object>
                        {
                            { "resolution_path", "command_dispatch" }
                        });
                }
                
                // With a null issue the session and editor checks pass, but the first
                // non-null-safe issue.IssueId in a step log throws, so the catch block returns
                // "faulted" without reporting.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 2: Editor available - clearing active command state", 
                    new Dictionary<string, object> { 
                        { "IssueId", issue.IssueId },
                        { "IssueType", issue.LotLineIssueType }
                    });
                
                // Extract curve handles from issue details for trim/extend operations
                _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 3: Checking if issue type supports curve extraction", 
                    new Dictionary<string, object> { 
                        { "IssueId", issue.IssueId }, 
                        { "IssueType", issue.LotLineIssueType },
                        { "IsNodeOrOverlap", issue.LotLineIssueType == "Node" || issue.LotLineIssueType == "Overlap" }
                    });
                
                // Only these two issue types lead to curve extraction; every other type skips to
                // the else branch and then falls through to the unsupported_issue_type result at
                // the end.
                if (issue.LotLineIssueType == "Overhang" || issue.LotLineIssueType == "Node")
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 4A: Extracting curve IDs from issue", 
                        new Dictionary<string, object> { 
                            { "IssueId", issue.IssueId }, 
                            { "IssueType", issue.LotLineIssueType }
                        });
                    
                    // The flagged length is nullable, and the range filter applies only when a
                    // value exists; with no value the issue proceeds straight to curve extraction.
                    var flaggedLength = TryGetFlaggedHangDistance(issue);
                    // Both bounds are inclusive, because the test uses strict less-than and
                    // greater-than. For example, with a minimum of 0.01 and a maximum of 2.0, a
                    // length of 2.0 passes while 3.5 is rejected as out of range.
                    if (flaggedLength.HasValue && 
                        (flaggedLength.Value < DocumentManager.MinIssueLengthToFlag ||
                         flaggedLength.Value > DocumentManager.MaxIssueLengthToFlag))
                    {
                        // The message shows the length to six decimals and the bounds to four, so
                        // a value just past a bound can look equal to it in the report.
                        ReportAutofixCommandFailure(issue,
                            $"Hang length {flaggedLength.Value:F6} is outside the fixable range " +
                            $"[{DocumentManager.MinIssueLengthToFlag:F4}, {DocumentManager.MaxIssueLengthToFlag:F4}] — " +
                            $"not auto-fixable by trim/extend.");
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType",
                            $"STEP 4A-FILTER: Hang length outside [MinIssueLengthToFlag, MaxIssueLengthToFlag] — skipping trim/extend",
                            new Dictionary<string, object> {
                                { "IssueId", issue.IssueId },
                                { "IssueType", issue.LotLineIssueType },
                                { "FlaggedHangDistance", flaggedLength.Value },
                                { "MinIssueLengthToFlag", DocumentManager.MinIssueLengthToFlag },
                                { "MaxIssueLengthToFlag", DocumentManager.MaxIssueLengthToFlag }
                            });
                        // Unlike the other refusals, this one uses the resolution_path
                        // min_max_length_filter and records the measured length and both bounds,
                        // so the filter's decision can be checked later from the result alone.
                        return AutofixExecutionResult.Success(
                            "hang_length_out_of_range",
                            new Dictionary<string, object>
                            {
                                { "resolution_path", "min_max_length_filter" },
                                { "flagged_hang_distance", flaggedLength.Value },
                                { "min_len", DocumentManager.MinIssueLengthToFlag },
                                { "max_len", DocumentManager.MaxIssueLengthToFlag }
                            });
                    }

                    // The extracted IDs expose a Handle, which the following logs print as a
                    // comma-separated list for tracing which curves were chosen.
                    var curveIds = ExtractCurveIdsFromIssue(issue);
                    
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 4B: Curve extraction result", 
                        new Dictionary<string, object> { 
                            { "IssueId", issue.IssueId }, 
                            { "CurveIdsNull", curveIds == null },
                            { "CurveCount", curveIds?.Count ?? 0 },
                            { "CurveHandles", curveIds != null ? string.Join(", ", curveIds.Select(id => id.Handle.ToString())) : "null" }
                        });
                    
                    // A trim or extend needs exactly two curves. A non-null list of any other size
                    // goes to invalid_curve_count, and a null or empty list goes to
                    // curve_extraction_failed.
                    if (curveIds != null && curveIds.Count == 2)
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 5A: Determining appropriate command based on error type", 
                            new Dictionary<string, object> { 
                                { "IssueId", issue.IssueId }, 
                                { "IssueType", issue.LotLineIssueType },
                                { "Description", issue.Description }
                            });
                        
                        // Determine what command to use based on error type
                        string commandToInvoke = DetermineCommandForErrorType(issue);
                        
                        // The command is chosen only after the curve count passes, so
                        // DetermineCommandForErrorType is never called for issues whose curves
                        // could not be used.
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 5B: Command determination result", 
                            new Dictionary<string, object> { 
                                { "IssueId", issue.IssueId }, 
                                { "CommandToInvoke", commandToInvoke ?? "null" },
                                { "IsTrimOrExtend", !string.IsNullOrEmpty(commandToInvoke) && (commandToInvoke == "_TRIM" || commandToInvoke == "_EXTEND") }
                            });

                        // Only invoke command if it's TRIM or EXTEND
                        if (!string.IsNullOrEmpty(commandToInvoke) && (commandToInvoke == "_TRIM" || commandToInvoke == "_EXTEND"))
                        {
                            // Only the two literal command strings _TRIM and _EXTEND reach
                            // execution; a null, empty or any other command falls to the
                            // unsupported_command branch.
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 6: Launching trim/extend command with pre-selected curves", 
                                new Dictionary<string, object> { 
                                    { "IssueId", issue.IssueId }, 
                                    { "Command", commandToInvoke },
                                    { "CurveCount", curveIds.Count },
                                    { "CurveHandles", string.Join(", ", curveIds.Select(id => id.Handle.ToString())) }
                                });
                            // The trim/extend result is returned as is, so its success or fault,
                            // and the trace session ID passed in, decide the outcome from here.
                            return await RunTrimExtendAutofixAsync(commandToInvoke, curveIds, issue, traceSessionId, activeSession);
                        }
                        else
                        {
                            // Null is shown as the text "null" in the report, while the result
                            // metadata below stores an empty string for it.
                            ReportAutofixCommandFailure(
                                issue,
                                $"Command '{commandToInvoke ?? "null"}' is not trim/extend — cannot auto-fix this issue");
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 6: Command is not TRIM/EXTEND - skipping curve operation", 
                                new Dictionary<string, object> { 
                                    { "IssueId", issue.IssueId }, 
                                    { "CommandToInvoke", commandToInvoke ?? "null" }
                                });
                            return AutofixExecutionResult.Success(
                                "unsupported_command",
                                new Dictionary<string, object>
                                {
                                    { "resolution_path", "command_dispatch" },
                                    { "command", commandToInvoke ?? string.Empty }
                                });
                        }
                    }
                    else
                    {
                        // This branch splits the failed count check: a list with one or three or
                        // more curves is reported with its count, kept apart from a list that came
                        // back empty or null.
                        if (curveIds != null && curveIds.Count > 0)
                        {
                            ReportAutofixCommandFailure(issue, $"Expected 2 curves for trim/extend, got {curveIds.Count}");
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 4C: Invalid curve count for trim/extend", 
                                new Dictionary<string, object> { 
                                    { "IssueId", issue.IssueId }, 
                                    { "CurveCount", curveIds.Count }
                                });
                            // The actual count is stored under curve_count so a caller can tell,
                            // for example, one curve found from three.
                            return AutofixExecutionResult.Success(
                                "invalid_curve_count",
                                new Dictionary<string, object>
                                {
                                    { "resolution_path", "command_dispatch" },
                                    { "curve_count", curveIds.Count }
                                });
                        }
                        else
                        {
                            // Reached when extraction returned null or an empty list; both cases
                            // get the same message and result code.
                            ReportAutofixCommandFailure(issue, "No valid curve IDs extracted for trim/extend");
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 4C: No valid curve IDs extracted - cannot proceed with curve operation", 
                                new Dictionary<string, object> { 
                                    { "IssueId", issue.IssueId }, 
                                    { "CurveIdsNull", curveIds == null },
                                    { "CurveCount", curveIds?.Count ?? 0 }
                                });
                            // The log just above records whether the list was null, which is the
                            // only place the two cases are told apart; the result code is the same
                            // for both.
                            return AutofixExecutionResult.Success(
                                "curve_extraction_failed",
                                new Dictionary<string, object>
                                {
                                    { "resolution_path", "command_dispatch" }
                                });
                        }
                    }
                }
                else
                {
                    // This branch reports and logs but does not return, so control continues to
                    // the unsupported_issue_type result after the if/else.
                    ReportAutofixCommandFailure(issue, $"Issue type '{issue.LotLineIssueType}' does not support curve extraction");
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"STEP 4: Issue type does not support curve extraction", 
                        new Dictionary<string, object> { 
                            { "IssueId", issue.IssueId }, 
                            { "IssueType", issue.LotLineIssueType }
                        });
                }
                
                // Only the non-supported issue-type branch reaches this return, because each path
                // inside the Overhang/Node branch returns on its own; a null type is stored as an
                // empty string.
                return AutofixExecutionResult.Success(
                    "unsupported_issue_type",
                    new Dictionary<string, object>
                    {
                        { "resolution_path", "command_dispatch" },
                        { "issue_type", issue.LotLineIssueType ?? string.Empty }
                    });
            }
            catch (Exception commandEx)
            {
                // The report needs an issue object, so a null issue is logged with "null"
                // placeholders but not reported.
                if (issue != null)
                {
                    ReportAutofixCommandFailure(issue, $"Command invocation error: {commandEx.Message}");
                }
                _logger.LogError("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", $"=== ERROR INVOKING AUTOCAD COMMAND FOR ERROR TYPE ===", commandEx, 
                    new Dictionary<string, object> { 
                        { "IssueId", issue?.IssueId ?? "null" }, 
                        { "IssueType", issue?.LotLineIssueType ?? "null" }, 
                        { "Description", issue?.Description ?? "null" },
                        { "ExceptionMessage", commandEx.Message },
                        { "ExceptionType", commandEx.GetType().Name }
                    });
                // Exceptions come back to the caller as a Fault with code "faulted" and the same
                // command_dispatch resolution path, keeping the original exception for its
                // handling.
                return AutofixExecutionResult.Fault(
                    commandEx,
                    "faulted",
                    new Dictionary<string, object>
                    {
                        { "resolution_path", "command_dispatch" }
                    });
            }
        }
    }
}
