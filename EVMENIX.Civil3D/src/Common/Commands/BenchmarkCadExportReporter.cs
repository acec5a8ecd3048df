/*
 * Builds a details dictionary from the block lots, the feature-line count, the start and end times
 * and the result's error fields, then merges in the caller's diagnostics. The event write and the
 * log line run in a discarded background task, so QueueReport returns at once and the caller never
 * waits on them. One shared instance is exposed as Default.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Services;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Reports the timing and outcome of each CAD export for benchmark runs: one
    /// "cad-export-benchmark" event in the test event log (written only when that log is
    /// configured) plus one log line. The report is written off the CAD thread.
    /// </summary>
    internal sealed class BenchmarkCadExportReporter
    {
        internal static BenchmarkCadExportReporter Default { get; } = new BenchmarkCadExportReporter();

        internal void QueueReport(
            Document? document,
            BlockLots? blockLots,
            string outcome,
            int exportFeatureLineCount,
            DateTime startedAtUtc,
            DateTime completedAtUtc,
            ExportResult result,
            IDictionary<string, object?> diagnostics)
        {
            // The document name is read now, on the caller's thread; only the string is carried
            // into the background task.
            string documentName = document?.Name ?? string.Empty;
            // Missing lots or result data fall back to "unknown", an empty string or 0, so every
            // base key is always present. Timestamps use the round-trip "O" format, and durationMs
            // truncates toward zero, so 1.9 ms gives 1.
            var details = new Dictionary<string, object>
            {
                ["outcome"] = outcome ?? "unknown",
                ["exportName"] = blockLots?.Uuid ?? "unknown",
                ["projectId"] = blockLots?.ProjectId ?? string.Empty,
                ["lotSetId"] = blockLots?.LotSetId ?? string.Empty,
                ["lotCount"] = blockLots?.Lots?.Count ?? 0,
                ["exportFeatureLineCount"] = exportFeatureLineCount,
                ["startedAtUtc"] = startedAtUtc.ToString("O"),
                ["completedAtUtc"] = completedAtUtc.ToString("O"),
                ["durationMs"] = (long)(completedAtUtc - startedAtUtc).TotalMilliseconds,
                ["errorCode"] = result?.ErrorCode ?? string.Empty,
                ["errorStage"] = result?.ErrorStage ?? string.Empty
            };
            // A null dictionary counts as empty. Diagnostics with a non-null value are added and
            // overwrite a base key of the same name, while null values never replace one.
            foreach (KeyValuePair<string, object?> entry in diagnostics ?? new Dictionary<string, object?>())
            {
                if (entry.Value != null)
                {
                    details[entry.Key] = entry.Value;
                }
            }

            // Failures inside the task are caught and written to the debug log; exceptions that
            // ExceptionHelper deems critical are not caught.
            _ = Task.Run(() =>
            {
                try
                {
                    Civil3dE2EEventSink.Record("cad-export-benchmark", null, details, documentName);
                    // The log line reads exportName, outcome and durationMs back from details, so
                    // a diagnostic entry under one of those keys changes the log line as well.
                    WebView2InitLogger.Instance.LogMessage(
                        $"[CAD Export][benchmark] export={details["exportName"]} outcome={details["outcome"]} " +
                        $"durationMs={details["durationMs"]} featureLines={exportFeatureLineCount}");
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    GradingFeatureLinesLogger.Debug($"\n[CAD Export] Benchmark report failed: {ex.Message}");
                }
            });
        }
    }
}
