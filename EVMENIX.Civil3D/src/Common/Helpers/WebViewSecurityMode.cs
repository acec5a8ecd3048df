namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Security posture for a WebView embedded in AutoCAD/Civil 3D.
    /// </summary>
    public enum WebViewSecurityMode
    {
        /// <summary>
        /// Local-only app page with <c>chrome.webview</c> intentionally unavailable.
        /// CAD work must use the bounded REST bridge or a native C# path.
        /// </summary>
        SecureHosted,

        /// <summary>
        /// Remote/ad-hoc page that still receives the chrome bridge for compatibility
        /// with non-migrated commands. New work must not rely on this mode.
        /// </summary>
        LegacyInterop
    }
}
