using System;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// The update flow's logger in the companion: every line goes to the companion's log.
/// </summary>
internal sealed class DesktopUpdateLogger : IUpdateLogger
{
    public void LogMessage(string message)
    {
        WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] " + message);
    }

    public void LogException(string message, Exception ex)
    {
        WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] " + message, ex);
    }

    /// <summary>
    /// Each line is written at once, so nothing is held back.
    /// </summary>
    public void FlushLogBuffer()
    {
    }
}
