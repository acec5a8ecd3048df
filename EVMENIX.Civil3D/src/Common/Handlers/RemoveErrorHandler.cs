/*
 * Erases a given list of label objects inside one transaction while reporting progress through the
 * long-processing events. DoWork hands the handler to a ProcessingProgressMeter, while Execute
 * runs RemoveErrorLabelsAction directly. Cancellation arrives through OnProcessingProgressed,
 * which sets _cancel when a listener sets the event args' Cancel flag, and the loop checks that
 * flag after each progress report. Failures on single labels are counted and logged without
 * stopping the loop.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handler for removing Invalid error labels from lot lines
    /// </summary>
    public class RemoveErrorHandler : IErrorHandler, ILongProcessingObject
    {
        #region Constants
        /// <summary>
        /// Progress is reported when the loop index is a multiple of this value, and also for the
        /// last label.
        /// </summary>
        private const int PROGRESS_UPDATE_FREQUENCY = 15;
        /// <summary>
        /// Only labels whose loop index is a multiple of this value are logged, starting with index
        /// 0.
        /// </summary>
        private const int LOG_FREQUENCY = 100;
        #endregion

        #region Fields
        public LayerManager _layerManager;
        public LabelManager _labelManager;
        public Editor _editor;

        private List<ObjectId> _errorLabels;
        /// <summary>
        /// Set only by OnProcessingProgressed and never cleared, so once cancelled, later runs of
        /// this instance end at the first check.
        /// </summary>
        private bool _cancel = false;
        #endregion

        #region Properties
        public ProcessType ProcessType => ProcessType.Remove;
        #endregion

        #region Events
        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        public event EventHandler ProcessingEnded;
        public event EventHandler CloseProgressUIRequested;
        #endregion


        #region Private Fields
        private string _removingMessage = "Removing error labels";
        #endregion

        #region Constructor
        public RemoveErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<ObjectId> errorLabels)
        {
            _layerManager = layerManager;
            _labelManager = labelManager;
            _errorLabels = errorLabels;
            _editor = editor;
        }
        #endregion

        #region IErrorHandler Implementation
        public void Execute()
        {
            RemoveErrorLabelsAction();
        }

        public bool CanRun()
        {
            return _errorLabels.Any() || LabelManager.GetLabels().Any();
        }

        public void DoWork()
        {
            // The meter receives this handler, and it is disposed as soon as Start returns.
            using (var progressDialog = new ProcessingProgressMeter(this))
            {
                progressDialog.Start();
            }
        }

        public void ExecuteAction()
        {
            DoWork();
        }

        
        private void RemoveErrorLabelsAction()
        {
            if (!CanRun() || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int removedCount = 0;
            int foundCount = 0;
            int errorCount = 0;
            StringBuilder logBuffer = new StringBuilder();

            OnProcessingStarted(_removingMessage, _errorLabels.Count, true);

            try
            {
                using (var tr = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "RemoveErrorLabelsAction"))
                {
                    LabelManager.ResetLabels();

                    logBuffer.AppendLine($"\nStarting removal of {_errorLabels.Count} error labels");
                    Loggers.GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                    logBuffer.Clear();

                    for (int i = 0; i < _errorLabels.Count; i++)
                    {
                        // foundCount counts every id attempted, including ones that fail.
                        foundCount++;

                        try
                        {
                            // Get the label object
                            var labelObject = _editor.Document.TransactionManager.TopTransaction.GetObject(_errorLabels[i], OpenMode.ForWrite);

                            // Update progress
                            if (i % PROGRESS_UPDATE_FREQUENCY == 0 || i == _errorLabels.Count - 1)
                            {
                                // For 32 labels, progress fires at indexes 0, 15, 30 and 31,
                                // reading 1 of 32 (3%), 16 of 32 (50%), 31 of 32 (97%) and 32 of
                                // 32 (100%).
                                string progressMessage = $"Removing error labels: {i + 1} of {_errorLabels.Count} complete ({Math.Round(((double)i + 1) / _errorLabels.Count * 100)}%)";
                                OnProcessingProgressed(progressMessage);
                            }

                            // Check for cancellation
                            if (_cancel)
                            {
                                // The current label is open for write but not yet erased. Labels
                                // erased before it remain erased, because the transaction is
                                // completed before returning.
                                OnProcessingEnded();
                                tr.Complete();
                                return;
                            }

                            // Remove the label
                            labelObject.Erase();
                            removedCount++;

                            // Log periodically
                            if (i % LOG_FREQUENCY == 0)
                            {
                                // Logs only at indexes 0, 100, 200 and so on, flushing the buffer
                                // each time.
                                logBuffer.AppendLine($"Removed label: {labelObject.GetType().Name} - {_errorLabels[i].Handle.Value}");

                                if (logBuffer.Length > 0)
                                {
                                    Loggers.GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                                    logBuffer.Clear();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing label is counted and the loop continues. The buffer is
                            // flushed every 50 errors, and any leftover messages go out with the
                            // completion summary.
                            errorCount++;
                            logBuffer.AppendLine($"Error removing label {_errorLabels[i].Handle.Value}: {ex.Message}");

                            if (errorCount % 50 == 0)
                            {
                                Loggers.GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                                logBuffer.Clear();
                            }
                        }
                    }

                    logBuffer.AppendLine($"\nLabel removal complete: {removedCount} removed, {errorCount} errors\n");
                    Loggers.GradingFeatureLinesLogger.Debug(logBuffer.ToString());

                    // An exception before this point skips completion and is logged by the outer
                    // catch instead.
                    tr.Complete();
                }
            }
            catch (Exception ex)
            {
                logBuffer.AppendLine($"Failed to remove label errors: {ex.Message}");
                Loggers.GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                OnProcessingEnded();
            }
            finally
            {
                // Raises ProcessingEnded on every path out of the try, including the cancellation
                // return.
                OnProcessingEnded();
            }
        }

        #endregion

        #region Event Handlers

        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        public void OnProcessingProgressed(string progressDescription)
        {
            var args = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, args);

            // A listener sets Cancel on the event args to stop the run, and the flag is read back
            // after the invoke returns.
            if (args.Cancel)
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
