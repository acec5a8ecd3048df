using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The plug-in's calls of the desktop-shared <see cref="WebView2InitLogger"/> with a log level;
    /// the level is written before the message.
    /// </summary>
    public static class WebView2InitLoggerExtensions
    {
        public static void LogMessage(this WebView2InitLogger logger, string message, LogLevel level)
        {
            logger.LogMessage($"[{level}] {message}");
        }
    }
}
