/*
 * Picks which grading review issue to focus next and clears the focus state for the review view
 * model's autofocus flow. TriggerAutoFocusIfEnabledAsync reads the active issues from
 * _issueStateManager. It chooses a target either by an explicit ID or by walking the UI-supplied
 * issue order from an anchor, skips issues whose flag object no longer exists in the drawing, and
 * hands the result to FocusOnIssueAsync. Ordering relies on _uiIssueOrder and
 * _previousUiIssueOrder, which are copied under _uiIssueOrderLock at every read here, and the
 * anchor falls back to _currentFocusedIssueId. _currentFocusedIssueId, _focusedFlagObjectId and
 * _isHighlighted form the shared focus state that UnfocusElement and
 * ReleaseTrimExtendFocusTracking reset, while an interlocked counter gives each flow an ID that
 * groups its log entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Types;

using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    /// <summary>
    /// Either hands the refresh to the deferral path, when TryDeferWebViewPublish accepts it, or
    /// queues a state publish that refreshes the UI without persisting JSON. The two paths exclude
    /// each other, so a deferred refresh is not also published here.
    /// </summary>
    private void RefreshUI(string operation, string traceSessionId = null)
    {
        if (TryDeferWebViewPublish(operation, traceSessionId))
        {
            return;
        }

        QueueBackgroundTask(
            PublishStateAsync("RefreshUI", persistJson: false, refreshUi: true, operation, traceSessionId),
            "RefreshUI");
    }

    /// <summary>
    /// True only while the current process type is LineWork3D; every other process type gives
    /// false.
    /// </summary>
    private bool ShouldDeferDismissRefreshToDispatcherIdle()
    {
        return _currentProcessType == ProcessType.LineWork3D;
    }

    #region TRIM/EXTEND AutoFocus Methods

    /// <summary>
    /// Triggers autofocus on elements for the specified or next issue if autofocus is enabled.
    /// Selection follows the UI-provided active-issue order so navigation continues downward
    /// through the visible issue list, including the current first-row case.
    /// </summary>
    /// <param name="specificIssueId">Optional specific issue ID to focus on (used after manual resolution)</param>
    /// <param name="anchorIssueIdForNavigation">Optional issue ID to use as the navigation anchor instead of the hover-derived focused issue.</param>
    /// <param name="forceUiSelectionOnly">Keep modal/soft-modal bounds UI without any viewport selection, zoom, or focus work.</param>
    /// <param name="forceViewportWork">Request viewport focus/zoom work even when the caller believes the flag is already in view.</param>
    private async Task TriggerAutoFocusIfEnabledAsync(
        string specificIssueId = null,
        string anchorIssueIdForNavigation = null,
        bool forceUiSelectionOnly = false,
        bool forceViewportWork = false,
        string traceSessionId = null)
    {
        // The flow ID is taken before the enable checks, so skipped and deferred triggers are also
        // logged under their own ID.
        var flowId = BeginFocusFlow("TriggerAutoFocusIfEnabled");
        if (!_autoFocusEnabled || _bulkAutofixInProgress)
        {
            LogFocusFlow(
                flowId,
                "AutoFocus.Skipped",
                _bulkAutofixInProgress ? "AutoFocus suspended during bulk autofix - skipping trigger" : "AutoFocus is disabled - skipping trigger",
                BuildFocusFlowSnapshot(null, "TriggerAutoFocus"));
            return;
        }

        // While publishing is suppressed the trigger returns without choosing or focusing an
        // issue, and nothing in this method retries it later.
        if (IsWebViewPublishSuppressed())
        {
            LogFocusFlow(
                flowId,
                "AutoFocus.Deferred",
                "Autofocus deferred during suppressed publish window",
                BuildFocusFlowSnapshot(null, "TriggerAutoFocus", targetIssueId: specificIssueId, navigationAnchor: anchorIssueIdForNavigation));
            return;
        }

        try
        {
            // Materialised once, so the selection, the missing-flag fallback and the logged counts
            // all work from the same copied list.
            var activeIssues = _issueStateManager.GetActiveIssues().ToList();

            if (!activeIssues.Any())
            {
                LogFocusFlow(
                    flowId,
                    "AutoFocus.NoIssues",
                    "No active issues available for autofocus",
                    BuildFocusFlowSnapshot(null, "TriggerAutoFocus"));

                // Clear any focused state since no issues remain
                _currentFocusedIssueId = null;
                return;
            }

            GradingElementPreparationStatus issueToFocus;
            // An explicit anchor wins over the tracked focused issue. With neither, the navigation
            // below starts from the first issue in UI order.
            var navigationAnchorIssueId = !string.IsNullOrEmpty(anchorIssueIdForNavigation)
                ? anchorIssueIdForNavigation
                : _currentFocusedIssueId;

            // A requested ID that matches no active issue (compared case-insensitively) leaves
            // issueToFocus null. There is no fallback to the next issue in that case, so only the
            // "no suitable issue" entry is logged and nothing is focused.
            if (!string.IsNullOrEmpty(specificIssueId))
            {
                // Focus on specific issue (e.g., after manual resolution)
                issueToFocus = activeIssues.FirstOrDefault(i => string.Equals(i.IssueId, specificIssueId, StringComparison.OrdinalIgnoreCase));
                LogFocusFlow(
                    flowId,
                    "AutoFocus.SpecificIssue",
                    "Focusing on specific requested issue",
                    BuildFocusFlowSnapshot(null, "TriggerAutoFocus", targetIssueId: specificIssueId, navigationAnchor: navigationAnchorIssueId));
            }
            else
            {
                // Focus on next available issue
                issueToFocus = GetNextFocusableIssue(activeIssues, navigationAnchorIssueId);
                LogFocusFlow(
                    flowId,
                    "AutoFocus.NextIssue",
                    issueToFocus != null ? "Selected next issue for autofocus" : "No suitable next issue",
                    BuildFocusFlowSnapshot(null, "TriggerAutoFocus", targetIssueId: issueToFocus?.IssueId, navigationAnchor: navigationAnchorIssueId));
            }

            // A specific issue whose flag is gone from the drawing is skipped by navigating onward
            // with it as the anchor; the issue itself stays active in the state manager. An issue
            // picked by GetNextFocusableIssue has already passed this check, so for it the check
            // only repeats.
            if (issueToFocus != null && !IsIssueFlagPresentInDatabase(issueToFocus))
            {
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.TriggerAutoFocusIfEnabled",
                    "Selected issue flag missing - advancing autofocus without resolving",
                    new Dictionary<string, object>
                    {
                        { "FocusFlowId", flowId },
                        { "IssueId", issueToFocus.IssueId },
                        { "FlagId", issueToFocus.FlagId }
                    });

                issueToFocus = GetNextFocusableIssue(activeIssues, issueToFocus.IssueId);
            }

            if (issueToFocus != null)
            {
                List<string> uiIssueOrderPreview;
                lock (_uiIssueOrderLock)
                {
                    // Only the first eight IDs are copied, and only for the log entry below.
                    uiIssueOrderPreview = _uiIssueOrder?.Take(8).ToList() ?? new List<string>();
                }

                // Critical logging to confirm which issue is being selected for autofocus
                var msSinceLastAutofix = GetMsSinceLastAutofixActivity();
                var inAutofixChain = IsInAutofixChain();
                // forceUiSelectionOnly always wins and turns viewport work off. Otherwise
                // forceViewportWork turns it on, and without that flag viewport work runs only
                // outside an autofix chain. Example: inside an autofix chain with both force flags
                // false, performViewportWork is false and FocusOnIssueAsync is asked to highlight
                // without viewport work.
                var performViewportWork = !forceUiSelectionOnly && (forceViewportWork || !inAutofixChain);

                _logger.LogOperation("SimplifiedGradingReviewViewModel.TriggerAutoFocusIfEnabled", "Triggering autofocus on selected issue", new Dictionary<string, object>
                {
                    { "FocusFlowId", flowId },
                    { "IssueId", issueToFocus.IssueId },
                    { "IssueType", issueToFocus.LotLineIssueType },
                    { "FlagId", issueToFocus.FlagId },
                    { "TotalActiveIssues", activeIssues.Count },
                    { "TrackedFocusedIssue", _currentFocusedIssueId ?? "none" },
                    { "NavigationAnchor", navigationAnchorIssueId ?? "none" },
                    { "SpecificIssueRequested", !string.IsNullOrEmpty(specificIssueId) },
                    { "PreferCommandZoomOnly", true },
                    { "ForceUiSelectionOnly", forceUiSelectionOnly },
                    { "ForceViewportWork", forceViewportWork },
                    { "InAutofixChain", inAutofixChain },
                    { "MsSinceLastAutofix", msSinceLastAutofix },
                    { "PerformViewportWork", performViewportWork },
                    { "UiIssueOrderPreview", uiIssueOrderPreview },
                    { "SelectedIssueStillActive", activeIssues.Any(i => string.Equals(i.IssueId, issueToFocus.IssueId, StringComparison.OrdinalIgnoreCase)) }
                });

                // selectArcsForConnectedIssue true makes FocusOnIssueAsync pass highlighting on
                // whatever applyHighlight is. forceZoom false leaves viewport work to
                // performViewportWork alone.
                await FocusOnIssueAsync(
                    issueToFocus,
                    showMessages: true,
                    forceZoom: false,
                    selectArcsForConnectedIssue: true,
                    bypassDebounce: false,
                    performViewportWork: performViewportWork,
                    traceSessionId: traceSessionId);
            }
            else
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.TriggerAutoFocusIfEnabled", "No suitable issue found for autofocus", new Dictionary<string, object>
                {
                    { "FocusFlowId", flowId },
                    { "TotalActiveIssues", activeIssues.Count },
                    { "TrackedFocusedIssue", _currentFocusedIssueId ?? "none" },
                    { "NavigationAnchor", navigationAnchorIssueId ?? "none" },
                    { "SpecificIssueRequested", specificIssueId ?? "none" }
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed here, so a caller awaiting this method never
            // sees a fault from issue selection or focusing.
            LogFocusFlow(
                flowId,
                "AutoFocus.Error",
                "Error during autofocus trigger",
                BuildFocusFlowSnapshot(null, "TriggerAutoFocus", ex.Message));
            _logger.LogError("SimplifiedGradingReviewViewModel.TriggerAutoFocusIfEnabled", "Error during autofocus trigger", ex, new Dictionary<string, object>
            {
                { "FocusFlowId", flowId },
                { "AutoFocusEnabled", _autoFocusEnabled },
                { "ActiveIssuesCount", _issueStateManager?.GetActiveIssues()?.Count ?? 0 },
                { "SpecificIssueId", specificIssueId ?? "null" },
                { "NavigationAnchor", anchorIssueIdForNavigation ?? "null" }
            });
        }
    }

    /// <summary>
    /// Verifies that the issue's flag object still exists in the drawing database.
    /// </summary>
    private bool IsIssueFlagPresentInDatabase(GradingElementPreparationStatus issue)
    {
        // An issue without a FlagId counts as absent, so navigation skips it just like an erased
        // flag.
        if (issue == null || string.IsNullOrEmpty(issue.FlagId))
        {
            return false;
        }

        // The flag must resolve to an ObjectId that is non-null, valid and not erased. The &&
        // chain stops at the first failure, so flagObjectId is never inspected after a failed
        // resolve.
        return TryResolveIssueFlagObjectId(issue, nameof(IsIssueFlagPresentInDatabase), out var flagObjectId)
            && flagObjectId != ObjectId.Null
            && flagObjectId.IsValid
            && !flagObjectId.IsErased;
    }

    /// <summary>
    /// Marks an issue resolved in the state manager. The exact match on line, flag and issue type
    /// is tried first. When that reports no match, the active issue with the same flag ID is
    /// resolved instead. A null issue returns false without touching any state.
    /// </summary>
    private bool TryResolveIssueInState(GradingElementPreparationStatus issue, string resolutionMethod)
    {
        if (issue == null)
        {
            return false;
        }

        if (_issueStateManager.ResolveIssue(issue.LineId, issue.FlagId, issue.LotLineIssueType, resolutionMethod))
        {
            return true;
        }

        return _issueStateManager.ResolveActiveIssueByFlagId(issue.FlagId, resolutionMethod);
    }

    /// <summary>
    /// Determines the next issue to focus on using the UI-provided ordered active list.
    /// </summary>
    private GradingElementPreparationStatus GetNextFocusableIssue(
        List<GradingElementPreparationStatus> activeIssues,
        string navigationAnchorIssueId = null)
    {
        if (activeIssues == null || !activeIssues.Any())
        {
            return null;
        }

        var candidateIssue = GetNextIssueToFocus(activeIssues, navigationAnchorIssueId);
        // Skips candidates whose flag is missing by re-anchoring on each one. The i bound stops
        // the loop after activeIssues.Count further steps, which ends it even when every flag is
        // gone and the walk wraps around. Example: active A, B, C, all without flags, visits A,
        // then B, C and A, and the loop stops at i = 3.
        for (var i = 0; candidateIssue != null && !IsIssueFlagPresentInDatabase(candidateIssue) && i < activeIssues.Count; i++)
        {
            candidateIssue = GetNextIssueToFocus(activeIssues, candidateIssue.IssueId);
        }

        // Checked again because the loop can end on its bound with a flagless candidate. A null
        // candidate also fails this check, so in both cases the result is null.
        return IsIssueFlagPresentInDatabase(candidateIssue)
            ? candidateIssue
            : null;
    }

    /// <summary>
    /// Selects the next issue in ordered active issues using ordered iteration.
    /// </summary>
    private GradingElementPreparationStatus GetNextIssueToFocus(
        List<GradingElementPreparationStatus> activeIssues,
        string navigationAnchorIssueId = null)
    {
        if (activeIssues == null || !activeIssues.Any())
        {
            return null;
        }

        // Holds the issues in UI order with unknown ones appended. It has as many items as
        // activeIssues, which is non-empty here, so First() below cannot throw. Only the
        // first-item pick and the index fallback use this list; the UI-order walk reads the order
        // lists directly.
        var orderedActiveIssues = ApplyUiIssueOrder(activeIssues, out var uiOrderApplied);

        var anchorIssueId = !string.IsNullOrEmpty(navigationAnchorIssueId)
            ? navigationAnchorIssueId
            : _currentFocusedIssueId;

        if (string.IsNullOrEmpty(anchorIssueId))
        {
            var firstIssue = orderedActiveIssues.First();
            _logger.LogOperation("SimplifiedGradingReviewViewModel.GetNextIssueToFocus", "No navigation anchor - selecting first available", new Dictionary<string, object>
            {
                { "FirstIssueId", firstIssue.IssueId },
                { "TotalIssues", orderedActiveIssues.Count },
                { "UiOrderApplied", uiOrderApplied }
            });
            return firstIssue;
        }

        // The walk returns null when the anchor is in neither the current order nor a differing
        // previous order, or when no listed ID is active. Only then does the index-based path
        // below run.
        var nextIssueFromUiOrder = GetNextActiveIssueAfterAnchorInUiOrder(anchorIssueId, activeIssues);
        if (nextIssueFromUiOrder != null)
        {
            _logger.LogOperation("SimplifiedGradingReviewViewModel.GetNextIssueToFocus", "Selected next issue using UI order anchor", new Dictionary<string, object>
            {
                { "AnchorIssueId", anchorIssueId },
                { "NextIssueId", nextIssueFromUiOrder.IssueId },
                { "TotalIssues", orderedActiveIssues.Count },
                { "UiOrderApplied", uiOrderApplied }
            });
            return nextIssueFromUiOrder;
        }

        // Reached mainly when the UI order is empty or lacks the anchor. In that case this list
        // either keeps the active list's own order or holds the anchor among the appended unknown
        // issues.
        var currentIndex = orderedActiveIssues.FindIndex(i => string.Equals(i.IssueId, anchorIssueId, StringComparison.OrdinalIgnoreCase));
        // An anchor that is no longer active, such as a just-resolved issue, is not in this list.
        // The UI-order walk is tried once more, reading the order lists afresh, and if that also
        // fails the first ordered issue is chosen.
        if (currentIndex == -1)
        {
            var fallbackFromUiOrder = GetNextActiveIssueAfterAnchorInUiOrder(anchorIssueId, activeIssues);
            if (fallbackFromUiOrder != null)
            {
                return fallbackFromUiOrder;
            }

            var firstAvailable = orderedActiveIssues.First();
            _logger.LogOperation("SimplifiedGradingReviewViewModel.GetNextIssueToFocus", "Anchor not in ordered active list - selecting first available", new Dictionary<string, object>
            {
                { "AnchorIssueId", anchorIssueId },
                { "NextIssueId", firstAvailable.IssueId },
                { "TotalIssues", orderedActiveIssues.Count },
                { "UiOrderApplied", uiOrderApplied }
            });
            return firstAvailable;
        }

        // Wraps past the end: with four issues and the anchor at index 3, the next index is 0. A
        // single active issue anchored on itself returns itself.
        var nextIndex = (currentIndex + 1) % orderedActiveIssues.Count;
        var nextIssue = orderedActiveIssues[nextIndex];

        _logger.LogOperation("SimplifiedGradingReviewViewModel.GetNextIssueToFocus", "Found next issue in ordered active list", new Dictionary<string, object>
        {
            { "AnchorIssueId", anchorIssueId },
            { "CurrentIndex", currentIndex },
            { "NextIndex", nextIndex },
            { "NextIssueId", nextIssue.IssueId },
            { "TotalIssues", orderedActiveIssues.Count },
            { "UiOrderApplied", uiOrderApplied }
        });

        return nextIssue;
    }

    /// <summary>
    /// Finds the next active issue after the given anchor in the UI-provided order.
    /// Uses the latest order first, then the previous order actually consumed by the UI
    /// if the next item is no longer active.
    /// </summary>
    private GradingElementPreparationStatus GetNextActiveIssueAfterAnchorInUiOrder(
        string anchorIssueId,
        List<GradingElementPreparationStatus> activeIssues)
    {
        if (string.IsNullOrEmpty(anchorIssueId) || activeIssues == null || !activeIssues.Any())
        {
            return null;
        }

        // Both lists are copied under the lock, so the walks below see a consistent pair even if
        // the order is replaced meanwhile.
        List<string> uiOrderSnapshot;
        List<string> previousUiOrderSnapshot;
        lock (_uiIssueOrderLock)
        {
            uiOrderSnapshot = _uiIssueOrder?.ToList();
            previousUiOrderSnapshot = _previousUiIssueOrder?.ToList();
        }

        var nextFromCurrentOrder = WalkNextActiveIssueInUiOrder(uiOrderSnapshot, anchorIssueId, activeIssues);
        if (nextFromCurrentOrder != null)
        {
            return nextFromCurrentOrder;
        }

        // The previous order is walked only when it exists and its content differs from the
        // current order; a null current order compares as empty. Walking an identical list would
        // only repeat the same null result.
        if (previousUiOrderSnapshot != null && !ReferenceEquals(previousUiOrderSnapshot, uiOrderSnapshot)
            && !previousUiOrderSnapshot.SequenceEqual(uiOrderSnapshot ?? new List<string>()))
        {
            return WalkNextActiveIssueInUiOrder(previousUiOrderSnapshot, anchorIssueId, activeIssues);
        }

        return null;
    }

    private static GradingElementPreparationStatus WalkNextActiveIssueInUiOrder(
        List<string> orderSnapshot,
        string anchorIssueId,
        List<GradingElementPreparationStatus> activeIssues)
    {
        if (orderSnapshot == null || orderSnapshot.Count == 0)
        {
            return null;
        }

        // IDs match case-insensitively. If an ID appears more than once, its first occurrence sets
        // the anchor.
        var anchorIndex = orderSnapshot.FindIndex(id => string.Equals(id, anchorIssueId, StringComparison.OrdinalIgnoreCase));
        if (anchorIndex < 0)
        {
            return null;
        }

        // Steps around the circular order starting just after the anchor. The last step lands on
        // the anchor itself, so a still-active anchor is returned only when no other listed ID is
        // active. Example: order A, B, C, D with anchor C checks D, A, B, then C.
        for (var step = 1; step <= orderSnapshot.Count; step++)
        {
            var candidateId = orderSnapshot[(anchorIndex + step) % orderSnapshot.Count];
            // Each step scans activeIssues linearly, so one walk costs up to the order length
            // times the active count in comparisons.
            var candidate = activeIssues.FirstOrDefault(issue => string.Equals(issue.IssueId, candidateId, StringComparison.OrdinalIgnoreCase));
            if (candidate != null)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Correlates helper logs so we can reconstruct a single hover/auto-focus/manual-focus sequence.
    /// </summary>
    private int BeginFocusFlow(string operation)
    {
        // Interlocked keeps IDs distinct across threads. Every flow in this class shares the one
        // counter, and it wraps to negative values after int.MaxValue.
        return Interlocked.Increment(ref _focusFlowCounter);
    }

    /// <summary>
    /// Builds a fresh dictionary of the shared focus state for one log entry. Optional keys are
    /// added only when their values are non-empty, so a missing key means the value was not
    /// supplied. The active count is read from the state manager on every call, and the first eight
    /// UI-order IDs are copied under the lock.
    /// </summary>
    private Dictionary<string, object> BuildFocusFlowSnapshot(
        int? dispatchId = null,
        string eventType = null,
        string errorMessage = null,
        string targetIssueId = null,
        string navigationAnchor = null,
        string flagId = null)
    {
        List<string> uiIssueOrderHead;
        lock (_uiIssueOrderLock)
        {
            uiIssueOrderHead = _uiIssueOrder?.Take(8).ToList() ?? new List<string>();
        }

        var snapshot = new Dictionary<string, object>
        {
            { "AutoFocusEnabled", _autoFocusEnabled },
            { "CurrentFocusedIssueId", _currentFocusedIssueId ?? "none" },
            { "IsHighlighted", _isHighlighted },
            { "HasFocusedFlagObjectId", _focusedFlagObjectId != ObjectId.Null },
            { "ActiveIssueCount", _issueStateManager?.GetActiveIssues()?.Count ?? 0 },
            { "UiOrderHead", uiIssueOrderHead },
            { "DispatchId", dispatchId?.ToString() ?? "n/a" },
            { "EventType", eventType ?? "n/a" }
        };

        if (!string.IsNullOrEmpty(targetIssueId))
        {
            snapshot["TargetIssueId"] = targetIssueId;
        }

        if (!string.IsNullOrEmpty(flagId))
        {
            snapshot["FlagId"] = flagId;
        }

        if (!string.IsNullOrEmpty(navigationAnchor))
        {
            snapshot["NavigationAnchor"] = navigationAnchor;
        }

        if (!string.IsNullOrEmpty(errorMessage))
        {
            snapshot["ErrorMessage"] = errorMessage;
        }

        return snapshot;
    }

    /// <summary>
    /// The passed dictionary is changed in place, and any FocusFlowId or Phase keys it already
    /// holds are overwritten. Every caller in this class passes a fresh snapshot.
    /// </summary>
    private void LogFocusFlow(int flowId, string phase, string message, Dictionary<string, object> data)
    {
        var enrichedData = data ?? new Dictionary<string, object>();

        enrichedData["FocusFlowId"] = flowId;
        enrichedData["Phase"] = phase;

        _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusFlow", message, enrichedData);
    }

    /// <summary>
    /// Orders active issues using the UI-provided ordered issue IDs.
    /// Active issues missing from the UI order are appended after known entries.
    /// </summary>
    private List<GradingElementPreparationStatus> ApplyUiIssueOrder(List<GradingElementPreparationStatus> activeIssues, out bool uiOrderApplied)
    {
        uiOrderApplied = false;

        if (activeIssues == null || activeIssues.Count == 0)
        {
            return activeIssues ?? new List<GradingElementPreparationStatus>();
        }

        List<string> orderSnapshot;
        lock (_uiIssueOrderLock)
        {
            orderSnapshot = _uiIssueOrder?.ToList();
        }

        // Without a UI order, the same list instance comes back unchanged and uiOrderApplied stays
        // false.
        if (orderSnapshot == null || orderSnapshot.Count == 0)
        {
            return activeIssues;
        }

        // ToDictionary throws on a repeated key, so the order must hold each ID only once,
        // ignoring case. Each value records that ID's position in the UI list.
        var orderLookup = orderSnapshot
            .Select((issueId, index) => new { issueId, index })
            .ToDictionary(x => x.issueId, x => x.index, StringComparer.OrdinalIgnoreCase);

        // IDs unknown to the UI sort after every known one through int.MaxValue, and ThenBy orders
        // those by IssueId. Example: UI order C, A with active A, B, C, D gives C, A, B, D.
        var orderedIssues = activeIssues
            .OrderBy(issue => orderLookup.TryGetValue(issue.IssueId, out var index) ? index : int.MaxValue)
            .ThenBy(issue => issue.IssueId)
            .ToList();

        // The sample is capped at five, so the logged MissingIssueCount is at most five rather
        // than the full number of missing issues.
        var missingIssueSample = orderedIssues
            .Where(issue => !orderLookup.ContainsKey(issue.IssueId))
            .Select(issue => issue.IssueId)
            .Take(5)
            .ToList();

        if (missingIssueSample.Any())
        {
            _logger.LogOperation("SimplifiedGradingReviewViewModel.ApplyUiIssueOrder", "Some active issues were not present in the UI-provided order", new Dictionary<string, object>
            {
                { "MissingIssueCount", missingIssueSample.Count },
                { "MissingIssueIdsSample", missingIssueSample },
                { "ProvidedOrderCount", orderSnapshot.Count },
                { "ActiveIssuesCount", activeIssues.Count }
            });
        }

        uiOrderApplied = true;
        return orderedIssues;
    }

    /// <summary>
    /// TRIM/EXTEND teardown: do NOT call GradingHighlightCommand.ClearAll (synchronous) — it blocks
    /// the UI thread and freezes the app. Bump generation + drop tracking so deferred zoom/clear work
    /// no-ops; SetFocusedElement then targets only the intended flag.
    /// </summary>
    private void ReleaseTrimExtendFocusTracking()
    {
        // Pending focus work is invalidated before the tracked fields are cleared. This method
        // makes no highlight-clearing call of its own.
        ZoomHelpers.InvalidatePendingFocusOperations();
        _focusedFlagObjectId = ObjectId.Null;
        _isHighlighted = false;
        _currentFocusedIssueId = null;

    }

    /// <summary>
    /// Unfocuses the currently focused element and clears selections using thread-safe operations
    /// </summary>
    private void UnfocusElement(string caller = "unknown", string navigationAnchorPreserved = null)
    {
        var flowId = BeginFocusFlow(nameof(UnfocusElement));
        try
        {
            // The focus state is captured first, so the logs can still report what was focused
            // after the fields are cleared below.
            var wasHighlighted = _isHighlighted;
            var focusedObjectId = _focusedFlagObjectId;
            var focusedIssueId = _currentFocusedIssueId;
            var hasFocusedObjectId = focusedObjectId != ObjectId.Null;
            var hasFocusedState = wasHighlighted || !string.IsNullOrEmpty(focusedIssueId);

            // Supersede pending autofocus work and isolate the focused flag off the UI thread.
            // Never block the dispatcher on ClearAll before processing the next row action.
            ZoomHelpers.InvalidatePendingFocusOperations();
            // Receives the captured ID, which is ObjectId.Null when no flag was focused.
            ZoomHelpers.ClearReviewHighlightsSync(focusedObjectId);

            LogFocusFlow(
                flowId,
                "Unfocus.Start",
                "Starting unfocus cleanup",
                BuildFocusFlowSnapshot(
                    null,
                    caller,
                    targetIssueId: focusedIssueId,
                    navigationAnchor: navigationAnchorPreserved));

            _logger.LogOperation("SimplifiedGradingReviewViewModel.UnfocusElement", "Starting unfocus cleanup", new Dictionary<string, object>
            {
                { "FocusFlowId", flowId },
                { "Caller", caller },
                { "PreviousFocusedIssueId", focusedIssueId ?? "none" },
                { "NavigationAnchorPreserved", navigationAnchorPreserved ?? "none" },
                { "HasFocusedObject", hasFocusedState },
                { "IsHighlighted", wasHighlighted },
                { "HasFlagId", hasFocusedObjectId }
            });

            // Cleared after the start log, whose snapshot still shows the old focus fields; the
            // complete log then shows them empty.
            _focusedFlagObjectId = ObjectId.Null;
            _isHighlighted = false;
            _currentFocusedIssueId = null;

            LogFocusFlow(
                flowId,
                "Unfocus.Complete",
                "Completed unfocus cleanup",
                BuildFocusFlowSnapshot(
                    null,
                    caller,
                    targetIssueId: focusedIssueId,
                    navigationAnchor: navigationAnchorPreserved));

            _logger.LogOperation("SimplifiedGradingReviewViewModel.UnfocusElement", "Completed unfocus cleanup", new Dictionary<string, object>
            {
                { "FocusFlowId", flowId },
                { "Caller", caller }
            });
        }
        catch (Exception ex)
        {
            // The catch resets the flag ID and the highlight flag but not _currentFocusedIssueId,
            // and this error snapshot reports its current value.
            LogFocusFlow(
                flowId,
                "Unfocus.Error",
                "Error during unfocus cleanup",
                BuildFocusFlowSnapshot(
                    null,
                    caller,
                    errorMessage: ex.Message,
                    targetIssueId: _currentFocusedIssueId,
                    navigationAnchor: navigationAnchorPreserved));
            _logger.LogError("SimplifiedGradingReviewViewModel.UnfocusElement", "Error during unfocus cleanup", ex, new Dictionary<string, object>
            {
                { "FocusFlowId", flowId },
                { "Caller", caller }
            });
            // Ensure state is cleared even on error
            _focusedFlagObjectId = ObjectId.Null;
            _isHighlighted = false;
        }
    }

    #endregion

    /// <summary>
    /// Focuses the review on an issue. forceZoom does the viewport work even when
    /// performViewportWork is off, and selectArcsForConnectedIssue highlights the issue's line
    /// work even when applyHighlight is off. This version shows no focus messages and has no
    /// focus debounce, so showMessages and bypassDebounce change nothing.
    /// </summary>
    private Task FocusOnIssueAsync(
        GradingElementPreparationStatus issue,
        bool showMessages = false,
        bool forceZoom = false,
        bool selectArcsForConnectedIssue = false,
        bool bypassDebounce = false,
        bool performViewportWork = true,
        string traceSessionId = null,
        bool preferCommandZoomOnly = false,
        bool applyHighlight = true,
        bool allowSetCurrentViewFallback = true,
        bool allowCommandZoomFallback = true)
    {
        // The arguments are positional, so their order must match FocusOnIssueInternalAsync's
        // parameters. Because the flags are OR-ed, either caller switch can turn viewport work or
        // highlighting on, but neither can turn it off alone.
        return FocusOnIssueInternalAsync(
            issue,
            traceSessionId,
            performViewportWork || forceZoom,
            preferCommandZoomOnly,
            applyHighlight || selectArcsForConnectedIssue,
            allowSetCurrentViewFallback,
            allowCommandZoomFallback);
    }
}
