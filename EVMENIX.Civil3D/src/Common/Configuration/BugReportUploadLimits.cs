namespace EVMENIX.Civil3D.Common.Configuration
{
    /// <summary>
    /// Single source of truth for the bug-report attachment cap (20 GB).
    /// </summary>
    internal static class BugReportUploadLimits
    {
        /// <summary>
        /// The long suffix keeps the multiplication from overflowing int: 20 × 1024³ =
        /// 21,474,836,480.
        /// </summary>
        internal const long MaxAttachmentBytes = 20L * 1024 * 1024 * 1024;   // 20 GB
    }
}
