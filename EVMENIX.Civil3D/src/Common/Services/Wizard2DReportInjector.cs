using System;
using System.Collections.Generic;
using System.Linq;
using Commands.Production;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Microsoft.Web.WebView2.Wpf;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Hands the result of a 2D (or 3D) run to the open wizard: builds the grading review from the
    /// run's edges, makes it the wizard's review (the wizard forwards review messages to
    /// <see cref="GradingStateManager.Wizard2DReviewViewModel"/>), attaches it to the wizard's
    /// WebView2 and gives the page the report, both as the <c>lotLinesType</c> host object the
    /// review page reads and as a pushed state message.
    /// </summary>
    public static class Wizard2DReportInjector
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Host object name the review page reads the report from (the same name the stand-alone
        /// review registers).
        /// </summary>
        public const string ReportHostName = "lotLinesType";

        /// <summary>
        /// Builds the review for <paramref name="blockLotObjectsDict"/> (edges per layer role) and
        /// opens it in the wizard. False when there is nothing to report, when no wizard view is
        /// open, or when building or attaching the review fails; failures are logged, never thrown,
        /// so the run can report the error to the wizard itself.
        /// </summary>
        public static bool InjectReport(
            Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict,
            string projectName,
            LabelManager labelManager,
            ProcessType processType = ProcessType.LineWork2D)
        {
            if (blockLotObjectsDict == null)
            {
                _logger.LogOperation("Wizard2DReportInjector.InjectReport", "No block lot elements to report",
                    new Dictionary<string, object> { ["ProcessType"] = processType.ToString() });
                return false;
            }

            _logger.LogOperation("Wizard2DReportInjector.InjectReport", "Handing the review report to the wizard",
                new Dictionary<string, object>
                {
                    ["ProcessType"] = processType.ToString(),
                    ["ProjectName"] = projectName ?? string.Empty,
                    ["LayerCount"] = blockLotObjectsDict.Count,
                    ["EdgeCount"] = blockLotObjectsDict.Values.Sum(list => list?.Count ?? 0)
                });

            try
            {
                // The WebView2 part sits in its own method, so a host without the WPF runtime
                // fails here, inside the try, and the caller gets false.
                return InjectIntoWizard(blockLotObjectsDict, projectName ?? string.Empty, labelManager, processType);
            }
            catch (Exception ex)
            {
                _logger.LogError("Wizard2DReportInjector.InjectReport", "Failed to hand the review report to the wizard", ex,
                    new Dictionary<string, object> { ["ProcessType"] = processType.ToString() });
                return false;
            }
        }

        private static bool InjectIntoWizard(
            Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict,
            string projectName,
            LabelManager labelManager,
            ProcessType processType)
        {
            if (!WizardWebViewResolver.TryResolveWizardWebView(out WebView2 webView, out string tabName))
            {
                _logger.LogOperation("Wizard2DReportInjector.InjectReport", "No open wizard view to hand the report to");
                return false;
            }

            // The review of an earlier run is released first: it would otherwise keep reacting to
            // edge and label events of the same drawing objects.
            var previous = GradingStateManager.Wizard2DReviewViewModel;
            if (previous != null)
            {
                GradingStateManager.Wizard2DReviewViewModel = null;
                try
                {
                    previous.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Wizard2DReportInjector.InjectReport", "Failed to release the previous wizard review", ex);
                }
            }

            var review = new GradingFeatureLinesReviewViewModel(blockLotObjectsDict, processType, projectName, labelManager);
            review.BuildGradingFeatureLinesReport();

            GradingStateManager.Wizard2DReviewViewModel = review;

            review.AttachWizardWebView(webView);

            var reportJson = review.GetReportJson();
            webView.CoreWebView2.AddHostObjectToScript(ReportHostName, new LotLinesTypeHost(reportJson, null));
            review.PushStateToWebView();

            _logger.LogOperation("Wizard2DReportInjector.InjectReport", "Review report handed to the wizard",
                new Dictionary<string, object>
                {
                    ["ProcessType"] = processType.ToString(),
                    ["TabName"] = tabName ?? string.Empty,
                    ["ReportChars"] = reportJson?.Length ?? 0,
                    ["HasIssues"] = review.CanExecute
                });
            return true;
        }
    }
}
