using Core;
using EVMENIX.Civil3D.Common;
using Microsoft.Web.WebView2.Wpf;

namespace EVMENIX.Civil3D.MVVM.ViewModels
{
    /// <summary>
    /// The progress page of a long-running object (ProcessingProgressBar): like ProgressViewModel
    /// it hands the page the local WebSocket URL its progress arrives on, and it keeps the web view
    /// until <see cref="Cleanup"/>.
    /// </summary>
    public class ProgressBarViewModel : ViewModelBase
    {
        private WebView2? _webView;

        public ProgressBarViewModel(ILongProcessingObject executingObject)
        {
        }

        /// <summary>
        /// Keeps the page's web view and gives the page the WebSocket URL once it can take host
        /// objects.
        /// </summary>
        public void SetWebView2(WebView2 webView)
        {
            _webView = webView;
            if (webView?.CoreWebView2 != null)
            {
                webView.CoreWebView2.AddHostObjectToScript("webSocketUrl", WebSocketServerManager.ListenerUrl);
            }
        }

        /// <summary>
        /// Releases the web view when the progress window closes.
        /// </summary>
        public void Cleanup()
        {
            _webView = null;
        }

        public override void Dispose()
        {
            Cleanup();
            base.Dispose();
        }
    }
}
