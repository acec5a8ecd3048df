using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Configuration
{
    /// <summary>
    /// What the plug-in was doing: its open screen (route and modal), drawing, project and current
    /// operation, in the process and session that recorded it. Written by the plug-in and read by
    /// the desktop companion to attribute crashes and reports.
    /// </summary>
    public class PluginSessionSnapshot
    {
        public int ProcessId { get; set; }

        /// <summary>
        /// Differs for every plug-in process, even when a process id is reused.
        /// </summary>
        public string ProcessSessionId { get; set; }

        /// <summary>
        /// Differs for every screen session the plug-in opened in the process.
        /// </summary>
        public string RunId { get; set; }

        public int ManagedThreadId { get; set; }

        public string Route { get; set; }

        public string ModalName { get; set; }

        public string DrawingName { get; set; }

        public string ProjectId { get; set; }

        /// <summary>
        /// Default when no screen session was ever opened.
        /// </summary>
        public DateTime SessionStartedUtc { get; set; }

        /// <summary>
        /// Null while the session is open.
        /// </summary>
        public DateTime? SessionEndedUtc { get; set; }

        /// <summary>
        /// The last time the plug-in recorded a session or operation step.
        /// </summary>
        public DateTime? LastHeartbeatUtc { get; set; }

        /// <summary>
        /// The long operation last recorded (e.g. "cad-export") and its step (e.g. "transaction-start").
        /// </summary>
        public string Operation { get; set; }

        public string Stage { get; set; }

        public Dictionary<string, string> OperationContext { get; set; }

        /// <summary>
        /// Set when a snapshot is read for a moment: true when the session was open around it.
        /// </summary>
        public bool WasActiveNearCrash { get; set; }

        public PluginSessionSnapshot Clone()
        {
            var clone = (PluginSessionSnapshot)MemberwiseClone();
            clone.OperationContext = OperationContext == null ? null : new Dictionary<string, string>(OperationContext);
            return clone;
        }
    }
}
