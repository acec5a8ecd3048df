using System.Threading;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    /// <summary>
    /// Owns the cancellation of the review's delayed autofocus work: the short delay before
    /// autofocus after a trim/extend fix, the quiet-time wait before a deferred autofocus, and the
    /// viewer refresh worker after a batch. Each kind has a token that grows with every request or
    /// cancel, so a worker can tell whether it is still the current one.
    /// </summary>
    public sealed class AutofocusCoordinator
    {
        private readonly object _lock = new object();
        private int _trimExtendDelayToken;
        private CancellationTokenSource? _trimExtendDelayCancellation;
        private int _viewerRefreshWorkerToken;
        private CancellationTokenSource? _viewerRefreshWorkerCancellation;
        private CancellationTokenSource? _quietWaitCancellation;

        /// <summary>
        /// A requested trim/extend autofocus delay: its token, the issue to focus, the trace
        /// session and the token that cancels the delay.
        /// </summary>
        public sealed class AutofocusDelayRequest
        {
            public AutofocusDelayRequest(int token, string anchorIssueId, string? traceSessionId, CancellationToken cancellationToken)
            {
                Token = token;
                AnchorIssueId = anchorIssueId;
                TraceSessionId = traceSessionId;
                CancellationToken = cancellationToken;
            }

            public int Token { get; }
            public string AnchorIssueId { get; }
            public string? TraceSessionId { get; }
            public CancellationToken CancellationToken { get; }
        }

        /// <summary>
        /// Cancels the running trim/extend delay, if any, and starts a new one for the anchor issue.
        /// </summary>
        public AutofocusDelayRequest RequestTrimExtendDelay(string anchorIssueId, string? traceSessionId)
        {
            lock (_lock)
            {
                CancelAndForget(ref _trimExtendDelayCancellation);
                _trimExtendDelayCancellation = new CancellationTokenSource();
                var token = ++_trimExtendDelayToken;
                return new AutofocusDelayRequest(token, anchorIssueId, traceSessionId, _trimExtendDelayCancellation.Token);
            }
        }

        /// <summary>
        /// Cancels the trim/extend delay and returns the new token, so no earlier delay is current.
        /// </summary>
        public int CancelTrimExtendDelay()
        {
            lock (_lock)
            {
                CancelAndForget(ref _trimExtendDelayCancellation);
                return ++_trimExtendDelayToken;
            }
        }

        public bool IsCurrentTrimExtendDelay(int token)
        {
            lock (_lock)
            {
                return token == _trimExtendDelayToken;
            }
        }

        /// <summary>
        /// Cancels the running viewer refresh worker and starts a new one; returns its token and
        /// hands out its cancellation source.
        /// </summary>
        public int ReplaceViewerRefreshWorker(out CancellationTokenSource cancellationSource)
        {
            lock (_lock)
            {
                CancelAndForget(ref _viewerRefreshWorkerCancellation);
                _viewerRefreshWorkerCancellation = new CancellationTokenSource();
                cancellationSource = _viewerRefreshWorkerCancellation;
                return ++_viewerRefreshWorkerToken;
            }
        }

        /// <summary>
        /// Cancels the viewer refresh worker and returns the new token.
        /// </summary>
        public int CancelViewerRefreshWorker()
        {
            lock (_lock)
            {
                CancelAndForget(ref _viewerRefreshWorkerCancellation);
                return ++_viewerRefreshWorkerToken;
            }
        }

        public bool IsCurrentViewerRefreshWorker(int token)
        {
            lock (_lock)
            {
                return token == _viewerRefreshWorkerToken;
            }
        }

        /// <summary>
        /// Cancels the running quiet-time wait and returns the source of a new one.
        /// </summary>
        public CancellationTokenSource ReplaceQuietWait()
        {
            lock (_lock)
            {
                CancelAndForget(ref _quietWaitCancellation);
                _quietWaitCancellation = new CancellationTokenSource();
                return _quietWaitCancellation;
            }
        }

        /// <summary>
        /// Cancels the quiet-time wait; true when one was waiting.
        /// </summary>
        public bool CancelQuietWait()
        {
            lock (_lock)
            {
                var hadWait = _quietWaitCancellation != null;
                CancelAndForget(ref _quietWaitCancellation);
                return hadWait;
            }
        }

        private static void CancelAndForget(ref CancellationTokenSource? source)
        {
            if (source == null)
            {
                return;
            }

            try
            {
                source.Cancel();
            }
            catch (System.ObjectDisposedException)
            {
            }

            // Not disposed: a worker may still read the token of a source it was handed.
            source = null;
        }
    }
}
