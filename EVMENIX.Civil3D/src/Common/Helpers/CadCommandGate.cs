using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// The one way the plug-in's screens and background work reach the drawing. Each open
    /// drawing has a document session (<see cref="CadDocumentSession"/>); work is queued for a
    /// session and run on the host's main thread when the host is idle, in the application
    /// context, once the drawing is quiescent (no open transaction, no command running). Work
    /// whose session is no longer current (the drawing was closed or another drawing became
    /// active) is dropped with <see cref="CadWorkOutcome.DocumentChanged"/>; pending work with
    /// the same key is replaced (<see cref="CadWorkOutcome.Superseded"/>); work that cannot be
    /// admitted within the deadline ends <see cref="CadWorkOutcome.TimedOut"/>. While a graph
    /// approval waits, only inspection work of its session runs; the rest waits for
    /// <see cref="OnGraphApprovalCompleted"/>. Typed commands are dispatched through
    /// <see cref="Document.SendStringToExecute"/> the same way.
    /// </summary>
    public static class CadCommandGate
    {
        /// <summary>
        /// How long queued work may wait for the drawing to become quiescent: 10 seconds.
        /// </summary>
        private static readonly TimeSpan QuiescenceDeadline = TimeSpan.FromSeconds(10);

        private static readonly object _sync = new object();
        private static readonly Dictionary<Document, CadDocumentSession> _sessionsByDocument =
            new Dictionary<Document, CadDocumentSession>();
        private static readonly Dictionary<string, CadDocumentSession> _sessionsById =
            new Dictionary<string, CadDocumentSession>(StringComparer.Ordinal);
        private static readonly List<WorkItem> _queue = new List<WorkItem>();
        private static long _generation;
        private static bool _drainScheduled;
        private static bool _draining;

        static CadCommandGate()
        {
            try
            {
                AcadApplication.DocumentManager.DocumentToBeDestroyed += (sender, e) => InvalidateSession(e.Document);
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("CadCommandGate.Initialize", "Document close tracking unavailable", ex);
            }
        }

        #region Sessions

        /// <summary>
        /// The session of the drawing, created on first use; null for no drawing or a disposed
        /// one. A drawing whose database was replaced gets a new session.
        /// </summary>
        public static CadDocumentSession? GetSession(Document? document)
        {
            if (document == null || document.IsDisposed)
            {
                return null;
            }

            lock (_sync)
            {
                if (_sessionsByDocument.TryGetValue(document, out var existing)
                    && !existing.IsInvalidated
                    && ReferenceEquals(existing.Database, document.Database))
                {
                    return existing;
                }

                if (existing != null)
                {
                    existing.IsInvalidated = true;
                    _sessionsById.Remove(existing.Id);
                }

                var session = new CadDocumentSession(document, document.Database, Interlocked.Increment(ref _generation));
                _sessionsByDocument[document] = session;
                _sessionsById[session.Id] = session;
                return session;
            }
        }

        /// <summary>
        /// The session of the active drawing; null when none is open.
        /// </summary>
        public static CadDocumentSession? GetActiveSession()
        {
            return GetSession(AcadApplication.DocumentManager.MdiActiveDocument);
        }

        /// <summary>
        /// Finds a session by its id. False when the id is unknown or its drawing was closed.
        /// </summary>
        public static bool TryGetSession(string? sessionId, out CadDocumentSession session)
        {
            session = null!;
            if (string.IsNullOrEmpty(sessionId))
            {
                return false;
            }

            lock (_sync)
            {
                if (_sessionsById.TryGetValue(sessionId!, out var found) && IsLoaded(found))
                {
                    session = found;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the current session of the drawing that owns <paramref name="database"/>; false
        /// when that drawing is not open or not the active one.
        /// </summary>
        public static bool TryGetCurrentSession(Database? database, out CadDocumentSession session)
        {
            session = null!;
            if (database == null)
            {
                return false;
            }

            Document? owner = null;
            foreach (Document document in AcadApplication.DocumentManager)
            {
                if (ReferenceEquals(document.Database, database))
                {
                    owner = document;
                    break;
                }
            }

            var found = GetSession(owner);
            if (found == null || !IsSessionCurrent(found))
            {
                return false;
            }

            session = found;
            return true;
        }

        /// <summary>
        /// True while the session's drawing is open, unchanged and the active drawing.
        /// </summary>
        public static bool IsSessionCurrent(CadDocumentSession? session)
        {
            if (session == null)
            {
                return false;
            }

            lock (_sync)
            {
                if (!IsLoaded(session)
                    || !_sessionsByDocument.TryGetValue(session.Document, out var registered)
                    || !ReferenceEquals(registered, session))
                {
                    return false;
                }
            }

            return ReferenceEquals(AcadApplication.DocumentManager.MdiActiveDocument, session.Document)
                && ReferenceEquals(session.Document.Database, session.Database);
        }

        /// <summary>
        /// True when work of this policy may touch the session's drawing now: the session is
        /// current, no drawing is closing, no transaction is open and (for quiescent work) no
        /// command is running. Inspection work may run inside the command that waits for a graph
        /// approval.
        /// </summary>
        public static bool IsDocumentReadyForCadWork(CadDocumentSession? session, CadWorkPolicy policy)
        {
            return IsReady(session, policy, allowActiveCommand: false);
        }

        private static bool IsReady(CadDocumentSession? session, CadWorkPolicy policy, bool allowActiveCommand)
        {
            if (!IsSessionCurrent(session) || DocumentManager.IsDocumentCloseOrShutdownInProgress)
            {
                return false;
            }

            if (!DocumentManager.TryCaptureUndoDiagnosticState(session!.Document, out var state) || state == null)
            {
                return false;
            }

            if (state.ActiveTransactionCount > 0)
            {
                return false;
            }

            if (policy == CadWorkPolicy.GraphApprovalInspection || policy == CadWorkPolicy.PriorityOnGradingQueue)
            {
                return true;
            }

            return allowActiveCommand || string.IsNullOrWhiteSpace(state.CommandInProgress);
        }

        private static bool IsLoaded(CadDocumentSession session)
        {
            return !session.IsInvalidated && session.Document != null && !session.Document.IsDisposed;
        }

        private static void InvalidateSession(Document? document)
        {
            if (document == null)
            {
                return;
            }

            lock (_sync)
            {
                if (_sessionsByDocument.TryGetValue(document, out var session))
                {
                    session.IsInvalidated = true;
                    _sessionsByDocument.Remove(document);
                    _sessionsById.Remove(session.Id);
                }
            }

            ScheduleDrain();
        }

        #endregion

        #region Work queue

        /// <summary>
        /// Queues work for the session's drawing. The task ends with
        /// <see cref="CadWorkOutcome.Executed"/> once the work ran, or with the reason it did not
        /// run; it faults when the work throws.
        /// </summary>
        /// <param name="workKey">Pending work with the same key is replaced; null never replaces.</param>
        public static Task<CadWorkOutcome> EnqueueAsync(
            CadDocumentSession? session,
            string? workKey,
            Action<Document> work,
            CancellationToken cancellationToken = default,
            CadWorkPolicy workPolicy = CadWorkPolicy.RequireQuiescence)
        {
            if (work == null)
            {
                throw new ArgumentNullException(nameof(work));
            }

            return Enqueue(session, workKey, document =>
            {
                work(document);
                return Task.FromResult(true);
            }, cancellationToken, workPolicy, CadWorkPolicy.Default, CadWorkOutcome.Failed, false);
        }

        /// <summary>
        /// Queues work that reports whether it did its job: true gives
        /// <see cref="CadWorkOutcome.Executed"/>, false gives <paramref name="ownedOutcome"/> or,
        /// when that is null, <paramref name="fallback"/>.
        /// </summary>
        public static Task<CadWorkOutcome> EnqueueAsync(
            CadDocumentSession? session,
            string? workKey,
            Func<Document, bool> work,
            CancellationToken cancellationToken = default,
            CadWorkPolicy policy = CadWorkPolicy.RequireQuiescence,
            CadWorkOutcome fallback = CadWorkOutcome.Failed,
            CadWorkPolicy priority = CadWorkPolicy.Default,
            CadWorkOutcome? ownedOutcome = null)
        {
            if (work == null)
            {
                throw new ArgumentNullException(nameof(work));
            }

            return Enqueue(session, workKey, document => Task.FromResult(work(document)),
                cancellationToken, policy, priority, ownedOutcome ?? fallback, false);
        }

        /// <summary>
        /// Queues work that continues asynchronously. It starts on the main thread once admitted;
        /// the outcome is <see cref="CadWorkOutcome.Executed"/> when its task returns true and
        /// <see cref="CadWorkOutcome.Failed"/> when it returns false. The queue does not wait for
        /// the task, so work the task queues itself can run.
        /// </summary>
        public static Task<CadWorkOutcome> EnqueueAsyncOperation(
            CadDocumentSession? session,
            string? workKey,
            Func<Document, Task<bool>> work,
            CancellationToken cancellationToken = default,
            CadWorkPolicy policy = CadWorkPolicy.RequireQuiescence)
        {
            if (work == null)
            {
                throw new ArgumentNullException(nameof(work));
            }

            return Enqueue(session, workKey, work, cancellationToken, policy, CadWorkPolicy.Default, CadWorkOutcome.Failed, false);
        }

        /// <summary>
        /// Logs how queued work ended and never faults: a faulted task gives
        /// <see cref="CadWorkOutcome.Failed"/>, a cancelled one <see cref="CadWorkOutcome.Cancelled"/>.
        /// </summary>
        public static Task<CadWorkOutcome> Observe(Task<CadWorkOutcome> task, string? operationName)
        {
            if (task == null)
            {
                return Task.FromResult(CadWorkOutcome.Failed);
            }

            return task.ContinueWith(completed =>
            {
                if (completed.IsFaulted)
                {
                    GradingFeatureLinesLogger.Instance.LogError(
                        "CadCommandGate.Observe",
                        $"CAD work '{operationName}' failed",
                        completed.Exception?.GetBaseException());
                    return CadWorkOutcome.Failed;
                }

                if (completed.IsCanceled)
                {
                    return CadWorkOutcome.Cancelled;
                }

                if (completed.Result != CadWorkOutcome.Executed)
                {
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        "CadCommandGate.Observe",
                        $"CAD work '{operationName}' was not executed: {completed.Result}");
                }

                return completed.Result;
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Called when a graph approval closes; the work it held back is run.
        /// </summary>
        public static void OnGraphApprovalCompleted()
        {
            ScheduleDrain();
        }

        private static Task<CadWorkOutcome> Enqueue(
            CadDocumentSession? session,
            string? workKey,
            Func<Document, Task<bool>> work,
            CancellationToken cancellationToken,
            CadWorkPolicy policy,
            CadWorkPolicy priority,
            CadWorkOutcome falseOutcome,
            bool allowActiveCommand)
        {
            if (session == null || !IsSessionCurrent(session))
            {
                return Task.FromResult(CadWorkOutcome.DocumentChanged);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromResult(CadWorkOutcome.Cancelled);
            }

            var item = new WorkItem(session, workKey, work, policy, priority, falseOutcome, allowActiveCommand,
                DateTime.UtcNow + QuiescenceDeadline, cancellationToken);
            WorkItem? superseded = null;
            lock (_sync)
            {
                if (!string.IsNullOrEmpty(workKey))
                {
                    superseded = _queue.FirstOrDefault(pending => string.Equals(pending.Key, workKey, StringComparison.Ordinal));
                    if (superseded != null)
                    {
                        _queue.Remove(superseded);
                    }
                }

                if (priority == CadWorkPolicy.PriorityOnGradingQueue)
                {
                    int firstOrdinary = _queue.FindIndex(pending => pending.Priority != CadWorkPolicy.PriorityOnGradingQueue);
                    _queue.Insert(firstOrdinary < 0 ? _queue.Count : firstOrdinary, item);
                }
                else
                {
                    _queue.Add(item);
                }
            }

            superseded?.Complete(CadWorkOutcome.Superseded);
            if (cancellationToken.CanBeCanceled)
            {
                cancellationToken.Register(() =>
                {
                    bool removed;
                    lock (_sync)
                    {
                        removed = _queue.Remove(item);
                    }

                    if (removed)
                    {
                        item.Complete(CadWorkOutcome.Cancelled);
                    }
                });
            }

            ScheduleDrain();
            return item.Completion.Task;
        }

        /// <summary>
        /// Runs the queue at the host's next idle moment (or, while a graph approval holds the
        /// main thread in its own message loop, from that loop).
        /// </summary>
        private static void ScheduleDrain()
        {
            lock (_sync)
            {
                if (_drainScheduled || _queue.Count == 0)
                {
                    return;
                }

                _drainScheduled = true;
            }

            AcadApplication.Idle += OnIdle;
            if (GraphApprovalGate.IsActive)
            {
                ScheduleDrainInApprovalLoop();
            }
        }

        private static void ScheduleDrainInApprovalLoop()
        {
            _ = ApplicationThreadExecutor.ExecuteAsync(() =>
            {
                if (GraphApprovalGate.CanDrainInspectionOnCurrentThread())
                {
                    Drain();
                }
            });
        }

        private static void OnIdle(object? sender, EventArgs e)
        {
            AcadApplication.Idle -= OnIdle;
            lock (_sync)
            {
                _drainScheduled = false;
            }

            Drain();
        }

        private static void Drain()
        {
            lock (_sync)
            {
                if (_draining)
                {
                    return;
                }

                _draining = true;
            }

            try
            {
                while (TryTakeNext(out var item, out var outcome))
                {
                    if (outcome.HasValue)
                    {
                        item.Complete(outcome.Value);
                    }
                    else
                    {
                        Execute(item);
                    }
                }
            }
            finally
            {
                lock (_sync)
                {
                    _draining = false;
                }

                ScheduleDrain();
            }
        }

        /// <summary>
        /// Takes the first item that can be settled now: either it may run (outcome null) or it
        /// ends without running (cancelled, drawing changed, deadline passed). Items that must
        /// wait stay queued.
        /// </summary>
        private static bool TryTakeNext(out WorkItem item, out CadWorkOutcome? outcome)
        {
            bool approvalActive = GraphApprovalGate.IsActive;
            DateTime now = DateTime.UtcNow;
            List<WorkItem> snapshot;
            lock (_sync)
            {
                snapshot = _queue.ToList();
            }

            foreach (var candidate in snapshot)
            {
                CadWorkOutcome? settled = null;
                bool run = false;
                if (candidate.CancellationToken.IsCancellationRequested)
                {
                    settled = CadWorkOutcome.Cancelled;
                }
                else if (!IsSessionCurrent(candidate.Session))
                {
                    settled = CadWorkOutcome.DocumentChanged;
                }
                else if (approvalActive && !IsApprovalInspection(candidate))
                {
                    // Held back until the approval closes; the deadline does not run meanwhile.
                    candidate.Deadline = now + QuiescenceDeadline;
                }
                else if (IsReady(candidate.Session, candidate.Policy, candidate.AllowActiveCommand))
                {
                    run = true;
                }
                else if (now > candidate.Deadline)
                {
                    settled = CadWorkOutcome.TimedOut;
                }

                if (!run && settled == null)
                {
                    continue;
                }

                lock (_sync)
                {
                    if (!_queue.Remove(candidate))
                    {
                        continue;
                    }
                }

                item = candidate;
                outcome = settled;
                return true;
            }

            item = null!;
            outcome = null;
            return false;
        }

        private static bool IsApprovalInspection(WorkItem item)
        {
            bool inspectionWork = item.Policy == CadWorkPolicy.GraphApprovalInspection
                || item.Priority == CadWorkPolicy.PriorityOnGradingQueue;
            return inspectionWork && GraphApprovalGate.IsActiveForSession(item.Session.Id);
        }

        private static void Execute(WorkItem item)
        {
            var documents = AcadApplication.DocumentManager;
            if (documents.IsApplicationContext)
            {
                Start(item);
            }
            else
            {
                documents.ExecuteInApplicationContext(_ => Start(item), null);
            }
        }

        private static void Start(WorkItem item)
        {
            Task<bool> running;
            try
            {
                running = item.Work(item.Session.Document) ?? Task.FromResult(true);
            }
            catch (Exception ex)
            {
                item.Fail(ex);
                return;
            }

            running.ContinueWith(completed =>
            {
                if (completed.IsFaulted)
                {
                    item.Fail(completed.Exception?.GetBaseException() ?? new InvalidOperationException("CAD work faulted."));
                }
                else if (completed.IsCanceled)
                {
                    item.Complete(CadWorkOutcome.Cancelled);
                }
                else
                {
                    item.Complete(completed.Result ? CadWorkOutcome.Executed : item.FalseOutcome);
                }
            }, TaskScheduler.Default);
        }

        #endregion

        #region Typed commands

        /// <summary>
        /// Queues a typed command (for example "2DLINEWORK ") for the session's drawing.
        /// <paramref name="beforeDispatch"/> runs on the main thread just before the command is
        /// sent; <paramref name="onCompleted"/> receives the outcome.
        /// </summary>
        /// <param name="commandSource">What asked for the command, for the logs.</param>
        /// <param name="cancelActiveCommand">Cancel a running command first instead of waiting for it.</param>
        public static Task<CadDispatchOutcome> DispatchAsync(
            CadDocumentSession? session,
            string command,
            string? commandSource,
            Action? beforeDispatch = null,
            Action<CadDispatchOutcome>? onCompleted = null,
            bool cancelActiveCommand = false)
        {
            // A blank command is refused as a failed dispatch, as a stale session is refused.
            var work = string.IsNullOrWhiteSpace(command) ? Task.FromResult(CadWorkOutcome.Failed)
                : Enqueue(session, null, document =>
            {
                beforeDispatch?.Invoke();
                if (cancelActiveCommand && !string.IsNullOrWhiteSpace(document.CommandInProgress))
                {
                    document.SendStringToExecute("\x1B\x1B", true, false, false);
                }

                document.SendStringToExecute(command, true, false, false);
                return Task.FromResult(true);
            }, CancellationToken.None, CadWorkPolicy.RequireQuiescence, CadWorkPolicy.Default, CadWorkOutcome.Failed,
            cancelActiveCommand);

            return work.ContinueWith(completed =>
            {
                CadDispatchOutcome outcome = completed.IsFaulted
                    ? CadDispatchOutcome.Failed
                    : completed.IsCanceled ? CadDispatchOutcome.Cancelled : ToDispatchOutcome(completed.Result);
                if (completed.IsFaulted)
                {
                    GradingFeatureLinesLogger.Instance.LogError(
                        "CadCommandGate.Dispatch",
                        $"Dispatch of '{command.Trim()}' from '{commandSource}' failed",
                        completed.Exception?.GetBaseException());
                }
                else
                {
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        "CadCommandGate.Dispatch",
                        $"Dispatch of '{command.Trim()}' from '{commandSource}': {outcome}");
                }

                try
                {
                    onCompleted?.Invoke(outcome);
                }
                catch (Exception ex)
                {
                    GradingFeatureLinesLogger.Instance.LogError("CadCommandGate.Dispatch", "Dispatch completion callback failed", ex);
                }

                return outcome;
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Queues a typed command for the drawing without waiting for it;
        /// <paramref name="onFailed"/> runs when the command could not be sent.
        /// </summary>
        public static void Dispatch(
            Document? document,
            string command,
            string? commandSource = null,
            Action? beforeDispatch = null,
            Action? onFailed = null,
            bool cancelActiveCommand = false)
        {
            _ = DispatchAsync(
                GetSession(document),
                command,
                commandSource,
                beforeDispatch,
                outcome =>
                {
                    if (outcome != CadDispatchOutcome.Executed)
                    {
                        onFailed?.Invoke();
                    }
                },
                cancelActiveCommand);
        }

        private static CadDispatchOutcome ToDispatchOutcome(CadWorkOutcome outcome)
        {
            switch (outcome)
            {
                case CadWorkOutcome.Executed:
                    return CadDispatchOutcome.Executed;
                case CadWorkOutcome.DocumentChanged:
                    return CadDispatchOutcome.DocumentChanged;
                case CadWorkOutcome.TimedOut:
                    return CadDispatchOutcome.TimedOut;
                case CadWorkOutcome.Cancelled:
                case CadWorkOutcome.Superseded:
                    return CadDispatchOutcome.Cancelled;
                default:
                    return CadDispatchOutcome.Failed;
            }
        }

        #endregion

        /// <summary>
        /// Writes a crash breadcrumb (the plug-in's activity log kept for crash reports) and adds
        /// it to the telemetry breadcrumbs. Never throws.
        /// </summary>
        /// <param name="addAsNavigationBoundary">Marks the breadcrumb as a view navigation.</param>
        public static void RecordCrashBreadcrumb(
            string eventName,
            CadDocumentSession? session,
            string? category = null,
            string? message = null,
            IDictionary<string, object>? data = null,
            bool flush = false,
            bool addAsNavigationBoundary = false)
        {
            try
            {
                var details = new Dictionary<string, object>
                {
                    ["category"] = category ?? string.Empty,
                    ["message"] = message ?? string.Empty,
                    ["documentSessionId"] = session?.Id ?? string.Empty,
                    ["navigationBoundary"] = addAsNavigationBoundary
                };
                if (data != null)
                {
                    foreach (var entry in data)
                    {
                        details[entry.Key] = entry.Value;
                    }
                }

                string? documentName = null;
                try
                {
                    documentName = session?.Document?.IsDisposed == false ? session.Document.Name : null;
                }
                catch (Exception)
                {
                    documentName = null;
                }

                Civil3dE2EEventSink.RecordCrashBreadcrumb(eventName, details, documentName);
                Sentry.SentrySdk.AddBreadcrumb(
                    string.IsNullOrEmpty(message) ? eventName : eventName + ": " + message,
                    category,
                    addAsNavigationBoundary ? "navigation" : null);
                if (flush)
                {
                    Civil3dE2EEventSink.FlushPending();
                }
            }
            catch (Exception)
            {
                // Breadcrumbs are recovery aids and must never fail the caller.
            }
        }

        /// <summary>
        /// One queued piece of CAD work.
        /// </summary>
        private sealed class WorkItem
        {
            internal WorkItem(
                CadDocumentSession session,
                string? key,
                Func<Document, Task<bool>> work,
                CadWorkPolicy policy,
                CadWorkPolicy priority,
                CadWorkOutcome falseOutcome,
                bool allowActiveCommand,
                DateTime deadline,
                CancellationToken cancellationToken)
            {
                Session = session;
                Key = key;
                Work = work;
                Policy = policy;
                Priority = priority;
                FalseOutcome = falseOutcome;
                AllowActiveCommand = allowActiveCommand;
                Deadline = deadline;
                CancellationToken = cancellationToken;
            }

            internal CadDocumentSession Session { get; }
            internal string? Key { get; }
            internal Func<Document, Task<bool>> Work { get; }
            internal CadWorkPolicy Policy { get; }
            internal CadWorkPolicy Priority { get; }
            internal CadWorkOutcome FalseOutcome { get; }
            internal bool AllowActiveCommand { get; }
            internal DateTime Deadline { get; set; }
            internal CancellationToken CancellationToken { get; }

            internal TaskCompletionSource<CadWorkOutcome> Completion { get; } =
                new TaskCompletionSource<CadWorkOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);

            internal void Complete(CadWorkOutcome outcome) => Completion.TrySetResult(outcome);

            internal void Fail(Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("CadCommandGate.Execute", $"CAD work '{Key}' failed", ex);
                Completion.TrySetException(ex);
            }
        }
    }
}
