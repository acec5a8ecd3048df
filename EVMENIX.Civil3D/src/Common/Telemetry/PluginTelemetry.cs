using System;
using System.Collections.Generic;
using System.Globalization;
using EVMENIX.Civil3D.Common.Services;
using Sentry;

namespace EVMENIX.Civil3D.Common.Telemetry
{
    /// <summary>
    /// Records the plug-in's product events (names in <see cref="PostHogEventNames"/> and the
    /// snake_case names of the callers) with their properties. An event becomes a Sentry
    /// breadcrumb, which Sentry sends with a later error report only when it was started with a
    /// configured DSN, and a line in the automation event log when that is switched on. Nothing is
    /// sent from here, and recording never throws into the caller.
    /// </summary>
    public static class PluginTelemetry
    {
        public const string BreadcrumbCategory = "telemetry";

        public static void Capture(string eventName, Dictionary<string, object> properties)
        {
            if (string.IsNullOrWhiteSpace(eventName))
            {
                return;
            }

            try
            {
                var data = new Dictionary<string, string>(StringComparer.Ordinal);
                if (properties != null)
                {
                    foreach (KeyValuePair<string, object> entry in properties)
                    {
                        data[entry.Key] = entry.Value == null
                            ? null
                            : Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
                    }
                }

                SentrySdk.AddBreadcrumb(eventName, BreadcrumbCategory, "info", data);
                Civil3dE2EEventSink.Record(
                    eventName,
                    null,
                    properties == null ? null : new Dictionary<string, object>(properties));
            }
            catch (Exception)
            {
                // Telemetry must never affect the workflow.
            }
        }

        /// <summary>
        /// Builds the context only now, adds the event's own properties over it and records it. A
        /// context that cannot be built is replaced by an empty one.
        /// </summary>
        public static void CaptureWithContext(
            string eventName,
            Func<Dictionary<string, object>> contextFactory,
            Dictionary<string, object> properties)
        {
            Dictionary<string, object> context = null;
            try
            {
                context = contextFactory?.Invoke();
            }
            catch (Exception)
            {
                context = null;
            }

            var merged = context != null
                ? new Dictionary<string, object>(context, StringComparer.Ordinal)
                : new Dictionary<string, object>(StringComparer.Ordinal);
            if (properties != null)
            {
                foreach (KeyValuePair<string, object> entry in properties)
                {
                    merged[entry.Key] = entry.Value;
                }
            }

            Capture(eventName, merged);
        }
    }
}
