using System;
using System.Collections.Generic;
using Core;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Delivers the wrapped-geometry preview to the open wizard page: the payload is exposed as the
    /// <c>wrapSelectedGeometry</c> host object and the page is told by a
    /// <c>WrapSelectedGeometryReady</c> message (with the stream id) that a new one is there. A
    /// failed wrap is announced with <c>WrapSelectedGeometryFailed</c>, so the page waiting for
    /// the preview is released.
    /// </summary>
    public static class WrapSelectedGeometryInjector
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>Host object name the page reads the preview payload from.</summary>
        public const string HostName = "wrapSelectedGeometry";

        /// <summary>Message type announcing a new preview payload.</summary>
        public const string ReadyMessageType = "WrapSelectedGeometryReady";

        /// <summary>Message (and WebSocket task) name announcing that no preview will come.</summary>
        public const string FailedMessageType = "WrapSelectedGeometryFailed";

        /// <summary>
        /// Hands <paramref name="payloadJson"/> to the wizard under <paramref name="streamId"/>.
        /// False when no wizard view is open or the page could not be reached; failures are logged,
        /// never thrown.
        /// </summary>
        public static bool Push(string payloadJson, string streamId)
        {
            if (string.IsNullOrEmpty(payloadJson))
            {
                return false;
            }

            try
            {
                // The WebView2 part sits in its own method, so a host without the WPF runtime
                // fails inside this try.
                return PushToWizard(payloadJson, streamId ?? string.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapSelectedGeometryInjector.Push", "Failed to hand the wrapped geometry preview to the wizard", ex,
                    new Dictionary<string, object> { ["PayloadChars"] = payloadJson.Length, ["StreamId"] = streamId ?? string.Empty });
                return false;
            }
        }

        /// <summary>
        /// Tells the wizard that the requested preview will not come (nothing selected, nothing
        /// wrapped, or the wrap failed): over the WebSocket, and to the wizard page when one is
        /// open.
        /// </summary>
        public static void NotifyFailed()
        {
            try
            {
                _ = WebSocketServerManager.Server?.SendProgress(FailedMessageType, 100, new Dictionary<string, object?>
                {
                    ["status"] = "error"
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapSelectedGeometryInjector.NotifyFailed", "Failed to send the preview failure over the WebSocket", ex);
            }

            try
            {
                PostToWizard(JsonConvert.SerializeObject(new Dictionary<string, object> { ["type"] = FailedMessageType }));
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapSelectedGeometryInjector.NotifyFailed", "Failed to tell the wizard page the preview failed", ex);
            }
        }

        private static bool PushToWizard(string payloadJson, string streamId)
        {
            if (!WizardWebViewResolver.TryResolveWizardWebView(out WebView2 webView, out _))
            {
                return false;
            }

            var message = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["type"] = ReadyMessageType,
                ["streamId"] = streamId,
                ["payloadChars"] = payloadJson.Length
            });

            void Deliver()
            {
                // Adding under the same name replaces the earlier preview.
                webView.CoreWebView2.AddHostObjectToScript(HostName, new WrapSelectedGeometryHost(payloadJson, streamId));
                webView.CoreWebView2.PostWebMessageAsJson(message);
            }

            if (webView.Dispatcher.CheckAccess())
            {
                Deliver();
            }
            else
            {
                webView.Dispatcher.Invoke(Deliver);
            }

            return true;
        }

        private static void PostToWizard(string message)
        {
            if (!WizardWebViewResolver.TryResolveWizardWebView(out WebView2 webView, out _))
            {
                return;
            }

            if (webView.Dispatcher.CheckAccess())
            {
                webView.CoreWebView2.PostWebMessageAsJson(message);
            }
            else
            {
                webView.Dispatcher.Invoke(() => webView.CoreWebView2.PostWebMessageAsJson(message));
            }
        }
    }
}
