/*
 * Traces review-time flag cleanup and runs that cleanup on the CAD application thread. The many
 * RecordAutofixUiTraceEvent overloads each reshape their arguments into one core UI overload. That
 * overload records into the given session, else the session in _activeAutofixTraceSessionId, else
 * a document-scoped event for the active document. A cleanup request goes from CleanupFlag through
 * RunSerializedFlagCleanupAsync, which waits on a semaphore, and RunOnApplicationThreadAsync,
 * which queues the work on CadCommandGate, to CleanupFlagCore. CleanupFlagCore finds the owning
 * issue, removes the flag through _flagManager and falls back to a direct erase, reporting each
 * step through observers from CreateCleanupTraceObserver. Deferred requests are built from an
 * issue, deduplicated by a coordinator and drained by a worker started on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Exception = System.Exception;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators;
using static EVMENIX.Civil3D.Common.Resolvers.ObjectEraser;
using EVMENIX.Civil3D.Common.Services;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel
    {
        /// <summary>
        /// Passes the event straight to AutofixTraceService.RecordEvent with the session id exactly
        /// as given. Unlike the UI overloads it never falls back to the active session or the
        /// document, and it flushes only when forceFlush is set.
        /// </summary>
        private void RecordAutofixTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> metadata = null,
            bool forceFlush = false)
        {
            AutofixTraceService.RecordEvent(
                sessionId,
                eventName,
                phaseName,
                durationMs,
                outcome,
                exception,
                metadata,
                forceFlush);
        }

        /// <summary>
        /// Core UI overload that most of the others reduce to. It records into the given session id
        /// if it is not blank, else into the active session id. With neither, it writes a document
        /// event for the active document, and with no active document nothing is recorded at all.
        /// It flushes by default, unlike the plain overload above.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> metadata = null,
            bool forceFlush = true)
        {
            // Whitespace-only ids count as absent, so a session id of "  " falls back to the
            // active session just as null does.
            var targetSessionId = string.IsNullOrWhiteSpace(sessionId)
                ? _activeAutofixTraceSessionId
                : sessionId;
            if (!string.IsNullOrWhiteSpace(targetSessionId))
            {
                RecordAutofixTraceEvent(
                    targetSessionId,
                    eventName,
                    phaseName,
                    durationMs,
                    outcome,
                    exception,
                    metadata,
                    forceFlush);
                // Returning here keeps an event that went to a session from also being written as
                // a document event.
                return;
            }

            var document = DocumentManager.ActiveDocument;
            if (document == null)
            {
                return;
            }

            // The caller's dictionary is copied, not changed, into a case-insensitive one, so the
            // key checks below also match keys such as "Trace_Mode".
            var documentMetadata = metadata != null
                ? new Dictionary<string, object>(metadata, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The two defaults are added only when missing, so a trace_mode or session_scope
            // supplied by the caller wins over "document" and "review".
            if (!documentMetadata.ContainsKey("trace_mode"))
            {
                documentMetadata["trace_mode"] = "document";
            }

            if (!documentMetadata.ContainsKey("session_scope"))
            {
                documentMetadata["session_scope"] = "review";
            }

            // Document events are keyed by the active document and the current process type rather
            // than by a session id.
            AutofixTraceService.RecordDocumentEvent(
                document,
                _currentProcessType,
                eventName,
                phaseName,
                durationMs: null,
                outcome: outcome,
                exception: exception,
                metadata: documentMetadata,
                forceFlush: forceFlush);
        }

        /// <summary>
        /// Status form of <see cref="RecordAutofixTraceEvent(string, string, string, long?, string, Exception, Dictionary{string, object}, bool)"/>:
        /// the status is the outcome, the elapsed time the duration, and the state summary and
        /// custom properties are merged into the metadata.
        /// </summary>
        private void RecordAutofixTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            string status,
            long? elapsedMilliseconds = null,
            Exception exception = null,
            Dictionary<string, object> stateSummary = null,
            Dictionary<string, object> customProperties = null)
        {
            // The argument order differs from the parameter order: elapsedMilliseconds becomes the
            // duration and status the outcome. The merged metadata is null when both dictionaries
            // are null or empty, and forceFlush keeps its default of false.
            RecordAutofixTraceEvent(
                sessionId,
                eventName,
                phaseName,
                elapsedMilliseconds,
                status,
                exception,
                MergeCleanupTraceMetadata(stateSummary, customProperties));
        }

        /// <summary>
        /// UI trace event with a text detail, stored in the metadata under "details".
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            string details,
            Dictionary<string, object> metadata,
            Exception exception = null)
        {
            // A null details value becomes an empty string, so the "details" key is always
            // present. It also overrides any "details" key already in metadata.
            RecordAutofixUiTraceEvent(
                sessionId,
                eventName,
                phaseName,
                durationMs: null,
                outcome: null,
                exception: exception,
                metadata: MergeCleanupTraceMetadata(metadata, new Dictionary<string, object> { ["details"] = details ?? string.Empty }));
        }

        /// <summary>
        /// UI trace event whose details dictionary is the metadata; force sets the flush.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            bool force,
            Dictionary<string, object> details = null,
            string outcome = null)
        {
            // details is passed unchanged as the metadata and force as forceFlush, and the
            // duration and exception are left null.
            RecordAutofixUiTraceEvent(sessionId, eventName, phaseName, null, outcome, null, details, force);
        }

        /// <summary>
        /// Status form of the UI trace event: the status is the outcome, the elapsed time the
        /// duration, and the state summary and custom properties are merged into the metadata.
        /// A resource snapshot adds the managed heap size and the process working set.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            string status,
            long? elapsedMilliseconds = null,
            Exception exception = null,
            Dictionary<string, object> stateSummary = null,
            Dictionary<string, object> customProperties = null,
            bool includeResourceSnapshot = false)
        {
            // customProperties are applied after stateSummary, so on a key present in both,
            // ignoring case, the custom value is kept.
            var metadata = MergeCleanupTraceMetadata(stateSummary, customProperties);
            if (includeResourceSnapshot)
            {
                // GC.GetTotalMemory(false) reads the managed heap size without forcing a
                // collection, and Environment.WorkingSet is the process's physical memory in
                // bytes. Both are sampled at the moment of this call.
                metadata = MergeCleanupTraceMetadata(metadata, new Dictionary<string, object>
                {
                    ["managed_memory_bytes"] = GC.GetTotalMemory(false),
                    ["working_set_bytes"] = Environment.WorkingSet
                });
            }

            // No flush argument is passed, so the core overload's default of forceFlush true
            // applies.
            RecordAutofixUiTraceEvent(sessionId, eventName, phaseName, elapsedMilliseconds, status, exception, metadata);
        }

        /// <summary>
        /// UI trace event with the total operation time as duration and a data dictionary as
        /// metadata.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            long? totalOperationMs,
            string outcome,
            Dictionary<string, object> data,
            bool forceFlush,
            Exception error = null)
        {
            // Only reorders the arguments: data becomes the metadata and error the exception.
            RecordAutofixUiTraceEvent(sessionId, eventName, phaseName, totalOperationMs, outcome, error, data, forceFlush);
        }

        /// <summary>
        /// UI trace event named by its phase, recorded in the active session. A bridge, when
        /// given, is kept in the metadata.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string eventName,
            string phase,
            Dictionary<string, object> metadata,
            object bridge = null,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null)
        {
            // A null session id makes the core overload use the active session, or else the
            // document. The bridge is stored as its ToString() text, not as the object.
            RecordAutofixUiTraceEvent(
                null,
                eventName,
                phase,
                durationMs,
                outcome,
                exception,
                bridge == null ? metadata : MergeCleanupTraceMetadata(metadata, new Dictionary<string, object> { ["bridge"] = bridge.ToString() }));
        }

        /// <summary>
        /// UI trace event for an action on a trigger surface, recorded in the active session. A
        /// fault id, when given, is kept in the metadata.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string action,
            string triggerSurface,
            Dictionary<string, object> extraData,
            string faultId = null,
            long? durationMs = null,
            string result = null,
            Exception exception = null)
        {
            // A blank faultId leaves extraData as passed, which may be null. Otherwise fault_id is
            // added on top and overrides any key of that name.
            RecordAutofixUiTraceEvent(
                null,
                action,
                triggerSurface,
                durationMs,
                result,
                exception,
                string.IsNullOrWhiteSpace(faultId) ? extraData : MergeCleanupTraceMetadata(extraData, new Dictionary<string, object> { ["fault_id"] = faultId }));
        }

        /// <summary>
        /// UI trace event for a component, recorded in the active session. An issue id, when
        /// given, is kept in the metadata; force sets the flush.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string eventName,
            string component,
            Dictionary<string, object> data,
            string issueId = null,
            long? durationMs = null,
            string outcome = null,
            Exception fault = null,
            bool force = false)
        {
            // issue_id from issueId replaces any issue_id already in data. force defaults to false
            // here, so unlike most UI overloads these events are not flushed unless asked.
            RecordAutofixUiTraceEvent(
                null,
                eventName,
                component,
                durationMs,
                outcome,
                fault,
                string.IsNullOrWhiteSpace(issueId) ? data : MergeCleanupTraceMetadata(data, new Dictionary<string, object> { ["issue_id"] = issueId }),
                force);
        }

        /// <summary>
        /// UI trace event named by stage and phase; echoToTemp flushes the trace file at once.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string traceSessionId,
            string stage,
            string phase,
            bool echoToTemp,
            long? durationMs = null,
            string result = null,
            Exception ex = null,
            Dictionary<string, object> metadata = null)
        {
            // echoToTemp is passed straight through as forceFlush; nothing else is done with it.
            RecordAutofixUiTraceEvent(traceSessionId, stage, phase, durationMs, result, ex, metadata, echoToTemp);
        }

        /// <summary>
        /// UI trace event named by stage and category with a diagnostic dictionary as metadata.
        /// Screenshots are not taken; captureScreenshot flushes the trace file at once instead.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string traceSessionId,
            string stage,
            string category,
            bool captureScreenshot,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> diagnostic = null)
        {
            // captureScreenshot is used only as forceFlush, and no duration is recorded.
            RecordAutofixUiTraceEvent(traceSessionId, stage, category, null, outcome, exception, diagnostic, captureScreenshot);
        }

        /// <summary>
        /// UI trace event with a command result as outcome. includeStackTrace adds the stack
        /// trace (of the exception, or else of the caller) to the metadata.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            bool includeStackTrace,
            Dictionary<string, object> metadata = null,
            string commandResult = null,
            Exception exception = null)
        {
            // An exception's own stack trace is preferred. StackTrace is null for an exception
            // that was never thrown, and then the caller's trace is taken instead.
            if (includeStackTrace)
            {
                // StackTrace(1, false) skips this method's own frame and leaves out file and line
                // details, so the captured trace starts at the caller.
                metadata = MergeCleanupTraceMetadata(metadata, new Dictionary<string, object>
                {
                    ["stack_trace"] = exception?.StackTrace ?? new StackTrace(1, false).ToString()
                });
            }

            // commandResult becomes the outcome, and the core overload's default of forceFlush
            // true applies.
            RecordAutofixUiTraceEvent(sessionId, eventName, phaseName, null, commandResult, exception, metadata);
        }

        /// <summary>
        /// UI trace event on a lane; a suppressed event is recorded with outcome "suppressed".
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string sessionId,
            string eventName,
            bool isSuppressed,
            string lane = null,
            Dictionary<string, object> detail = null)
        {
            // lane is used as the phase name. A non-suppressed event gets a null outcome, not a
            // "recorded" marker.
            RecordAutofixUiTraceEvent(sessionId, eventName, lane, null, isSuppressed ? "suppressed" : null, null, detail);
        }

        /// <summary>
        /// UI trace event with a status message as outcome and detail properties as metadata;
        /// force sets the flush.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            bool force,
            string statusMessage,
            long? durationMilliseconds = null,
            Exception exception = null,
            Dictionary<string, object> detailProperties = null)
        {
            // statusMessage becomes the outcome and detailProperties the metadata; force is passed
            // as forceFlush.
            RecordAutofixUiTraceEvent(sessionId, eventName, phaseName, durationMilliseconds, statusMessage, exception, detailProperties, force);
        }

        /// <summary>
        /// UI trace event in an event scope with extra properties as metadata. Without
        /// allowColdPath nothing is recorded when neither the given nor an active session exists.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string traceSessionId,
            string eventName,
            string eventScope,
            bool allowColdPath,
            Dictionary<string, object> extraProperties = null,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null)
        {
            // The cold path is the core overload's document fallback. Example: traceSessionId
            // null, no active session and allowColdPath false returns here, so no document event
            // is written.
            if (!allowColdPath
                && string.IsNullOrWhiteSpace(traceSessionId)
                && string.IsNullOrWhiteSpace(_activeAutofixTraceSessionId))
            {
                return;
            }

            RecordAutofixUiTraceEvent(traceSessionId, eventName, eventScope, durationMs, outcome, exception, extraProperties);
        }

        /// <summary>
        /// Returns null when both inputs are null or empty; otherwise it returns a new
        /// case-insensitive dictionary and leaves both inputs unchanged. Extras are copied second,
        /// so they win on equal keys. Example: base {"Issue_ID": "A"} and extras {"issue_id": "B"}
        /// give one entry whose value is "B".
        /// </summary>
        private static Dictionary<string, object> MergeCleanupTraceMetadata(
            Dictionary<string, object> baseMetadata,
            Dictionary<string, object> extras)
        {
            if ((baseMetadata == null || baseMetadata.Count == 0)
                && (extras == null || extras.Count == 0))
            {
                return null;
            }

            var metadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (baseMetadata != null)
            {
                foreach (var item in baseMetadata)
                {
                    metadata[item.Key] = item.Value;
                }
            }

            if (extras != null)
            {
                foreach (var item in extras)
                {
                    metadata[item.Key] = item.Value;
                }
            }

            return metadata;
        }

        /// <summary>
        /// Builds an EraseTraceObserver delegate that stamps flag and issue identity on every event
        /// it reports. The session id is captured now, so a later change of the active session does
        /// not redirect this observer's events.
        /// </summary>
        private EraseTraceObserver CreateCleanupTraceObserver(
            string traceSessionId,
            string flagId,
            string issueId = null,
            string lineId = null,
            string issueType = null,
            string source = null)
        {
            // The identity fields go in first and the event's own metadata second, so an event can
            // override a field such as issue_id. Null identity values are stored as empty strings.
            return (eventName, durationMs, outcome, exception, metadata) =>
            {
                var mergedMetadata = MergeCleanupTraceMetadata(
                    new Dictionary<string, object>
                    {
                        ["flag_id"] = flagId ?? string.Empty,
                        ["issue_id"] = issueId ?? string.Empty,
                        ["line_id"] = lineId ?? string.Empty,
                        ["issue_type"] = issueType ?? string.Empty,
                        ["cleanup_trace_source"] = source ?? string.Empty
                    },
                    metadata);

                // With a session, the event is recorded under phase "flag_cleanup" and flushed at
                // once.
                if (!string.IsNullOrWhiteSpace(traceSessionId))
                {
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        eventName,
                        "flag_cleanup",
                        durationMs,
                        outcome,
                        exception,
                        mergedMetadata,
                        forceFlush: true);
                    return;
                }

                if (mergedMetadata == null)
                {
                    mergedMetadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }

                // Without a session, the same trace_mode and session_scope defaults as the core UI
                // overload apply. However, the event goes through RecordScopedDocumentEvent, keyed
                // by GetCurrentDocumentTraceKey and the process type as text.
                if (!mergedMetadata.ContainsKey("trace_mode"))
                {
                    mergedMetadata["trace_mode"] = "document";
                }

                if (!mergedMetadata.ContainsKey("session_scope"))
                {
                    mergedMetadata["session_scope"] = "review";
                }

                AutofixTraceService.RecordScopedDocumentEvent(
                    GetCurrentDocumentTraceKey(),
                    _currentProcessType.ToString(),
                    eventName,
                    "flag_cleanup",
                    durationMs,
                    outcome,
                    exception,
                    mergedMetadata,
                    forceFlush: true);
            };
        }

        /// <summary>
        /// Completes the session in the service first, then clears the active id only if it names
        /// this session, ignoring case. Completing an older session therefore leaves a newer active
        /// session in place.
        /// </summary>
        private void CompleteAutofixTraceSession(string sessionId, string outcome, Dictionary<string, object> metadata = null)
        {
            AutofixTraceService.CompleteFix(sessionId, outcome, metadata);
            if (string.Equals(_activeAutofixTraceSessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                _activeAutofixTraceSessionId = null;
            }
        }

        /// <summary>
        /// Same rule as CompleteAutofixTraceSession, for a session that ended with an exception.
        /// </summary>
        private void FaultAutofixTraceSession(string sessionId, Exception exception, string outcome, Dictionary<string, object> metadata = null)
        {
            AutofixTraceService.FaultFix(sessionId, exception, outcome, metadata);
            if (string.Equals(_activeAutofixTraceSessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                _activeAutofixTraceSessionId = null;
            }
        }

        /// <summary>
        /// Runs operation as a work item through CadCommandGate on sessionOverride, or else on the
        /// gate's active session, and returns its value. It throws InvalidOperationException when
        /// there is no session or the gate reports any outcome other than Completed. The traced
        /// events are "dispatch_posted" before queueing and "dispatch_fault" on a bad outcome.
        /// </summary>
        private async Task<T> RunOnApplicationThreadAsync<T>(
            Func<T> operation,
            string operationName,
            EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            CadDocumentSession sessionOverride = null)
        {
            // The session check comes before any trace, so a missing session produces only the
            // exception and no queued event.
            var session = sessionOverride ?? CadCommandGate.GetActiveSession();
            if (session == null)
            {
                throw new InvalidOperationException("Review CAD cleanup has no active document session.");
            }

            var dispatchStopwatch = Stopwatch.StartNew();
            // managed_thread_id is the thread calling this method, not the thread that later runs
            // operation through the gate.
            var cleanupMetadata = MergeCleanupTraceMetadata(
                traceMetadata,
                new Dictionary<string, object>
                {
                    ["operation_name"] = operationName ?? string.Empty,
                    ["execution_path"] = "cad_command_gate",
                    ["cad_session_id"] = session.Id,
                    ["managed_thread_id"] = Environment.CurrentManagedThreadId
                });
            // Duration 0 and outcome "queued" mark the moment just before the work is handed to
            // the gate.
            traceObserver?.Invoke(
                "flag_cleanup_app_thread_dispatch_posted",
                0,
                "queued",
                null,
                cleanupMetadata);

            // result is written by the work item's closure. It stays default(T) if the work never
            // runs, which is why it is returned only after a Completed outcome.
            T result = default(T);
            // Interlocked.Increment gives each request a distinct sequence number even when calls
            // overlap. The seventh request named CleanupFlag, for example, gets "review-cad:" +
            // session id + ":CleanupFlag:7", and a null name reads "operation".
            var workId = "review-cad:" + session.Id + ":" + (operationName ?? "operation") + ":"
                + Interlocked.Increment(ref _reviewCadWorkSequence);
            // ConfigureAwait(false) lets the code after the gate resumes on a pool thread, so
            // nothing below may rely on the caller's context.
            var outcome = await CadCommandGate.Observe(
                CadCommandGate.EnqueueAsync(
                    session,
                    workId,
                    _ =>
                    {
                        // The work item's own return value is always true; success is judged only
                        // by the outcome the gate reports.
                        result = operation();
                        return true;
                    },
                    policy: CadWorkPolicy.RequireQuiescence,
                    fallback: CadWorkOutcome.Failed),
                operationName).ConfigureAwait(false);

            // Every outcome other than Completed, not only Failed, raises the exception. The
            // outcome name appears in both the message and the gate_outcome field.
            if (outcome != CadWorkOutcome.Completed)
            {
                var gateFault = new InvalidOperationException(
                    "Review CAD cleanup was not executed: " + outcome + ".");
                traceObserver?.Invoke(
                    "flag_cleanup_app_thread_dispatch_fault",
                    dispatchStopwatch.ElapsedMilliseconds,
                    outcome.ToString(),
                    gateFault,
                    MergeCleanupTraceMetadata(
                        cleanupMetadata,
                        new Dictionary<string, object>
                        {
                            ["gate_outcome"] = outcome.ToString()
                        }));
                throw gateFault;
            }

            return result;
        }

        /// <summary>
        /// The gated work item only calls operation and keeps the task it returns. That task is
        /// awaited after the gate reports completion, so the part of the operation after its first
        /// incomplete await runs outside the gated work item. No trace observer is passed.
        /// </summary>
        private async Task<T> RunAsyncOperationOnApplicationThreadAsync<T>(
            Func<Task<T>> operation,
            string operationName,
            CadDocumentSession sessionOverride = null)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            Task<T> innerTask = await RunOnApplicationThreadAsync(
                () => operation(),
                operationName,
                sessionOverride: sessionOverride).ConfigureAwait(false);

            // A null task means operation returned nothing to await. It is reported with the
            // operation name instead of failing later with a NullReferenceException.
            if (innerTask == null)
            {
                throw new InvalidOperationException(operationName + " returned no operation task.");
            }

            return await innerTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Acquires _flagCleanupSemaphore before dispatching through RunOnApplicationThreadAsync,
        /// so callers coming through here are throttled by that semaphore before they reach the
        /// gate. Three events are traced: the wait time, the time until the application-thread call
        /// returns, and the release.
        /// </summary>
        private async Task<T> RunSerializedFlagCleanupAsync<T>(
            Func<T> operation,
            string operationName,
            EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            CadDocumentSession sessionOverride = null)
        {
            var semaphoreWaitStopwatch = Stopwatch.StartNew();
            // The wait is awaited without ConfigureAwait(false), so if the caller had a
            // synchronization context the code after it resumes on that context.
            await _flagCleanupSemaphore.WaitAsync();
            semaphoreWaitStopwatch.Stop();
            traceObserver?.Invoke(
                "flag_cleanup_serialized_wait_complete",
                semaphoreWaitStopwatch.ElapsedMilliseconds,
                "acquired",
                null,
                MergeCleanupTraceMetadata(
                    traceMetadata,
                    new Dictionary<string, object>
                    {
                        ["operation_name"] = operationName ?? string.Empty
                    }));

            // The try starts only after the semaphore is acquired, so the finally releases exactly
            // one successful wait. A failure in RunOnApplicationThreadAsync still releases the
            // semaphore and still emits the release event.
            try
            {
                var appThreadReturnStopwatch = Stopwatch.StartNew();
                var result = await RunOnApplicationThreadAsync(
                    operation,
                    operationName,
                    traceObserver,
                    traceMetadata,
                    sessionOverride).ConfigureAwait(false);
                appThreadReturnStopwatch.Stop();
                // The measured time covers the whole application-thread call: trace setup, waiting
                // in the gate's queue and running the operation.
                traceObserver?.Invoke(
                    "flag_cleanup_serialized_app_thread_return_complete",
                    appThreadReturnStopwatch.ElapsedMilliseconds,
                    "completed",
                    null,
                    MergeCleanupTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["operation_name"] = operationName ?? string.Empty
                        }));
                return result;
            }
            finally
            {
                // Release comes before the release trace, so the semaphore is freed even if the
                // trace callback then throws.
                _flagCleanupSemaphore.Release();
                traceObserver?.Invoke(
                    "flag_cleanup_serialized_release_complete",
                    0,
                    "released",
                    null,
                    MergeCleanupTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["operation_name"] = operationName ?? string.Empty
                        }));
            }
        }

        /// <summary>
        /// Cleanup flag when issue is removed
        /// </summary>
        /// <param name="flagId">Flag ID to clean up</param>
        private async Task<bool> CleanupFlag(string flagId, string traceSessionId = null, GradingElementPreparationStatus cleanupIssue = null, bool allowFocusCleanupBeforeErase = false)
        {
            // The session falls back to the one active at call time. cleanupIssue may be null, and
            // then the identity fields are empty strings.
            var bridgeTraceObserver = CreateCleanupTraceObserver(
                traceSessionId ?? _activeAutofixTraceSessionId,
                flagId,
                cleanupIssue?.IssueId,
                cleanupIssue?.LineId,
                cleanupIssue?.LotLineIssueType,
                source: "CleanupFlag.Bridge");
            var cleanupTraceMetadata = new Dictionary<string, object>
            {
                ["flag_id"] = flagId ?? string.Empty,
                ["issue_id"] = cleanupIssue?.IssueId ?? string.Empty,
                ["line_id"] = cleanupIssue?.LineId ?? string.Empty,
                ["issue_type"] = cleanupIssue?.LotLineIssueType ?? string.Empty,
                ["allow_focus_cleanup_before_erase"] = allowFocusCleanupBeforeErase
            };
            bridgeTraceObserver?.Invoke(
                "flag_cleanup_bridge_wait_start",
                0,
                "started",
                null,
                cleanupTraceMetadata);

            // Started before the try, so the times traced below include the semaphore wait as well
            // as the application-thread run.
            var cleanupBridgeStopwatch = Stopwatch.StartNew();
            try
            {
                var result = await RunSerializedFlagCleanupAsync(
                    () => CleanupFlagCore(flagId, traceSessionId, cleanupIssue, allowFocusCleanupBeforeErase),
                    operationName: nameof(CleanupFlag),
                    traceObserver: bridgeTraceObserver,
                    traceMetadata: cleanupTraceMetadata).ConfigureAwait(false);
                cleanupBridgeStopwatch.Stop();
                // Outcome "removed" is traced when CleanupFlagCore returned true, otherwise
                // "not_removed".
                bridgeTraceObserver?.Invoke(
                    "flag_cleanup_bridge_return_complete",
                    cleanupBridgeStopwatch.ElapsedMilliseconds,
                    result ? "removed" : "not_removed",
                    null,
                    cleanupTraceMetadata);
                return result;
            }
            catch (Exception ex)
            {
                // Failures surfacing from the serialized path, such as a missing session or a gate
                // outcome other than Completed, are traced as "flag_cleanup_bridge_fault". A bare
                // throw then rethrows them with their original stack trace.
                cleanupBridgeStopwatch.Stop();
                bridgeTraceObserver?.Invoke(
                    "flag_cleanup_bridge_fault",
                    cleanupBridgeStopwatch.ElapsedMilliseconds,
                    "faulted",
                    ex,
                    cleanupTraceMetadata);
                throw;
            }
        }

        /// <summary>
        /// Runs the same cleanup synchronously on the calling thread, bypassing both the semaphore
        /// and the command gate.
        /// </summary>
        private bool CleanupFlagInline(
            string flagId,
            string traceSessionId = null,
            GradingElementPreparationStatus cleanupIssue = null,
            bool allowFocusCleanupBeforeErase = false)
        {
            return CleanupFlagCore(
                flagId,
                traceSessionId,
                cleanupIssue: cleanupIssue,
                allowFocusCleanupBeforeErase: allowFocusCleanupBeforeErase);
        }

        /// <summary>
        /// Removes the CAD flag with id flagId and returns whether it was erased. First it resolves
        /// the owning issue, by flag id in the issue state, then by scanning known issues. When an
        /// issue is found it removes the issue's managed flag through _flagManager; otherwise, or
        /// if that fails, it erases the flag directly. Any exception inside the try is logged and
        /// turns into false.
        /// </summary>
        private bool CleanupFlagCore(
            string flagId,
            string traceSessionId = null,
            GradingElementPreparationStatus cleanupIssue = null,
            bool allowFocusCleanupBeforeErase = false)
        {
            // An empty flag id returns false with only a log entry, and no trace event is written.
            if (string.IsNullOrEmpty(flagId))
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag", "Skipping cleanup - flag ID is null or empty");
                return false;
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag", "Starting flag cleanup using FlagManager", new Dictionary<string, object>
            {
                ["FlagId"] = flagId
            });

            try
            {
                string issueId = null;
                GradingElementPreparationStatus matchedIssue = null;
                (int Total, int Valid) flagStatsBeforeCleanup = _flagManager.GetStats();
                // This first observer carries the caller's cleanupIssue identity. It is replaced
                // below once an owning issue is matched.
                var cleanupTraceObserver = CreateCleanupTraceObserver(
                    traceSessionId ?? _activeAutofixTraceSessionId,
                    flagId,
                    cleanupIssue?.IssueId,
                    cleanupIssue?.LineId,
                    cleanupIssue?.LotLineIssueType,
                    "CleanupFlag");

                var stateLookupStopwatch = Stopwatch.StartNew();
                // The direct lookup by flag id; when it succeeds, the state issue's IssueNumber is
                // used as the issue id from here on.
                var stateIssue = _issueStateManager.GetIssueByFlagId(flagId);
                if (stateIssue != null)
                {
                    issueId = stateIssue.IssueNumber;
                    matchedIssue = stateIssue.ToGradingElementPreparationStatus();
                }

                stateLookupStopwatch.Stop();
                cleanupTraceObserver?.Invoke(
                    "flag_cleanup_issue_state_lookup_complete",
                    stateLookupStopwatch.ElapsedMilliseconds,
                    stateIssue != null ? "found" : "not_found",
                    null,
                    new Dictionary<string, object>
                    {
                        ["matched_issue_id"] = issueId ?? string.Empty
                    });

                // The slower scan runs only when the direct lookup found no issue.
                if (issueId == null)
                {
                    var knownIssueScanStopwatch = Stopwatch.StartNew();
                    // Resolved issues are converted to status objects with an empty issue type and
                    // Resolved true. Entries with a blank IssueId are dropped, and ToList fixes
                    // the set so its count can be traced.
                    var knownIssues = _issueStateManager.GetActiveIssues()
                        .Concat(_issueStateManager.GetResolvedIssues().Select(r => new GradingElementPreparationStatus
                        {
                            LineId = r.LineId,
                            FlagId = r.FlagId,
                            LotLineIssueType = string.Empty,
                            IssueId = r.IssueId,
                            Resolved = true,
                            Description = r.Description
                        }))
                        .Where(issue => !string.IsNullOrWhiteSpace(issue.IssueId))
                        .ToList();

                    // The first issue whose managed flag has a FlagId or TextId equal to flagId,
                    // ignoring case, wins. Because of the Concat order, active issues are checked
                    // before resolved ones, so a flag listed under both resolves to the active
                    // issue.
                    foreach (var issue in knownIssues)
                    {
                        var managedFlag = _flagManager.GetFlag(issue.IssueId);
                        if (managedFlag == null)
                        {
                            continue;
                        }

                        if (string.Equals(managedFlag.FlagId, flagId, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(managedFlag.TextId, flagId, StringComparison.OrdinalIgnoreCase))
                        {
                            issueId = issue.IssueId;
                            matchedIssue = issue;
                            break;
                        }
                    }

                    knownIssueScanStopwatch.Stop();
                    cleanupTraceObserver?.Invoke(
                        "flag_cleanup_known_issue_scan_complete",
                        knownIssueScanStopwatch.ElapsedMilliseconds,
                        issueId != null ? "found" : "not_found",
                        null,
                        new Dictionary<string, object>
                        {
                            ["known_issue_count"] = knownIssues.Count,
                            ["matched_issue_id"] = issueId ?? string.Empty
                        });
                }

                if (issueId != null)
                {
                    // The observer is rebuilt with the matched issue id and the matched issue's
                    // line and type, so later events name the owner that was found rather than the
                    // caller's guess.
                    cleanupTraceObserver = CreateCleanupTraceObserver(
                        traceSessionId ?? _activeAutofixTraceSessionId,
                        flagId,
                        issueId,
                        matchedIssue?.LineId,
                        matchedIssue?.LotLineIssueType,
                        "CleanupFlag.Managed");
                    var enableFocusCleanupBeforeErase = allowFocusCleanupBeforeErase;
                    cleanupTraceObserver?.Invoke(
                        "flag_cleanup_before_erase_policy",
                        null,
                        enableFocusCleanupBeforeErase ? "enabled" : "suppressed",
                        null,
                        new Dictionary<string, object>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["flag_id"] = flagId ?? string.Empty,
                            ["allow_focus_cleanup_before_erase"] = allowFocusCleanupBeforeErase
                        });

                    // The managed flag is fetched again by issue id. This also covers issues found
                    // by the direct lookup, which the scan never checked.
                    var managedFlag = _flagManager.GetFlag(issueId);
                    if (managedFlag == null)
                    {
                        cleanupTraceObserver?.Invoke(
                            "flag_cleanup_managed_container_missing",
                            null,
                            "direct_fallback",
                            null,
                            new Dictionary<string, object>
                            {
                                ["issue_id"] = issueId ?? string.Empty,
                                ["flag_id"] = flagId ?? string.Empty,
                                ["flag_manager_total_flags"] = flagStatsBeforeCleanup.Total,
                                ["flag_manager_valid_flags"] = flagStatsBeforeCleanup.Valid
                            });

                        // When the issue has no managed flag, the direct erase decides the result.
                        // Its line and type prefer the matched issue and fall back to
                        // cleanupIssue.
                        return EraseFlagDirectlyInline(
                            flagId,
                            CreateCleanupTraceObserver(
                                traceSessionId ?? _activeAutofixTraceSessionId,
                                flagId,
                                issueId: issueId,
                                lineId: matchedIssue?.LineId ?? cleanupIssue?.LineId,
                                issueType: matchedIssue?.LotLineIssueType ?? cleanupIssue?.LotLineIssueType,
                                source: "CleanupFlag.ManagedMissing.Direct"),
                            new Dictionary<string, object>
                            {
                                ["lookup_result"] = "managed_container_missing",
                                ["issue_id"] = issueId ?? string.Empty,
                                ["flag_manager_total_flags"] = flagStatsBeforeCleanup.Total,
                                ["flag_manager_valid_flags"] = flagStatsBeforeCleanup.Valid
                            },
                            allowFocusCleanupBeforeErase);
                    }

                    // The before-erase callback is created only when allowFocusCleanupBeforeErase
                    // is set; otherwise null is passed and no such step runs.
                    var beforeFlagRemoving = enableFocusCleanupBeforeErase
                        ? CreateBeforeFlagEraseCallback(
                            matchedIssue,
                            flagId,
                            "CleanupFlag.BeforeManagedErase")
                        : null;
                    // The issue id, the optional callback, the current observer and the flag
                    // counts taken before cleanup go to the managed removal.
                    var flagCleanSuccess = _flagManager.RemoveFlagInline(
                        issueId,
                        beforeFlagRemoving,
                        cleanupTraceObserver,
                        new Dictionary<string, object>
                        {
                            ["flag_manager_total_flags"] = flagStatsBeforeCleanup.Total,
                            ["flag_manager_valid_flags"] = flagStatsBeforeCleanup.Valid
                        });
                    cleanupTraceObserver?.Invoke(
                        "flag_cleanup_managed_remove_returned",
                        0,
                        flagCleanSuccess ? "completed" : "failed",
                        null,
                        new Dictionary<string, object>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["success"] = flagCleanSuccess
                        });
                    // A failed managed removal falls back to a direct erase, tagged
                    // "managed_remove_failed", and that erase's result is returned instead.
                    if (!flagCleanSuccess)
                    {
                        cleanupTraceObserver?.Invoke(
                            "flag_cleanup_managed_remove_failed",
                            null,
                            "direct_fallback",
                            null,
                            new Dictionary<string, object>
                            {
                                ["issue_id"] = issueId ?? string.Empty,
                                ["flag_id"] = flagId ?? string.Empty
                            });

                        return EraseFlagDirectlyInline(
                            flagId,
                            CreateCleanupTraceObserver(
                                traceSessionId ?? _activeAutofixTraceSessionId,
                                flagId,
                                issueId: issueId,
                                lineId: matchedIssue?.LineId ?? cleanupIssue?.LineId,
                                issueType: matchedIssue?.LotLineIssueType ?? cleanupIssue?.LotLineIssueType,
                                source: "CleanupFlag.ManagedFailure.Direct"),
                            new Dictionary<string, object>
                            {
                                ["lookup_result"] = "managed_remove_failed",
                                ["issue_id"] = issueId ?? string.Empty,
                                ["flag_manager_total_flags"] = flagStatsBeforeCleanup.Total,
                                ["flag_manager_valid_flags"] = flagStatsBeforeCleanup.Valid
                            },
                            allowFocusCleanupBeforeErase);
                    }

                    // flagCleanSuccess is always true at this point, since the false case returned
                    // above; the log call itself is timed and traced.
                    var successLogStopwatch = Stopwatch.StartNew();
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag", "Flag cleanup completed using FlagManager - atomic deletion in single undo operation",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagId,
                            ["IssueId"] = issueId,
                            ["Success"] = flagCleanSuccess,
                            ["FlagManagerStats"] = $"Total: {flagStatsBeforeCleanup.Total}, Valid: {flagStatsBeforeCleanup.Valid}"
                        });
                    successLogStopwatch.Stop();
                    cleanupTraceObserver?.Invoke(
                        "flag_cleanup_managed_success_log_complete",
                        successLogStopwatch.ElapsedMilliseconds,
                        "completed",
                        null,
                        new Dictionary<string, object>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["success"] = flagCleanSuccess
                        });

                    return flagCleanSuccess;
                }

                // No owning issue was found in either lookup, so the direct erase uses only the
                // caller-supplied cleanupIssue identity.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag", "Flag not found in FlagManager - attempting direct AutoCAD cleanup",
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = flagId,
                        ["Reason"] = "Flag not registered in FlagManager"
                    });

                var directCleanupSuccess = EraseFlagDirectlyInline(
                    flagId,
                    CreateCleanupTraceObserver(
                        traceSessionId ?? _activeAutofixTraceSessionId,
                        flagId,
                        cleanupIssue?.IssueId,
                        cleanupIssue?.LineId,
                        cleanupIssue?.LotLineIssueType,
                        "CleanupFlag.Direct"),
                    new Dictionary<string, object>
                    {
                        ["lookup_result"] = "flag_manager_not_found"
                    },
                    allowFocusCleanupBeforeErase);
                if (directCleanupSuccess)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag", "Direct flag cleanup successful",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagId,
                            ["Method"] = "Direct AutoCAD Erase"
                        });
                    return true;
                }

                // Reached only when the direct erase also returned false; the flag stays in the
                // drawing and false is returned.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag", "All cleanup methods failed",
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = flagId,
                        ["FlagManagerLookup"] = false,
                        ["DirectCleanup"] = directCleanupSuccess
                    });

                return false;
            }
            catch (Exception ex)
            {
                // Exceptions from the lookups, the managed removal or the direct erase end here.
                // They are logged with type and message and become false, so callers of this
                // method never see them.
                _logger.LogError("SimplifiedGradingReviewViewModel.CleanupFlag", "Error cleaning up flag", ex, new Dictionary<string, object>
                {
                    ["FlagId"] = flagId,
                    ["ExceptionType"] = ex.GetType().Name,
                    ["ExceptionMessage"] = ex.Message
                });
                return false;
            }
        }

        /// <summary>
        /// Builds a request for later cleanup of issue's flag. It returns null when the issue is
        /// null or has a blank FlagId. Document identity and the trace session are captured now,
        /// not when the request is drained.
        /// </summary>
        private DeferredFlagCleanupRequest CreateDeferredFlagCleanupRequest(
            GradingElementPreparationStatus issue,
            string reason,
            string source,
            string traceSessionId = null,
            bool viewerFocusCleanupFirst = false)
        {
            if (issue == null || string.IsNullOrWhiteSpace(issue.FlagId))
            {
                return null;
            }

            // With no active document, the drawing id, persistent file id and document name are
            // all stored as empty strings.
            var document = DocumentManager.ActiveDocument;
            var telemetryContext = document != null
                ? PluginTelemetryContextFactory.Create(document)
                : null;

            // TraceSessionId falls back to the session active at creation time, so events traced
            // for this request go to that session even if another becomes active later.
            return new DeferredFlagCleanupRequest
            {
                IssueId = issue.IssueId,
                LineId = issue.LineId,
                FlagId = issue.FlagId,
                IssueType = issue.LotLineIssueType,
                Reason = reason ?? string.Empty,
                Source = source ?? string.Empty,
                TraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId,
                DrawingId = telemetryContext != null
                    && telemetryContext.TryGetValue("drawing_id", out var drawingId)
                        ? drawingId?.ToString()
                        : string.Empty,
                PersistentFileId = document != null
                    ? PersistentFileIdService.GetPersistentFileId(document)
                        ?? PersistentFileIdService.GetOrCreatePersistentFileId(document)
                    : string.Empty,
                DocumentName = document?.Name ?? string.Empty,
                ViewerFocusCleanupFirst = viewerFocusCleanupFirst,
                QueuedAtUtc = DateTimeOffset.UtcNow
            };
        }

        /// <summary>
        /// Returns true only when the request was newly queued. A null request, a blank FlagId, a
        /// duplicate or a rejected enqueue return false.
        /// </summary>
        private bool QueueDeferredFlagCleanup(DeferredFlagCleanupRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.FlagId))
            {
                return false;
            }

            var queued = _deferredFlagCleanupCoordinator.Enqueue(
                request,
                out var startWorker,
                out var isDuplicate);
            // A duplicate gets a "deduped" trace event with skip_reason "already_queued" and
            // returns false whatever the queued flag says.
            if (isDuplicate)
            {
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_skipped",
                    "flag_cleanup",
                    outcome: "deduped",
                    metadata: BuildDeferredCleanupTraceMetadata(request, new Dictionary<string, object>
                    {
                        ["skip_reason"] = "already_queued"
                    }),
                    forceFlush: true);
                return false;
            }

            // A request that the coordinator neither queued nor reported as a duplicate is dropped
            // silently, with no trace event.
            if (!queued)
            {
                return false;
            }

            RecordAutofixTraceEvent(
                request.TraceSessionId,
                "flag_cleanup_queued",
                "flag_cleanup",
                outcome: "queued",
                metadata: BuildDeferredCleanupTraceMetadata(request),
                forceFlush: true);

            // A drain worker is started only when the coordinator reports one is needed.
            if (startWorker)
            {
                StartDeferredFlagCleanupWorkerOnDispatcher();
            }

            return true;
        }

        /// <summary>
        /// Starts a drain of the deferred cleanup queue, preferring the owning UI dispatcher, then
        /// the application's dispatcher. The resulting task goes to QueueBackgroundTask with a
        /// label naming the path taken.
        /// </summary>
        private void StartDeferredFlagCleanupWorkerOnDispatcher()
        {
            var dispatcher = _owningUiDispatcher ?? System.Windows.Application.Current?.Dispatcher;
            // With no usable dispatcher, or one that is shutting down, the drain is called
            // directly. It then runs on the current thread until its first incomplete await.
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                var fallbackTask = DrainDeferredFlagCleanupQueueAsync();
                QueueBackgroundTask(fallbackTask, "DeferredFlagCleanupDrain.NoDispatcher");
                return;
            }

            // InvokeAsync with an async lambda yields a task of a task. Unwrap gives a task that
            // completes when the drain finishes, not when it first yields, so QueueBackgroundTask
            // tracks the whole drain.
            var dispatcherTask = dispatcher.InvokeAsync(
                    async () => await DrainDeferredFlagCleanupQueueAsync(),
                    System.Windows.Threading.DispatcherPriority.Normal)
                .Task.Unwrap();
            QueueBackgroundTask(dispatcherTask, "DeferredFlagCleanupDrain.Dispatcher");
        }
    }
}
