/*
 * Abstracts scheduling an installer launch to follow either one process id exiting or named
 * processes exiting, returning an int result, plus quitting the application.
 */
using EVMENIX.Models;

namespace EVMENIX.Civil3D.Common.Managers;

public interface IProcessLauncher
{
    int CurrentProcessId { get; }

    int SchedulePostExitLaunch(
        string installerPath,
        UpdateIdentity expectedUpdate,
        int waitForProcessId,
        string? scheduledLeaseId = null);

    int ScheduleLaunchAfterProcessesExit(
        string installerPath,
        UpdateIdentity expectedUpdate,
        string[] processNames,
        string? scheduledLeaseId = null);

    void QuitApplication();
}
