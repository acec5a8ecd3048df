using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using EVMENIX.Civil3D.Common.Types;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Loggers
{
    /// <summary>
    /// Tracks execution time, memory usage, and operation metrics for grading plan workflows.
    /// Writes JSON and CSV profiling reports to the log directory when disposed.
    /// </summary>
    public class WorkflowProfiler : IDisposable
    {
        private readonly string _workflowName;
        private readonly ProcessType _processType;
        private readonly Stopwatch _totalStopwatch;
        private readonly List<OperationRecord> _operations;
        private readonly List<MemorySnapshot> _memorySnapshots;
        private readonly Dictionary<string, int> _counts;
        private readonly string _reportDirectory;   // log folder
        private readonly string _reportFilePath;    // final summary JSON (written on Dispose)
        private readonly string _liveLogPath;       // streaming line-by-line log (flushed as we go)
        private readonly Dictionary<string, long> _previousRunTimings;
        private readonly string _previousReportPath;
        private bool _disposed;
        private readonly object _liveLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkflowProfiler"/> class.
        /// </summary>
        /// <param name="workflowName">Name of the workflow being profiled.</param>
        /// <param name="processType">Type of process (Create/Update).</param>
        public WorkflowProfiler(string workflowName, ProcessType processType)
        {
            // Both identity fields go into the report file names and the JSON/CSV summary, so they
            // are fixed for the profiler's lifetime.
            _workflowName = workflowName;
            _processType = processType;
            // Started before anything else so the total covers directory setup and the first
            // live-log write.
            _totalStopwatch = Stopwatch.StartNew();
            _operations = new List<OperationRecord>();
            _memorySnapshots = new List<MemorySnapshot>();
            _counts = new Dictionary<string, int>();

            // Report directory = base log directory, falling back to local app data.
            string reportDirectory;
            // Any failure to resolve the shared log directory falls back to local app data, or the
            // temp path when that folder is empty.
            try
            {
                reportDirectory = LoggerInitializer.GetBaseLogDirectory();
            }
            catch (Exception)
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                reportDirectory = Path.Combine(
                    string.IsNullOrEmpty(appData) ? Path.GetTempPath() : appData,
                    "LORDETEC", "Civil3D", "Logs");
            }
            // Normalized once so every report and the live log share one absolute folder;
            // CreateDirectory is a no-op when it already exists.
            _reportDirectory = Path.GetFullPath(reportDirectory);
            Directory.CreateDirectory(_reportDirectory);

            // Summary file written once on Dispose; .live.log written as we go.
            var runStamp = SanitizeFileName($"{_workflowName}_{_processType}_{DateTime.Now:yyyyMMdd_HHmmss}");
            _reportFilePath = Path.Combine(_reportDirectory, runStamp + ".json");
            _liveLogPath = Path.Combine(_reportDirectory, runStamp + ".live.log");
            // Written from the constructor, so the live log exists even if the workflow never
            // reaches Dispose.
            AppendLive($"=== WORKFLOW START {_workflowName} ({_processType}) ===");
        }

        /// <summary>
        /// Streams a single diagnostic line to the live log file and flushes immediately.
        /// Safe to call any time; never throws.
        /// </summary>
        private void AppendLive(string line)
        {
            try
            {
                // Operation scopes, counts and snapshots can all log; the lock keeps concurrent
                // appends from interleaving or colliding on the file handle.
                lock (_liveLock)
                {
                    // Opening and closing per line keeps the file current if the host process dies
                    // mid-workflow, at the cost of one file open per entry.
                    File.AppendAllText(_liveLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
                }
            }
            catch
            {
                // logging must never break the workflow
            }
        }

        /// <summary>
        /// Writes an inline diagnostic line (e.g., checkpoint/count) to the live log.
        /// </summary>
        public void Mark(string line)
        {
            AppendLive(line);
        }

        /// <summary>
        /// Strips characters that are invalid in file names (tight-fit grading plan names can
        /// contain path separators or colons that would otherwise create nested paths or blow up).
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            // Null or empty maps to a fixed name; the constructor always passes a non-empty stamp,
            // so this guards only other callers.
            if (string.IsNullOrEmpty(name)) return "profiling_report";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
                sb.Append(invalid.Contains(ch) ? '_' : ch);
            return sb.ToString();
        }

        /// <summary>
        /// Starts tracking a specific operation.
        /// </summary>
        /// <param name="operationName">Name of the operation.</param>
        /// <returns>OperationScope that tracks the operation until disposed.</returns>
        public IDisposable StartOperation(string operationName)
        {
            // The caller must dispose the scope; an undisposed scope never records an operation.
            return new OperationScope(this, operationName);
        }

        /// <summary>
        /// Measure a specific operation by name and action delegate.
        /// </summary>
        public void ProfileOperation(string operationName, System.Action action)
        {
            // The scope is disposed even when the action throws, so a failing step is still timed
            // and logged before the exception propagates.
            using (StartOperation(operationName))
            {
                action?.Invoke();
            }
        }

        /// <summary>
        /// Records a numeric count (e.g. number of sections, number of components) that
        /// should appear in the final report.
        /// </summary>
        public void RecordCount(string metricName, int count)
        {
            lock (_counts)
            {
                // Last write wins: recording the same metric twice keeps only the later value.
                _counts[metricName] = count;
            }
            AppendLive($"COUNT  {metricName}={count}");
        }

        /// <summary>
        /// Takes a memory snapshot at the current moment.
        /// </summary>
        /// <param name="snapshotName">Name for this snapshot.</param>
        public void TakeMemorySnapshot(string snapshotName)
        {
            Process currentProcess = Process.GetCurrentProcess();
            MemorySnapshot snapshot = new MemorySnapshot
            {
                Name = snapshotName,
                Timestamp = DateTime.Now,
                WorkingSet = currentProcess.WorkingSet64,
                PrivateMemory = currentProcess.PrivateMemorySize64,
                GCGen0 = GC.CollectionCount(0),
                GCGen1 = GC.CollectionCount(1),
                GCGen2 = GC.CollectionCount(2)
            };

            lock (_memorySnapshots)
            {
                _memorySnapshots.Add(snapshot);
            }
            // Integer division truncates, e.g. 1,610,612,735 bytes logs as 1535MB.
            AppendLive($"MEM    {snapshotName} ws={snapshot.WorkingSet / (1024 * 1024)}MB gc2={snapshot.GCGen2}");
        }

        /// <summary>
        /// Internal method to record an operation.
        /// </summary>
        internal void RecordOperation(string operationName, long elapsedMilliseconds, long memoryBefore, long memoryAfter)
        {
            // Start time is reconstructed from the end time minus the elapsed time rather than
            // captured at entry, so it can drift slightly from the actual start.
            OperationRecord record = new OperationRecord
            {
                Name = operationName,
                ElapsedMilliseconds = elapsedMilliseconds,
                StartTime = DateTime.Now.AddMilliseconds(-elapsedMilliseconds),
                EndTime = DateTime.Now,
                MemoryBefore = memoryBefore,
                MemoryAfter = memoryAfter
            };

            lock (_operations)
            {
                _operations.Add(record);
            }
        }

        /// <summary>
        /// Saves the profiling report to a JSON file.
        /// </summary>
        private void SaveReportJson()
        {
            try
            {
                // Stopping here freezes the total; the CSV writer stops it again, and a second
                // Stop has no effect, so both reports show the same total.
                _totalStopwatch.Stop();

                // The lists are snapshotted with ToList so serialization works on copies.
                var report = JsonConvert.SerializeObject(new
                {
                    WorkflowName = _workflowName,
                    ProcessType = _processType.ToString(),
                    StartTime = DateTime.Now.AddMilliseconds(-_totalStopwatch.ElapsedMilliseconds),
                    EndTime = DateTime.Now,
                    TotalElapsedMilliseconds = _totalStopwatch.ElapsedMilliseconds,
                    Operations = _operations.ToList(),
                    MemorySnapshots = _memorySnapshots.ToList(),
                    Counts = _counts.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
                }, Formatting.Indented);

                // Only IO, permission and security failures are swallowed; a serialization error
                // would escape Dispose.
                File.WriteAllText(_reportFilePath, report);
            }
            catch (System.IO.IOException)
            {
                // Silently fail if we can't write the report
            }
            catch (UnauthorizedAccessException)
            {
                // Silently fail if we don't have permission
            }
            catch (System.Security.SecurityException)
            {
                // Silently fail if there's a security exception
            }
        }

        /// <summary>
        /// Saves the profiling report as a CSV file for easy analysis (Excel/Sheets friendly).
        /// </summary>
        public void SaveReportCsv()
        {
            try
            {
                // Public and callable before Dispose, but it stops the total stopwatch, so any
                // later report shows the total as of this call.
                _totalStopwatch.Stop();
                var report = new System.Text.StringBuilder();

                // Header
                report.AppendLine("Report Type,Name,Value,Unit");

                // Summary
                report.AppendLine($"Summary,Workflow Name,{_workflowName},");
                report.AppendLine($"Summary,Process Type,{_processType},");
                report.AppendLine($"Summary,Total Elapsed,{_totalStopwatch.ElapsedMilliseconds},ms");
                report.AppendLine();

                // Operations
                report.AppendLine("Operations,Operation Name,Elapsed (ms),Memory Before (bytes),Memory After (bytes)");
                foreach (var op in _operations)
                {
                    // Names are written unquoted; a comma in an operation or metric name shifts
                    // the columns in that row.
                    report.AppendLine($"Operation,{op.Name},{op.ElapsedMilliseconds},{op.MemoryBefore},{op.MemoryAfter}");
                }
                report.AppendLine();

                // Memory Snapshots
                report.AppendLine("Memory Snapshots,Snapshot Name,Working Set (bytes),Private Memory (bytes),GC Gen0,GC Gen1,GC Gen2");
                foreach (var snapshot in _memorySnapshots)
                {
                    // Bytes are kept raw here, unlike the megabytes shown in the live log.
                    report.AppendLine($"Memory,{snapshot.Name},{snapshot.WorkingSet},{snapshot.PrivateMemory},{snapshot.GCGen0},{snapshot.GCGen1},{snapshot.GCGen2}");
                }

                // Counts (e.g., section counts per story)
                if (_counts.Count > 0)
                {
                    report.AppendLine();
                    report.AppendLine("Counts,Metric Name,Count,");
                    foreach (var kvp in _counts)
                    {
                        report.AppendLine($"Count,{kvp.Key},{kvp.Value},");
                    }
                }

                // Replaces every ".json" occurrence in the full path, not just the extension, so a
                // folder or workflow name containing ".json" also changes.
                string csvFile = _reportFilePath.Replace(".json", ".csv");
                File.WriteAllText(csvFile, report.ToString());
            }
            catch (System.IO.IOException)
            {
                // Silently fail
            }
            catch (UnauthorizedAccessException)
            {
                // Silently fail
            }
            catch (System.Security.SecurityException)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Operation tracking record.
        /// </summary>
        private class OperationRecord
        {
            public string Name { get; set; }
            public long ElapsedMilliseconds { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime EndTime { get; set; }
            public long MemoryBefore { get; set; }
            public long MemoryAfter { get; set; }
        }

        /// <summary>
        /// Memory snapshot record.
        /// </summary>
        private class MemorySnapshot
        {
            public string Name { get; set; }
            public DateTime Timestamp { get; set; }
            public long WorkingSet { get; set; }
            public long PrivateMemory { get; set; }
            public long GCGen0 { get; set; }
            public long GCGen1 { get; set; }
            public long GCGen2 { get; set; }
        }

        /// <summary>
        /// Operation scope that tracks measurement until disposed.
        /// </summary>
        private class OperationScope : IDisposable
        {
            private readonly WorkflowProfiler _profiler;
            private readonly string _operationName;
            private readonly Stopwatch _stopwatch;
            private readonly long _memoryBefore;
            private bool _disposed;

            public OperationScope(WorkflowProfiler profiler, string operationName)
            {
                _profiler = profiler;
                _operationName = operationName;
                _stopwatch = Stopwatch.StartNew();
                // False means no forced collection, so the before and after figures include
                // uncollected garbage and can show growth or shrinkage unrelated to the step.
                _memoryBefore = GC.GetTotalMemory(false);
                _profiler.AppendLive("ENTER  " + operationName);
            }

            public void Dispose()
            {
                // Guarded so a double Dispose records the operation only once.
                if (!_disposed)
                {
                    _disposed = true;
                    _stopwatch.Stop();
                    long memoryAfter = GC.GetTotalMemory(false);
                    _profiler.RecordOperation(_operationName, _stopwatch.ElapsedMilliseconds, _memoryBefore, memoryAfter);
                    _profiler.AppendLive($"EXIT   {_operationName}  elapsed={_stopwatch.ElapsedMilliseconds}ms");
                }
            }
        }

        /// <summary>
        /// Disposes the profiler and saves the reports.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                // Logged before the reports so the end marker appears even if report writing
                // fails.
                AppendLive($"=== WORKFLOW END total={_totalStopwatch.ElapsedMilliseconds}ms ===");
                SaveReportJson();
                SaveReportCsv();
            }
        }
    }
}
