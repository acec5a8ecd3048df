using System;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Carries one progress message of a long process. A subscriber asks the process to stop by
    /// setting Cancel; the raiser reads it back after the event returns.
    /// </summary>
    public class LongProcessingProgressEventArgs : EventArgs
    {
        public LongProcessingProgressEventArgs(string progressDescription)
        {
            ProgressDescription = progressDescription;
        }

        /// <summary>
        /// The progress message of this step.
        /// </summary>
        public string ProgressDescription { get; }

        /// <summary>
        /// Set by a subscriber to ask the running process to stop.
        /// </summary>
        public bool Cancel { get; set; }
    }
}
