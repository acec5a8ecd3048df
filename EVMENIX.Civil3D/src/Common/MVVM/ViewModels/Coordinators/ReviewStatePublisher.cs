using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    /// <summary>
    /// Orders and merges the review's state publishes (JSON save and page refresh). Publishing is
    /// idempotent, since each publish writes the current state, so requests that wait are merged:
    /// at most one request waits for the running drain, and requests made during an autofix batch
    /// are held in one pending request until the batch takes them.
    /// </summary>
    public sealed class ReviewStatePublisher
    {
        private readonly object _lock = new object();
        private ReviewStatePublishRequest? _queued;
        private ReviewStatePublishRequest? _pendingForBatch;
        private bool _draining;
        private long _enqueuedCount;
        private long _mergedCount;

        /// <summary>
        /// Adds a request. With <paramref name="awaitBackground"/> (an autofix batch or a debounced
        /// burst is collecting) it joins the pending batch request and false is returned. Otherwise
        /// it joins the drain queue; true is returned when no drain is running, meaning the caller
        /// must start one.
        /// </summary>
        public bool Enqueue(ReviewStatePublishRequest request, bool awaitBackground = false)
        {
            if (request == null)
            {
                return false;
            }

            lock (_lock)
            {
                _enqueuedCount++;
                if (awaitBackground)
                {
                    if (_pendingForBatch == null)
                    {
                        _pendingForBatch = request.Copy();
                    }
                    else
                    {
                        _pendingForBatch.MergeFrom(request);
                        _mergedCount++;
                    }

                    return false;
                }

                if (_queued == null)
                {
                    _queued = request.Copy();
                }
                else
                {
                    _queued.MergeFrom(request);
                    _mergedCount++;
                }

                if (_draining)
                {
                    return false;
                }

                _draining = true;
                return true;
            }
        }

        /// <summary>
        /// Takes the waiting request for the drain. When none waits the drain is marked finished,
        /// so the next <see cref="Enqueue"/> starts a new one.
        /// </summary>
        public bool TryTakeNext(out ReviewStatePublishRequest request)
        {
            lock (_lock)
            {
                if (_queued != null)
                {
                    request = _queued;
                    _queued = null;
                    return true;
                }

                _draining = false;
                request = null!;
                return false;
            }
        }

        /// <summary>
        /// Takes the request collected for the batch, or an empty request (no work) when nothing
        /// was collected.
        /// </summary>
        public ReviewStatePublishRequest TakePendingForBatch()
        {
            lock (_lock)
            {
                var pending = _pendingForBatch ?? new ReviewStatePublishRequest();
                _pendingForBatch = null;
                return pending;
            }
        }

        /// <summary>
        /// Trace metadata describing a request and the publisher's queue state.
        /// </summary>
        public Dictionary<string, object> BuildTraceMetadata(ReviewStatePublishRequest request)
        {
            lock (_lock)
            {
                return new Dictionary<string, object>
                {
                    ["persist_json"] = request?.PersistJson ?? false,
                    ["refresh_ui"] = request?.RefreshUi ?? false,
                    ["reason"] = request?.Reason ?? string.Empty,
                    ["ui_operation"] = request?.UiOperation ?? string.Empty,
                    ["trace_session_id"] = request?.TraceSessionId ?? string.Empty,
                    ["publisher_draining"] = _draining,
                    ["publisher_has_queued"] = _queued != null,
                    ["publisher_has_batch_pending"] = _pendingForBatch != null,
                    ["publisher_enqueued_count"] = _enqueuedCount,
                    ["publisher_merged_count"] = _mergedCount
                };
            }
        }
    }
}
