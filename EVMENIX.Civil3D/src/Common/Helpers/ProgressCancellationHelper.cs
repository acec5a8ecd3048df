using System;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// The shared cancel flag of a long grading run. A command resets it when it starts, the
    /// progress UI or an approval gate requests cancellation, and the work checks it between steps
    /// and winds down through HandleCancellation.
    /// </summary>
    public static class ProgressCancellationHelper
    {
        private static readonly object _sync = new object();
        private static CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Starts a fresh run: a cancel left over from an earlier run no longer counts.
        /// </summary>
        public static void ResetToken()
        {
            lock (_sync)
            {
                _tokenSource.Dispose();
                _tokenSource = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Requests cancellation of the current run.
        /// </summary>
        public static void Cancel()
        {
            lock (_sync)
            {
                if (!_tokenSource.IsCancellationRequested)
                {
                    _tokenSource.Cancel();
                    _logger.LogOperation("ProgressCancellation.Cancel", "Cancellation requested for the current run");
                }
            }
        }

        public static bool IsCancellationRequested()
        {
            lock (_sync)
            {
                return _tokenSource.IsCancellationRequested;
            }
        }

        /// <summary>
        /// Tells the user on the document's command line that the run was cancelled and logs it.
        /// A null document only logs.
        /// </summary>
        public static void HandleCancellation(Document document)
        {
            _logger.LogOperation("ProgressCancellation.Handle", "Run stopped after cancellation",
                new System.Collections.Generic.Dictionary<string, object> { { "DocumentName", document?.Name ?? string.Empty } });

            try
            {
                document?.Editor?.WriteMessage("\nOperation cancelled by user.\n");
            }
            catch (Exception ex)
            {
                _logger.LogError("ProgressCancellation.Handle", "Failed to report the cancellation", ex);
            }
        }
    }
}
