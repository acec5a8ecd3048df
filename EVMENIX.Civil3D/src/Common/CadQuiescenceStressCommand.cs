/*
 * Runs an end-to-end stress scenario against the CAD command gate from an AutoCAD command, and
 * only when an environment variable is exactly "1". Run captures diagnostic state and a gate
 * session, then enqueues quiescence-required work while a read-only transaction is held open for
 * 10.5 seconds, and records whether that work finished. Inside a second read-only transaction it
 * then queues a focus/clear-highlight pair, a burst of 500 requests and one final gate request.
 * Continuations on the thread pool record each outcome through the E2E event sink, tagged with the
 * captured document name. Afterwards either a finalizer stress runs, when the undo or review-zoom
 * variable is set, or a graph approval stress and a normal graph inspection run.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using EVMENIX.Civil3D.Common.Commands;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    ///     E2E CAD quiescence stress command (EVMENIX_E2E_CAD_QUIESCENCE_STRESS).
    ///     Holds a read-only transaction past the 10s gate deadline and puts
    ///     queue-overflow pressure on the CAD command gate.
    /// </summary>
    internal sealed class CadQuiescenceStressCommand
    {
        /// <summary>
        /// Incremented with Interlocked in Details, so each diagnostic snapshot gets a distinct,
        /// increasing "sequence" value even when Details is called from gate callbacks rather than
        /// the command thread.
        /// </summary>
        private static int _eventSequence;

        /// <summary>
        ///     AutoCAD command name.
        /// </summary>
        internal const string CommandName = "EVMENIX_E2E_CAD_QUIESCENCE_STRESS";

        /// <summary>
        /// Only the exact string "1" enables the command; any other value, including "true" or an
        /// unset variable, makes Run return before doing anything.
        /// </summary>
        private const string EnabledEnvironmentVariable =
            "EVMENIX_E2E_CAD_QUIESCENCE_STRESS";

        /// <summary>
        /// Either this variable or the review-zoom one set to "1" sends Run down the finalizer
        /// stress lane instead of the graph approval stress.
        /// </summary>
        private const string UndoStressEnvironmentVariable =
            "EVMENIX_E2E_CAD_UNDO_STRESS";

        private const string ReviewZoomStressEnvironmentVariable =
            "EVMENIX_E2E_CAD_REVIEW_ZOOM_STRESS";

        /// <summary>
        /// Hands the active document to Run, which holds all the logic so it can also be called
        /// directly with a chosen document.
        /// </summary>
        [CommandMethod(CommandName)]
        public void Execute()
        {
            Run(Application.DocumentManager.MdiActiveDocument);
        }

        internal static void Run(Document? document)
        {
            // Checked before the try block, so a disabled command records no events at all, not
            // even a failure breadcrumb.
            if (!string.Equals(
                    Environment.GetEnvironmentVariable(EnabledEnvironmentVariable),
                    "1",
                    StringComparison.Ordinal))
            {
                return;
            }

            // Set before the try so the catch block can tag the crash breadcrumb; it stays empty
            // if the failure happens before the context is captured.
            var documentName = string.Empty;
            try
            {
                // A failed capture ends the command quietly, with no event recorded.
                if (!DocumentManager.TryCaptureUndoDiagnosticState(
                        document,
                        out var context))
                {
                    return;
                }

                documentName = context.DocumentName ?? string.Empty;
                // The null-forgiving operator relies on TryCaptureUndoDiagnosticState having
                // succeeded for this document.
                var database = document!.Database;
                var session = CadCommandGate.GetSession(document);
                // Without a gate session there is nothing to enqueue against, so the command ends
                // without recording anything.
                if (session is null)
                {
                    return;
                }

                Task<CadWorkOutcome> deadlineTask;
                // The deadline request is enqueued while this read-only transaction is open, and
                // the thread then blocks for 10.5 s, 500 ms past the 10 s deadline, before the
                // transaction is disposed.
                using (TransactionContext.StartReadOnlyTransaction(
                           document,
                           "EVMENIX_E2E_CAD_QUIESCENCE_STRESS.Deadline"))
                {
                    deadlineTask = CadCommandGate.EnqueueAsync(
                        session,
                        "e2e-deadline:" + session.Id,
                        readyDocument =>
                        {
                            Civil3dE2EEventSink.Record(
                                "cad-quiescence-stress-deadline-executed",
                                readyDocument,
                                null,
                                null);
                        },
                        CancellationToken.None,
                        CadWorkPolicy.RequireQuiescence);

                    // Keep the top transaction alive past the 10s deadline.
                    Thread.Sleep(10500);
                }

                // IsCompleted is checked before Result, so an unfinished task is never waited on
                // and its outcome is recorded as an empty string; a task that completed by
                // faulting throws on Result, which lands in the catch block.
                Civil3dE2EEventSink.Record(
                    "cad-quiescence-stress-deadline-completed",
                    document,
                    new Dictionary<string, object?>
                    {
                        ["completed"] = deadlineTask.IsCompleted,
                        ["outcome"] = deadlineTask.IsCompleted
                            ? deadlineTask.Result.ToString()
                            : string.Empty
                    },
                    null);

                // Stays null when model space has no usable entity; the focus/clear step is then
                // skipped and the events carry an empty handle.
                string? focusHandle = null;
                // This transaction stays open for the whole enqueue phase, so the focus, burst and
                // final gate requests are all accepted while a top transaction is active.
                using (var startTransaction = TransactionContext.StartReadOnlyTransaction(
                           document,
                           CommandName))
                {
                    var modelSpaceEntity = FindFirstModelSpaceEntity(
                        database,
                        startTransaction.Transaction);
                    // The IsNull check covers the ObjectId.Null that FindFirstModelSpaceEntity
                    // returns for an empty model space.
                    if (!modelSpaceEntity.IsNull && modelSpaceEntity.IsValid)
                    {
                        focusHandle = modelSpaceEntity.Handle.ToString();
                    }

                    Civil3dE2EEventSink.Record(
                        "cad-quiescence-stress-start",
                        document,
                        Details(document, session, focusHandle),
                        null);

                    // Focus gate path: ZoomHelpers.FocusHandle plus the
                    // ScheduleClearHighlight cleanup task, both on the required
                    // CAD-work lane.
                    if (!string.IsNullOrEmpty(focusHandle))
                    {
                        // The focus request uses the same RequireQuiescence policy as the rest of
                        // the stress work, so it is gated under the same conditions as the burst.
                        var focusTask = ZoomHelpers.FocusHandle(
                            session,
                            focusHandle,
                            false,
                            false,
                            true,
                            null,
                            null,
                            null,
                            false,
                            CadWorkPolicy.RequireQuiescence);
                        var clearTask = ZoomHelpers.ScheduleClearHighlight(
                            session,
                            focusHandle);
                        // The continuation runs on the thread pool through TaskScheduler.Default
                        // and captures only the document name, not the Document object.
                        _ = Task.WhenAll(focusTask, clearTask).ContinueWith(completed =>
                        {
                            RecordFocusClearCompletion(completed, documentName);
                        }, TaskScheduler.Default);
                    }

                    // All 500 requests share one key built from the session id; the burst summary
                    // later counts how many came back Executed and how many came back Superseded.
                    var burstTasks = new List<Task<CadWorkOutcome>>();
                    for (var index = 0; index < 500; index++)
                    {
                        // The copy is needed because a for-loop variable is shared by all
                        // iterations; without it every callback would capture the same variable
                        // and record 500.
                        var requestNumber = index;
                        burstTasks.Add(CadCommandGate.EnqueueAsync(
                            session,
                            "e2e-focus-burst:" + session.Id,
                            readyDocument =>
                            {
                                Civil3dE2EEventSink.Record(
                                    "cad-quiescence-stress-burst-executed",
                                    readyDocument,
                                    new Dictionary<string, object?>
                                    {
                                        ["requestNumber"] = requestNumber
                                    },
                                    null);
                            },
                            CancellationToken.None,
                            CadWorkPolicy.RequireQuiescence));
                    }

                    // WhenAll faults or cancels if any request does, and RecordBurstCompletion
                    // then reports zero counts alongside the status.
                    _ = Task.WhenAll(burstTasks).ContinueWith(completed =>
                    {
                        RecordBurstCompletion(completed, documentName);
                    }, TaskScheduler.Default);

                    // The final request is enqueued after the burst. Its completion event passes a
                    // null document and the saved name. "executed" is true only when the task ran
                    // to completion with the Executed outcome, and "error" holds the innermost
                    // exception message when the task faulted.
                    _ = CadCommandGate.EnqueueAsync(
                        session,
                        "e2e-quiescence:" + session.Id,
                        readyDocument =>
                        {
                            Civil3dE2EEventSink.Record(
                                "cad-quiescence-stress-gate-executed",
                                readyDocument,
                                Details(readyDocument, session, focusHandle),
                                null);
                        },
                        CancellationToken.None,
                        CadWorkPolicy.RequireQuiescence).ContinueWith(completed =>
                            Civil3dE2EEventSink.Record(
                                "cad-quiescence-stress-gate-completed",
                                null,
                                new Dictionary<string, object?>
                                {
                                    ["status"] = completed.Status.ToString(),
                                    ["executed"] =
                                        completed.Status == TaskStatus.RanToCompletion &&
                                        completed.Result == CadWorkOutcome.Executed,
                                    ["outcome"] = completed.Status == TaskStatus.RanToCompletion
                                        ? completed.Result.ToString()
                                        : string.Empty,
                                    ["error"] = completed.Exception?.GetBaseException().Message ?? string.Empty
                                },
                                documentName),
                            TaskScheduler.Default);
                }

                // Return only after work was accepted by the gate.
                Civil3dE2EEventSink.Record(
                    "cad-quiescence-stress-command-complete",
                    document,
                    Details(document, session, focusHandle),
                    null);
                // Either the undo or the review-zoom variable set to "1" selects the finalizer
                // lane.
                if (IsGenericStressLaneEnabled())
                {
                    // Finalizer stress runs after all CAD work has been
                    // accepted by the gate.
                    ExportManager.RunCadFinalizerStressIfEnabled(document);
                    Civil3dE2EEventSink.Record(
                        "cad-quiescence-stress-returning",
                        null,
                        null,
                        documentName);
                    // Ends here, so the finalizer lane never runs the graph approval stress.
                    return;
                }
                // Runs synchronously on this thread and returns only after RequestApproval has
                // returned, before the inspection below starts.
                RunGraphApprovalStress(session, documentName);
                // Inspects at (25, 25, 0), unlike the (0, 0, 0) request made while the approval is
                // pending. The outcome is the result text on success, otherwise the status name,
                // such as Faulted or Canceled.
                _ = GraphApprovalInspectionService.Inspect(new GraphInspectPayload
                {
                    DocumentSessionId = session.Id,
                    PreferPoint = true,
                    X = 25,
                    Y = 25,
                    Z = 0
                }).ContinueWith(completed => Civil3dE2EEventSink.Record(
                    "normal-graph-inspection-completed",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["outcome"] = completed.Status == TaskStatus.RanToCompletion
                            ? completed.Result.ToString()
                            : completed.Status.ToString()
                    },
                    documentName));
                Civil3dE2EEventSink.Record(
                    "cad-quiescence-stress-returning",
                    null,
                    null,
                    documentName);
            }
            catch (Exception ex)
            {
                // The breadcrumb records the exception type and message, then the bare throw
                // rethrows with the original stack trace so the failure still reaches AutoCAD.
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "cad-quiescence-stress-failed",
                    new Dictionary<string, object?>
                    {
                        ["exceptionType"] = ex.GetType().FullName,
                        ["message"] = ex.Message
                    },
                    documentName);
                throw;
            }
        }

        /// <summary>
        /// Returns true when either stress variable is exactly "1".
        /// </summary>
        private static bool IsGenericStressLaneEnabled()
        {
            return string.Equals(
                Environment.GetEnvironmentVariable(UndoStressEnvironmentVariable),
                "1",
                StringComparison.Ordinal)
                || string.Equals(
                    Environment.GetEnvironmentVariable(ReviewZoomStressEnvironmentVariable),
                    "1",
                    StringComparison.Ordinal);
        }

        private static void RunGraphApprovalStress(
            CadDocumentSession session,
            string documentName)
        {
            // CurrentDispatcher is the dispatcher of the calling thread. The lambda queued with
            // BeginInvoke runs only when that dispatcher processes its queue, so ordinaryTask and
            // commandTask are assigned only if that happens before RequestApproval returns; this
            // is why both are nullable and later guarded with the ?. operator.
            var dispatcher = Dispatcher.CurrentDispatcher;
            Task<CadWorkOutcome>? ordinaryTask = null;
            Task<CadDispatchOutcome>? commandTask = null;
            dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                // Ordinary required CAD work is accepted before the blocking
                // approval.
                ordinaryTask = CadCommandGate.EnqueueAsync(
                    session,
                    "e2e-graph-ordinary:" + session.Id,
                    readyDocument => Civil3dE2EEventSink.Record(
                        "graph-approval-ordinary-work-executed",
                        readyDocument,
                        null,
                        null),
                    CancellationToken.None,
                    CadWorkPolicy.RequireQuiescence);

                // Dispatches the REGEN command string through the gate under its own label; the
                // callback records when the dispatch happens.
                commandTask = CadCommandGate.DispatchAsync(
                    session,
                    "_.REGEN ",
                    "E2EGraphApprovalDispatch",
                    () => Civil3dE2EEventSink.Record(
                        "graph-approval-command-dispatched",
                        null,
                        null,
                        documentName));

                // Graph inspection and a second request on the graph approval
                // inspection lane while the approval is pending.
                _ = GraphApprovalInspectionService.Inspect(new GraphInspectPayload
                {
                    DocumentSessionId = session.Id,
                    PreferPoint = true,
                    X = 0,
                    Y = 0,
                    Z = 0
                });
                // The only request in the file that uses the GraphApprovalInspection policy rather
                // than RequireQuiescence.
                _ = CadCommandGate.EnqueueAsync(
                    session,
                    "e2e-graph-second-modal:" + session.Id,
                    readyDocument => Civil3dE2EEventSink.Record(
                        "graph-approval-second-modal-work-executed",
                        readyDocument,
                        null,
                        null),
                    CancellationToken.None,
                    CadWorkPolicy.GraphApprovalInspection);
            }));

            // Called immediately before RequestApproval so that the forced approval applies to
            // this request.
            GraphApprovalGate.ForceNextApprovalForE2E();
            var approval = new GraphApprovalGate().RequestApproval(
                new GraphVisualizationData
                {
                    Stage = "E2E modal inspection",
                    LineWorkType = "2D",
                    DocumentSessionId = session.Id
                });
            // Records the approval result and whether the gate still reports itself active after
            // RequestApproval has returned.
            Civil3dE2EEventSink.Record(
                "graph-approval-gate-completed",
                null,
                new Dictionary<string, object?>
                {
                    ["result"] = approval.ToString(),
                    ["active"] = GraphApprovalGate.IsActive
                },
                documentName);
            // If the queued lambda never ran, these tasks are null and no completion event is
            // recorded for them.
            _ = ordinaryTask?.ContinueWith(completed => Civil3dE2EEventSink.Record(
                "graph-approval-ordinary-work-completed",
                null,
                new Dictionary<string, object?>
                {
                    ["outcome"] = completed.Status == TaskStatus.RanToCompletion
                        ? completed.Result.ToString()
                        : completed.Status.ToString()
                },
                documentName));
            _ = commandTask?.ContinueWith(completed => Civil3dE2EEventSink.Record(
                "graph-approval-command-dispatch-completed",
                null,
                new Dictionary<string, object?>
                {
                    ["outcome"] = completed.Status == TaskStatus.RanToCompletion
                        ? completed.Result.ToString()
                        : completed.Status.ToString()
                },
                documentName));
        }

        /// <summary>
        /// Task.WhenAll keeps input order, so Result[0] is the focus outcome and Result[1] the
        /// clear outcome. The length checks guard the indexing, and both values stay empty unless
        /// the combined task ran to completion.
        /// </summary>
        private static void RecordFocusClearCompletion(
            Task<CadWorkOutcome[]> completed,
            string documentName)
        {
            var details = new Dictionary<string, object?>
            {
                ["status"] = completed.Status.ToString(),
                ["focusOutcome"] = string.Empty,
                ["clearOutcome"] = string.Empty
            };
            if (completed.Status == TaskStatus.RanToCompletion)
            {
                details["focusOutcome"] = completed.Result.Length > 0
                    ? completed.Result[0].ToString()
                    : string.Empty;
                details["clearOutcome"] = completed.Result.Length > 1
                    ? completed.Result[1].ToString()
                    : string.Empty;
            }

            Civil3dE2EEventSink.Record(
                "cad-quiescence-stress-focus-clear-completed",
                null,
                details,
                documentName);
        }

        /// <summary>
        /// Example: 500 results with 1 Executed and 499 Superseded give executedCount 1 and
        /// supersededCount 499. Any other outcome counts toward neither, so the two counts can sum
        /// to less than 500.
        /// </summary>
        private static void RecordBurstCompletion(
            Task<CadWorkOutcome[]> completed,
            string documentName)
        {
            var details = new Dictionary<string, object?>
            {
                ["status"] = completed.Status.ToString(),
                ["executedCount"] = 0,
                ["supersededCount"] = 0
            };

            if (completed.Status == TaskStatus.RanToCompletion)
            {
                details["executedCount"] = completed.Result.Count(value =>
                    value == CadWorkOutcome.Executed);
                details["supersededCount"] = completed.Result.Count(value =>
                    value == CadWorkOutcome.Superseded);
            }

            Civil3dE2EEventSink.Record(
                "cad-quiescence-stress-burst-completed",
                null,
                details,
                documentName);
        }

        /// <summary>
        /// Opens the block table and model space for read in the caller's transaction and returns
        /// the first valid, non-erased id in iteration order, or ObjectId.Null if there is none.
        /// </summary>
        private static ObjectId FindFirstModelSpaceEntity(
            Database database,
            Transaction transaction)
        {
            var blockTable =
                (BlockTable)transaction.GetObject(
                    database.BlockTableId,
                    OpenMode.ForRead);
            var modelSpace =
                (BlockTableRecord)transaction.GetObject(
                    blockTable[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead);

            foreach (ObjectId objectId in modelSpace)
            {
                if (objectId.IsValid && !objectId.IsErased)
                {
                    return objectId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Builds one diagnostic snapshot. If the capture fails, activeTransactions is -1,
        /// commandInProgress is empty and topTransactionNull is true. With a null session,
        /// sessionInvalidated and sessionDocumentDisposed are true and the session id is empty.
        /// </summary>
        private static Dictionary<string, object?> Details(
            Document? document,
            CadDocumentSession? session,
            string? handle)
        {
            // The document may be the ready document passed to a gate callback rather than the one
            // the command started with.
            var valid = DocumentManager.TryCaptureUndoDiagnosticState(
                document,
                out var context);
            return new Dictionary<string, object?>
            {
                ["activeTransactions"] = valid ? context.ActiveTransactionCount : -1,
                ["commandInProgress"] = valid ? context.CommandInProgress : string.Empty,
                ["cmdActive"] = ReadSystemVariableInt("CMDACTIVE"),
                ["cmdNames"] = ReadSystemVariableString("CMDNAMES"),
                ["isActiveDocument"] = ReferenceEquals(
                    Application.DocumentManager.MdiActiveDocument,
                    document),
                ["closeInProgress"] = DocumentManager.IsDocumentCloseOrShutdownInProgress,
                ["topTransactionNull"] = !valid || !context.HasTopTransaction,
                ["gateReady"] = CadCommandGate.IsDocumentReadyForCadWork(
                    session,
                    CadWorkPolicy.RequireQuiescence),
                ["sessionDocumentReference"] = ReferenceEquals(
                    session?.Document,
                    document),
                ["sessionInvalidated"] = session?.IsInvalidated ?? true,
                ["sessionDocumentDisposed"] = session?.Document?.IsDisposed ?? true,
                ["handle"] = handle ?? string.Empty,
                ["documentSessionId"] = session?.Id ?? string.Empty,
                ["sequence"] = Interlocked.Increment(ref _eventSequence),
                ["applicationContext"] = Application.DocumentManager.IsApplicationContext,
                ["uiThreadAccess"] = ApplicationThreadExecutor.HasUiThreadAccess,
                ["hasSynchronizationContext"] = SynchronizationContext.Current is not null
            };
        }

        /// <summary>
        /// A null system variable reads as 0, while any lookup or conversion exception gives -1, so
        /// a failed read can be told apart from a real zero.
        /// </summary>
        private static int ReadSystemVariableInt(string name)
        {
            try
            {
                return Convert.ToInt32(Application.GetSystemVariable(name) ?? 0);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Non-string values and lookup failures both yield an empty string.
        /// </summary>
        private static string ReadSystemVariableString(string name)
        {
            try
            {
                return Application.GetSystemVariable(name) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
