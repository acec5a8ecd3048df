using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Loggers
{
    /// <summary>
    /// The log of the grading line work: operations, warnings and errors of every step, written to
    /// a file per day while debug logging is enabled. <see cref="Debug"/> also echoes its message on
    /// the active drawing's command line.
    /// </summary>
    public class GradingFeatureLinesLogger : BaseLogger
    {
        private static readonly Lazy<GradingFeatureLinesLogger> _instance =
            new Lazy<GradingFeatureLinesLogger>(() => new GradingFeatureLinesLogger());

        public static GradingFeatureLinesLogger Instance => _instance.Value;

        private GradingFeatureLinesLogger() : base($"GradingFeatureLines_{DateTime.Now:yyyyMMdd}.log", true)
        {
        }

        /// <summary>
        /// Writes a debug message to the log and the active drawing's command line, only while debug
        /// logging is enabled.
        /// </summary>
        public static void Debug(string message, params object[] args)
        {
            if (!DocumentManager.EnableDebugLogging)
            {
                return;
            }

            if (args.Length > 0)
            {
                message = string.Format(message, args);
            }

            Instance.Write(LogLevel.Debug, message);
            try
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message);
            }
            catch (InvalidOperationException)
            {
                // No command line to echo to.
            }
        }

        /// <summary>
        /// Writes a failure of a step as a debug message.
        /// </summary>
        public static void Debug(string operation, string message, Exception ex)
        {
            Debug($"\n{operation}: {message}: {ex?.Message}\n");
        }

        public void LogOperation(string operation, string details = null, IDictionary<string, object> data = null)
        {
            Write(LogLevel.Info, Compose(operation, details, data));
        }

        public void LogWarning(string operation, string details = null, IDictionary<string, object> data = null)
        {
            Write(LogLevel.Warning, Compose(operation, details, data));
        }

        public void LogError(string operation, string message, Exception ex = null, IDictionary<string, object> customProperties = null)
        {
            LogException(Compose(operation, message, null), ex, customProperties);
        }

        /// <summary>
        /// Records a read or write of the drawing's JSON data and whether it succeeded.
        /// </summary>
        public void LogJsonOperation(
            string operation,
            string details,
            string path,
            bool success,
            string error = null,
            IDictionary<string, object> metrics = null,
            IDictionary<string, object> additionalInfo = null,
            IDictionary<string, object> metadata = null)
        {
            var builder = new StringBuilder(Compose(operation, details, null))
                .Append(" path=").Append(path)
                .Append(success ? " succeeded" : " failed");
            if (!string.IsNullOrEmpty(error))
            {
                builder.Append(": ").Append(error);
            }

            AppendProperties(builder, metrics);
            AppendProperties(builder, additionalInfo);
            AppendProperties(builder, metadata);
            Write(success ? LogLevel.Info : LogLevel.Error, builder.ToString());
        }

        private static string Compose(string operation, string details, IDictionary<string, object> data)
        {
            var builder = new StringBuilder(operation ?? string.Empty);
            if (!string.IsNullOrEmpty(details))
            {
                builder.Append(" | ").Append(details);
            }

            AppendProperties(builder, data);
            return builder.ToString();
        }
    }
}
