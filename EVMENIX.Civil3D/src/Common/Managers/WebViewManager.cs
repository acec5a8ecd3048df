/*
 * Tracks the live WebView2 view models in a static list so they can all be disposed together.
 * Register and unregister update the list under a lock, ignoring duplicates and items that are not
 * listed, and GetActiveWebViews hands out a copy. DisposeAllWebViews snapshots and clears the list
 * under the lock, then disposes each view outside it, logging and skipping any failure. A flag set
 * for that duration makes registration and repeat disposal calls return early, and it is cleared
 * afterwards so disposal can run again.
 */
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Managers
{
    public static class WebViewManager
    {
        private static readonly List<WebView2ViewModel> _activeWebViews = new List<WebView2ViewModel>();
        private static readonly object _lockObject = new object();
        private static readonly WebView2InitLogger _logger = WebView2InitLogger.Instance;
        private static bool _disposalInProgress = false;

        public static void RegisterWebView(WebView2ViewModel webViewModel)
        {
            // Views registered while disposal is running are dropped rather than tracked.
            if (webViewModel is null || _disposalInProgress) return;

            lock (_lockObject)
            {
                if (!_activeWebViews.Contains(webViewModel))
                {
                    _activeWebViews.Add(webViewModel);
                    _logger.LogMessage($"WebView registered. Active count: {_activeWebViews.Count}");
                }
            }
        }

        public static void UnregisterWebView(WebView2ViewModel webViewModel)
        {
            if (webViewModel is null) return;

            lock (_lockObject)
            {
                if (_activeWebViews.Contains(webViewModel))
                {
                    _activeWebViews.Remove(webViewModel);
                    _logger.LogMessage($"WebView unregistered. Active count: {_activeWebViews.Count}");
                }
            }
        }

        /// <summary>
        /// A copy of the registered views, oldest first.
        /// </summary>
        public static List<WebView2ViewModel> GetActiveWebViews()
        {
            lock (_lockObject)
            {
                return new List<WebView2ViewModel>(_activeWebViews);
            }
        }

        public static void DisposeAllWebViews()
        {
            if (_disposalInProgress) 
            {
                _logger.LogMessage("Disposal already in progress, skipping redundant call");
                return;
            }

            try
            {
                _disposalInProgress = true;
                _logger.LogMessage("Disposing all WebView instances");
                List<WebView2ViewModel> webViewsToDispose;

                lock (_lockObject)
                {
                    // Copying and then clearing under the lock lets each Dispose run without
                    // holding the lock.
                    webViewsToDispose = new List<WebView2ViewModel>(_activeWebViews);
                    _activeWebViews.Clear();
                }

                _logger.LogMessage($"Found {webViewsToDispose.Count} WebView instances to dispose");

                foreach (WebView2ViewModel webViewModel in webViewsToDispose)
                {
                    try
                    {
                        _logger.LogMessage("Disposing WebView instance");
                        // A view whose COM object was already released is logged and skipped, as
                        // is any other failure, so one failing view does not stop the rest.
                        webViewModel.Dispose();
                    }
                    catch (System.Runtime.InteropServices.InvalidComObjectException comEx)
                    {
                        _logger.LogMessage("COM object already released, continuing", comEx);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error disposing WebView instance", ex);
                    }
                }

                _logger.LogMessage("All WebView instances disposal completed");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Critical error during WebView disposal", ex);
            }
            finally
            {
                // Reset even after a failure so that a later call can run disposal again.
                _disposalInProgress = false;
            }
        }
    }
}
