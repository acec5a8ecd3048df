namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// The outcome of drawing a review flag: whether it was created, the handle of the flag
    /// entity, and the error when it was not.
    /// </summary>
    public class FlagCreationResult
    {
        public bool Success { get; set; }

        /// <summary>
        /// Handle string of the created flag entity; null when creation failed.
        /// </summary>
        public string FlagId { get; set; }

        public string ErrorMessage { get; set; }
    }
}
