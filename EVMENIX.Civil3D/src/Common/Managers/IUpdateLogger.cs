using System;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Interface for logging in UpdateManager - allows mocking in tests
    /// Sends logs to Sentry via EVMENIXLogger
    /// </summary>
    public interface IUpdateLogger
    {
        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="message">Message to log</param>
        void LogMessage(string message);

        /// <summary>
        /// Log an exception
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="ex">Exception to log</param>
        void LogException(string message, Exception ex);

        /// <summary>
        /// Flushes buffered log messages to Sentry.
        /// No-op if nothing is buffered.
        /// </summary>
        void FlushLogBuffer();
    }
}
