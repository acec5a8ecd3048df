using Autodesk.AutoCAD.ApplicationServices.Core;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Controls;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.MVVM.ViewModels;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace EVMENIX.Civil3D.Common
{
    public class ProcessingProgressMeter : IDisposable
    {
        private Web2ViewControl _webView2View;
        private readonly ILongProcessingObject _executingObject;
        private ProgressBarViewModel _viewModel;
        private WebView2ViewModel _webView2ViewModel;
        private bool _processingComplete;
        private bool _closeRequested;
        private bool _uiReadyReceived;
        private bool _isExecuting;

        // Add a field to store the event handler delegate
        private EventHandler<EventArgs> _navigationCompletedHandler;

        /// <summary>
        /// Logger instance for progress bar operations
        /// </summary>
        private static readonly WebView2InitLogger _logger = WebView2InitLogger.Instance;

        public ProcessingProgressMeter(ILongProcessingObject executingObj)
        {
            _executingObject = executingObj;
            _logger.LogMessage("Creating ProcessingProgressMeter instance");

            // Add event handler to close the window when processing is complete
            _executingObject.ProcessingEnded += ProcessingObject_ProcessingEnded;
            _executingObject.CloseProgressUIRequested += ProcessingObject_CloseProgressUIRequested;

            _logger.LogMessage("ProcessingProgressMeter: Successfully wired ProcessingEnded and CloseProgressUIRequested events");
        }

        private void WebView2View_Closed(object sender, EventArgs e)
        {
            _logger.LogMessage("WebView2View closed event received");

            // Only dispose if processing is complete
            if (_processingComplete)
            {
                _logger.LogMessage("Processing was already complete, disposing resources");
                Dispose();
            }
            else
            {
                _logger.LogMessage("Processing not yet complete, deferring disposal");
            }
        }

        private void ProcessingObject_ProcessingEnded(object sender, EventArgs e)
        {
            _logger.LogMessage("ProcessingProgressMeter.ProcessingEnded: Operation completed, flagging for window close");
            // Set before Dispose, because Dispose only cleans up when this flag or the close flag
            // is set.
            _processingComplete = true;

            // The view is null when it was never created because CanRun returned false, or when it
            // has already been disposed.
            if (_webView2View == null)
            {
                _logger.LogMessage("Window already closed, disposing resources");
                Dispose();
                return;
            }

            // Otherwise, try to close the window
            _logger.LogMessage("Window still open, attempting to close");
            TryCloseWindow();
        }

        /// <summary>
        /// Handles the CloseProgressUIRequested event from the processing object.
        /// This is fired when TerminateOperation is called to close the progress UI
        /// before any confirmation dialogs are shown.
        /// </summary>
        private void ProcessingObject_CloseProgressUIRequested(object sender, EventArgs e)
        {
            _logger.LogMessage("ProcessingProgressMeter.CloseProgressUIRequested: Close requested, flagging for window close");
            _closeRequested = true;

            // Try to close the window immediately
            TryCloseWindow();
        }

        private void TryCloseWindow()
        {
            _logger.LogMessage($"ProcessingProgressMeter.TryCloseWindow: WebView2View is {(_webView2View == null ? "null" : "not null")}");

            // Ensure we mark close as requested so any future attempt will succeed
            _closeRequested = true;

            // Only attempt to close if the window still exists
            if (_webView2View != null)
            {
                try
                {
                    _logger.LogMessage("ProcessingProgressMeter.TryCloseWindow: Attempting to close window");

                    // Check if we are on the dispatcher thread
                    if (_webView2View.Dispatcher.CheckAccess())
                    {
                        _logger.LogMessage("ProcessingProgressMeter.TryCloseWindow: Closing directly on UI thread");
                        CloseWindowSafely();
                    }
                    else
                    {
                        _logger.LogMessage("ProcessingProgressMeter.TryCloseWindow: Dispatching close to UI thread");
                        // Invoke blocks the calling thread until the close has run on the UI
                        // thread.
                        _webView2View.Dispatcher.Invoke(CloseWindowSafely);
                    }

                }
                catch (Exception ex)
                {
                    _logger.LogMessage($"ProcessingProgressMeter.TryCloseWindow: Error closing window: {ex.Message}", ex);
                }
            }
            else
            {
                _logger.LogMessage("ProcessingProgressMeter.TryCloseWindow: Cannot close window, WebView2View is null");
            }
        }

        private void CloseWindowSafely()
        {
            try
            {
                if (_webView2View != null)
                {
                    _logger.LogMessage("ProcessingProgressMeter.CloseWindowSafely: Closing window");

                    // Use the WebView2ViewModel's CloseWindow method instead of directly closing the window
                    // This ensures the ViewModel is properly notified that the window was closed programmatically
                    if (_webView2ViewModel != null)
                    {
                        // The close goes through the view model with cancel false, marking it as
                        // programmatic rather than a user cancel.
                        _webView2ViewModel.CloseWindow(cancelOnly: false);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProcessingProgressMeter.CloseWindowSafely: Error closing window: {ex.Message}", ex);
            }
        }

        public void Show()
        {
            if (_webView2View != null)
            {
                // Show does nothing when initialization did not create the view.
                PaletteSetServices.ShowProgressPalette(global::Commands.Production.GradingStateManager.FormTitle, _webView2View, false, 100, true, true);
            }
        }

        private void WebView_WebMessageReceived(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var messageText = WebView2MessageHelper.GetMessageText(e);
                _logger.LogMessage($"WebView message received: {messageText}");

                // Check if this is a ready signal from the frontend
                if (messageText.Contains("progressUIReady"))
                {
                    _logger.LogMessage("progressUIReady message received from frontend");
                    _uiReadyReceived = true;

                    // Now it's safe to start processing
                    if (!_isExecuting && !_processingComplete && !_closeRequested)
                    {
                        // Set before dispatching, so a repeated progressUIReady message cannot
                        // start a second execution.
                        _isExecuting = true;
                        _logger.LogMessage("Starting operation execution on background thread");

                        // Execute on main thread using message pumping
                        InvokeOnMainThreadWithMessagePumping(() =>
                        {
                            // Checked again inside the action because a cancel or end can arrive
                            // between queueing and running.
                            if (_executingObject != null && !_processingComplete && !_closeRequested)
                            {
                                try
                                {
                                    _executingObject.Execute();
                                    _logger.LogMessage("Operation executed successfully");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogMessage($"Error executing operation: {ex.Message}", ex);
                                    // Rethrown to the wrapper, which logs it and then lets the
                                    // nested frame exit.
                                    throw;
                                }
                            }
                        });
                    }
                }
                // Check for cancel request from the frontend
                else if (messageText.Contains("cancelRequest"))
                {
                    _logger.LogMessage("Cancel request received from frontend");
                    // Set before closing so that Dispose does not skip cleanup once the window is
                    // gone.
                    _closeRequested = true;
                    TryCloseWindow();
                }
                // Check if frontend confirmed it received operationComplete
                else if (messageText.Contains("operationComplete"))
                {
                    _logger.LogMessage("Operation complete confirmation received from frontend");
                }
                // UI health check handler
                else if (messageText.Contains("uiHealthCheck"))
                {
                    _logger.LogMessage("Health check received from frontend");
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error processing WebView message: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Executes an action on the AutoCAD main thread with message pumping support.
        /// This ensures that WebView2 animations and JavaScript callbacks can execute
        /// while AutoCAD joins the main STA thread.
        /// </summary>
        private void InvokeOnMainThreadWithMessagePumping(Action action)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // Runs the action on the panel's dispatcher and nests a message loop with
                // PushFrame, so the web page keeps repainting and handling messages while the
                // action runs.
                if (doc != null && Thread.CurrentThread.ManagedThreadId == doc.GetHashCode())
                {
                    // Already on main thread, just execute
                    _logger.LogMessage("Already on main thread, executing with message pumping");

                    // Create a DispatcherFrame to keep the message loop running
                    var frame = new DispatcherFrame();

                    _webView2View.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogMessage($"Error executing action: {ex.Message}", ex);
                        }
                        finally
                        {
                            // Set in finally so the nested frame always exits, even when the
                            // action throws. Exceptions stop here and are logged, not rethrown.
                            frame.Continue = false; // Signal the frame to exit
                        }
                    }));

                    // Keep the dispatcher message loop running briefly to allow JS to execute
                    Dispatcher.PushFrame(frame);
                }
                else
                {
                    // Post to main thread using ExecuteInApplicationContext
                    _logger.LogMessage("On background thread, posting to main thread");

                    // Used when the current thread is not taken as the main thread. The lambda
                    // runs in application context and repeats the same dispatcher and nested frame
                    // pattern.
                    Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.ExecuteInApplicationContext(
                        (a) =>
                        {
                            try
                            {
                                // Create a DispatcherFrame to keep the message loop running on the main thread
                                var frame = new DispatcherFrame();

                                // Now we're on AutoCAD's main thread, use Dispatcher to execute on WPF thread
                                _webView2View.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    try
                                    {
                                        action();
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogMessage($"Error executing action: {ex.Message}", ex);
                                    }
                                    finally
                                    {
                                        frame.Continue = false; // Signal the frame to exit
                                    }
                                }));

                                // Keep the dispatcher message loop running briefly to allow JS to execute
                                Dispatcher.PushFrame(frame);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogMessage($"Error in ExecuteInApplicationContext: {ex.Message}", ex);
                            }
                        },
                        null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error invoking action on main thread: {ex.Message}", ex);

                // Last resort - try direct execution
                try
                {
                    action();
                }
                catch (Exception execEx)
                {
                    _logger.LogMessage($"Fallback execution also failed: {execEx.Message}", execEx);
                }
            }
        }

        private void WebView2ViewModel_NavigationCompleted(object sender, EventArgs e)
        {
            _logger.LogMessage("ProcessingProgressMeter.WebView2ViewModel_NavigationCompleted: Navigation completed event received");

            // Now we know the WebView is fully ready
            try
            {
                // Check if we're on the UI thread
                if (_webView2View?.Dispatcher.CheckAccess() == false)
                {
                    // Switch to UI thread
                    _webView2View.Dispatcher.Invoke(() =>
                    {
                        WebView2ViewModel_NavigationCompleted(sender, e);
                    });
                    return;
                }

                // Get the web view and attach additional event handlers as needed
                var webView = _webView2View?.FindName("webView") as WebView2;
                if (webView?.CoreWebView2 != null)
                {
                    // Add a message received handler directly
                    webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
                    _logger.LogMessage("Added WebMessageReceived handler to CoreWebView2");
                }
                else
                {
                    _logger.LogMessage("CoreWebView2 not available after navigation completion");
                }

                // Process any pending messages
                ProcessUIMessages();
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error in navigation completed handler: {ex.Message}", ex);
            }
        }

        public void Start()
        {
            _logger.LogMessage("ProcessingProgressMeter.Start: Starting progress UI");

            try
            {
                // Reset state
                _processingComplete = false;
                _closeRequested = false;
                _uiReadyReceived = false;
                _isExecuting = false;

                InitializeUIComponents();

                // Make sure we have a valid Web2ViewModel
                if (_webView2ViewModel == null)
                {
                    // A step that cannot run gets no window: its own Execute ends at once and
                    // raises ProcessingEnded.
                    if (!_executingObject.CanRun())
                    {
                        _executingObject.Execute();
                        return;
                    }

                    // Reached when initialization left the view model unset.
                    throw new InvalidOperationException("Failed to initialize WebView2ViewModel");
                }

                // Create and store the event handler before subscribing
                _navigationCompletedHandler = WebView2ViewModel_NavigationCompleted;

                // Subscribe to the WebView2 navigation completed event
                _webView2ViewModel.NavigationCompleted += _navigationCompletedHandler;
                _logger.LogMessage("ProcessingProgressMeter.Start: Subscribed to WebView2ViewModel.NavigationCompleted event");

                // Process any pending messages to ensure UI updates
                ProcessUIMessages();

                // Show the window
                Show();
                _logger.LogMessage("ProcessingProgressMeter.Start: Window shown, executing operation");

                // Callers read the work's results as soon as Start returns, so it runs here; the
                // flag keeps a later progressUIReady from starting it a second time.
                _isExecuting = true;
                _executingObject.Execute();
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Failed to execute ProcessingProgressMeter operation: {ex.Message}", ex);
                // Set so that the close and any later Dispose go ahead after a failed start.
                _closeRequested = true;
                TryCloseWindow();
                throw;
            }
        }

        /// <summary>
        /// Processes pending Windows messages to ensure UI updates are displayed
        /// </summary>
        private void ProcessUIMessages()
        {
            try
            {
                // Only pump messages when already on the UI thread
                if (_webView2View?.Dispatcher.CheckAccess() == true)
                {
                    // Push a frame with background priority to process pending messages
                    var frame = new DispatcherFrame();
                    // Background priority runs after pending layout and render work. When this
                    // callback ends the frame, those updates have already been processed.
                    _webView2View.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new DispatcherOperationCallback(obj =>
                    {
                        ((DispatcherFrame)obj).Continue = false;
                        return null;
                    }), frame);
                    Dispatcher.PushFrame(frame);
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error processing UI messages: {ex.Message}", ex);
            }
        }

        private void InitializeUIComponents()
        {
            _logger.LogMessage("ProcessingProgressMeter: Initializing UI components");

            // When the object cannot run, no view model is created. Start then runs the object
            // without a window.
            if (!_executingObject.CanRun())
            {
                _logger.LogMessage("ProcessingProgressMeter: Processing object cannot run, skipping");
                return;
            }

            try
            {
                // Create the view model
                _viewModel = new ProgressBarViewModel(_executingObject);

                // Create the web2 view with our view model
                _webView2View = new Web2ViewControl(
                    _viewModel,
                    ModalManager.ProgressBar.Path);

                // Store a reference to the WebView2ViewModel
                _webView2ViewModel = _webView2View.ViewModel;

                // Set window size from WindowDimensions
                if (ModalManager.ProgressBar?.Dimensions?.Width > 0)
                {
                    _webView2View.Width = ModalManager.ProgressBar.Dimensions!.Width;
                    _webView2View.Height = ModalManager.ProgressBar.Dimensions.Height;
                }
                else
                {
                    // Default size if not specified
                    _webView2View.Width = 600;
                    _webView2View.Height = 250;
                }

                // Subscribe to the Loaded event to ensure the window is fully loaded before closing
                _webView2View.Loaded += WebView2View_Loaded;

                // Extract the named WebView2 control if needed for additional functionality
                var webView2 = _webView2View.FindName("webView") as WebView2;
                if (webView2 != null)
                {
                    _logger.LogMessage("Successfully extracted WebView2 control from view");

                    _viewModel.SetWebView2(webView2);
                }
                else
                {
                    _logger.LogMessage("Warning: Could not extract WebView2 control from view");
                }

                _logger.LogMessage("ProcessingProgressMeter: UI components initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Failed to initialize UI components: {ex.Message}", ex);
                // Start has just reset both flags, so this Dispose returns early. Cleanup happens
                // after Start sets the close flag in its own catch.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Handles the Loaded event of the WebView2View.
        /// This ensures the window is fully loaded before any pending close requests are processed.
        /// </summary>
        private void WebView2View_Loaded(object sender, RoutedEventArgs e)
        {
            _logger.LogMessage("ProcessingProgressMeter.WebView2View_Loaded: Window is now fully loaded");

            // If a close was requested while we were loading, close now
            if (_processingComplete || _closeRequested)
            {
                _logger.LogMessage("ProcessingProgressMeter.WebView2View_Loaded: Processing already complete or close requested, closing window");
                TryCloseWindow();
            }
        }

        public void Dispose()
        {
            _logger.LogMessage("Disposing ProcessingProgressMeter");
            try
            {
                // Don't dispose if processing isn't complete
                if (!_processingComplete && !_closeRequested)
                {
                    _logger.LogMessage("Skipping disposal - processing not complete and close not requested");
                    return;
                }

                // Unsubscribe from the processing ended event
                if (_executingObject != null)
                {
                    _executingObject.ProcessingEnded -= ProcessingObject_ProcessingEnded;
                    _executingObject.CloseProgressUIRequested -= ProcessingObject_CloseProgressUIRequested;
                }

                // Remove message handler and clean up the ViewModel
                var webView = _webView2View?.FindName("webView") as WebView2;
                if (webView?.CoreWebView2 != null)
                {
                    webView.CoreWebView2.WebMessageReceived -= WebView_WebMessageReceived;
                    _logger.LogMessage("Removed WebMessageReceived handler from CoreWebView2");
                }

                // Important: Clean up the ViewModel to release event subscriptions
                if (_viewModel != null)
                {
                    _logger.LogMessage("Cleaning up ViewModel");
                    _viewModel.Cleanup();
                    _viewModel = null;
                }

                // Unsubscribe from the WebView2ViewModel event if available
                if (_webView2ViewModel != null && _navigationCompletedHandler != null)
                {
                    _logger.LogMessage("Unsubscribing from NavigationCompleted event");
                    _webView2ViewModel.NavigationCompleted -= _navigationCompletedHandler;
                    _webView2ViewModel = null;
                }

                if (_webView2View != null)
                {
                    // Unsubscribe from the Loaded event
                    _webView2View.Loaded -= WebView2View_Loaded;
                    _webView2View = null;
                }

                _navigationCompletedHandler = null;
                _logger.LogMessage("ProcessingProgressMeter disposed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error during ProcessingProgressMeter disposal: {ex.Message}", ex);
            }
        }
    }
}
