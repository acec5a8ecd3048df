using System;
using System.Threading;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Counts the edits made to the watched drawing, so cached results (the wizard's wrapped
    /// geometry preview) can tell whether the drawing changed since they were made. The live layer
    /// sync starts and stops the tracking and reports every object appended, modified or erased.
    /// Each start opens a new epoch, so a counter value from an earlier tracking period never
    /// matches a later one.
    /// </summary>
    public static class DrawingRevisionTracker
    {
        private static readonly object _lock = new object();
        private static string? _documentName;
        private static string? _epoch;
        private static long _revision;

        /// <summary>
        /// Starts tracking the named drawing with a new epoch and the counter at zero; tracking of
        /// any earlier drawing ends.
        /// </summary>
        public static void Start(string documentName)
        {
            lock (_lock)
            {
                _documentName = documentName;
                _epoch = string.IsNullOrEmpty(documentName) ? null : Guid.NewGuid().ToString("N");
                Interlocked.Exchange(ref _revision, 0);
            }
        }

        /// <summary>
        /// Ends tracking. Until the next start no drawing has an epoch, so no cached entry can match.
        /// </summary>
        public static void Stop()
        {
            lock (_lock)
            {
                _documentName = null;
                _epoch = null;
                Interlocked.Exchange(ref _revision, 0);
            }
        }

        /// <summary>
        /// Records one edit of the tracked drawing. Does nothing while no drawing is tracked.
        /// </summary>
        public static void NoteChange()
        {
            lock (_lock)
            {
                if (_epoch == null)
                {
                    return;
                }

                _revision++;
            }
        }

        /// <summary>
        /// The epoch of the named drawing, or null when that drawing is not the one being tracked
        /// (then edits to it are not counted and nothing cached for it can be trusted).
        /// </summary>
        public static string? CurrentEpoch(string? documentName)
        {
            lock (_lock)
            {
                return IsTracked(documentName) ? _epoch : null;
            }
        }

        /// <summary>
        /// The number of edits counted for the named drawing in the current epoch; 0 when it is
        /// not tracked.
        /// </summary>
        public static long CurrentRevision(string? documentName)
        {
            lock (_lock)
            {
                return IsTracked(documentName) ? _revision : 0;
            }
        }

        private static bool IsTracked(string? documentName)
        {
            return _epoch != null
                && !string.IsNullOrEmpty(documentName)
                && string.Equals(documentName, _documentName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
