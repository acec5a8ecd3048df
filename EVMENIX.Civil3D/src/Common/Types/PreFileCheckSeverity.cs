namespace EVMENIX.Civil3D.Common.Types
{
    /// <summary>
    /// Severity of a pre-file check defect.
    /// </summary>
    public enum PreFileCheckSeverity
    {
        /// <summary>
        /// Hard blocks the command gate; Warning does not.
        /// </summary>
        Hard,
        Warning
    }
}
