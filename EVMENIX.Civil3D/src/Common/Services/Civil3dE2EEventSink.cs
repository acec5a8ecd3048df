/*
 * Writes diagnostic events as one-line JSON records appended to files, off the calling thread.
 * Record writes only when the events-path environment variable is set. RecordCrashBreadcrumb
 * always writes to a per-process file under local application data, rotated at 2 MiB, and copies
 * the line to the environment path when that names a different file. Details are first reduced to
 * bounded primitive values or size-limited JSON snapshots, then BuildLine merges them with process
 * and timing fields. EnqueueWrite caps the shared queue, ScheduleFlush keeps at most one
 * thread-pool worker draining it, and FlushPending drains it on the caller's thread; one lock
 * serializes every file write and every failure is swallowed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace EVMENIX.Civil3D.Common.Services
{
    internal static class Civil3dE2EEventSink
    {
        /// <summary>
        /// When this variable holds a non-blank path, Record writes there, and
        /// RecordCrashBreadcrumb writes a second copy there unless the path is the crash file
        /// itself.
        /// </summary>
        private const string EventsPathEnvironmentVariable = "EVMENIX_E2E_PLUGIN_EVENTS_PATH";
        /// <summary>
        /// Size at which a rotating file is archived: 2 × 1024 × 1024 = 2,097,152 bytes. Only
        /// crash-breadcrumb writes request rotation.
        /// </summary>
        private const long MaxCrashBreadcrumbBytes = 2L * 1024 * 1024;
        /// <summary>
        /// Limit on lines waiting in the queue across all target files; a line that arrives when
        /// the limit is reached is dropped, not blocked.
        /// </summary>
        private const int MaxPendingWrites = 512;
        /// <summary>
        /// Caps accepted top-level detail pairs, and also the properties kept from each JSON object
        /// in a snapshot.
        /// </summary>
        private const int MaxBreadcrumbDetails = 32;
        /// <summary>
        /// Caps the items kept from a string collection and from each JSON array.
        /// </summary>
        private const int MaxBreadcrumbCollectionItems = 64;
        /// <summary>
        /// The snapshot root is depth 0, so tokens nested up to depth 6 are kept and any token at
        /// depth 7 is dropped.
        /// </summary>
        private const int MaxBreadcrumbJsonDepth = 6;
        /// <summary>
        /// Budget of tokens visited across one whole snapshot, shared through a ref counter during
        /// recursion.
        /// </summary>
        private const int MaxBreadcrumbJsonNodes = 256;
        /// <summary>
        /// Longer strings and JSON property names are cut to their first 256 characters.
        /// </summary>
        private const int MaxBreadcrumbStringLength = 256;
        /// <summary>
        /// One lock for every path, so rotation and appending never interleave between the
        /// background worker and a caller of FlushPending.
        /// </summary>
        private static readonly object FileLock = new object();
        private static readonly ConcurrentQueue<PendingWrite> PendingWrites = new ConcurrentQueue<PendingWrite>();
        /// <summary>
        /// Started when the type's static fields are initialized; elapsedMs in each line is
        /// measured from here.
        /// </summary>
        private static readonly Stopwatch ProcessClock = Stopwatch.StartNew();
        /// <summary>
        /// Random identifier generated once and written into every line, so runs that reuse a
        /// process id can still be told apart.
        /// </summary>
        private static readonly string ProcessSessionId = Guid.NewGuid().ToString("N");
        private static readonly int ProcessId = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Approximate queue length: raised before an enqueue and lowered as each entry is
        /// dequeued. It enforces MaxPendingWrites and tells the worker whether to reschedule
        /// itself.
        /// </summary>
        private static int _pendingWriteCount;
        /// <summary>
        /// 0 or 1; held at 1 while a drain is queued or running, so only one worker is scheduled at
        /// a time.
        /// </summary>
        private static int _flushScheduled;

        /// <summary>
        /// The process id keeps concurrent AutoCAD processes in separate files; for process 4242
        /// the file is plugin-events-4242.jsonl in a fixed folder under local application data.
        /// </summary>
        internal static string GetCrashBreadcrumbPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LORDETEC",
                "Civil3D",
                "Activity",
                "plugin-events-" + ProcessId + ".jsonl");
        }

        /// <summary>
        /// Writes even when the environment variable is unset. Nested JSON snapshots survive
        /// sanitization only under the integrityEvidence and verification keys, and the document is
        /// given by name only.
        /// </summary>
        internal static void RecordCrashBreadcrumb(
            string eventName,
            IDictionary<string, object> details = null,
            string documentName = null)
        {
            try
            {
                // Sanitized once and shared by both copies of the line.
                var sanitizedDetails = SanitizeBreadcrumbDetails(details);
                var crashPath = GetCrashBreadcrumbPath();
                // Only this write asks for size rotation.
                EnqueueWrite(crashPath, BuildLine(eventName, sanitizedDetails, documentName), true);

                var validationPath = Environment.GetEnvironmentVariable(EventsPathEnvironmentVariable);
                // The case-insensitive comparison stops the same event being written twice to one
                // file when the variable points at the crash file.
                if (!string.IsNullOrWhiteSpace(validationPath)
                    && !string.Equals(validationPath, crashPath, StringComparison.OrdinalIgnoreCase))
                {
                    // BuildLine runs again, so timestamp and elapsedMs in this copy can differ
                    // slightly from the crash copy.
                    EnqueueWrite(validationPath, BuildLine(eventName, sanitizedDetails, documentName), false);
                }
            }
            catch
            {
                // Crash breadcrumbs are recovery aids. They must never throw into
                // AutoCAD or create a second failure inside an exception handler.
            }
        }

        /// <summary>
        /// Does nothing unless the environment variable is set. Unlike breadcrumbs, any key may
        /// carry a JToken snapshot, and the target file is never rotated.
        /// </summary>
        public static void Record(
            string eventName,
            Document document = null,
            IDictionary<string, object> details = null,
            string documentName = null)
        {
            try
            {
                var eventsPath = Environment.GetEnvironmentVariable(EventsPathEnvironmentVariable);
                if (string.IsNullOrWhiteSpace(eventsPath))
                {
                    return;
                }

                // An explicit name takes priority over the Document's own name.
                var resolvedDocumentName = ResolveDocumentName(documentName, document);
                var sanitizedDetails = SanitizeEventDetails(details);
                var line = BuildLine(eventName, sanitizedDetails, resolvedDocumentName);
                EnqueueWrite(eventsPath, line, false);
            }
            catch
            {
                // Diagnostics must never alter production command behavior.
            }
        }

        /// <summary>
        /// Drains the queue synchronously on the calling thread. It can run alongside a background
        /// drain; the concurrent queue hands each entry to only one of them, and the file lock
        /// serializes their writes.
        /// </summary>
        internal static void FlushPending()
        {
            FlushQueuedWrites();
        }

        /// <summary>
        /// Returns the explicit name when it is non-blank, else the document's name, else an empty
        /// string; a disposed Document or one that throws while being read also yields an empty
        /// string.
        /// </summary>
        private static string ResolveDocumentName(string documentName, Document document = null)
        {
            if (!string.IsNullOrWhiteSpace(documentName))
            {
                return documentName;
            }

            try
            {
                if (document == null || document.IsDisposed)
                {
                    return string.Empty;
                }

                return document.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static IDictionary<string, object> SanitizeBreadcrumbDetails(IDictionary<string, object> details)
        {
            return SanitizeDetails(details, false);
        }

        private static IDictionary<string, object> SanitizeEventDetails(IDictionary<string, object> details)
        {
            return SanitizeDetails(details, true);
        }

        /// <summary>
        /// Copies details into a new dictionary, never null. Each value is tried first as a
        /// primitive. Failing that, it is kept as a bounded JToken snapshot only when snapshots are
        /// allowed for every key or the key is integrityEvidence or verification; otherwise it is
        /// dropped. Only accepted values count toward the 32-entry cap. For example, count = 3 plus
        /// obj = new object() becomes just count = 3.
        /// </summary>
        private static IDictionary<string, object> SanitizeDetails(
            IDictionary<string, object> details,
            bool allowEventSnapshots)
        {
            var sanitized = new Dictionary<string, object>();
            if (details == null)
            {
                return sanitized;
            }

            var count = 0;
            foreach (var pair in details)
            {
                if (count >= MaxBreadcrumbDetails)
                {
                    break;
                }

                // A blank key ends the loop, so that pair and every pair after it in enumeration
                // order are left out.
                if (string.IsNullOrWhiteSpace(pair.Key))
                {
                    break;
                }

                object safeValue;
                if (TryGetSafeDetailValue(pair.Value, out safeValue))
                {
                    sanitized[pair.Key] = safeValue;
                    count++;
                    continue;
                }

                if (allowEventSnapshots
                    || string.Equals(pair.Key, "integrityEvidence", StringComparison.Ordinal)
                    || string.Equals(pair.Key, "verification", StringComparison.Ordinal))
                {
                    JToken token;
                    if (TryGetSafeEventSnapshot(pair.Value, out token))
                    {
                        sanitized[pair.Key] = token;
                        count++;
                    }
                }
            }

            return sanitized;
        }

        /// <summary>
        /// Only values already typed as JToken qualify. Each snapshot gets its own node budget
        /// starting at zero.
        /// </summary>
        private static bool TryGetSafeEventSnapshot(object value, out JToken safeToken)
        {
            safeToken = null;
            var token = value as JToken;
            if (token == null)
            {
                return false;
            }

            var nodeCount = 0;
            return TryGetSafeJsonToken(token, 0, ref nodeCount, out safeToken);
        }

        /// <summary>
        /// Accepts null as null, strings cut to 256 characters, and the listed integral, decimal,
        /// date, Guid and bool types unchanged. It also accepts finite float and double values, and
        /// string sequences reduced to a list. NaN, infinities and every other type are rejected.
        /// For example, a 300-character string comes back as its first 256 characters.
        /// </summary>
        private static bool TryGetSafeDetailValue(object value, out object safeValue)
        {
            safeValue = null;
            if (value == null)
            {
                return true;
            }

            if (value is string stringValue)
            {
                safeValue = stringValue.Length <= MaxBreadcrumbStringLength
                    ? stringValue
                    : stringValue.Substring(0, MaxBreadcrumbStringLength);
                return true;
            }

            if (value is bool
                || value is byte
                || value is sbyte
                || value is short
                || value is ushort
                || value is int
                || value is uint
                || value is long
                || value is ulong
                || value is decimal
                || value is DateTime
                || value is DateTimeOffset
                || value is Guid)
            {
                safeValue = value;
                return true;
            }

            if (value is float floatValue && !float.IsNaN(floatValue) && !float.IsInfinity(floatValue))
            {
                safeValue = floatValue;
                return true;
            }

            if (value is double doubleValue && !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue))
            {
                safeValue = doubleValue;
                return true;
            }

            // Matches string arrays and lists. Each item is truncated like a single string, and
            // null items are kept as null, which is why the cast below always succeeds.
            if (value is IEnumerable<string> enumerable)
            {
                var values = new List<string>();
                try
                {
                    foreach (var item in enumerable)
                    {
                        // After 64 items the rest of the sequence is not enumerated.
                        if (values.Count >= MaxBreadcrumbCollectionItems)
                        {
                            break;
                        }

                        object safeItem;
                        if (TryGetSafeDetailValue(item, out safeItem))
                        {
                            values.Add((string)safeItem);
                        }
                    }
                }
                catch
                {
                    // An exception while enumerating rejects the whole collection rather than
                    // keeping the items read so far.
                    return false;
                }

                safeValue = values;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds a token as a new tree limited in depth, node count, width and string length,
        /// using TryGetSafeDetailValue for leaf values. A rejected child is left out without
        /// failing its parent, so false comes back only for the token passed in. For example, in a
        /// chain of nested objects the token at depth 7 is omitted from its depth-6 parent, which
        /// is still kept.
        /// </summary>
        private static bool TryGetSafeJsonToken(
            JToken token,
            int depth,
            ref int nodeCount,
            out JToken safeToken)
        {
            safeToken = null;
            if (token == null || depth > MaxBreadcrumbJsonDepth || nodeCount >= MaxBreadcrumbJsonNodes)
            {
                return false;
            }

            // Counted before its type is checked, so rejected tokens still use up the budget.
            nodeCount++;
            var jsonValue = token as JValue;
            if (jsonValue != null)
            {
                object safeValue;
                if (!TryGetSafeDetailValue(jsonValue.Value, out safeValue))
                {
                    return false;
                }

                // A null leaf becomes an explicit JSON null rather than being dropped.
                safeToken = safeValue == null ? JValue.CreateNull() : new JValue(safeValue);
                return true;
            }

            var jsonObject = token as JObject;
            if (jsonObject != null)
            {
                var safeObject = new JObject();
                var propertyCount = 0;
                try
                {
                    foreach (var property in jsonObject.Properties())
                    {
                        if (propertyCount >= MaxBreadcrumbDetails)
                        {
                            break;
                        }

                        // Incremented before the blank-name check, so blank-named properties still
                        // use up one of the 32 slots.
                        propertyCount++;
                        if (string.IsNullOrWhiteSpace(property.Name))
                        {
                            continue;
                        }

                        // Names sharing the same first 256 characters map to one key, and the
                        // later property overwrites the earlier one.
                        var safePropertyName = property.Name.Length <= MaxBreadcrumbStringLength
                            ? property.Name
                            : property.Name.Substring(0, MaxBreadcrumbStringLength);
                        JToken safeProperty;
                        if (TryGetSafeJsonToken(property.Value, depth + 1, ref nodeCount, out safeProperty))
                        {
                            safeObject[safePropertyName] = safeProperty;
                        }
                    }
                }
                catch
                {
                    return false;
                }

                safeToken = safeObject;
                return true;
            }

            var jsonArray = token as JArray;
            if (jsonArray != null)
            {
                var safeArray = new JArray();
                var itemCount = 0;
                try
                {
                    foreach (var item in jsonArray)
                    {
                        if (itemCount >= MaxBreadcrumbCollectionItems)
                        {
                            break;
                        }

                        itemCount++;
                        JToken safeItem;
                        if (TryGetSafeJsonToken(item, depth + 1, ref nodeCount, out safeItem))
                        {
                            // Rejected items are skipped, so later items shift to lower indexes.
                            safeArray.Add(safeItem);
                        }
                    }
                }
                catch
                {
                    return false;
                }

                safeToken = safeArray;
                return true;
            }

            // Any other token type is rejected.
            return false;
        }

        /// <summary>
        /// Builds one JSON line with fixed fields for time, elapsed time, event, session, process,
        /// thread and document, followed by every non-blank detail key. Details are written after
        /// the fixed fields, so a detail named event or document replaces them. The trailing
        /// newline keeps one record per line; a serialization failure yields an empty string, which
        /// EnqueueWrite ignores.
        /// </summary>
        private static string BuildLine(
            string eventName,
            IDictionary<string, object> details,
            string documentName)
        {
            var payload = new Dictionary<string, object>
            {
                ["timestampUtc"] = DateTime.UtcNow.ToString("o"),
                ["elapsedMs"] = ProcessClock.ElapsedMilliseconds,
                ["event"] = eventName ?? string.Empty,
                ["processSessionId"] = ProcessSessionId,
                ["processId"] = ProcessId,
                ["managedThreadId"] = Thread.CurrentThread.ManagedThreadId,
                ["document"] = documentName ?? string.Empty
            };

            if (details != null)
            {
                foreach (var pair in details)
                {
                    if (!string.IsNullOrWhiteSpace(pair.Key))
                    {
                        payload[pair.Key] = pair.Value;
                    }
                }
            }

            try
            {
                return JsonConvert.SerializeObject(payload) + Environment.NewLine;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Ignores a blank path or line, including the empty string from a failed BuildLine.
        /// </summary>
        private static void EnqueueWrite(string path, string line, bool rotate)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            try
            {
                // The slot is reserved before the check so concurrent callers cannot both pass it.
                // For example, with 512 entries waiting, the next call raises the count to 513,
                // lowers it back and drops its line.
                if (Interlocked.Increment(ref _pendingWriteCount) > MaxPendingWrites)
                {
                    Interlocked.Decrement(ref _pendingWriteCount);
                    return;
                }

                PendingWrites.Enqueue(new PendingWrite
                {
                    Path = path,
                    Line = line,
                    Rotate = rotate
                });
                // Scheduled after enqueueing so the worker finds this entry.
                ScheduleFlush();
            }
            catch
            {
                // Returns the reserved slot when enqueueing fails.
                try
                {
                    Interlocked.Decrement(ref _pendingWriteCount);
                }
                catch
                {
                    // The count is an advisory cap for diagnostics only.
                }
            }
        }

        /// <summary>
        /// Only the caller that flips the flag from 0 to 1 queues a worker; others return because a
        /// drain is already pending or running. The worker clears the flag before checking the
        /// count. An entry enqueued while the flag was still set is therefore picked up either by
        /// its own EnqueueWrite scheduling a new worker or by this worker's recheck.
        /// </summary>
        private static void ScheduleFlush()
        {
            if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) != 0)
            {
                return;
            }

            try
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        FlushQueuedWrites();
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _flushScheduled, 0);
                        if (Volatile.Read(ref _pendingWriteCount) > 0)
                        {
                            ScheduleFlush();
                        }
                    }
                });
            }
            catch
            {
                // Queuing to the thread pool failed; clearing the flag lets a later enqueue try
                // again.
                Interlocked.Exchange(ref _flushScheduled, 0);
            }
        }

        private static void FlushQueuedWrites()
        {
            PendingWrite pending;
            while (PendingWrites.TryDequeue(out pending))
            {
                // Lowered as each entry is taken, before it is written, so the count tracks
                // entries still waiting.
                Interlocked.Decrement(ref _pendingWriteCount);
                WriteLine(pending);
            }
        }

        /// <summary>
        /// Under the shared lock, creates the directory, rotates a rotating file whose size is at
        /// least 2 MiB, then appends the line, creating the file if needed. Rotation renames the
        /// file with a .previous suffix and replaces any older archive, so at most two generations
        /// exist. For example, plugin-events-4242.jsonl at 2.1 MB becomes
        /// plugin-events-4242.jsonl.previous, and this line starts a new file. The size is checked
        /// before appending, so a file can pass the limit by one line.
        /// </summary>
        private static void WriteLine(PendingWrite pending)
        {
            try
            {
                lock (FileLock)
                {
                    var directory = Path.GetDirectoryName(pending.Path);
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    if (pending.Rotate
                        && File.Exists(pending.Path)
                        && new FileInfo(pending.Path).Length >= MaxCrashBreadcrumbBytes)
                    {
                        var archivePath = pending.Path + ".previous";
                        if (File.Exists(archivePath))
                        {
                            // File.Move throws when the destination exists, so the old archive is
                            // deleted first.
                            File.Delete(archivePath);
                        }

                        File.Move(pending.Path, archivePath);
                    }

                    File.AppendAllText(pending.Path, pending.Line);
                }
            }
            catch (System.Exception)
            {
                // Diagnostic writes fail silently.
            }
        }

        /// <summary>
        /// One queued line, its target file, and whether size rotation applies.
        /// </summary>
        private sealed class PendingWrite
        {
            internal string Path { get; set; }
            internal string Line { get; set; }
            internal bool Rotate { get; set; }
        }
    }
}
