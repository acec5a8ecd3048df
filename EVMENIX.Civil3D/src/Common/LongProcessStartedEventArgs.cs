using System;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Carries what a long process announces when it starts: its caption, how many steps it
    /// expects and whether the user may stop it.
    /// </summary>
    public class LongProcessStartedEventArgs : EventArgs
    {
        public LongProcessStartedEventArgs(string description, int loopCount, bool canStop)
        {
            Description = description;
            LoopCount = loopCount;
            CanStop = canStop;
        }

        /// <summary>
        /// Caption shown while the process runs.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Number of steps the process expects; the progress total.
        /// </summary>
        public int LoopCount { get; }

        /// <summary>
        /// Whether a cancel control is offered for this process.
        /// </summary>
        public bool CanStop { get; }
    }
}
