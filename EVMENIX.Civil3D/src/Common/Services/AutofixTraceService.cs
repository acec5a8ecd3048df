/*
 * Collects trace events of automatic fixes as one-line JSON records and appends them to one file
 * per drawing and day. BeginFix registers a session in a shared dictionary and returns its id.
 * RecordEvent appends under that id until CompleteFix or FaultFix removes the session and forces a
 * write. The document-event methods use a throwaway, unregistered session to reach the same
 * per-drawing buffer. Every record goes through Append, which serializes it, adds it to the
 * drawing's buffer under that buffer's lock, and calls Flush when asked or when the buffer is
 * full. All state is static and shared by all drawings and threads.
 */
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// The trace of the review's fixes. Each autofix opens a session; its events (and events that
    /// belong to no session, recorded against the drawing) are buffered per drawing and written as
    /// JSON lines to <c>AutofixTrace/autofix-trace_&lt;drawing&gt;_&lt;date&gt;.jsonl</c> under the
    /// log folder. Buffers are written when an event asks for it, when a session ends, when the
    /// buffer is full, and on <see cref="FlushForDocument"/>. Tracing never throws.
    /// </summary>
    public static class AutofixTraceService
    {
        /// <summary>
        /// Once a drawing's buffer holds this many lines, Append writes it even without a forced
        /// flush.
        /// </summary>
        private const int MaxBufferedEvents = 50;

        private static readonly ConcurrentDictionary<string, TraceSession> _sessions =
            new ConcurrentDictionary<string, TraceSession>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by sanitized drawing key, ignoring case, so names that differ only in case share
        /// one buffer and one file. Entries are created on first use and kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DocumentBuffer> _buffers =
            new ConcurrentDictionary<string, DocumentBuffer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Incremented atomically per session, so two sessions opened in the same millisecond still
        /// get different ids.
        /// </summary>
        private static long _sessionSequence;

        private sealed class TraceSession
        {
            public string Id { get; set; }
            public string DocumentKey { get; set; }
            public string ProcessType { get; set; }
            public string OperationName { get; set; }
            public string IssueId { get; set; }
            public DateTime StartedUtc { get; set; }
            /// <summary>
            /// A field rather than a property, so Append can raise it with Interlocked.Increment
            /// from several threads.
            /// </summary>
            public int EventCount;
        }

        private sealed class DocumentBuffer
        {
            /// <summary>
            /// Guards Lines for both adding and writing, so no line is added while the buffer is
            /// being written and cleared.
            /// </summary>
            public readonly object Lock = new object();
            public readonly List<string> Lines = new List<string>();
        }

        /// <summary>
        /// Opens a trace session for a fix of <paramref name="issue"/> and records its start.
        /// Returns the session id, or null when there is no issue.
        /// </summary>
        public static string BeginFix(
            Document document,
            GradingElementPreparationStatus issue,
            string operationName,
            ProcessType processType,
            Dictionary<string, object> metadata)
        {
            // No session is opened, and the null id returned is ignored by RecordEvent,
            // CompleteFix and FaultFix.
            if (issue == null)
            {
                return null;
            }

            try
            {
                // An id is the UTC time as 17 digits down to milliseconds, then this number, for
                // example autofix-<17 digits>-7.
                var sequence = Interlocked.Increment(ref _sessionSequence);
                var session = new TraceSession
                {
                    Id = $"autofix-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{sequence}",
                    DocumentKey = GetDocumentKey(document),
                    ProcessType = processType.ToString(),
                    OperationName = operationName ?? string.Empty,
                    IssueId = issue.IssueId ?? string.Empty,
                    StartedUtc = DateTime.UtcNow
                };
                // Registered before the start event is appended; Append never throws, so the id is
                // returned even if writing that event fails.
                _sessions[session.Id] = session;

                // The fixed keys are applied after the caller's metadata and replace caller keys
                // of the same name, ignoring case.
                var startMetadata = Merge(metadata, new Dictionary<string, object>
                {
                    ["issue_id"] = issue.IssueId ?? string.Empty,
                    ["line_id"] = issue.LineId ?? string.Empty,
                    ["flag_id"] = issue.FlagId ?? string.Empty,
                    ["issue_type"] = issue.LotLineIssueType ?? string.Empty,
                    ["operation_name"] = operationName ?? string.Empty
                });
                // The start event counts as the session's first event and is only buffered, not
                // written at once.
                Append(session, "fix_start", "session", null, "started", null, startMetadata, false);
                return session.Id;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("AutofixTraceService.BeginFix", "Could not open trace session", ex);
                return null;
            }
        }

        /// <summary>
        /// Records the end of a session and writes its drawing's buffer.
        /// </summary>
        public static void CompleteFix(string sessionId, string outcome, Dictionary<string, object> metadata)
        {
            EndSession(sessionId, "fix_complete", outcome ?? "completed", null, metadata);
        }

        /// <summary>
        /// Records the fault that ended a session and writes its drawing's buffer.
        /// </summary>
        public static void FaultFix(string sessionId, Exception exception, string outcome, Dictionary<string, object> metadata)
        {
            // A null outcome becomes "faulted", and the exception's type and message go on the
            // closing event.
            EndSession(sessionId, "fix_fault", outcome ?? "faulted", exception, metadata);
        }

        /// <summary>
        /// Records an event of a session. Events of an unknown or ended session are dropped.
        /// </summary>
        public static void RecordEvent(
            string sessionId,
            string eventName,
            string phaseName,
            long? durationMs,
            string outcome,
            Exception exception,
            Dictionary<string, object> metadata,
            bool forceFlush)
        {
            // Ended sessions have been removed from the dictionary, so their late events land here
            // and are dropped.
            if (string.IsNullOrWhiteSpace(sessionId) || !_sessions.TryGetValue(sessionId, out var session))
            {
                return;
            }

            Append(session, eventName, phaseName, durationMs, outcome, exception, metadata, forceFlush);
        }

        /// <summary>
        /// Records an event that belongs to no session against the given drawing.
        /// </summary>
        public static void RecordDocumentEvent(
            Document document,
            ProcessType processType,
            string eventName,
            string phaseName,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> metadata = null,
            bool forceFlush = false)
        {
            // Converted to the key that sessions of this drawing use, so the event goes to the
            // same buffer and file.
            RecordScopedDocumentEvent(
                GetDocumentKey(document),
                processType.ToString(),
                eventName,
                phaseName,
                durationMs,
                outcome,
                exception,
                metadata,
                forceFlush);
        }

        /// <summary>
        /// Records an event that belongs to no session against a drawing named by its trace key.
        /// </summary>
        public static void RecordScopedDocumentEvent(
            string documentKey,
            string processType,
            string eventName,
            string phaseName,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> metadata = null,
            bool forceFlush = false)
        {
            // This session is never registered: its id is empty and its event count is discarded.
            // The raw key is sanitized, so null or blank becomes no-document.
            var scope = new TraceSession
            {
                Id = string.Empty,
                DocumentKey = SanitizeKey(documentKey),
                ProcessType = processType ?? string.Empty,
                OperationName = string.Empty,
                IssueId = string.Empty,
                StartedUtc = DateTime.UtcNow
            };
            Append(scope, eventName, phaseName, durationMs, outcome, exception, metadata, forceFlush);
        }

        /// <summary>
        /// Writes the buffered events of the drawing (of all drawings when it is null).
        /// </summary>
        public static void FlushForDocument(Document document)
        {
            if (document == null)
            {
                // Loops over a snapshot of the keys; buffers added during the loop wait for a
                // later flush.
                foreach (var key in _buffers.Keys.ToList())
                {
                    Flush(key);
                }

                return;
            }

            Flush(GetDocumentKey(document));
        }

        private static void EndSession(string sessionId, string eventName, string outcome, Exception exception, Dictionary<string, object> metadata)
        {
            // TryRemove lets only the first end call of a session record anything; a second
            // CompleteFix or FaultFix finds nothing.
            if (string.IsNullOrWhiteSpace(sessionId) || !_sessions.TryRemove(sessionId, out var session))
            {
                return;
            }

            // The count is read before the end event is appended, so it excludes that event. For
            // example, a start plus three events gives 4, and the end event then raises the
            // counter to 5.
            var endMetadata = Merge(metadata, new Dictionary<string, object>
            {
                ["session_duration_ms"] = (long)(DateTime.UtcNow - session.StartedUtc).TotalMilliseconds,
                ["session_event_count"] = session.EventCount
            });
            // Ending a session always forces its drawing's buffer to be written.
            Append(session, eventName, "session", null, outcome, exception, endMetadata, true);
        }

        private static void Append(
            TraceSession session,
            string eventName,
            string phaseName,
            long? durationMs,
            string outcome,
            Exception exception,
            Dictionary<string, object> metadata,
            bool forceFlush)
        {
            try
            {
                Interlocked.Increment(ref session.EventCount);
                // The timestamp uses the round-trip "O" format, keeping the UTC marker and full
                // precision. A null duration is written as JSON null.
                var entry = new Dictionary<string, object>
                {
                    ["timestamp_utc"] = DateTime.UtcNow.ToString("O"),
                    ["session_id"] = session.Id,
                    ["document"] = session.DocumentKey,
                    ["process_type"] = session.ProcessType,
                    ["operation_name"] = session.OperationName,
                    ["issue_id"] = session.IssueId,
                    ["event"] = eventName ?? string.Empty,
                    ["phase"] = phaseName ?? string.Empty,
                    ["duration_ms"] = durationMs,
                    ["outcome"] = outcome ?? string.Empty,
                    ["thread_id"] = Environment.CurrentManagedThreadId
                };
                if (exception != null)
                {
                    // Only the type name and the message are recorded; the stack trace is not.
                    entry["exception_type"] = exception.GetType().FullName;
                    entry["exception_message"] = exception.Message;
                }

                if (metadata != null && metadata.Count > 0)
                {
                    // Values are stored as their ToString text; null values stay null. An empty
                    // dictionary adds no metadata key.
                    entry["metadata"] = metadata.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString());
                }

                var line = JsonConvert.SerializeObject(entry, Formatting.None);
                // GetOrAdd may build an extra DocumentBuffer under contention, but only one is
                // ever stored for a key.
                var buffer = _buffers.GetOrAdd(session.DocumentKey, _ => new DocumentBuffer());
                bool flush;
                lock (buffer.Lock)
                {
                    buffer.Lines.Add(line);
                    // The decision is made under the lock but acted on after it is released. If
                    // another thread writes the buffer first, Flush finds it empty and returns.
                    flush = forceFlush || buffer.Lines.Count >= MaxBufferedEvents;
                }

                if (flush)
                {
                    Flush(session.DocumentKey);
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("AutofixTraceService.Append", "Could not record trace event", ex);
            }
        }

        private static void Flush(string documentKey)
        {
            if (string.IsNullOrWhiteSpace(documentKey) || !_buffers.TryGetValue(documentKey, out var buffer))
            {
                return;
            }

            try
            {
                // Writes while holding the buffer's lock, so appends to this drawing wait and
                // lines reach the file in buffer order.
                lock (buffer.Lock)
                {
                    if (buffer.Lines.Count == 0)
                    {
                        return;
                    }

                    var directory = Path.Combine(LoggerInitializer.GetBaseLogDirectory(), "AutofixTrace");
                    Directory.CreateDirectory(directory);
                    // The file date is the local date at write time, while each line's timestamp
                    // is UTC.
                    var path = Path.Combine(directory, $"autofix-trace_{documentKey}_{DateTime.Now:yyyyMMdd}.jsonl");
                    File.AppendAllLines(path, buffer.Lines);
                    // Cleared only after the append returns; if writing fails, the lines stay
                    // buffered for the next flush.
                    buffer.Lines.Clear();
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("AutofixTraceService.Flush", "Could not write trace file", ex);
            }
        }

        private static string GetDocumentKey(Document document)
        {
            string name;
            try
            {
                // A failure while reading Name is treated like a drawing with no name.
                name = document?.Name;
            }
            catch (Exception)
            {
                name = null;
            }

            // For example, a drawing named Lot 12.dwg gives the key "Lot 12"; a null document or
            // blank name gives no-document.
            return SanitizeKey(string.IsNullOrWhiteSpace(name) ? null : Path.GetFileNameWithoutExtension(name));
        }

        private static string SanitizeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return "no-document";
            }

            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                // Each character invalid in file names becomes an underscore, so the key can be
                // part of the trace file name.
                key = key.Replace(invalid, '_');
            }

            return string.IsNullOrWhiteSpace(key) ? "no-document" : key;
        }

        private static Dictionary<string, object> Merge(Dictionary<string, object> first, Dictionary<string, object> second)
        {
            // The copy uses case-insensitive keys, so a fixed key overwrites a caller key that
            // differs only in case instead of adding a duplicate.
            var merged = first != null
                ? new Dictionary<string, object>(first, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in second)
            {
                merged[pair.Key] = pair.Value;
            }

            return merged;
        }
    }
}
