/*
 * Minimal logging contract for surface work: one informational message sink.
 */
namespace EVMENIX.Civil3D.Common.Commands
{
    public interface ISurfaceLogger
    {
        void Info(string message);
    }
}
