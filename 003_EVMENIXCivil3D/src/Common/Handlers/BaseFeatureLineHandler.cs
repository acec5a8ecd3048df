using System;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Base of the feature line steps (get, create, add PI points, delete, sync elevations).
    /// Derived steps supply Execute, CanRun and their process type; ExecuteAction runs the step
    /// under a progress meter, which the step drives through the ILongProcessingObject events.
    /// </summary>
    public abstract class BaseFeatureLineHandler : IFeatureLineHandler, ILongProcessingObject
    {
        /// <summary>
        /// Starting at MinValue makes the first throttled update always pass.
        /// </summary>
        protected DateTime _lastProgressUpdate = DateTime.MinValue;
        protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        protected BlockLotElements _blockLotElements;
        /// <summary>
        /// Set when a progress subscriber asks to stop; nothing clears it.
        /// </summary>
        protected bool _cancel = false;

        public abstract FeatureLineProcessType FeatureLineProcessType { get; }
        public abstract void Execute();
        public abstract bool CanRun();

        /// <summary>
        /// Calls CanRun on every read, so derived checks are re-evaluated rather than cached.
        /// </summary>
        protected bool _canRun => CanRun();

        public BlockLotElements BlockLotElements { get => _blockLotElements; set => _blockLotElements = value; }

        protected BaseFeatureLineHandler(BlockLotElements blockLotElements)
        {
            _blockLotElements = blockLotElements;
        }

        #region ILongProcessingObject Action Members

        public void DoWork()
        {
            // Disposal follows Start, so the meter is disposed even if the step throws.
            using (ProcessingProgressMeter processingProgressMeter = new ProcessingProgressMeter(this))
            {
                processingProgressMeter.Start();
            }
        }

        public void ExecuteAction() => DoWork();

        #endregion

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

        #region ILongProcessingObject Members

        public event LongProcessStarted? ProcessingStarted;

        public event LongProcessingProgressed? ProcessingProgressed;

        public event EventHandler? ProcessingEnded;

        public event EventHandler? CloseProgressUIRequested;

        public void OnProcessingStarted(string description, int loopCount, bool canStop = true)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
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

        #endregion
    }
}
