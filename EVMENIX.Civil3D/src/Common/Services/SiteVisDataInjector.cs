using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Builds the <c>siteVisData</c> host object the wizard registers when it loads: the page's
    /// site visualisation reads from it the last wrapped-geometry preview of the drawing, so an
    /// unchanged drawing is shown at once without wrapping it again.
    /// </summary>
    public static class SiteVisDataInjector
    {
        /// <summary>
        /// The host object for the named drawing. It reads <see cref="WrapPreviewCache"/> each time
        /// the page asks, so it always answers with the preview as it is then; a drawing without a
        /// current preview answers an empty string.
        /// </summary>
        public static SiteVisDataHost CreateHost(string? documentName)
        {
            return new SiteVisDataHost(() =>
                WrapPreviewCache.TryGetCurrent(documentName, out var payloadJson) ? payloadJson : null);
        }
    }
}
