/*
 * Gives each logger one file, resolved once by LoggerInitializer at construction and appended to
 * on every write. LogMessage and LogException both end in Write, which checks IsEnabled, stamps
 * the line with local time and level, and appends it under a lock. Subclasses can remove the
 * debug-logging gate by overriding RequiresEnableDebugLogging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Loggers
{
    /// <summary>
    /// Appends timestamped lines to one log file. Unless a logger says otherwise, it writes only
    /// while debug logging is enabled (<see cref="DocumentManager.EnableDebugLogging"/>).
    /// </summary>
    public abstract class BaseLogger
    {
        /// <summary>
        /// The lock is per instance, so it orders only the writes made through this logger object.
        /// </summary>
        private readonly object _syncRoot = new object();

        protected BaseLogger(string fileName, bool append)
        {
            LogFilePath = LoggerInitializer.InitializeLogFile(fileName, append);
        }

        public string LogFilePath { get; }

        protected virtual bool RequiresEnableDebugLogging => true;

        /// <summary>
        /// True when the logger doesn't need the flag, or when debug logging is switched on.
        /// </summary>
        protected bool IsEnabled => !RequiresEnableDebugLogging || DocumentManager.EnableDebugLogging;

        public void LogMessage(string message, LogLevel level)
        {
            Write(level, message);
        }

        public void LogException(string message, Exception ex, IDictionary<string, object> properties)
        {
            // For example, "Save failed" with properties {Id=3} becomes "Save failed {Id=3}",
            // followed by the exception type and message on the next line and the stack trace
            // after that.
            var builder = new StringBuilder(message ?? string.Empty);
            AppendProperties(builder, properties);
            if (ex != null)
            {
                builder.AppendLine().Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
                if (!string.IsNullOrWhiteSpace(ex.StackTrace))
                {
                    builder.AppendLine().Append(ex.StackTrace);
                }
            }

            Write(LogLevel.Error, builder.ToString());
        }

        protected static void AppendProperties(StringBuilder builder, IDictionary<string, object> properties)
        {
            // A null or empty property map adds nothing, not even the braces.
            if (properties == null || properties.Count == 0)
            {
                return;
            }

            builder.Append(" {")
                .Append(string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}")))
                .Append('}');
        }

        protected void Write(LogLevel level, string message)
        {
            if (!IsEnabled)
            {
                return;
            }

            // Only the message's outer whitespace is trimmed, so inner line breaks stay; a null
            // message leaves empty text after the level.
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message?.Trim()}{Environment.NewLine}";
            try
            {
                lock (_syncRoot)
                {
                    File.AppendAllText(LogFilePath, line);
                }
            }
            catch (IOException)
            {
                // Logging must never break the work it describes.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
