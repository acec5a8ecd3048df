/*
 * Holds one constant byte count, named as the attachment size ceiling.
 */
namespace EVMENIX.Civil3D.Common.Configuration;

internal static class BugReportUploadLimits
{
    internal const long MaxAttachmentBytes = 21_474_836_480L;
}
