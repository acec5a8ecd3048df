using System;
using Commands.Production;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Exposes the last pre file check report, and the graph it was judged on, to the wizard page
    /// as the host objects <c>window.preFileCheckReport</c> and <c>window.preFileCheckGraph</c>.
    /// </summary>
    internal static class PreFileCheckReportInjector
    {
        /// <summary>
        /// Failures are logged here because InjectReport reports them only as a false return.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        private const string ReportHostName = "preFileCheckReport";
        private const string GraphHostName = "preFileCheckGraph";

        /// <summary>
        /// Attaches the report (and the graph, when given) to <paramref name="webView"/>, or to the
        /// open wizard's WebView2 when none is given. False when there is no result or no page to
        /// attach to, or when attaching fails; never throws, so a report problem never stops the
        /// check itself.
        /// </summary>
        public static bool InjectReport(PreFileCheckResult result, GraphVisualizationData graph, WebView2 webView = null)
        {
            // A null result is nothing to show, not an error, so it is not logged.
            if (result == null)
            {
                return false;
            }

            try
            {
                if (webView?.CoreWebView2 == null)
                {
                    if (!WizardWebViewResolver.TryResolveWizardWebView(out webView, out _))
                    {
                        return false;
                    }
                }

                // Serialized once here: the page reads this snapshot until the next injection.
                // Adding under the same name again replaces the earlier object.
                webView.CoreWebView2.AddHostObjectToScript(
                    ReportHostName,
                    new PreFileCheckReportHost(JsonConvert.SerializeObject(result)));
                if (graph != null)
                {
                    webView.CoreWebView2.AddHostObjectToScript(
                        GraphHostName,
                        new PreFileCheckReportHost(JsonConvert.SerializeObject(graph)));
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "PreFileCheckReportInjector.InjectReport",
                    "Failed to inject pre file check report",
                    ex);
                return false;
            }
        }
    }
}
