using System;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    /// <summary>
    /// A flag erase the review postpones until the autofix that caused it has settled: which flag
    /// and issue, why and from where it was queued, and the drawing it belongs to, so a request
    /// from another drawing can be skipped.
    /// </summary>
    public sealed class DeferredFlagCleanupRequest
    {
        public string? IssueId { get; set; }
        public string? LineId { get; set; }
        public string? FlagId { get; set; }
        public string? IssueType { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string? TraceSessionId { get; set; }
        public string? DrawingId { get; set; }
        public string? PersistentFileId { get; set; }

        /// <summary>Name of the drawing that was active when the request was made.</summary>
        public string DocumentName { get; set; } = string.Empty;

        /// <summary>When true the viewer's focus on the flag is cleared before the erase.</summary>
        public bool ViewerFocusCleanupFirst { get; set; }

        public DateTimeOffset QueuedAtUtc { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>How many requests were waiting when this one was queued; set by the queue.</summary>
        public int QueueDepthOnEnqueue { get; internal set; }
    }
}
