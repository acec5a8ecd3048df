using System;
using System.Collections.Generic;
using System.Diagnostics;
using Sentry;

namespace EVMENIX.Civil3D.Common.Telemetry
{
    /// <summary>
    /// The telemetry of one run of a workflow (e.g. "run_2d", "cad_export"): started when created,
    /// then exactly one of completed, failed or cancelled, each with the time it took. The first
    /// outcome recorded counts; a scope disposed without one is recorded as failed with
    /// "ended_without_outcome". The context is built anew for each event, so it shows the
    /// workflow's latest state.
    /// </summary>
    public sealed class PluginWorkflowTelemetryScope : IDisposable
    {
        private readonly string _workflowName;
        private readonly string _documentName;
        private readonly Func<Dictionary<string, object>> _contextFactory;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly object _lock = new object();
        private bool _outcomeRecorded;

        public PluginWorkflowTelemetryScope(
            string workflowName,
            string documentName,
            Func<Dictionary<string, object>> contextFactory)
        {
            _workflowName = string.IsNullOrWhiteSpace(workflowName) ? "unknown_workflow" : workflowName;
            _documentName = documentName;
            _contextFactory = contextFactory;
            PluginTelemetry.Capture(PostHogEventNames.PluginCommandStarted, BuildProperties(null));
        }

        public void Complete()
        {
            if (!TryTakeOutcome())
            {
                return;
            }

            PluginTelemetry.Capture(PostHogEventNames.PluginCommandCompleted, BuildProperties("completed"));
        }

        /// <summary>
        /// The workflow stopped at <paramref name="stage"/> because the user cancelled it.
        /// </summary>
        public void Cancel(string stage, string reason)
        {
            if (!TryTakeOutcome())
            {
                return;
            }

            Dictionary<string, object> properties = BuildProperties("cancelled");
            properties["cancel_stage"] = stage ?? string.Empty;
            properties["cancel_reason"] = reason ?? string.Empty;
            PluginTelemetry.Capture(PostHogEventNames.PluginCommandCancelled, properties);
        }

        /// <summary>
        /// The workflow failed with a known error.
        /// </summary>
        public void Fail(string errorCode, string errorMessage, string stage)
        {
            if (!TryTakeOutcome())
            {
                return;
            }

            Dictionary<string, object> properties = BuildProperties("failed");
            properties["error_code"] = errorCode ?? "unknown_error";
            properties["error_message"] = errorMessage ?? string.Empty;
            properties["error_stage"] = stage ?? string.Empty;
            PluginTelemetry.Capture(PostHogEventNames.PluginCommandFailed, properties);
        }

        /// <summary>
        /// The workflow failed with an exception; the exception itself goes to Sentry (sent only
        /// when Sentry was started with a DSN) so its stack trace is kept.
        /// </summary>
        public void Fail(Exception exception, string stage)
        {
            if (!TryTakeOutcome())
            {
                return;
            }

            Dictionary<string, object> properties = BuildProperties("failed");
            properties["error_code"] = exception?.GetType().Name ?? "unknown_error";
            properties["error_message"] = exception?.Message ?? string.Empty;
            properties["error_stage"] = stage ?? string.Empty;
            PluginTelemetry.Capture(PostHogEventNames.PluginCommandFailed, properties);

            if (exception != null)
            {
                try
                {
                    SentrySdk.CaptureException(exception, scope =>
                    {
                        scope.SetTag("workflow", _workflowName);
                        scope.SetTag("workflow_stage", stage ?? string.Empty);
                    });
                }
                catch (Exception)
                {
                    // Telemetry must never affect the workflow.
                }
            }
        }

        public void Dispose()
        {
            if (!TryTakeOutcome())
            {
                return;
            }

            Dictionary<string, object> properties = BuildProperties("failed");
            properties["error_code"] = "ended_without_outcome";
            PluginTelemetry.Capture(PostHogEventNames.PluginCommandFailed, properties);
        }

        private bool TryTakeOutcome()
        {
            lock (_lock)
            {
                if (_outcomeRecorded)
                {
                    return false;
                }

                _outcomeRecorded = true;
                _stopwatch.Stop();
                return true;
            }
        }

        private Dictionary<string, object> BuildProperties(string outcome)
        {
            Dictionary<string, object> properties = null;
            try
            {
                properties = _contextFactory?.Invoke();
            }
            catch (Exception)
            {
                properties = null;
            }

            properties = properties != null
                ? new Dictionary<string, object>(properties, StringComparer.Ordinal)
                : new Dictionary<string, object>(StringComparer.Ordinal);
            properties["command_name"] = _workflowName;
            if (!string.IsNullOrEmpty(_documentName) && !properties.ContainsKey("document_name"))
            {
                properties["document_name"] = System.IO.Path.GetFileName(_documentName);
            }

            if (outcome != null)
            {
                properties["outcome"] = outcome;
                properties["duration_ms"] = _stopwatch.ElapsedMilliseconds;
            }

            return properties;
        }
    }
}
