using System;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Raised by <see cref="FlagManager"/> when undo brings back an erased flag entity and its
    /// container is registered again.
    /// </summary>
    public class FlagUndoRestoredEventArgs : EventArgs
    {
        public string IssueId { get; set; }

        /// <summary>
        /// Handle string of the restored flag entity.
        /// </summary>
        public string FlagId { get; set; }

        /// <summary>
        /// Handle string of the edge the flag belongs to, when known.
        /// </summary>
        public string EdgeWrapperHandleId { get; set; }
    }
}
