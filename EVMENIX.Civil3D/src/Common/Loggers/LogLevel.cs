/*
 * Five log severities, ordered from Debug up to Fatal.
 */
namespace EVMENIX.Civil3D.Common.Loggers
{
    public enum LogLevel { Debug, Info, Warning, Error, Fatal }
}
