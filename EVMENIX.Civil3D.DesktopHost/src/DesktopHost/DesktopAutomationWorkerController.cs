using System;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// This companion's identity as an automation worker: the testing-files page enrols it with a
/// worker id and token; the companion keeps the worker id for the rest of its run.
/// </summary>
internal sealed class DesktopAutomationWorkerController : IDesktopAutomationWorker
{
    private readonly object _lock = new();
    private string _workerId = string.Empty;

    internal static DesktopAutomationWorkerController Current { get; } = new();

    public string WorkerId
    {
        get
        {
            lock (_lock)
            {
                return _workerId;
            }
        }
    }

    /// <summary>
    /// A later enrolment replaces the earlier one.
    /// </summary>
    public void Enroll(string workerId, string token)
    {
        if (string.IsNullOrWhiteSpace(workerId))
        {
            throw new ArgumentException("A worker id is required.", nameof(workerId));
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException("A worker token is required.", nameof(token));
        }

        lock (_lock)
        {
            _workerId = workerId.Trim();
        }

        WebView2InitLogger.Instance.LogMessage("[DesktopHost][Automation] Enrolled automation worker " + workerId.Trim());
    }
}
