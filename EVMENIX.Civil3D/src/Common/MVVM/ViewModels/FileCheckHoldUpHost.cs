using System;
using System.Runtime.InteropServices;
using EVMENIX.Civil3D.Common.Core.FileCheck;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Wpf;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Exposes the <see cref="FileCheckGateDecision"/> (serialized once at hold-up time) to the
    /// hold-up web page as <c>window.fileCheckHoldUp</c>. Registered by
    /// <see cref="FileCheckHoldUpHostRegistrar"/>.
    /// </summary>
    [ComVisible(true)]
    public sealed class FileCheckHoldUpHost
    {
        private readonly string _payloadJson;

        public FileCheckHoldUpHost(string payloadJson)
        {
            _payloadJson = payloadJson ?? string.Empty;
        }

        public string GetPayload() => _payloadJson;
    }

    /// <summary>
    /// Registers <see cref="FileCheckHoldUpHost"/> on the hold-up WebView's <c>fileCheckHoldUp</c>
    /// host object. Errors are swallowed and logged — a broken bridge must not break the hold-up
    /// window.
    /// </summary>
    internal static class FileCheckHoldUpHostRegistrar
    {
        private const string LogPrefix = "[FileCheckHoldUp]";

        public static void TryRegister(WebView2 webView, FileCheckGateDecision decision)
        {
            // Returns quietly when the WebView2 core is not initialized yet, since
            // AddHostObjectToScript needs CoreWebView2.
            if (decision == null || webView?.CoreWebView2 == null)
                return;

            try
            {
                // Serialized once at registration, so the page sees the decision as it stood when
                // the hold-up window opened.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(decision);
                webView.CoreWebView2.AddHostObjectToScript(
                    "fileCheckHoldUp",
                    new FileCheckHoldUpHost(json));
                WebView2InitLogger.Instance.LogMessage(
                    $"{LogPrefix} AddHostObjectToScript(fileCheckHoldUp) OK, status={decision.Status}");
            }
            catch (COMException ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[FileCheckHoldUp] AddHostObjectToScript failed", ex);
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[FileCheckHoldUp] AddHostObjectToScript failed", ex);
            }
            catch (ArgumentException ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[FileCheckHoldUp] AddHostObjectToScript failed", ex);
            }
        }
    }
}
