namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// How the main-thread CAD dispatcher admits a work item (first-batch policies only).
    /// </summary>
    public enum CadWorkPolicy
    {
        /// <summary>
        /// First-batch admission policies only.
        /// </summary>
        RequireQuiescence,
        GraphApprovalInspection
    }
}
