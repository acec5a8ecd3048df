using System;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Theme
{
    /// <summary>
    /// Gives a web page the host's theme: the "theme" host object holds the theme when the page is
    /// set up, and each later theme change is posted to the page as
    /// {"type":"themeChanged","theme":"slate-light"}. Dispose stops the posting.
    /// </summary>
    public sealed class ThemeWebViewBridge : IDisposable
    {
        public const string ThemeChangedMessageType = "themeChanged";

        private readonly WebView2 _webView;
        private readonly WebView2InitLogger _logger;
        private bool _disposed;

        public ThemeWebViewBridge(WebView2 webView, WebView2InitLogger logger)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            _logger = logger;
            ThemeService.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// The JSON the page reads from the "theme" host object, for example {"theme":"slate-dark"}.
        /// </summary>
        public string CreateHostPayload()
        {
            return BuildHostPayload(ThemeService.CurrentTheme);
        }

        /// <summary>
        /// The web UI's name of a theme: "slate-dark" or "slate-light".
        /// </summary>
        public static string ToWebThemeName(CivilThemeVariant theme)
        {
            return theme == CivilThemeVariant.Light ? "slate-light" : "slate-dark";
        }

        public static string BuildHostPayload(CivilThemeVariant theme)
        {
            return new JObject { ["theme"] = ToWebThemeName(theme) }.ToString(Formatting.None);
        }

        public static string BuildThemeChangedMessage(CivilThemeVariant theme)
        {
            return new JObject
            {
                ["type"] = ThemeChangedMessageType,
                ["theme"] = ToWebThemeName(theme)
            }.ToString(Formatting.None);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            ThemeService.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            if (_disposed || e == null)
            {
                return;
            }

            string message = BuildThemeChangedMessage(e.Theme);
            try
            {
                if (_webView.Dispatcher.CheckAccess())
                {
                    PostToPage(message);
                }
                else
                {
                    _webView.Dispatcher.BeginInvoke(new Action(() => PostToPage(message)));
                }
            }
            catch (Exception ex)
            {
                _logger?.LogMessage("Failed to post theme change to the web view", ex);
            }
        }

        private void PostToPage(string message)
        {
            try
            {
                if (!_disposed && _webView.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.PostWebMessageAsJson(message);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogMessage("Failed to post theme change to the web view", ex);
            }
        }
    }
}
