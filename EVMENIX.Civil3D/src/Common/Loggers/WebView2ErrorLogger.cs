using System;
using System.Diagnostics;
using System.IO;

namespace EVMENIX.Civil3D.Common.Loggers
{
    /// <summary>
    /// Logs WebView2 errors to a file for debugging purposes.
    /// </summary>
    public class WebView2ErrorLogger
    {
        private readonly string _logFilePath;

        /// <summary>
        /// Initializes a new instance of the WebView2ErrorLogger class.
        /// </summary>
        /// <param name="logFilePath">The path to the log file.</param>
        public WebView2ErrorLogger(string logFilePath)
        {
            // The logFilePath argument is ignored; the file always comes from the shared log
            // initializer under a fixed name.
            _logFilePath = LoggerInitializer.InitializeLogFile("WebView2Errors.log", true);

        }

        /// <summary>
        /// Logs a WebView2 error to the log file.
        /// </summary>
        /// <param name="ex">The exception that occurred.</param>
        public void Log(Exception ex)
        {
            using StreamWriter sw = new(_logFilePath, true);
            // The message and stack trace of an inner exception are not written.
            sw.WriteLine($"[{DateTime.Now}] Exception: {ex.Message}");
            sw.WriteLine($"Stack Trace: {ex.StackTrace}");
            sw.WriteLine($"HResult: {ex.HResult}");
            sw.WriteLine("----------------------------------------------------");
        }
    }
}
