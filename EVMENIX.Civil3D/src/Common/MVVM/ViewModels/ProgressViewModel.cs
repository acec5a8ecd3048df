/*
 * Exposes the WebSocket server's listener URL to page scripts as the host object "webSocketUrl"
 * once the WebView loads.
 */
using Core;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public class ProgressViewModel : ViewModelBase
    {
        public ProgressViewModel()
        {
        }

        public override void OnLoaded(Microsoft.Web.WebView2.Wpf.WebView2 webView)
        {
            base.OnLoaded(webView);
            // Nothing is exposed if the WebView or its core is not yet initialized.
            if (webView?.CoreWebView2 != null)
            {
                webView.CoreWebView2.AddHostObjectToScript("webSocketUrl", WebSocketServerManager.ListenerUrl);
            }
        }
    }
}
