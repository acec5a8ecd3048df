/*
 * Serializes a pre-file-check gate decision with Json.NET and registers it in a WebView2, wrapped
 * in PreFileCheckHoldUpHost, under the script name preFileCheckHoldUp. Nothing happens when the
 * decision or CoreWebView2 is null. COM, invalid-operation and argument failures from registration
 * are logged rather than rethrown, so callers can invoke it without guarding.
 */
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
   internal static class PreFileCheckHoldUpHostRegistrar
   {
      private const string LogPrefix = "[PreFileCheckHoldUp]";

      public static void TryRegister(WebView2 webView, PreFileCheckGateDecision decision)
      {
         if (decision == null || webView?.CoreWebView2 == null)
         {
            return;
         }

         try
         {
            // The whole decision object is serialized; only its Status is echoed to the log on
            // success.
            string payload = JsonConvert.SerializeObject(decision);
            webView.CoreWebView2.AddHostObjectToScript(
                "preFileCheckHoldUp",
                new PreFileCheckHoldUpHost(payload));
            WebView2InitLogger.Instance.LogMessage(
                $"{LogPrefix} AddHostObjectToScript(preFileCheckHoldUp) OK, status={decision.Status}", null);
         }
         catch (COMException ex)
         {
            WebView2InitLogger.Instance.LogMessage("[PreFileCheckHoldUp] AddHostObjectToScript failed", ex);
         }
         catch (InvalidOperationException ex)
         {
            WebView2InitLogger.Instance.LogMessage("[PreFileCheckHoldUp] AddHostObjectToScript failed", ex);
         }
         catch (ArgumentException ex)
         {
            WebView2InitLogger.Instance.LogMessage("[PreFileCheckHoldUp] AddHostObjectToScript failed", ex);
         }
      }
   }
}
