using System;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// What the feature line, extension and error steps share: ExecuteAction runs the step under a
    /// progress meter, which the step drives through the ILongProcessingObject events, with
    /// throttled progress and a cancel flag set by the progress UI.
    /// </summary>
    public abstract class LongProcessingHandlerBase : ILongProcessingObject
    {
        /// <summary>
        /// Starting at MinValue makes the first throttled update always pass; steps reset it when
        /// they start.
        /// </summary>
        protected DateTime _lastProgressUpdate = DateTime.MinValue;
        protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Set when a progress subscriber asks to stop; nothing clears it.
        /// </summary>
        protected bool _cancel = false;

        public abstract void Execute();
        public abstract bool CanRun();

        /// <summary>
        /// Calls CanRun on every read, so derived checks are re-evaluated rather than cached.
        /// </summary>
        protected bool _canRun => CanRun();

        public void DoWork()
        {
            // Disposal follows Start, so the meter is disposed even if the step throws.
            using (ProcessingProgressMeter processingProgressMeter = new ProcessingProgressMeter(this))
            {
                processingProgressMeter.Start();
            }
        }

        public void ExecuteAction() => DoWork();

        /// <summary>
        /// Messages inside the 150 ms window are dropped rather than queued.
        /// </summary>
        protected void UpdateProgressWithThrottling(string message)
        {
            var now = DateTime.Now;
            if ((now - _lastProgressUpdate) >= MIN_PROGRESS_UPDATE_INTERVAL)
            {
                _lastProgressUpdate = now;
                OnProcessingProgressed(message);
            }
        }

        public event LongProcessStarted? ProcessingStarted;

        public event LongProcessingProgressed? ProcessingProgressed;

        public event EventHandler? ProcessingEnded;

        public event EventHandler? CloseProgressUIRequested;

        /// <summary>
        /// The step families name the cancel flag each their own way, so each declares this member
        /// and raises the event through RaiseProcessingStarted.
        /// </summary>
        public abstract void OnProcessingStarted(string description, int loopCount, bool canStop);

        protected void RaiseProcessingStarted(string description, int loopCount, bool showCancel)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, showCancel));
        }

        public void OnProcessingProgressed(string progressDescription)
        {
            var data = new LongProcessingProgressEventArgs(progressDescription);

            ProcessingProgressed?.Invoke(this, data);

            // Subscribers flag cancellation by setting Cancel on the args.
            if (data.Cancel)
            {
                _cancel = true;
            }
        }

        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }
    }
}
