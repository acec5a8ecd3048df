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
        GraphApprovalInspection,
        /// <summary>
        /// Normal admission and normal place in the queue (as a priority) or quiescence (as a
        /// work policy).
        /// </summary>
        Default,
        /// <summary>
        /// As a priority: the work goes to the front of the queue and may run while a graph
        /// approval of its session waits.
        /// </summary>
        PriorityOnGradingQueue
    }
}
