/*
 * Writes trace messages at info, warning and error levels.
 */
namespace EVMENIX.Civil3D.Common.Managers;

public interface ITraceLogger
{
    void TraceInfo(string message);

    void TraceWarning(string message);

    void TraceError(string message);
}
