using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    /// <summary>
    /// The queue of postponed flag erases. One flag is queued at most once until its request is
    /// completed, and the queue tells the caller when a drain worker must be started: on the
    /// first enqueue after the previous worker found the queue empty.
    /// </summary>
    public sealed class DeferredFlagCleanupQueue
    {
        private readonly object _lock = new object();
        private readonly Queue<DeferredFlagCleanupRequest> _queue = new Queue<DeferredFlagCleanupRequest>();
        // Flags queued or being erased, compared ignoring case.
        private readonly HashSet<string> _activeFlagIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _workerRunning;

        /// <summary>Requests waiting to be taken.</summary>
        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _queue.Count;
                }
            }
        }

        /// <summary>
        /// Queues the request. Returns false for a request without a flag and for a flag that is
        /// already queued or being erased (then <paramref name="isDuplicate"/> is true).
        /// <paramref name="startWorker"/> is true when no drain worker is running.
        /// </summary>
        public bool Enqueue(DeferredFlagCleanupRequest request, out bool startWorker, out bool isDuplicate)
        {
            startWorker = false;
            isDuplicate = false;
            if (request == null || string.IsNullOrWhiteSpace(request.FlagId))
            {
                return false;
            }

            lock (_lock)
            {
                if (!_activeFlagIds.Add(request.FlagId))
                {
                    isDuplicate = true;
                    return false;
                }

                request.QueueDepthOnEnqueue = _queue.Count;
                _queue.Enqueue(request);
                if (!_workerRunning)
                {
                    _workerRunning = true;
                    startWorker = true;
                }

                return true;
            }
        }

        /// <summary>
        /// Takes the next request. When the queue is empty the worker is marked stopped, so the
        /// next enqueue asks for a new one. The flag stays active until <see cref="Complete"/>.
        /// </summary>
        public bool TryDequeue(out DeferredFlagCleanupRequest request)
        {
            lock (_lock)
            {
                if (_queue.Count > 0)
                {
                    request = _queue.Dequeue();
                    return true;
                }

                _workerRunning = false;
                request = null!;
                return false;
            }
        }

        /// <summary>
        /// Ends a request taken from the queue, so its flag can be queued again.
        /// </summary>
        public void Complete(DeferredFlagCleanupRequest request)
        {
            if (request?.FlagId == null)
            {
                return;
            }

            lock (_lock)
            {
                _activeFlagIds.Remove(request.FlagId);
            }
        }

        /// <summary>
        /// True while an erase of this flag is queued or running.
        /// </summary>
        public bool IsActive(string flagId)
        {
            if (string.IsNullOrWhiteSpace(flagId))
            {
                return false;
            }

            lock (_lock)
            {
                return _activeFlagIds.Contains(flagId);
            }
        }
    }
}
