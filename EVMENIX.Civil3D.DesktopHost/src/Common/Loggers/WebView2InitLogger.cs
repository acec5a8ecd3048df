/*
 * Appends timestamped diagnostic entries to DesktopHost.log in the logs directory through one
 * lazily created, process-wide instance. Each entry holds a UTC timestamp and the message. If an
 * exception is given, the entry adds its full type name, message and stack trace, plus one level
 * of inner exception. Writes happen under a lock so entries from different threads do not
 * interleave, and write failures are swallowed.
 */
using System.Text;
using EVMENIX.Civil3D.Common.Configuration;

namespace EVMENIX.Civil3D.Common.Loggers;

public sealed class WebView2InitLogger
{
    /// <summary>
    /// Lazy&lt;T&gt; creates its value thread-safely by default, so concurrent first calls still
    /// produce one instance and resolve the path once.
    /// </summary>
    private static readonly Lazy<WebView2InitLogger> LazyInstance = new(() => new WebView2InitLogger());

    private readonly string _logFilePath;
    private readonly object _syncRoot = new();

    private WebView2InitLogger()
    {
        _logFilePath = Path.Combine(DesktopHostPaths.GetLogsDirectoryPath(), "DesktopHost.log");
    }

    public static WebView2InitLogger Instance => LazyInstance.Value;

    public void LogMessage(string message, Exception? ex = null)
    {
        var builder = new StringBuilder();
        builder.Append('[').Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] ").Append(message ?? string.Empty);

        if (ex is not null)
        {
            builder.AppendLine().Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
            if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            {
                builder.AppendLine().Append(ex.StackTrace);
            }

            if (ex.InnerException is not null)
            {
                builder.AppendLine().Append("Inner: ").Append(ex.InnerException.GetType().FullName)
                    .Append(": ").Append(ex.InnerException.Message);
                if (!string.IsNullOrWhiteSpace(ex.InnerException.StackTrace))
                {
                    builder.AppendLine().Append(ex.InnerException.StackTrace);
                }
            }
        }

        // The trailing newline separates entries, because the builder itself ends without one.
        var payload = builder + Environment.NewLine;

        try
        {
            lock (_syncRoot)
            {
                File.AppendAllText(_logFilePath, payload);
            }
        }
        catch
        {
            // Logging must never throw.
        }
    }
}
