using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Orchestrates error handling for various parcel processing operations.
    /// Acts as a facade/coordinator, delegating to specific handlers for each error type.
    /// </summary>
    public class HighlightErrorHandler : IHandleHighlightError, ILongProcessingObject
    {
        #region Fields and Properties

        private readonly Editor _editor;
        private readonly LayerManager _layerManager;
        private readonly LabelManager _labelManager;
        private readonly List<GeometryWrapperBase> _geometryBase;
        private readonly bool _displayFlags;
        private readonly List<ObjectId> _errorLabels;

        private ProcessType _processType;
        private bool _cancel;

        // Specialized error handlers
        private readonly Dictionary<ProcessType, IErrorHandler> _errorHandlers;

        /// <summary>
        /// Gets the geometry base for all handlers.
        /// The geometry is set at construction time; assigning a value has no effect.
        /// </summary>
        public List<GeometryWrapperBase> GeometryBase
        {
            // Returns the same list instance passed to the constructor, so changes made by the
            // caller to its contents are seen by every child handler.
            get => _geometryBase;
            set
            {
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when a long-running process starts
        /// </summary>
        public event LongProcessStarted ProcessingStarted;

        /// <summary>
        /// Raised during processing to update progress
        /// </summary>
        public event LongProcessingProgressed ProcessingProgressed;

        /// <summary>
        /// Raised when processing ends
        /// </summary>
        public event EventHandler ProcessingEnded;

        /// <summary>
        /// Event raised when progress UI should be closed
        /// </summary>
        public event EventHandler CloseProgressUIRequested;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes the error handler coordinator with necessary dependencies
        /// </summary>
        public HighlightErrorHandler(
            Editor editor,
            LayerManager layerManager,
            LabelManager labelManager,
            List<GeometryWrapperBase> geometryBase,
            bool displayFlags)
        {
            _editor = editor;
            _layerManager = layerManager;
            _labelManager = labelManager;
            _geometryBase = geometryBase;
            _displayFlags = displayFlags;
            // The list starts empty and is shared by reference with the remove handler.
            _errorLabels = new List<ObjectId>();

            // Initialize all child error handlers
            _errorHandlers = new Dictionary<ProcessType, IErrorHandler>
            {
                { ProcessType.FeatureLines, new FeatureLineErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Site, new SiteErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Elevations, new ElevationErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Extensions, new ExtensionErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Splits, new SplitErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Nodes, new NodeErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Overlaps, new OverlapErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.RightOfWaysOverlaps, new OverlapErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.AddAttributes, new AttributeErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Remove, new RemoveErrorHandler(editor, layerManager, labelManager, _errorLabels) }
            };

            // Wire forwarding for long-running handlers
            foreach (var handler in _errorHandlers.Values)
            {
                // Only handlers that implement ILongProcessingObject are subscribed; any other
                // handler raises no progress, and DoWork calls it directly without a meter.
                if (handler is ILongProcessingObject lp)
                {
                    lp.ProcessingStarted += OnHandlerProcessingStarted;
                    lp.ProcessingProgressed += OnHandlerProcessingProgressed;
                    lp.ProcessingEnded += OnHandlerProcessingEnded;
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Executes the long-running process with progress tracking
        /// </summary>
        public void DoWork()
        {
            // An unregistered process type does nothing here and logs nothing, unlike Execute,
            // which writes a debug message.
            if (_errorHandlers.TryGetValue(_processType, out var handler))
            {
                // If the handler is long-processing, use the progress meter
                if (handler is ILongProcessingObject lp)
                {
                    // Long-running handlers are not called directly here; the meter is handed the
                    // handler and is expected to drive its work, so the handler's own started,
                    // progressed and ended events flow back through the forwarding wired in the
                    // constructor.
                    using (var meter = new ProcessingProgressMeter(lp))
                    {
                        meter.Start();
                    }
                }
                else
                {
                    handler.Execute();
                }
            }
        }

        /// <summary>
        /// Executes the appropriate error handler based on the process type
        /// </summary>
        public void Execute()
        {
            if (_errorHandlers.TryGetValue(_processType, out var handler))
            {
                handler.Execute();
            }
            else
            {
                GradingFeatureLinesLogger.Debug($"[ERROR] No handler found for process type: {_processType}\n");
            }
        }

        /// <summary>
        /// Returns whether the current process type has a registered handler and it can run.
        /// </summary>
        public bool CanRun()
        {
            // Returns false when the type has no handler, so the child's own check never runs for
            // it.
            return _errorHandlers.TryGetValue(_processType, out var handler) && handler.CanRun();
        }

        #endregion

        #region ILongProcessingObject Implementation

        /// <summary>
        /// Called to start a long-running process
        /// </summary>
        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            // With no subscribers the call is skipped because of the null-conditional invoke.
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        /// <summary>
        /// Called during processing to update progress
        /// </summary>
        public void OnProcessingProgressed(string progressDescription)
        {
            var args = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, args);
            // The cancel flag is read back after the event returns, so any subscriber that sets
            // Cancel during the invoke marks this coordinator as cancelled. With no subscribers
            // the flag keeps its default and nothing changes.
            if (args.Cancel)
            {
                _cancel = true;
            }
        }

        /// <summary>
        /// Called when processing ends
        /// </summary>
        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region IHandleError Implementation

        /// <summary>
        /// Sets the process type for this error handler
        /// </summary>
        public void Handle(ProcessType processType)
        {
            // Only stores the type; nothing runs until ExecuteAction, DoWork or Execute is called,
            // and every later call uses this value until it is set again.
            _processType = processType;
        }

        /// <summary>
        /// Executes the error handling action
        /// </summary>
        public void ExecuteAction()
        {
            DoWork();
        }

        #endregion

        #region Child Handler Event Forwarding

        /// <summary>
        /// Forwards child handler's ProcessingStarted to orchestrator's event
        /// </summary>
        private void OnHandlerProcessingStarted(object sender, LongProcessStartedEventArgs e)
        {
            OnProcessingStarted(e.Description, e.LoopCount, e.CanStop);
        }

        /// <summary>
        /// Forwards child handler's ProcessingProgressed to orchestrator's event
        /// </summary>
        private void OnHandlerProcessingProgressed(object sender, LongProcessingProgressEventArgs e)
        {
            // Only the description is passed on; a fresh args object is built in
            // OnProcessingProgressed, so a cancel set by the coordinator's subscribers is recorded
            // here and not written into the child's args.
            OnProcessingProgressed(e.ProgressDescription);
        }

        /// <summary>
        /// Forwards child handler's ProcessingEnded to orchestrator's event
        /// </summary>
        private void OnHandlerProcessingEnded(object sender, EventArgs e)
        {
            OnProcessingEnded();
        }

        #endregion

        #region Public API Methods

        /// <summary>
        /// Executes feature line error handling and label management
        /// </summary>
        public void AddFeatureLineLabelsAction()
        {
            // Runs the feature line handler whatever process type is currently set.
            if (_errorHandlers.TryGetValue(ProcessType.FeatureLines, out var handler))
            {
                handler.Execute();
            }
        }

        /// <summary>
        /// Handles exceptions for individual edge wrappers
        /// </summary>
        public static void HandleException(Exception ex, Editor editor, EdgeWrapperBase lotLine)
        {
            // Delegates to the feature line handler's static method, so no instance or process
            // type is involved.
            FeatureLineErrorHandler.HandleException(ex, editor, lotLine);
        }

        #endregion
    }
}
