namespace EVMENIX.Civil3D.Common.Helpers
{
    public enum CadWorkOutcome
    {
        Executed,
        /// <summary>
        /// Another work item replaced this one before it ran.
        /// </summary>
        Superseded,
        DocumentChanged,
        TimedOut,
        Cancelled,
        Failed,
        /// <summary>
        /// The same outcome as <see cref="Executed"/>, under the name the review code uses.
        /// </summary>
        Completed = Executed
    }
}
