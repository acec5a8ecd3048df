using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.Services;
using Commands.Production;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Exposes the last FileCheck report to the DRTWRK tabbed report web page through a WebView2
    /// host object.
    /// </summary>
    internal static class FileCheckReportInjector
    {
        /// <summary>
        /// Failures are logged here because InjectReport reports them only as a false return.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger =
            GradingFeatureLinesLogger.Instance;

        private const string HostName = "fileCheckReport";

        public static bool InjectReport(FileCheckResult result)
        {
            // A null result is treated as nothing to show, not as an error, so it is not logged.
            if (result == null)
            {
                return false;
            }

            try
            {
                // Without a resolved wizard WebView2 there is no page to attach to; false means
                // the report was not exposed.
                if (!WizardWebViewResolver.TryResolveWizardWebView(
                        out WebView2 webView, out string reportTabName))
                {
                    return false;
                }

                // The tab name is remembered only when one was resolved, so an empty name never
                // overwrites the last known report tab.
                if (!string.IsNullOrEmpty(reportTabName))
                {
                    GradingStateManager.LastWizardReportTabName = reportTabName;
                }

                // The payload is serialized once here; the page reads this fixed string, so later
                // changes to result are not seen until the report is injected again.
                string payloadJson = JsonConvert.SerializeObject(result);
                // Adding under the same name again replaces the earlier object, so the page always
                // sees the newest report.
                webView.CoreWebView2.AddHostObjectToScript(
                    HostName,
                    new FileCheckReportHost(payloadJson));
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "FileCheckReportInjector.InjectReport",
                    "Failed to inject file check report",
                    ex);
                // Every failure, including serialization and WebView2 errors, becomes false so a
                // report problem never stops the file check itself.
                return false;
            }
        }
    }

    /// <summary>COM host object exposing the latest file check report payload to page JS.</summary>
    [ComVisible(true)]
    public sealed class FileCheckReportHost
    {
        private readonly string _payloadJson;

        public FileCheckReportHost(string payloadJson)
        {
            // A null payload becomes an empty string, so page script gets a string from GetPayload
            // and never null.
            _payloadJson = payloadJson ?? string.Empty;
        }

        public string GetPayload()
        {
            return _payloadJson;
        }
    }

    /// <summary>
    /// Exposes the latest FileCheck spine graph to the tabbed report web page as a host
    /// object (<c>window.fileCheckGraph.GetPayload()</c>).
    /// </summary>
    internal static class FileCheckGraphInjector
    {
        private static readonly GradingFeatureLinesLogger _logger =
            GradingFeatureLinesLogger.Instance;

        private const string HostName = "fileCheckGraph";

        /// <summary>
        /// Injects the serialized spine graph into the Report tab WebView2 as the
        /// <c>fileCheckGraph</c> host object. Payload-only; returns <c>false</c> when the
        /// wizard/Report tab WebView2 is unavailable. Never throws.
        /// </summary>
        public static bool InjectGraph(GraphVisualizationData graph)
        {
            // Same contract as InjectReport: null graph returns false without logging.
            if (graph == null)
            {
                return false;
            }

            try
            {
                if (!WizardWebViewResolver.TryResolveWizardWebView(
                        out WebView2 webView, out string reportTabName))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(reportTabName))
                {
                    GradingStateManager.LastWizardReportTabName = reportTabName;
                }

                // Serialized once at injection, so the page reads a snapshot of the graph as it
                // was here.
                string payloadJson = JsonConvert.SerializeObject(graph);
                webView.CoreWebView2.AddHostObjectToScript(
                    HostName,
                    new FileCheckGraphHost(payloadJson));
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "FileCheckGraphInjector.InjectGraph",
                    "Failed to inject file check graph",
                    ex);
                return false;
            }
        }
    }

    /// <summary>
    /// COM host object exposing the latest file check graph payload to page JS. Mirrors
    /// <see cref="FileCheckReportHost"/>.
    /// </summary>
    [ComVisible(true)]
    public sealed class FileCheckGraphHost
    {
        private readonly string _payloadJson;

        public FileCheckGraphHost(string payloadJson)
        {
            _payloadJson = payloadJson ?? string.Empty;
        }

        /// <summary>Returns the serialized <see cref="GraphVisualizationData"/>, or an empty string.</summary>
        public string GetPayload()
        {
            return _payloadJson;
        }
    }
}
