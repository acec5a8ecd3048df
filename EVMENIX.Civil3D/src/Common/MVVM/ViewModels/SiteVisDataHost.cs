using System;
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// COM host object the wizard's site visualisation reads the drawing's wrapped geometry from
    /// (<c>window.chrome.webview.hostObjects.siteVisData.GetPayload()</c>).
    /// </summary>
    [ComVisible(true)]
    public sealed class SiteVisDataHost
    {
        private readonly Func<string?> _payloadSource;

        /// <summary>
        /// <paramref name="payloadSource"/> is asked on every call; a null source or answer gives
        /// an empty string.
        /// </summary>
        public SiteVisDataHost(Func<string?> payloadSource)
        {
            _payloadSource = payloadSource;
        }

        /// <summary>The wrapped-geometry JSON of the drawing, or an empty string when there is none.</summary>
        public string GetPayload()
        {
            return _payloadSource?.Invoke() ?? string.Empty;
        }
    }
}
