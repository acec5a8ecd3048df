using System;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Base of the extension steps (compute the extension average, collect extension data, extend
    /// and read elevations). Derived steps supply Execute and CanRun; ExecuteAction runs the step
    /// under a progress meter, which the step drives through the ILongProcessingObject events.
    /// </summary>
    public abstract class BaseExtensionHandler : IExtensionHandler, ILongProcessingObject
    {
        /// <summary>
        /// Starting at MinValue makes the first throttled update always pass; steps reset it when
        /// they start.
        /// </summary>
        protected DateTime _lastProgressUpdate = DateTime.MinValue;
        protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        protected BlockLotElements _blockLotElements;
        /// <summary>
        /// Surfaces the extended ends take their elevations from; null in 2D work.
        /// </summary>
        protected SurfaceElements _projectionElements;
        /// <summary>
        /// Set when a progress subscriber asks to stop; nothing clears it.
        /// </summary>
        protected bool _cancel = false;
        protected const string _averageProcessMessage = "Computing extension average distance";
        protected const string _collectProcessMessage = "Collecting extension data";

        public abstract void Execute();
        public abstract bool CanRun();

        /// <summary>
        /// Calls CanRun on every read, so derived checks are re-evaluated rather than cached.
        /// </summary>
        protected bool _canRun => CanRun();

        public BlockLotElements BlockLotElements { get => _blockLotElements; set => _blockLotElements = value; }

        protected BaseExtensionHandler(BlockLotElements blockLotElements, SurfaceElements projectionElements = null)
        {
            _blockLotElements = blockLotElements;
            _projectionElements = projectionElements;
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

        /// <summary>
        /// cancelAndFinish tells the progress UI whether it offers a cancel control.
        /// </summary>
        public void OnProcessingStarted(string description, int loopCount, bool cancelAndFinish = true)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, cancelAndFinish));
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
