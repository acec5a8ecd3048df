/*
 * Declares IntroViewModel, a ViewModelBase subclass whose constructor and WebView2 load override
 * change nothing the base class does.
 */
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using static EVMENIX.Civil3D.Common.Managers.DocumentManager;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Adds no behaviour of its own; loading is handled entirely by ViewModelBase.
    /// </summary>
    public class IntroViewModel : ViewModelBase
    {
        /// <summary>
        /// Takes no arguments and sets no fields of its own.
        /// </summary>
        public IntroViewModel()
        {
        }

        public override void OnLoaded(WebView2 webView)
        {
            // Dropping this call would skip the base class's load handling for this WebView2.
            base.OnLoaded(webView);
        }
    }
}
