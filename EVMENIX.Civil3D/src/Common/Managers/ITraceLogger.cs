namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Interface for trace logging - allows mocking in tests
    /// </summary>
    public interface ITraceLogger
    {
        /// <summary>
        /// Log a trace info entry
        /// </summary>
        /// <param name="message">Message to log</param>
        void TraceInfo(string message);

        /// <summary>
        /// Log a trace warning entry
        /// </summary>
        /// <param name="message">Message to log</param>
        void TraceWarning(string message);

        /// <summary>
        /// Log a trace error entry
        /// </summary>
        /// <param name="message">Message to log</param>
        void TraceError(string message);
    }
}
