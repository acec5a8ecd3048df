using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using Microsoft.Web.WebView2.Wpf;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Dismisses one pre file check defect from the active results (web message
    /// <c>DismissPreFileCheckDefect</c>): the defect stops counting against the gate, the verdict
    /// recorded in the drawing's JSON is re-judged, and the page gets the updated report.
    /// </summary>
    public static class PreFileCheckDismissService
    {
        /// <summary>Pins given without a key match a defect within this distance (drawing units).</summary>
        private const double PinTolerance = 1e-3;

        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Dismisses the defect named by <paramref name="payload"/> and hands the updated report to
        /// <paramref name="webView"/> (the page that asked).
        /// </summary>
        public static void Dismiss(Document doc, PreFileCheckDismissPayload payload, WebView2 webView)
        {
            if (!DismissDefect(doc, payload))
            {
                return;
            }

            if (PreFileCheckWork.TryGetLastRun(doc, out PreFileCheckResult result, out GraphVisualizationData graph))
            {
                PreFileCheckReportInjector.InjectReport(result, graph, webView);
            }
        }

        /// <summary>
        /// The part of a dismissal that needs no page. With this session's result of the drawing,
        /// the defect is marked dismissed and the summary rebuilt from it; without it, the key is
        /// only added to the recorded dismissed keys, which the next run applies. True when the
        /// dismissal was recorded.
        /// </summary>
        public static bool DismissDefect(Document doc, PreFileCheckDismissPayload payload)
        {
            if (doc == null || payload == null)
            {
                return false;
            }

            try
            {
                var fileOperations = new GradingFeatureLineFilesOperations(doc);
                var record = fileOperations.ReadPreFileCheckMetadata();
                PreFileCheckResultSummary summary;

                if (PreFileCheckWork.TryGetLastRun(doc, out PreFileCheckResult result, out GraphVisualizationData graph))
                {
                    var defect = FindDefect(result.Defects, payload);
                    if (defect == null)
                    {
                        _logger.LogWarning($"PreFileCheck.Diag | Dismiss: no defect matches key={payload.Key} handle={payload.Handle} rule={payload.RuleId}");
                        return false;
                    }

                    if (string.IsNullOrEmpty(defect.Key))
                    {
                        defect.Key = PreFileCheckDefectKeys.ForDefect(defect);
                    }

                    defect.Dismissed = true;
                    result.Passed = PreFileCheckResult.ComputePassed(result.Defects);
                    MarkGraphIssueDismissed(graph, defect.Key);
                    summary = PreFileCheckWork.BuildSummary(
                        result,
                        record?.HandseedAtCheck ?? doc.Database?.Handseed.ToString(),
                        record?.CheckedLayers ?? new List<string>(),
                        record?.DismissedKeys);
                }
                else
                {
                    // Without the run's defects the counts cannot be re-judged here.
                    if (record == null)
                    {
                        return false;
                    }

                    string key = !string.IsNullOrEmpty(payload.Key) ? payload.Key : KeyFromPayload(payload);
                    record.DismissedKeys ??= new List<string>();
                    if (!record.DismissedKeys.Contains(key, StringComparer.Ordinal))
                    {
                        record.DismissedKeys.Add(key);
                    }

                    summary = record;
                }

                return fileOperations.WritePreFileCheckMetadata(summary);
            }
            catch (Exception ex)
            {
                _logger.LogError("PreFileCheckDismissService.DismissDefect", "Failed to dismiss pre file check defect", ex);
                return false;
            }
        }

        /// <summary>
        /// The key names the defect when given; otherwise rule, handle and error type must match,
        /// and the pin too when the payload gives one.
        /// </summary>
        private static PreFileCheckDefect FindDefect(IEnumerable<PreFileCheckDefect> defects, PreFileCheckDismissPayload payload)
        {
            var candidates = (defects ?? Enumerable.Empty<PreFileCheckDefect>()).Where(d => d != null).ToList();
            if (!string.IsNullOrEmpty(payload.Key))
            {
                return candidates.FirstOrDefault(d => string.Equals(d.Key, payload.Key, StringComparison.Ordinal));
            }

            return candidates.FirstOrDefault(d =>
                (string.IsNullOrEmpty(payload.RuleId) || string.Equals(d.RuleId, payload.RuleId, StringComparison.Ordinal))
                && (string.IsNullOrEmpty(payload.Handle) || string.Equals(d.Handle, payload.Handle, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(payload.ErrorType) || string.Equals(d.ErrorType.ToString(), payload.ErrorType, StringComparison.OrdinalIgnoreCase))
                && (!payload.X.HasValue || Math.Abs(d.X - payload.X.Value) <= PinTolerance)
                && (!payload.Y.HasValue || Math.Abs(d.Y - payload.Y.Value) <= PinTolerance));
        }

        private static string KeyFromPayload(PreFileCheckDismissPayload payload)
        {
            var defect = new PreFileCheckDefect
            {
                RuleId = payload.RuleId,
                Handle = payload.Handle,
                X = payload.X ?? 0.0,
                Y = payload.Y ?? 0.0
            };
            if (Enum.TryParse(payload.ErrorType, true, out GradingErrorType errorType))
            {
                defect.ErrorType = errorType;
            }

            return PreFileCheckDefectKeys.ForDefect(defect);
        }

        private static void MarkGraphIssueDismissed(GraphVisualizationData graph, string key)
        {
            if (graph?.Issues == null || string.IsNullOrEmpty(key))
            {
                return;
            }

            foreach (var issue in graph.Issues.Where(i => i != null && string.Equals(i.Key, key, StringComparison.Ordinal)))
            {
                issue.Dismissed = true;
            }
        }
    }
}
