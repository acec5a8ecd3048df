/*
 * Exposes a worker id and enrollment using an id and token.
 */
namespace EVMENIX.Civil3D.DesktopHost;

internal interface IDesktopAutomationWorker
{
    string WorkerId { get; }

    void Enroll(string workerId, string token);
}
