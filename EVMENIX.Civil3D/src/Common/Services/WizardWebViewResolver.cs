using System.Linq;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using Microsoft.Web.WebView2.Wpf;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Finds the open wizard's WebView2, the page report data is attached to.
    /// </summary>
    public static class WizardWebViewResolver
    {
        /// <summary>
        /// The most recently opened wizard view that is still open and has a live CoreWebView2.
        /// <paramref name="tabName"/> is its palette tab name (may be null). False when there is
        /// none.
        /// </summary>
        public static bool TryResolveWizardWebView(out WebView2 webView, out string tabName)
        {
            webView = null;
            tabName = null;

            WebView2ViewModel wizardView = WebViewManager.GetActiveWebViews()
                .LastOrDefault(view => view.ViewModel is WizardViewModel
                    && !view.IsDisposed
                    && !view.IsClosed
                    && view.WebViewControl?.CoreWebView2 != null);
            if (wizardView == null)
            {
                return false;
            }

            webView = wizardView.WebViewControl;
            tabName = wizardView.TabName;
            return true;
        }
    }
}
