/*
 * Checks and terminates processes identified by their process id.
 */
namespace EVMENIX.Civil3D.Common.Managers;

public interface IRunningProcessProbe
{
    bool IsProcessRunning(int processId);

    void TerminateProcess(int processId);
}
