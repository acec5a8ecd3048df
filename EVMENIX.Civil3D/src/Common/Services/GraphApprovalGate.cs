/*
 * Keeps at most one graph approval open at a time and blocks the requesting thread until it ends.
 * RequestApproval stores itself and the active document session and command in static fields,
 * sends the graph through the WebSocket server, then runs a nested DispatcherFrame. The frame ends
 * when Complete or a Cancel method reaches CompleteInternal, which moves onto the owning
 * dispatcher, stores the result and stops the frame. The static queries read the same shared state
 * to decide what may run while the approval waits. Unless the one-shot test flag is set, requests
 * return Approved at once because IsEnabled returns false.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Serializes one interactive user-approval window. The owner blocks inside
    /// PushFrame until the approval is completed for the same document session.
    /// </summary>
    public class GraphApprovalGate
    {
        /// <summary>
        /// Guards _active and the origin fields. It is static, so all instances share one approval
        /// slot.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Holds the gate whose RequestApproval is blocked, or null. A second request made while it
        /// is set returns Cancelled.
        /// </summary>
        private static GraphApprovalGate _active;
        /// <summary>
        /// One-shot flag where 1 means set. RequestApproval swaps it back to 0, so forcing covers
        /// only the next request.
        /// </summary>
        private static int _forceNextApprovalForE2E;
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        // Origin-binding fields. Valid only while _active is set.
        private CadDocumentSession _originSession;
        private string _originCommand;

        /// <summary>
        /// RequestApproval resets this to Cancelled, so it reads Approved only after
        /// CompleteInternal runs with approved true.
        /// </summary>
        private GraphApprovalResult _result = GraphApprovalResult.Cancelled;
        /// <summary>
        /// Holds the dispatcher of the thread blocked in PushFrame. CompleteInternal uses it to
        /// redirect calls that arrive on other threads.
        /// </summary>
        private Dispatcher _dispatcher;
        private DispatcherFrame _frame;
        /// <summary>
        /// Makes completion happen once: the first call sets the result and later calls are
        /// ignored.
        /// </summary>
        private bool _completed;

        public static bool IsActive { get { lock (_lock) return _active != null; } }

        // True while a graph approval owned by the exact document session is active.
        public static bool IsActiveForSession(string documentSessionId)
        {
            lock (_lock)
            {
                // Compares the session Id ordinally, whereas CanInspectSession requires the very
                // same session object.
                return _active?._originSession != null &&
                       string.Equals(_active._originSession.Id, documentSessionId, StringComparison.Ordinal);
            }
        }

        // True only on the dispatcher thread that owns the blocked approval.
        internal static bool CanDrainInspectionOnCurrentThread()
        {
            lock (_lock)
            {
                // CheckAccess is true only on the thread that called RequestApproval.
                return _active?._dispatcher != null && _active._dispatcher.CheckAccess();
            }
        }

        // Approval inspection is on only while the origin session is current and the
        // origin command is still running. No system variable is ever written.
        internal static bool CanInspectSession(CadDocumentSession session)
        {
            GraphApprovalGate active;
            // Only the reference is read under the lock; the origin fields are read afterwards
            // without holding it.
            lock (_lock) active = _active;
            if (active?._originSession == null || !ReferenceEquals(active._originSession, session) ||
                !CadCommandGate.IsSessionCurrent(session))
                return false;

            try
            {
                string commandInProgress = session.Document.CommandInProgress?.Trim();
                // CMDNAMES lists the running commands separated by apostrophes, so a nested
                // command adds a second entry.
                string stack = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES") as string ?? string.Empty;
                string[] commands = stack.Split(new[] { '\'' }, StringSplitOptions.RemoveEmptyEntries);
                // If no command was recorded at request time, inspection is allowed only while no
                // command runs at all.
                if (string.IsNullOrWhiteSpace(active._originCommand))
                    return commands.Length == 0 && string.IsNullOrWhiteSpace(commandInProgress);
                // Otherwise exactly one command must be listed and it must equal the origin
                // command, ignoring case. For example, "ABC'ZOOM" splits into two entries, so this
                // returns false.
                return commands.Length == 1 &&
                       (string.IsNullOrWhiteSpace(commandInProgress) ||
                        string.Equals(commandInProgress, active._originCommand, StringComparison.OrdinalIgnoreCase)) &&
                       string.Equals(commands[0].Trim(), active._originCommand, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any failure while reading the document or the system variable denies inspection.
                return false;
            }
        }

        /// <summary>
        /// Graph approval is disabled; requests auto-approve unless an approval
        /// has been forced for end-to-end testing.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                return false;
            }
        }

        internal static void ForceNextApprovalForE2E() =>
            Interlocked.Exchange(ref _forceNextApprovalForE2E, 1);

        /// <summary>
        /// Blocks the calling thread until the approval is completed or cancelled.
        /// </summary>
        public GraphApprovalResult RequestApproval(GraphVisualizationData data)
        {
            // The session id is written onto the data before the enabled check, so auto-approved
            // snapshots carry it too.
            CadDocumentSession activeSession = CadCommandGate.GetSession(DocumentManager.ActiveDocument);
            if (data != null)
                data.DocumentSessionId = activeSession?.Id;

            // The exchange clears the flag in every case, so the forced approval is used up even
            // if the request then returns Cancelled for lack of a session.
            if (Interlocked.Exchange(ref _forceNextApprovalForE2E, 0) != 1 && !IsEnabled)
            {
                _logger.LogOperation("GraphApprovalGate.Skipped", "Graph approval skipped (debugger not attached or not a DEBUG build)");
                return GraphApprovalResult.Approved;
            }

            // Without a session, Complete would have no id to match, so the request is cancelled
            // instead of blocking.
            if (activeSession == null)
                return GraphApprovalResult.Cancelled;

            // The check and the claim happen under one lock, so two concurrent requests cannot
            // both take the slot.
            lock (_lock)
            {
                if (_active != null)
                {
                    _logger.LogOperation("GraphApprovalGate.RequestApproval", "Rejected nested graph approval request");
                    return GraphApprovalResult.Cancelled;
                }
                _active = this;
                _originSession = activeSession;
                // Captured now so that CanInspectSession can later check that the same command is
                // still running.
                _originCommand = GetCurrentCommand(activeSession);
                _dispatcher    = Dispatcher.CurrentDispatcher;
                _completed     = false;
                _result        = GraphApprovalResult.Cancelled;
            }

            try
            {
                _logger.LogOperation("GraphApprovalGate.RequestApproval", "Streaming computed graph for user approval", new Dictionary<string, object>
                {
                    { "Stage", data?.Stage },
                    { "LineWorkType", data?.LineWorkType },
                    { "NodeCount", data?.Nodes?.Count ?? 0 },
                    { "EdgeCount", data?.Edges?.Count ?? 0 },
                    { "CloseHangCount", data?.CloseHangs?.Count ?? 0 },
                    { "NodeErrorCount", data?.NodeErrorCount ?? 0 },
                    { "OverhangCount", data?.OverhangCount ?? 0 },
                    { "UnderhangCount", data?.UnderhangCount ?? 0 },
                    { "OverlapCount", data?.OverlapCount ?? 0 }
                });

                // No reply is awaited here; the frame below pumps messages until some caller ends
                // it.
                WebSocketServerManager.Server?.SendProgress(
                    WebSocketTask.GraphComputed.Name,
                    extraData: new Dictionary<string, object> { { "graph", data } });

                DocumentActivationManager.Enable();

                _frame = new DispatcherFrame();
                // PushFrame runs a nested message loop on this thread. It returns only after
                // CompleteInternal sets Continue to false.
                Dispatcher.PushFrame(_frame);
                // An approval still becomes Cancelled if the origin session stopped being current
                // while the frame ran.
                return _result == GraphApprovalResult.Approved && CadCommandGate.IsSessionCurrent(_originSession)
                    ? GraphApprovalResult.Approved
                    : GraphApprovalResult.Cancelled;
            }
            finally
            {
                // The slot is released even if sending or pumping throws. ReferenceEquals makes
                // sure only this gate's own claim is cleared.
                lock (_lock)
                {
                    if (ReferenceEquals(_active, this)) _active = null;
                    _originSession = null;
                    _originCommand = null;
                }
                _frame    = null;
                _dispatcher = null;
                // This runs after the slot is cleared, so IsActive is already false when it is
                // called.
                CadCommandGate.OnGraphApprovalCompleted();
            }
        }

        /// <summary>
        /// Completes the active approval for the given document session.
        /// </summary>
        public static bool Complete(string documentSessionId, bool approved)
        {
            GraphApprovalGate active;
            lock (_lock) active = _active;
            // An unmatched or null id returns false and leaves the approval waiting.
            if (active?._originSession == null ||
                !string.Equals(active._originSession.Id, documentSessionId, StringComparison.Ordinal))
                return false;

            // Returns true once the call is passed on, even if completion is only queued or had
            // already happened.
            active.CompleteInternal(approved);
            return true;
        }

        /// <summary>
        /// Cancels when the given session is a different object from the origin, which includes a
        /// null session.
        /// </summary>
        internal static void CancelIfOriginChanged(CadDocumentSession currentSession)
        {
            GraphApprovalGate active;
            lock (_lock) active = _active;
            if (active?._originSession != null && !ReferenceEquals(active._originSession, currentSession))
                active.CompleteInternal(false);
        }

        /// <summary>
        /// Cancels only when the given session is the origin object itself.
        /// </summary>
        internal static void CancelForSession(CadDocumentSession session)
        {
            GraphApprovalGate active;
            lock (_lock) active = _active;
            if (active?._originSession != null && ReferenceEquals(active._originSession, session))
                active.CompleteInternal(false);
        }

        /// <summary>
        /// Cancels whatever approval is active, without checking the session. Does nothing when
        /// none is active.
        /// </summary>
        internal static void CancelActive()
        {
            GraphApprovalGate active;
            lock (_lock) active = _active;
            active?.CompleteInternal(false);
        }

        private void CompleteInternal(bool approved)
        {
            // If we're called from another thread, marshal onto the owning dispatcher.
            if (_dispatcher != null && !_dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call without waiting. The nested frame then runs it on
                // the owner thread, where the checks below take place.
                _dispatcher.BeginInvoke((Action)(() => CompleteInternal(approved)));
                return;
            }

            if (_completed) return;
            _completed = true;
            _result = approved ? GraphApprovalResult.Approved : GraphApprovalResult.Cancelled;
            // Stopping the frame lets PushFrame return inside RequestApproval.
            if (_frame != null) _frame.Continue = false;

            _logger.LogOperation("GraphApprovalGate.Complete", approved ? "User approved graph" : "User cancelled at graph approval");
        }

        /// <summary>
        /// Prefers the document's CommandInProgress. Otherwise it uses CMDNAMES only when exactly
        /// one command is listed, and returns null when none or several are listed.
        /// </summary>
        private static string GetCurrentCommand(CadDocumentSession session)
        {
            string commandInProgress = session?.Document?.CommandInProgress?.Trim();
            if (!string.IsNullOrWhiteSpace(commandInProgress))
                return commandInProgress;

            try
            {
                string stack = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES") as string ?? string.Empty;
                string[] commands = stack.Split(new[] { '\'' }, StringSplitOptions.RemoveEmptyEntries);
                return commands.Length == 1 ? commands[0].Trim() : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
