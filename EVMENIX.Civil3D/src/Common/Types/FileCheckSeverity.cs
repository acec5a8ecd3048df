/*
 * Severity levels that file check rules give their defects.
 */
namespace EVMENIX.Civil3D.Common.Types
{
    public enum FileCheckSeverity
    {
        Hard,
        Warning,
    }
}
