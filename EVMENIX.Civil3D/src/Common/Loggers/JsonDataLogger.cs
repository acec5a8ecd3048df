using System;

namespace EVMENIX.Civil3D.Common.Loggers
{
    /// <summary>
    /// The log of the JSON data the plug-in reads, writes and exchanges with the web pages, written
    /// while debug logging is enabled.
    /// </summary>
    public class JsonDataLogger : BaseLogger
    {
        private static readonly Lazy<JsonDataLogger> _instance = new Lazy<JsonDataLogger>(() => new JsonDataLogger());

        public static JsonDataLogger Instance => _instance.Value;

        private JsonDataLogger() : base($"JsonData_{DateTime.Now:yyyyMMdd}.log", true)
        {
        }

        public void LogJsonOperation(string operation, string source, string message, string details = null)
        {
            string line = $"{operation} | {source} | {message}";
            Write(LogLevel.Info, string.IsNullOrEmpty(details) ? line : $"{line} | {details}");
        }

        public void LogJsonError(string operation, string source, Exception ex)
        {
            LogException($"{operation} | {source}", ex, null);
        }
    }
}
