using System;
using System.IO;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Loggers
{
    /// <summary>
    /// Logger for update-related operations.
    /// </summary>
    public class UpdateLogger : BaseLogger
    {
        private static readonly UpdateLogger _instance = new UpdateLogger();
        
        /// <summary>
        /// Gets the singleton instance of the UpdateLogger.
        /// </summary>
        public static UpdateLogger Instance => _instance;
        
        protected override bool RequiresEnableDebugLogging => false;
        
        private UpdateLogger() : base($"update_{DateTime.Now:yyyyMMdd_HHmmss}.log", true)
        {
            // Cleanup runs off the calling thread so creating the singleton does not wait on
            // directory scanning.
            Task.Run(() => CleanupOldLogs());
        }


        
        /// <summary>
        /// Logs an informational message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public void LogMessage(string message)
        {
            LogMessage(message, LogLevel.Info);
        }
        
        /// <summary>
        /// Logs an exception with a message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="ex">The exception to log.</param>
        public void LogException(string message, Exception ex)
        {
            LogException(message, ex, null);
        }

        public void CleanupOldLogs()
        {
            try
            {
                var directory = LoggerInitializer.GetBaseLogDirectory();
                
                if (!Directory.Exists(directory))
                {
                    return;
                }

                foreach (var file in Directory.GetFiles(directory, "update_*.log"))
                {
                    var fileInfo = new FileInfo(file);
                    // Age is judged by creation time, so a log created more than 30 days ago is
                    // deleted even if it was written to recently.
                    if (fileInfo.CreationTime < DateTime.Now.AddDays(-30))
                    {
                        try
                        {
                            File.Delete(file);
                            // This runs on a background task and can write to the current log
                            // while other threads also log to it.
                            LogMessage($"Deleted old log file: {file}");
                        }
                        catch (Exception ex)
                        {
                            // Don't log to file here as we're in the middle of cleaning up
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Don't log to file here as we're in the constructor
            }
        }
    }
}
