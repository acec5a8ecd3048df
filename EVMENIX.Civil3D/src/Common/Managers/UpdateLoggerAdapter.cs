using System;
using EVMENIX.Civil3D.Common.Loggers;
using Sentry;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// The update flow's logger: every line goes to the update log file (<see cref="UpdateLogger"/>)
    /// and to Sentry (messages as breadcrumbs, exceptions as events; nothing is sent while Sentry
    /// is not configured).
    /// </summary>
    public class UpdateLoggerAdapter : IUpdateLogger
    {
        private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(2);

        public void LogMessage(string message)
        {
            UpdateLogger.Instance.LogMessage(message);
            SentrySdk.AddBreadcrumb(message, "update");
        }

        public void LogException(string message, Exception ex)
        {
            UpdateLogger.Instance.LogException(message, ex);
            SentrySdk.AddBreadcrumb(message, "update", level: BreadcrumbLevel.Error);
            if (ex != null)
            {
                SentrySdk.CaptureException(ex);
            }
        }

        /// <summary>
        /// Sends what Sentry still holds, so the log of an update reaches it before the host quits
        /// to install; returns at once when Sentry holds nothing.
        /// </summary>
        public void FlushLogBuffer()
        {
            SentrySdk.Flush(FlushTimeout);
        }
    }
}
