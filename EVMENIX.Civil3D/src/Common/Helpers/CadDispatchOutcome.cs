namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Outcome of a blocking CAD work item posted to the main-thread dispatcher.
    /// </summary>
    public enum CadDispatchOutcome
    {
        Executed,
        DocumentChanged,
        /// <summary>
        /// The dispatcher outcomes, without the Superseded outcome that CadWorkOutcome adds.
        /// </summary>
        TimedOut,
        Cancelled,
        Failed
    }
}
