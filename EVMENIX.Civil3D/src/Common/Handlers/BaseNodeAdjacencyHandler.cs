/*
 * Provides shared plumbing for node adjacency handlers that run as long-processing jobs over block
 * and lot elements. DoWork or ExecuteAction passes the handler to a ProcessingProgressMeter and
 * starts it. Subclasses supply Execute and CanRun, and report progress through the throttled
 * updater, which raises ProcessingProgressed. A subscriber can request cancellation through the
 * event arguments, and this sets the shared _cancel flag for subclasses to read.
 */
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Handlers
{
	public abstract class BaseNodeAdjacencyHandler : INodeAdjacencyHandler, ILongProcessingObject
	{
		/// <summary>
		/// Starts at MinValue, so the first throttled update always fires.
		/// </summary>
		protected DateTime _lastProgressUpdate = DateTime.MinValue;
		protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);
		protected const int PROGRESS_UPDATE_FREQUENCY = 20;
		protected const int LOG_FREQUENCY = 50;
		protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
		protected BlockLotElements _blockLotElements;
		protected bool _cancel = false;
		protected const string _computingMessage = "Computing";
		protected const string _processingMessage = "Processing";

		public abstract GraphActionType GraphActionType { get; }
		public abstract void Execute();
		public abstract bool CanRun();
		/// <summary>
		/// Calls CanRun on every read, so the result is never cached.
		/// </summary>
		protected bool _canRun => CanRun();

		public BlockLotElements BlockLotElements { get => _blockLotElements; set => _blockLotElements = value; }
		public GraphWrapper GraphNetwork { get; protected set; }

		protected BaseNodeAdjacencyHandler(BlockLotElements blockLotElements)
		{
			_blockLotElements = blockLotElements;
		}

		protected BaseNodeAdjacencyHandler(BlockLotElements blockLotElements, GraphWrapper graphNetwork)
		{
			_blockLotElements = blockLotElements;
			GraphNetwork = graphNetwork;
		}

		#region ILongProcessingObject Action Members

		public void DoWork()
		{
			// The meter is disposed as soon as Start returns or throws.
			using (ProcessingProgressMeter processingProgressMeter = new ProcessingProgressMeter(this))
			{
				processingProgressMeter.Start();
			}
		}

		public void ExecuteAction() => DoWork();

		#endregion

		protected void UpdateProgressWithThrottling(string message)
		{
			var now = DateTime.Now;
			// Updates that come sooner than 150 ms after the last raised one are dropped, not
			// queued. For example, after an update is raised at t, a call at t+100 ms is skipped
			// and a call at t+160 ms fires.
			if ((now - _lastProgressUpdate) >= MIN_PROGRESS_UPDATE_INTERVAL)
			{
				_lastProgressUpdate = now;
				OnProcessingProgressed(message);
			}
		}

		protected List<GeometryWrapperBase> GetGeometryList()
		{
			// Takes the first element of LotLines, or a new empty list when LotLines is null, so
			// callers can iterate without a null check.
			return _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
		}

		#region ILongProcessingObject Members

		public event LongProcessStarted? ProcessingStarted;

		public event LongProcessingProgressed? ProcessingProgressed;

		public event EventHandler? ProcessingEnded;

		public event EventHandler? CloseProgressUIRequested;


		public void OnProcessingStarted(string description, int loopCount, bool canStop)
		{
			ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
		}

		public void OnProcessingProgressed(string progressDescription)
		{
			var data = new LongProcessingProgressEventArgs(progressDescription);

			ProcessingProgressed?.Invoke(this, data);

			// Cancellation only latches: once set, nothing here clears _cancel.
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
