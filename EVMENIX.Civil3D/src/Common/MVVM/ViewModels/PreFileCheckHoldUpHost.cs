/*
 * Keeps a JSON string, with null stored as empty, and returns it unchanged from GetPayload; COM
 * visibility lets WebView2 expose it to page script.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
   [ComVisible(true)]
   public sealed class PreFileCheckHoldUpHost
   {
      private readonly string _payloadJson;

      public PreFileCheckHoldUpHost(string payloadJson)
      {
         _payloadJson = payloadJson ?? string.Empty;
      }

      public string GetPayload()
      {
         return _payloadJson;
      }
   }
}
