/*
 * Sends the grading issue state to a WPF WebView2 page and runs the close and dispose teardown.
 * Full snapshots of active issues, resolved issues and autofix session state are serialized with
 * Newtonsoft.Json and posted as JSON. Smaller "review_delta" envelopes carry increasing sequence
 * numbers. Autofix busy state lives in fields guarded by _autofixSessionLock, and its changes are
 * traced and pushed as deltas. Every publish path checks the shared _disposed flag, which WebView
 * ObjectDisposedException or COMException also sets. Close cleanup runs one caller at a time: it
 * clears flags, flushes pending publishes, waits for the async program to settle, then releases
 * references on the owning dispatcher.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Commands.Production;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Application = System.Windows.Application;
using EVMENIX.Civil3D.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Dtos;
using DocumentManager = EVMENIX.Civil3D.Common.Managers.DocumentManager;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Queues the next UI refresh to the WebView dispatcher and, when a fix just completed,
        /// stamps that same idle callback with the active autofocus trace so post-fix rendering
        /// does not appear as a second hidden restart.
        /// </summary>
        private void RefreshUIWhenDispatcherIdle(string operation, string source, string? traceSessionId = null)
        {
            // A disposed instance schedules nothing, but the skip is still traced under the given
            // session, so a trace shows why no post-autofix render followed.
            if (_disposed)
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "ui_refresh_idle_skipped",
                    "post_fix_ui",
                    null,
                    "disposed",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["operation"] = operation ?? string.Empty,
                        ["source"] = source ?? string.Empty,
                    },
                    true);
                return;
            }

            // Dispatcher lookup prefers the owning UI dispatcher, then the WebView's own, then the
            // application's; it is null only when all three are missing.
            var dispatcher = GetWebViewDispatcher();
            // With no live dispatcher the refresh is not dropped: it runs at once through
            // RefreshUI on the calling thread with the same operation and trace id.
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "ui_refresh_idle_skipped",
                    "post_fix_ui",
                    null,
                    "no_dispatcher",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["operation"] = operation ?? string.Empty,
                        ["source"] = source ?? string.Empty,
                    },
                    true);
                RefreshUI(operation, traceSessionId);
                return;
            }

            // execution_path records only whether the caller is already on the dispatcher thread;
            // in both cases the work below still goes through BeginInvoke.
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "ui_refresh_idle_scheduled",
                "post_fix_ui",
                null,
                "scheduled",
                null,
                new Dictionary<string, object?>
                {
                    ["operation"] = operation ?? string.Empty,
                    ["source"] = source ?? string.Empty,
                    ["execution_path"] = dispatcher.CheckAccess() ? "dispatcher_direct" : "dispatcher_async",
                },
                true);

            // BeginInvoke returns at once, and ApplicationIdle priority runs the callback only
            // after pending input, layout and render work, so the refresh lands after the UI has
            // caught up.
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Disposal is checked again inside the callback because Dispose or close cleanup
                // can run between scheduling and the idle callback.
                if (_disposed)
                {
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "ui_refresh_idle_skipped",
                        "post_fix_ui",
                        null,
                        "disposed_before_enqueue",
                        null,
                        new Dictionary<string, object?>
                        {
                            ["operation"] = operation ?? string.Empty,
                            ["source"] = source ?? string.Empty,
                        },
                        true);
                    return;
                }

                // The "enqueued" event marks the moment the idle callback actually ran, separate
                // from the earlier "scheduled" event logged on the caller's thread.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "ui_refresh_idle_enqueued",
                    "post_fix_ui",
                    null,
                    "queued",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["operation"] = operation ?? string.Empty,
                        ["source"] = source ?? string.Empty,
                    },
                    true);

                // Fire-and-forget: the refresh must remain non-blocking for AutoCAD UI entry paths.
                QueueBackgroundTask(
                    PublishStateAsync("RefreshUIWhenDispatcherIdle", false, true, operation, traceSessionId),
                    "RefreshUIWhenDispatcherIdle");
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Returns the first dispatcher available in a fixed order; for example, before any WebView
        /// is attached and with no owning dispatcher, the application dispatcher is used.
        /// </summary>
        private Dispatcher? GetWebViewDispatcher()
        {
            return _owningUiDispatcher ?? _webView?.Dispatcher ?? Application.Current?.Dispatcher;
        }

        /// <summary>
        /// Posts a full serialized snapshot to the page, then records a UI trace snapshot.
        /// ObjectDisposedException or COMException from the WebView mark the whole view model
        /// disposed, so later publishes stop early. Other errors are only logged, so the queued
        /// background task does not fault.
        /// </summary>
        private async Task RefreshUiCoreAsync(string operation, string? traceSessionId = null)
        {
            if (_disposed) return;

            try
            {
                // When TryDeferWebViewPublish returns true, this refresh posts nothing here.
                if (TryDeferWebViewPublish("RefreshUI", traceSessionId))
                {
                    return;
                }

                // The CoreWebView2 null check also covers a control whose browser core has not
                // finished initializing.
                if (_webView?.CoreWebView2 != null && !IsWebViewDisposed(_webView))
                {
                    // Disposal is checked again right before each WebView call, since other paths
                    // can set _disposed while this method runs.
                    if (_disposed || IsWebViewDisposed(_webView))
                    {
                        return;
                    }
                    // Web messaging is switched on before each full snapshot post, so the post
                    // does not depend on an earlier setting.
                    _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                    // Serialization happens between the two disposal checks, so a close that
                    // starts while the JSON is built still stops the post.
                    string jsonData = SerializeIssues();
                    if (!_disposed && !IsWebViewDisposed(_webView))
                    {
                        _webView.CoreWebView2.PostWebMessageAsJson(jsonData);
                        // The trace snapshot is recorded only when a message was actually posted,
                        // so trace counts match what the page received.
                        await RecordAutofixUiTraceSnapshotAsync("post_fix_ui", operation, traceSessionId, CancellationToken.None);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                
                // These exceptions mean the WebView or its COM core is gone, so the instance is
                // treated as disposed and later publishes return at their first check.
                _disposed = true;
            }
            catch (COMException)
            {
                
                _disposed = true;
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so the task handed to QueueBackgroundTask completes
                // normally.
                _logger.LogError("GradingFeatureLinesReviewViewModel.RefreshUI", "Error during UI skeleton update", ex);
            }
        }

        /// <summary>
        /// Interlocked.Increment gives each caller a unique, increasing number even across threads;
        /// the first call returns 1.
        /// </summary>
        private long NextReviewMessageSequence()
        {
            return Interlocked.Increment(ref _reviewMessageSequence);
        }

        /// <summary>
        /// Active and resolved issue lists that come back null are replaced with empty lists, so
        /// the JSON has [] rather than null. HostMessageSequence reads the last number handed to a
        /// delta with Volatile.Read and does not use up a new one. A snapshot built after three
        /// deltas therefore carries 3.
        /// </summary>
        private LotLinesType BuildLotLinesSnapshot()
        {
            var issues = _issueStateManager.GetActiveIssues()?.ToList() ?? new List<GradingElementPreparationStatus>();
            var resolved = _issueStateManager.GetResolvedIssues()?.ToList() ?? new List<LotLineSuccessfulOperation>();
            // The autofix fields are read once under the session lock, so busy flag, phase and
            // issue ids in one snapshot always belong to the same update.
            var autofixSession = GetAutofixSessionSnapshot();
            return new LotLinesType
            {
                Issues = issues,
                SuccessfulOperations = resolved,
                ButtonLabel = _nextButtonLabel,
                Title = _dynamicTitle,
                AutofixBusy = autofixSession.IsBusy,
                AutofixPhase = autofixSession.Phase,
                AutofixIssueId = autofixSession.IssueId,
                NextIssueId = autofixSession.NextIssueId,
                HostMessageSequence = Volatile.Read(ref _reviewMessageSequence),



                // Captured-at-construction so the on-disk JSON report
                // always reflects the options the user picked when the
                // review started, not whatever is now in the bridge.
                ReportProcessType = _currentProcessType.ToString(),
                ReportCreatedAtUtc = DateTime.UtcNow.ToString("O"),
            };
        }

        /// <summary>
        /// Reads the current autofix session state under the session lock so repeated fix clicks observe one authoritative busy flag.
        /// </summary>
        private bool IsAutofixSessionBusy()
        {
            // The lock orders this read against UpdateAutofixSessionSnapshot, so a reader never
            // sees a busy flag from a half-applied update.
            lock (_autofixSessionLock)
            {
                return _autofixSessionIsBusy;
            }
        }

        /// <summary>
        /// Returns a copy of the autofix session state so host/web snapshots never expose mutable backing fields directly.
        /// </summary>
        private AutofixSessionSnapshot GetAutofixSessionSnapshot()
        {
            // The copy is taken inside the lock; callers can hold it after release without seeing
            // later updates.
            lock (_autofixSessionLock)
            {
                return BuildAutofixSessionSnapshotNoLock();
            }
        }

        /// <summary>
        /// Updates the in-memory autofix session state and returns a copy of it for host→web JSON snapshots.
        /// </summary>
        private AutofixSessionSnapshot UpdateAutofixSessionSnapshot(bool isBusy, string? phase, string? issueId, string? nextIssueId)
        {
            lock (_autofixSessionLock)
            {
                // All five fields change together inside one lock, so readers see either the old
                // state or the new one, never a mix.
                _autofixSessionIsBusy = isBusy;
                // A blank phase defaults from the busy flag; for example isBusy true with phase ""
                // stores "busy", and isBusy false with null stores "idle". A non-blank phase is
                // kept as given.
                _autofixSessionPhase = string.IsNullOrWhiteSpace(phase)
                    ? (isBusy ? "busy" : "idle")
                    : phase;
                _autofixSessionIssueId = issueId;
                _autofixSessionNextIssueId = nextIssueId;
                // The timestamp is set on every update, including idle transitions, and travels to
                // the page as updatedAtUtc.
                _autofixSessionUpdatedAtUtc = DateTimeOffset.UtcNow;

                // The snapshot is built before the lock is released, so the returned copy is
                // exactly this update and not a later caller's.
                return BuildAutofixSessionSnapshotNoLock();
            }
        }

        /// <summary>
        /// Callers must already hold _autofixSessionLock; both GetAutofixSessionSnapshot and
        /// UpdateAutofixSessionSnapshot do.
        /// </summary>
        private AutofixSessionSnapshot BuildAutofixSessionSnapshotNoLock()
        {
            return new AutofixSessionSnapshot
            {
                IsBusy = _autofixSessionIsBusy,
                Phase = _autofixSessionPhase,
                IssueId = _autofixSessionIssueId,
                NextIssueId = _autofixSessionNextIssueId,
                UpdatedAtUtc = _autofixSessionUpdatedAtUtc,
            };
        }

        /// <summary>
        /// Captures the refreshed issue list immediately after a completed fix operation. The caller records the requested issue id so push outcomes can classify no-op results without inferring only from counts.
        /// </summary>
        private AutofixSessionResult CaptureAutofixSessionResult(GradingElementPreparationStatus? issue, string? traceSessionOutcome, Exception? traceSessionFault)
        {
            // The issue list is read again after the operation, so the match below compares
            // against post-operation state.
            var refreshedIssues = _issueStateManager.GetActiveIssues()?.ToList() ?? new List<GradingElementPreparationStatus>();
            // An issue still counts as present when a remaining issue has the same non-blank
            // IssueId, or the same LineId, FlagId and LotLineIssueType, all compared
            // case-insensitively. For example, "a1" matches "A1". An issue with a blank IssueId
            // can still match on the triple.
            bool issueStillExists = issue != null && refreshedIssues.Any(i =>
                (!string.IsNullOrWhiteSpace(issue.IssueId) && string.Equals(i.IssueId, issue.IssueId, StringComparison.OrdinalIgnoreCase)) ||
                (string.Equals(i.LineId, issue.LineId, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(i.FlagId, issue.FlagId, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(i.LotLineIssueType, issue.LotLineIssueType, StringComparison.OrdinalIgnoreCase)));
            // A null issue is never resolved, so it yields status "no_change" unless a fault was
            // passed.
            bool resolved = issue != null && !issueStillExists;
            // A fault wins over everything: a resolved issue with a fault still reports "faulted".
            // The caller's outcome string, when given, replaces status only in Outcome.
            string status = traceSessionFault != null ? "faulted" : (resolved ? "resolved" : "no_change");
            // NextIssue is looked up only for a resolved issue, from the refreshed list and the
            // handled IssueId; an unresolved or faulted result has none.
            return new AutofixSessionResult
            {
                Status = status,
                Outcome = traceSessionOutcome ?? status,
                Reason = traceSessionFault != null
                    ? traceSessionFault.Message
                    : (resolved ? "issue_resolved" : "issue_still_active"),
                Resolved = resolved,
                Faulted = traceSessionFault != null,
                NextIssue = resolved ? GetNextFocusableIssue(refreshedIssues, issue?.IssueId) : null,
            };
        }

        /// <summary>
        /// Updates the autofix session state, records a trace event for the change and pushes the new state to the web view.
        /// </summary>
        private void UpdateAutofixSessionState(bool isBusy, string? phase, string? issueId = null, string? nextIssueId = null, string? traceSessionId = null, string? reason = null)
        {
            // The locked update runs first, and its returned copy feeds both the trace metadata
            // and the delta payload, so both carry the same phase and timestamp.
            var session = UpdateAutofixSessionSnapshot(isBusy, phase, issueId, nextIssueId);
            // Prefer the caller-supplied trace session id. Only fall back to the active one when the
            // caller did not provide one -- e.g. idle/reset paths that don't know about the autofix
            // trace lifecycle.
            var resolvedTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
            // The trace event uses the resolved session id, falling back to the active one. The
            // delta below passes the caller's raw id, but RecordAutofixUiTraceSnapshotAsync
            // applies the same fallback later.
            RecordAutofixUiTraceEvent(
                resolvedTraceSessionId,
                "autofix_state_change",
                "autofix",
                null,
                isBusy ? "busy" : "idle",
                null,
                new Dictionary<string, object?>
                {
                    ["phase"] = session.Phase ?? string.Empty,
                    ["issue_id"] = issueId ?? string.Empty,
                    ["next_issue_id"] = nextIssueId ?? string.Empty,
                    ["reason"] = reason ?? string.Empty,
                },
                true);

            // Fire-and-forget push to the modal so the Apply button disables synchronously and the
            // pip flips without waiting for a full type:"report" refresh.
            // We fire on every transition (including idle), not just on busy edges:
            // the client expects idle transitions to clear waiting-for-host-reply.
            QueueBackgroundTask(
                PublishReviewDeltaAsync(
                    deltaType: "autofix_state",
                    payload: new
                    {
                        busy = session.IsBusy,
                        phase = session.Phase,
                        issueId = issueId ?? string.Empty,
                        nextIssueId = nextIssueId ?? string.Empty,
                        reason = reason ?? string.Empty,
                        updatedAtUtc = session.UpdatedAtUtc,
                    },
                    traceSessionId: traceSessionId),
                "AutofixStateDelta");
        }

        /// <summary>
        /// Wraps a payload in a "review_delta" envelope. Its sequence is drawn when the envelope is
        /// built, not when the post completes, so two concurrent deltas carry their build order.
        /// The operation label becomes, for example, "review_delta:autofix_state".
        /// </summary>
        private Task PublishReviewDeltaAsync(string deltaType, object payload, string? traceSessionId = null)
        {
            // The anonymous envelope serializes with member names as written: type, deltaType,
            // sequence, timestampUtc and payload.
            var envelope = new
            {
                type = "review_delta",
                deltaType,
                sequence = NextReviewMessageSequence(),
                timestampUtc = DateTimeOffset.UtcNow,
                payload,
            };

            return PostWebViewPayloadAsync(envelope, $"review_delta:{deltaType}", traceSessionId);
        }

        /// <summary>
        /// Serializes any payload and posts it to the page, with the same disposal checks and
        /// exception handling as RefreshUiCoreAsync. Enums are written as strings and nulls are
        /// kept. For example, a null phase appears as "phase":null instead of being left out.
        /// </summary>
        private async Task PostWebViewPayloadAsync(object payload, string operation, string? traceSessionId = null)
        {
            if (_disposed) return;

            try
            {
                if (TryDeferWebViewPublish(operation, traceSessionId))
                {
                    return;
                }

                if (_webView?.CoreWebView2 != null && !IsWebViewDisposed(_webView))
                {
                    if (_disposed || IsWebViewDisposed(_webView))
                    {
                        return;
                    }

                    // Only full LotLinesType snapshots switch web messaging on; delta envelopes
                    // rely on it already being on.
                    if (payload is LotLinesType)
                    {
                        _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                    }

                    // Fresh settings are built on each call, so there is no shared converter list
                    // to mutate across threads.
                    var serializerSettings = new JsonSerializerSettings
                    {
                        Formatting = Newtonsoft.Json.Formatting.None,
                        NullValueHandling = NullValueHandling.Include,
                    };
                    serializerSettings.Converters.Add(new StringEnumConverter());
                    // Serialization happens between the two disposal checks, so a close that
                    // starts while the JSON is built still stops the post.
                    string jsonMessage = JsonConvert.SerializeObject(payload, serializerSettings);
                    if (!_disposed && !IsWebViewDisposed(_webView))
                    {
                        // A trace snapshot follows only a successful post, with the operation
                        // label identifying the delta or snapshot kind.
                        _webView.CoreWebView2.PostWebMessageAsJson(jsonMessage);
                        await RecordAutofixUiTraceSnapshotAsync("post_fix_ui", operation, traceSessionId, CancellationToken.None);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                _disposed = true;
            }
            catch (COMException)
            {
                _disposed = true;
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.PostWebViewPayloadAsync", $"Error sending payload to WebView: {operation}", ex);
            }
        }
        /// <summary>
        /// Synchronous counterpart of RefreshUiCoreAsync: it posts the same full snapshot but
        /// records no trace snapshot and passes no trace session to TryDeferWebViewPublish.
        /// </summary>
        private void PostWebMessageAsJson()
        {
            try
            {
                if (_disposed)
                {
                    return;
                }

                if (TryDeferWebViewPublish("PostWebMessageAsJson"))
                {
                    return;
                }

                if (_webView?.CoreWebView2 != null && !IsWebViewDisposed(_webView))
                {
                    if (_disposed || IsWebViewDisposed(_webView))
                    {
                        return;
                    }
                    // Web messaging is switched on before this full snapshot post, as in the async
                    // path.
                    _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                    string jsonMessage = SerializeIssues();
                    if (!_disposed && !IsWebViewDisposed(_webView))
                    {
                        _webView.CoreWebView2.PostWebMessageAsJson(jsonMessage);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // The same disposed handling as the async paths: a vanished WebView marks the
                // instance disposed.
                _disposed = true;
            }
            catch (COMException)
            {
                _disposed = true;
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.PostWebMessageAsJson", "Error sending JSON message to WebView", ex);
            }
        }
        /// <summary>
        /// Returns true for null, then for a view model that reports IsDisposed. Otherwise it
        /// probes Source and, when present, DocumentTitle. Any exception from the probe, of any
        /// type, counts as disposed, so a WebView in an unusable state stops all publishing just
        /// like a disposed one.
        /// </summary>
        private bool IsWebViewDisposed(WebView2 webView)
        {
            if (webView == null) return true;
            
            // First check the WebView2ViewModel - this is the most reliable indicator
            var viewModel = webView.DataContext as WebView2ViewModel;
            // The view model flag is checked before touching the control, so an already-closed
            // window is detected without calling into the browser core.
            if (viewModel?.IsDisposed == true)
            {
                return true;
            }
            
            // Then try to access CoreWebView2 and check if it throws ObjectDisposedException
            try
            {
                // This will throw ObjectDisposedException if disposed
                _ = webView.Source; // Access a simple property first
                if (webView.CoreWebView2 != null)
                {
                    _ = webView.CoreWebView2.DocumentTitle; // Access CoreWebView2 to check its state
                }
                // Reaching here means both property reads succeeded; a null CoreWebView2 still
                // returns false, and callers check it separately.
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (COMException)
            {
                return true;
            }
            catch (InvalidComObjectException)
            {
                return true;
            }
            catch
            {
                // Any other exception likely indicates the WebView is in a bad state
                return true;
            }
        }
        /// <summary>
        /// Returns the full snapshot JSON, or an empty string when the issue state manager is null
        /// or serialization throws, so callers never receive an exception from it.
        /// </summary>
        private string SerializeIssues()
        {
            try
            {
                if (_issueStateManager == null)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.SerializeIssues", "Issue state manager is null");
                    return string.Empty;
                }
                // BuildLotLinesSnapshot reads the autofix lock and the last delta sequence, so the
                // snapshot reflects every delta numbered so far.
                LotLinesType snapshot = BuildLotLinesSnapshot();

                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    Formatting = Newtonsoft.Json.Formatting.None,
                    Converters = { new StringEnumConverter() },
                    NullValueHandling = NullValueHandling.Include
                };

                // The null-coalesce keeps the empty-string contract in every case.
                return JsonConvert.SerializeObject(snapshot, settings) ?? string.Empty;
            }
            catch (Exception ex)
            {
                // The metadata records whether the manager exists and the current button label,
                // with "null" written out when that label is missing.
                _logger.LogError("SimplifiedGradingReviewViewModel.SerializeIssues", "Error serializing issues", ex, new Dictionary<string, object>
                {
                    ["HasIssueStateManager"] = _issueStateManager != null,
                    ["ButtonLabel"] = _buttonLabel ?? "null"
                });
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the same JSON the page receives, so an external report writer and the WebView
        /// share one format.
        /// </summary>
        public string GetReportJson()
        {
            return SerializeIssues();
        }

        /// <summary>
        /// Posts the full snapshot on the application dispatcher. It returns at once if the
        /// instance is disposed, or if the WebView or its core is missing or unusable. Off-thread
        /// callers block in Dispatcher.Invoke until the post finishes.
        /// </summary>
        public void PushStateToWebView()
        {
            if (_disposed || _webView?.CoreWebView2 == null || IsWebViewDisposed(_webView)) return;
            try
            {
                // The local function checks disposal again, because a close can run while an
                // off-thread caller waits for the dispatcher.
                void PostState()
                {
                    if (_disposed || IsWebViewDisposed(_webView)) return;
                    PostWebMessageAsJson();
                }

                // This path uses the application dispatcher directly, not GetWebViewDispatcher,
                // and with no application it posts on the calling thread.
                if (Application.Current?.Dispatcher != null)
                {
                    if (Application.Current.Dispatcher.CheckAccess())
                        PostState();
                    else
                        Application.Current.Dispatcher.Invoke(PostState);
                }
                else
                {
                    PostState();
                }
            }
            catch (Exception ex)
            {
                // PostWebMessageAsJson handles its own errors, so this catch mainly sees failures
                // from Dispatcher.Invoke itself.
                _logger.LogError("GradingFeatureLinesReviewViewModel.PushStateToWebView", "Error while pushing state to WebView.", ex);
            }
        }

        /// <summary>
        /// Attaches the wizard WebView and moves the WindowClosing subscription from the previous one to it,
        /// so close cleanup is wired to the current window only.
        /// </summary>
        internal void AttachWizardWebView(WebView2 webView)
        {
            // The old handler is removed before _webView is replaced; after the assignment the old
            // control can no longer be reached. Re-attaching the same WebView unsubscribes then
            // subscribes again, leaving exactly one handler.
            if (_webView?.DataContext is WebView2ViewModel previousViewModel)
            {
                try
                {
                    previousViewModel.WindowClosing -= OnWindowCloseRequested;
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.AttachWizardWebView", "Unsubscribed from previous wizard WebView WindowClosing");
                }
                catch (Exception ex)
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.AttachWizardWebView", "Error unsubscribing from previous WindowClosing", ex);
                }
            }

            // The field is replaced even when subscribing below fails, so publishing targets the
            // new control in any case.
            _webView = webView;

            // A null WebView clears _webView and subscribes nothing; a WebView whose DataContext
            // is not a WebView2ViewModel is attached without close cleanup wiring.
            if (webView?.DataContext is WebView2ViewModel viewModel)
            {
                try
                {
                    viewModel.WindowClosing += OnWindowCloseRequested;
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.AttachWizardWebView", "Subscribed to wizard WebView WindowClosing for cleanup on close");
                }
                catch (Exception ex)
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.AttachWizardWebView", "Error subscribing to wizard WindowClosing", ex);
                }
            }
        }

        public override void OnLoaded(WebView2 webView)
        {
            // NavigationCompleted is hooked only when CoreWebView2 already exists at load time;
            // otherwise AddHostingObjects is not attached here. The final line requires a non-null
            // WebView whose DataContext is a WebView2ViewModel, since the direct cast throws for
            // anything else.
            base.OnLoaded(webView);
            _webView = webView;
            if (_webView?.CoreWebView2 != null)
                _webView.CoreWebView2.NavigationCompleted += AddHostingObjects;
            ((WebView2ViewModel)webView.DataContext).WindowClosing += OnWindowCloseRequested;
        }

        /// <summary>
        /// Runs the wizard's close cleanup when the hosting window is closing.
        /// </summary>
        private async void OnWindowCloseRequested(object sender, System.EventArgs e)
        {
            // As an async void event handler it catches non-critical exceptions itself; one
            // escaping an async void method would be raised on the synchronization context
            // instead. Critical exceptions are left to propagate.
            try
            {
                await RunWindowCloseCleanupAsync(disposeIfWizard: true, waitForPendingStatePublish: true);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.OnWindowCloseRequested", "Window close cleanup failed", ex);
            }
        }

        /// <summary>
        /// Runs the close cleanup one caller at a time, so overlapping close requests (tab close,
        /// Clear2DReview, Submit) tear down once: a second caller waits, then finds the review
        /// disposed. Review teardown is flagged meanwhile, so queued focus work and web messages
        /// see it.
        /// </summary>
        internal async Task RunWindowCloseCleanupAsync(bool disposeIfWizard = true, bool waitForPendingStatePublish = true)
        {
            // The semaphore is awaited before review teardown is entered, so only the caller doing
            // cleanup holds the teardown flag. A waiting second caller later finds _disposed set
            // and returns.
            await _windowCloseCleanupSemaphore.WaitAsync();
            // Entering teardown is paired with ExitReviewTeardown in finally, so a thrown cleanup
            // still leaves teardown and releases the semaphore, in reverse order.
            ZoomHelpers.EnterReviewTeardown();
            try
            {
                await RunWindowCloseCleanupCoreAsync(disposeIfWizard, waitForPendingStatePublish);
            }
            finally
            {
                ZoomHelpers.ExitReviewTeardown();
                _windowCloseCleanupSemaphore.Release();
            }
        }

        /// <summary>
        /// Performs async close work first and then transfers into the COM-owning thread only for managed cleanup.
        /// </summary>
        private async Task RunWindowCloseCleanupCoreAsync(bool disposeIfWizard, bool waitForPendingStatePublish)
        {
            // Covers the second of overlapping callers and any call after Dispose; both leave
            // without logging or touching flags.
            if (_disposed)
            {
                return;
            }

            _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Managed wizard cleanup starting", new Dictionary<string, object>
            {
                ["DisposeIfWizard"] = disposeIfWizard,
                ["WaitForPendingStatePublish"] = waitForPendingStatePublish
            });

            // Flags are cleared before the background flush, and this call also sets _isCleaningUp
            // and unsubscribes edge events.
            ClearManagedFlagsBeforeWindowClose();

            // Ask any in-flight informational handler to stop before the COM references are torn down.
            _isCleaningUp = true;
            // Event handlers that check _isCleaningUp stop from this point on, before background
            // publishes are flushed and references released.
            _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Review cleanup initiated - blocking event processing");

            try
            {
                // With waiting, pending state publishes are flushed and awaited. Without it, the
                // running publish is only handed to QueueBackgroundTask and close continues.
                if (waitForPendingStatePublish)
                {
                    await FlushBackgroundTasksAsync();
                }
                else
                {
                    ObserveBackgroundTasks();
                }

                // The trace summary is flushed for whichever document is active at this moment,
                // inside the same catch as the publish flush.
                EVMENIX.Civil3D.Common.Services.AutofixTraceService.FlushForDocument(EVMENIX.Civil3D.Common.Managers.DocumentManager.ActiveDocument);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Pre-close publish flush failed", ex);
            }

            // The publish wait is capped at three seconds. A timeout is only logged, and a failed
            // publish is logged here rather than stopping the close.
            if (waitForPendingStatePublish)
            {
                try
                {
                    await WaitForPendingWebViewPublishAsync(TimeSpan.FromSeconds(3));
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Pending WebView publish did not complete", ex);
                }
            }

            // The owning dispatcher is read once, so the settle check and the cleanup call below
            // use the same instance.
            var owningDispatcher = _owningUiDispatcher;
            // With no owning dispatcher, or one already shutting down, the settle wait uses the
            // overload without a dispatcher. Both forms wait at most three seconds and return
            // whether the async program settled.
            var hasSettled = owningDispatcher == null || owningDispatcher.HasShutdownStarted || owningDispatcher.HasShutdownFinished
                ? ReviewAsyncProgram.WaitForSettled(TimeSpan.FromSeconds(3))
                : ReviewAsyncProgram.WaitForSettled(owningDispatcher, TimeSpan.FromSeconds(3));
            _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", hasSettled
                ? "Document close managed cleanup completed before releasing CAD references"
                : "Document close cleanup skipped CAD calls because the owning UI dispatcher was unresponsive");

            // When settled, reference cleanup runs on the owning dispatcher if there is one, else
            // inline. When not settled, no cleanup runs and _disposed stays unset, so a later
            // close call runs the whole sequence again.
            if (hasSettled && owningDispatcher != null)
            {
                await owningDispatcher.InvokeAsync(() => RunDocumentCloseReferenceCleanup(disposeIfWizard));
            }
            else if (hasSettled)
            {
                RunDocumentCloseReferenceCleanup(disposeIfWizard);
            }

            _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Review cleanup completed - event processing re-enabled");
        }

        /// <summary>
        /// Flushes the background state publishes before close: a pending request is published
        /// (its JSON save only) and the running drain is awaited.
        /// </summary>
        private Task FlushBackgroundTasksAsync()
        {
            // Delegates to AwaitPendingStatePublishOnCancelAsync; the returned task is what
            // RunWindowCloseCleanupCoreAsync awaits.
            return AwaitPendingStatePublishOnCancelAsync();
        }

        /// <summary>
        /// Leaves the running state publish drain to finish on its own; only its failure is logged.
        /// </summary>
        private void ObserveBackgroundTasks()
        {
            // The current _statePublishTask is handed to QueueBackgroundTask under its own label
            // instead of being awaited, so close does not wait for it.
            QueueBackgroundTask(_statePublishTask, "WindowClose.ObserveStatePublish");
        }

        /// <summary>
        /// Waits at most <paramref name="timeout"/> for the state publish that is posting to the
        /// WebView. A timeout is logged and not waited out; a failure of the publish is thrown.
        /// </summary>
        private async Task WaitForPendingWebViewPublishAsync(TimeSpan timeout)
        {
            // A missing task counts as completed. Awaiting an already completed task returns at
            // once or rethrows its fault, so a faulted publish surfaces without any delay.
            var pending = _statePublishTask ?? Task.CompletedTask;
            if (pending.IsCompleted)
            {
                await pending;
                return;
            }

            // Task.WhenAny returns whichever finishes first. When the delay wins, the publish
            // keeps running and this method returns after logging the timeout in milliseconds, for
            // example 3000.
            if (await Task.WhenAny(pending, Task.Delay(timeout)) != pending)
            {
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Pending WebView publish still running after the wait", new Dictionary<string, object>
                {
                    ["TimeoutMs"] = (long)timeout.TotalMilliseconds
                });
                return;
            }

            // Awaited a second time only to surface the publish's result or exception, since it
            // has already finished.
            await pending;
        }

        /// <summary>
        /// Records the review state the WebView was just sent (issue counts, focused issue and
        /// publish suppression) in the given or the active autofix trace session. Without a
        /// session, or once cancelled, nothing is recorded.
        /// </summary>
        private Task RecordAutofixUiTraceSnapshotAsync(string phase, string operation, string traceSessionId, CancellationToken cancellationToken)
        {
            // A blank given id falls back to the active autofix trace session. With neither, or
            // after cancellation or disposal, nothing is recorded. The method runs synchronously
            // and always returns a completed task.
            var sessionId = string.IsNullOrWhiteSpace(traceSessionId) ? _activeAutofixTraceSessionId : traceSessionId;
            if (cancellationToken.IsCancellationRequested || string.IsNullOrWhiteSpace(sessionId) || _disposed)
            {
                return Task.CompletedTask;
            }

            // Counts fall back to 0 when the manager or its lists are null. Suppression depth is
            // read with Volatile.Read because other threads change it.
            RecordAutofixUiTraceEvent(
                sessionId,
                "ui_snapshot_posted",
                phase,
                details: operation,
                metadata: new Dictionary<string, object>
                {
                    ["active_issue_count"] = _issueStateManager?.GetActiveIssues()?.Count ?? 0,
                    ["resolved_issue_count"] = _issueStateManager?.GetResolvedIssues()?.Count ?? 0,
                    ["current_focused_issue_id"] = _currentFocusedIssueId ?? string.Empty,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Releases already-detached Label and Edge references without creating Civil 3D proxies or watchers.
        /// This is the fallback for memory-access DocumentToBeDestroyed cleanup, where CAD re-entry is forbidden.
        /// </summary>
        private void RunDocumentCloseReferenceCleanup(bool disposeIfWizard)
        {
            // Pending autofocus waits, viewer refresh workers and dispatcher operations are
            // cancelled first, so they cannot run against the references cleared next. A throw
            // from any step skips the remaining steps, and finally still marks the instance
            // disposed.
            try
            {
                CancelDeferredAutofocusQuietWaitCancellation();
                CancelTrimExtendAutofocusDelayCancellation();
                CancelTrimExtendViewerRefreshWorkerCancellation();
                AbortPendingViewerRefreshDispatcherOperation("document-close");
                UnsubscribeFromEdgeEvents();
                LabelObjectEventMonitor.ClearAllTracking();
                // The label and flag managers only drop references here; disposing the flag
                // manager is left to Dispose.
                _labelManager.ClearReferencesAfterDocumentClose();
                _flagManager.ClearReferencesAfterDocumentClose();

                if (_issueStateManager != null)
                {
                    // The handler is removed before ClearAllIssues, so any IssueStateChanged
                    // raised by the clear is not handled by this instance.
                    _issueStateManager.IssueStateChanged -= OnIssueStateChanged;
                    _issueStateManager.ClearAllIssues();
                }

                if (_webView?.DataContext is WebView2ViewModel viewModel)
                {
                    viewModel.WindowClosing -= OnWindowCloseRequested;
                }

                _gradingLotLines?.Clear();
                _currentFocusedIssueId = null;
                _focusedFlagObjectId = ObjectId.Null;

                // The global wizard slot is cleared only when it still points at this instance; a
                // replacement registered meanwhile is kept.
                if (disposeIfWizard && ReferenceEquals(GradingStateManager.Wizard2DReviewViewModel, this))
                {
                    GradingStateManager.Wizard2DReviewViewModel = null;
                }

                _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Document close cleanup released managed references without CAD access");
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Document close reference cleanup failed", ex);
            }
            finally
            {
                // Set in finally, so the instance counts as disposed even when cleanup failed
                // partway, and the second close caller returns early.
                _disposed = true;
            }
        }

        /// <summary>
        /// Clears managed flags from the window-close/document-close path without progress UI.
        /// </summary>
        private void ClearManagedFlagsBeforeWindowClose()
        {
            try
            {
                // Cleanup mode is set and edge events are unsubscribed before any flag is erased,
                // so edge events raised by the erasing do not reach this instance's handlers.
                _isCleaningUp = true;
                UnsubscribeFromEdgeEvents();

                (int Total, int Valid) stats = _flagManager.GetStats();
                // Zero or a negative total skips the inline clear and only logs the count.
                if (stats.Total <= 0)
                {
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "No managed flags to clear before dispose", new Dictionary<string, object>
                    {
                        ["TotalFlags"] = stats.Total,
                    });
                    return;
                }

                // Review modal cleanup may still be racing a CAD document-close reset.
                // Use the guarded inline path so manual dialog shutdown does not nest
                // another flag-clear progress bar.
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Clearing managed flags before dispose", new Dictionary<string, object>
                {
                    ["TotalFlags"] = stats.Total,
                    ["ValidFlags"] = stats.Valid,
                });

                // Returns the number of flags actually cleared, logged next to the total so a
                // partial clear is visible in the log.
                int cleared = _flagManager.ClearAllFlagsInline();
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Cleared managed flags before dispose", new Dictionary<string, object>
                {
                    ["TotalFlags"] = stats.Total,
                    ["ClearedFlags"] = cleared,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Error clearing managed flags before dispose", ex);
            }
        }

        /// <summary>
        /// Clears the currently tracked visual state before a replacement review is
        /// created. Dispose is intentionally left to the outer caller so no review
        /// is permanently disabled just because a replacement request is pending.
        /// </summary>
        internal void ClearManagedFlagsBeforeReplacement()
        {
            // Repeats the window-close flag clear but never sets _disposed, so the instance keeps
            // publishing until the outer caller disposes it. _isCleaningUp stays set afterwards.
            try
            {
                _isCleaningUp = true;
                UnsubscribeFromEdgeEvents();

                (int Total, int Valid) stats = _flagManager.GetStats();
                if (stats.Total <= 0)
                {
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.ClearManagedFlagsBeforeReplacement", "No managed flags to clear before replacing review state", new Dictionary<string, object>
                    {
                        ["TotalFlags"] = stats.Total,
                    });
                    return;
                }

                // The same inline clear as the close path, with edge handlers already unsubscribed
                // above.
                int cleared = _flagManager.ClearAllFlagsInline();
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.ClearManagedFlagsBeforeReplacement", "Cleared managed flags before replacing review state with event handlers suppressed", new Dictionary<string, object>
                {
                    ["TotalFlags"] = stats.Total,
                    ["ValidFlags"] = stats.Valid,
                    ["ClearedFlags"] = cleared,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.ClearManagedFlagsBeforeReplacement", "Error clearing managed flags before replacing review state", ex);
            }
        }
        
        /// <summary>
        /// Cleans up lot line events and stops edge processing when the review viewmodel closes.
        /// This prevents issues when lot line grading is run again in the same session.
        /// </summary>
        private void CleanupLotLinesEvents()
        {
            try
            {
                // The count logged is 0 when the lot line list is null; the transaction below is
                // skipped in that case.
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.CleanupLotLinesEvents", "Starting cleanup of lot line events when modal closes", 
                    new Dictionary<string, object> { ["GradingLotLinesCount"] = _gradingLotLines?.Count ?? 0 });

                if (_gradingLotLines != null)
                {
                    // One transaction covers every lot line, and the using block disposes it
                    // whether or not Complete is reached.
                    using (var tCtx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(CleanupLotLinesEvents)))
                    {
                        // Cast throws for an element that is not an EdgeWrapperBase. That throw
                        // lands in the outer catch, ending the loop without Complete.
                        foreach (EdgeWrapperBase etw in _gradingLotLines.Cast<EdgeWrapperBase>())
                        {
                            try
                            {
                                // A failure on one lot line is logged with its handle, and the
                                // loop continues with the next one.
                                etw.RemoveEvents();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError("GradingFeatureLinesReviewViewModel.CleanupLotLinesEvents", "Error removing events from lot line", ex,
                                    new Dictionary<string, object> { ["LotLineId"] = etw.ObjectId.Handle.ToString() });
                            }
                        }
                        // Complete is called once after all lot lines are processed, not per line.
                        tCtx.Complete();
                    }
                }

                _logger.LogOperation("GradingFeatureLinesReviewViewModel.CleanupLotLinesEvents", "Completed cleanup of lot line events");
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.CleanupLotLinesEvents", "Error during lot line events cleanup", ex);
            }
        }
        private void AddHostingObjects(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The _hosted flag lets only the first completed navigation register the host object.
            // Later navigations, such as a page reload, skip it, and the flag is set even when no
            // WebView was available.
            if (_hosted) return;
            // The host object is built with the snapshot JSON as it stands at this navigation;
            // later state reaches the page through posted messages.
            string _jsonMessage = SerializeIssues();
            _logger.LogOperation("SimplifiedGradingReviewViewModel.AddHostingObjects", "Adding host object to WebView script", new Dictionary<string, object>
            {
                ["JsonLength"] = _jsonMessage?.Length ?? 0,
                ["WebViewNotNull"] = _webView != null,
                ["CoreWebView2NotNull"] = _webView?.CoreWebView2 != null
            });
            if (_webView != null && _webView.CoreWebView2 != null)
            {
                // The object is registered under the LOTLINETYPE name; a page script reaches it
                // through that name.
                _webView.CoreWebView2.AddHostObjectToScript(LOTLINETYPE, new LotLinesTypeHost(_jsonMessage, null));
            }
            _hosted = true;
        }
        /// <summary>
        /// Sender and event args are ignored, which lets Dispose call it directly with null
        /// arguments.
        /// </summary>
        private void RemoveHostingObjects(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Removal is attempted only when the WebView and its core both exist.
            if (_webView != null&&_webView.CoreWebView2!=null)
            {
                _webView.CoreWebView2.RemoveHostObjectFromScript(LOTLINETYPE);
            }
        }
        /// <summary>
        /// A flag separate from _disposed, because publish errors and close cleanup also set
        /// _disposed; Dispose still has to run its own teardown after those.
        /// </summary>
        private bool _disposeCalledOnce;

        public override void Dispose()
        {
            // A dedicated flag makes Dispose idempotent, and setting _disposed at the start makes
            // concurrent publishers bail out before the teardown below.
            if (_disposeCalledOnce) return;
            _disposeCalledOnce = true;
            _disposed = true;
            
            // Cancel any live autofocus retry work immediately so a document/modal close
            // cannot wait on the original quiet-wait or clickless repaint floors.
            CancelDeferredAutofocusQuietWaitCancellation();
            CancelTrimExtendAutofocusDelayCancellation();
            CancelTrimExtendViewerRefreshWorkerCancellation();
            AbortPendingViewerRefreshDispatcherOperation("dispose");
            
            // The log records the instance state before anything below is torn down.
            _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose", "Starting disposal process", new Dictionary<string, object> {
                ["EventsSubscribed"] = _eventsSubscribed,
                ["HasIssueStateManager"] = _issueStateManager != null,
                ["HasWebView"] = _webView != null,
            });
            
            // First, clear label tracking and edge events while edge processing is suspended.
            try
            {
                // Edge processing stays suspended until the using block ends, after label tracking
                // and edge events are cleared.
                using (EdgeEventMonitor.SuspendProcessing("review-dispose"))
                {
                    LabelObjectEventMonitor.ClearAllTracking();
                    CleanupEdgeEvents();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error during edge cleanup", ex);
            }
            
            // Clean up event subscriptions
            try
            {
                // Each teardown step has its own try, so a failure in one is logged and the
                // remaining steps still run.
                UnsubscribeFromEdgeEvents();
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error during event unsubscription", ex);
            }

            // Clean up IssueStateManager event subscription
            try
            {
                if (_issueStateManager != null)
                {
                    // Removing the handler stops issue-state changes from calling back into a
                    // disposed instance.
                    _issueStateManager.IssueStateChanged -= OnIssueStateChanged;
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose", "Unsubscribed from IssueStateManager events");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error unsubscribing from IssueStateManager events", ex);
            }

            // Unsubscribe from WebView2ViewModel WindowClosing event
            try
            {
                // Only the current WebView's handler is removed here; AttachWizardWebView already
                // removed handlers from earlier controls.
                if (_webView?.DataContext is WebView2ViewModel viewModel)
                {
                    viewModel.WindowClosing -= OnWindowCloseRequested;
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose", "Unsubscribed from WindowClosing event");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error unsubscribing from WindowClosing event", ex);
            }
            
            // Stop and dispose cleanup timer
            try
            {
                // The timer is stopped before it is disposed; a null timer skips both calls.
                _cleanupTimer?.Stop();
                _cleanupTimer?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error disposing cleanup timer", ex);
            }
            
            // Remove web hosting objects if WebView is still valid
            try
            {
                // IsWebViewDisposed returns true for a null WebView, so removal is skipped when no
                // control is attached.
                if (!IsWebViewDisposed(_webView))
                {
                    // Passing null args matches RemoveHostingObjects, which ignores them.
                    RemoveHostingObjects(_webView, null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error removing hosting objects", ex);
            }
            
            // Clear issue state
            try
            {
                _issueStateManager?.ClearAllIssues();
                // The focused issue id is cleared along with the issues, so later trace metadata
                // shows no focus.
                _currentFocusedIssueId = null;
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error clearing issue state manager", ex);
            }

            // Dispose the flag manager
            try
            {
                // Unlike close cleanup, which only drops the flag manager's references, this
                // disposes the manager itself.
                _flagManager?.Dispose();
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose", "Flag manager disposed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error disposing flag manager", ex);
            }
            
            // Final flush of the autofix trace summary for the active document.
            try
            {
                // The trace summary is flushed for the active document at dispose time, as in
                // close cleanup.
                EVMENIX.Civil3D.Common.Services.AutofixTraceService.FlushForDocument(EVMENIX.Civil3D.Common.Managers.DocumentManager.ActiveDocument);
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error flushing autofix trace summary", ex);
            }

            // The base dispose runs last, after all managers and subscriptions owned by this part
            // are released.
            base.Dispose();
            _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose", "Disposal process completed");
        }
    }
}
