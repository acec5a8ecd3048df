/*
 * Hosts one route of the configured web app in a borderless WPF window through WebView2 and
 * serializes the bug-report data that page can read. The window allows navigation only within the
 * configured app's origin. It dispatches messages from that origin to a chain of handlers, ending
 * with the auth bridge. On the bug-report route it exposes the payload as the
 * "bugReportAttachments" host object, and the navigation and content-loading events add it, drop
 * it and re-add it as the page changes. DesktopBugReportPayload turns its prefill, contexts and
 * attachments into that JSON, stripping local file paths from the context dictionaries first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EVMENIX.Civil3D.Common.Auth;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Frontend;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.DesktopHost
{
    public partial class DesktopHostedWindow : Window
    {
        /// <summary>
        /// Relative route appended to the configured app URL; IsBugReportRoute also compares it
        /// with the page path, so "bug-report route" means this window's own route.
        /// </summary>
        private readonly string _route;
        private readonly DesktopTestingFilesBridge _testingFilesBridge;
        /// <summary>
        /// Replaced by UpdateBugReportPayload and set to null on close; RegisterBugReportPayload
        /// does nothing while it is null.
        /// </summary>
        private DesktopBugReportPayload _bugReportPayload;
        /// <summary>
        /// Created lazily on the first successful registration path and then reused; later payloads
        /// reach it through UpdatePayload rather than a new instance.
        /// </summary>
        private BugReportAttachmentsHost _bugReportAttachmentsHost;
        /// <summary>
        /// True only after AddHostObjectToScript succeeded for the current document; reset when a
        /// new navigation to the route starts so the next ContentLoading registers it again.
        /// </summary>
        private bool _bugReportHostObjectRegistered;
        /// <summary>
        /// Id of the latest top-level navigation; ContentLoading events carrying any other id are
        /// ignored so stale loads cannot trigger registration.
        /// </summary>
        private ulong _topLevelNavigationId;
        private readonly string _configuredAppUrl;
        private readonly string _allowedOrigin;

        /// <summary>
        /// Raised with the page's reportId, which may be null, after a "bugReportSubmitted" message
        /// passes the origin check.
        /// </summary>
        internal event Action<string> BugReportSubmitted;

        internal string Route
        {
            get { return _route; }
        }

        /// <summary>
        /// NormalizeOrigin throws UriFormatException here when the configured URL is not absolute
        /// http or https, so construction fails before any UI is created; a null route throws
        /// ArgumentNullException.
        /// </summary>
        public DesktopHostedWindow(string route, string title, DesktopBugReportPayload bugReportPayload, int? currentCivilYear = null)
        {
            if (route == null) throw new ArgumentNullException("route");
            _route = route;
            _testingFilesBridge = new DesktopTestingFilesBridge(
                currentCivilYear,
                DesktopAutomationWorkerController.Current);
            var effectiveBugReportPayload = bugReportPayload;
            _bugReportPayload = effectiveBugReportPayload;
            _configuredAppUrl = EnvironmentManager.Instance.GetUrl();
            _allowedOrigin = NormalizeOrigin(_configuredAppUrl);

            InitializeComponent();
            Title = title ?? "DRTWRK Desktop Companion";
            WindowTitleText.Text = Title;
            // Size limits come from the route so each hosted page opens at its own dimensions
            // before WebView2 starts.
            ApplyRouteDimensions(route);
            // WebView2 setup waits for Loaded because EnsureCoreWebView2Async needs the control in
            // a live window.
            Loaded += OnLoaded;
            StateChanged += OnStateChanged;
            Closed += OnClosed;
        }

        private void ApplyRouteDimensions(string route)
        {
            var dims = HostedRouteDimensions.ForRoute(route);
            Width = dims.Width;
            Height = dims.Height;
            MinWidth = dims.MinWidth;
            MinHeight = dims.MinHeight;
        }

        /// <summary>
        /// Async void handler: any exception from environment creation, settings or navigation is
        /// caught, logged, shown to the user, and the window closes itself.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var environment = await WebViewInitializer.GetSharedCoreWebView2EnvironmentAsync(
                    WebViewSecurityMode.SecureHosted);
                await webView.EnsureCoreWebView2Async(environment);

                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                // Required for AddHostObjectToScript; without it the bug-report page could not
                // reach the attachments object.
                webView.CoreWebView2.Settings.AreHostObjectsAllowed = true;
                // Handlers are attached before Navigate so the first navigation is already
                // origin-filtered and its ContentLoading is seen.
                webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                webView.CoreWebView2.FrameNavigationStarting += CoreWebView2_FrameNavigationStarting;
                webView.CoreWebView2.ContentLoading += CoreWebView2_ContentLoading;
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                var baseUrl = BuildAbsoluteUrl();
                webView.CoreWebView2.Navigate(baseUrl);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to initialize hosted window", ex);
                MessageBox.Show(
                    "Failed to load the embedded DRTWRK experience.\n\n" + ex.Message,
                    "DRTWRK Desktop Companion",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Close();
            }
        }

        private string BuildAbsoluteUrl()
        {
            // Slashes are trimmed on both sides so exactly one separates them: a base ending in
            // "/app/" plus route "/bug-report" gives ".../app/bug-report".
            return _configuredAppUrl.TrimEnd('/') + "/" + _route.TrimStart('/');
        }

        /// <summary>
        /// Exposes the payload to script only when a payload exists, WebView2 is ready, the current
        /// page is this window's route on the allowed origin, and it is not yet registered in this
        /// document.
        /// </summary>
        private void RegisterBugReportPayload()
        {
            if (_bugReportPayload == null || webView?.CoreWebView2 == null)
            {
                return;
            }

            if (!IsBugReportRoute(webView.Source?.AbsoluteUri))
            {
                return;
            }

            if (_bugReportHostObjectRegistered)
            {
                return;
            }

            // Serialized on every call; it feeds the constructor only when no host exists yet, and
            // otherwise is used just for the logged length.
            var payloadJson = _bugReportPayload.ToHostPayloadJson();
            try
            {
                if (_bugReportAttachmentsHost == null)
                {
                    _bugReportAttachmentsHost = new BugReportAttachmentsHost(payloadJson);
                }

                webView.CoreWebView2.AddHostObjectToScript("bugReportAttachments", _bugReportAttachmentsHost);
                // Set only after the add succeeds, which is what lets the catch below leave the
                // flag false.
                _bugReportHostObjectRegistered = true;
            }
            catch (SystemException ex)
            {
                // Do not mark the object as registered so a future ContentLoading event can retry.
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][BugReport] AddHostObjectToScript failed", ex);
                return;
            }

            WebView2InitLogger.Instance.LogMessage(
                "[DesktopHost][BugReport] Registered payload: jsonLength=" +
                payloadJson.Length +
                ", attachments=" + _bugReportPayload.CountInlineAttachments() +
                ", route=" + _route,
                null);
        }

        /// <summary>
        /// Only acts for windows whose route is exactly "bug-report" (case-insensitive) and for a
        /// non-null payload; it stores the payload and then either tries a first registration or
        /// pushes the new JSON into the existing host.
        /// </summary>
        internal void UpdateBugReportPayload(DesktopBugReportPayload payload)
        {
            if (payload == null || !string.Equals(_route, "bug-report", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _bugReportPayload = payload;
            var payloadJson = payload.ToHostPayloadJson();
            if (_bugReportAttachmentsHost == null)
            {
                // Registration can still return early if the page is not yet on the route;
                // ContentLoading then registers later using the stored payload.
                RegisterBugReportPayload();
            }
            else
            {
                _bugReportAttachmentsHost.UpdatePayload(payloadJson);
            }

            // The page is notified only while it is showing the route; otherwise it reads the
            // fresh data once the host object is registered on load.
            if (webView?.CoreWebView2 == null || !IsBugReportRoute(webView.Source?.AbsoluteUri))
            {
                return;
            }

            try
            {
                // The message carries only the type, so the page is expected to re-read the data
                // through the host object.
                webView.CoreWebView2.PostWebMessageAsJson(
                    new JObject { ["type"] = "bugReportPayloadUpdated" }.ToString(Formatting.None));
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][BugReport] Refreshed payload: jsonLength=" + payloadJson.Length +
                    ", attachments=" + payload.CountInlineAttachments(),
                    null);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][BugReport] Failed to notify payload refresh", ex);
            }
        }

        /// <summary>
        /// Drops messages from other origins, then tries handlers in a fixed order: plain "CLOSE",
        /// test-report context, bug-report submission, testing-files messages, and finally the auth
        /// bridge. Each Try method returns true when it consumed the message, so later handlers
        /// never see it.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsAllowedOrigin(e.Source))
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost] Ignored privileged message from unexpected origin: " + e.Source,
                    null);
                return;
            }

            string message = WebView2MessageHelper.GetMessageText(e);
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (string.Equals(message, "CLOSE", StringComparison.OrdinalIgnoreCase))
            {
                Close();
                return;
            }

            if (TryHandleTestReportContextRequest(message))
            {
                return;
            }

            if (TryHandleBugReportSubmitted(message))
            {
                return;
            }

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the later
            // webView calls and Close need.
            if (await TryHandleTestingFilesHostMessageAsync(message).ConfigureAwait(true))
            {
                return;
            }

            try
            {
                // Anything no earlier handler claimed, including text that is not JSON, ends up
                // here along with its source and the configured URL.
                await DesktopAuthBridgeService.Current.HandleBridgeMessageAsync(message, e.Source, _configuredAppUrl).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to process auth bridge message", ex);
            }
        }

        /// <summary>
        /// Navigations to the route reset the registration flag so the new document gets the host
        /// object. Navigations to other pages on the origin remove it, and any other target is
        /// cancelled and handed to the system browser.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            _topLevelNavigationId = e.NavigationId;

            // IsBugReportRoute already requires the allowed origin, so this branch never lets a
            // foreign URL through.
            if (IsBugReportRoute(e.Uri))
            {
                _bugReportHostObjectRegistered = false;
                return;
            }

            if (!IsAllowedOrigin(e.Uri))
            {
                e.Cancel = true;
                OpenExternalUri(e.Uri);
                return;
            }

            RemoveBugReportHostObject();
        }

        // Only cancels out-of-origin frame navigations; never registers a host object.
        private void CoreWebView2_FrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (IsAllowedOrigin(e.Uri))
            {
                return;
            }

            e.Cancel = true;
        }

        /// <summary>
        /// Registration happens here, once content for the current top-level navigation starts
        /// loading, using the page's Source rather than the event data.
        /// </summary>
        private void CoreWebView2_ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            if (e.NavigationId != _topLevelNavigationId)
            {
                return;
            }

            var currentSource = webView?.Source?.AbsoluteUri;
            if (IsBugReportRoute(currentSource) && _bugReportPayload != null)
            {
                RegisterBugReportPayload();
            }
        }

        /// <summary>
        /// The flag is cleared only when removal did not throw, so a failed removal leaves it as it
        /// was.
        /// </summary>
        private void RemoveBugReportHostObject()
        {
            try
            {
                webView?.CoreWebView2?.RemoveHostObjectFromScript("bugReportAttachments");
                _bugReportHostObjectRegistered = false;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][BugReport] Failed to remove attachment host object", ex);
            }
        }

        /// <summary>
        /// Detaches every WebView2 handler attached in OnLoaded and drops the payload and host
        /// references; if WebView2 never initialized, only the references are cleared.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            RemoveBugReportHostObject();
            if (webView?.CoreWebView2 != null)
            {
                webView.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
                webView.CoreWebView2.FrameNavigationStarting -= CoreWebView2_FrameNavigationStarting;
                webView.CoreWebView2.ContentLoading -= CoreWebView2_ContentLoading;
                webView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
            }
            _bugReportPayload = null;
            _bugReportAttachmentsHost = null;
        }

        private bool IsAllowedOrigin(string source)
        {
            if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
            {
                return false;
            }

            try
            {
                return string.Equals(NormalizeOrigin(uri), _allowedOrigin, StringComparison.OrdinalIgnoreCase);
            }
            catch (UriFormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares paths with outer slashes trimmed and a single leading slash restored, so route
        /// "bug-report" matches "/bug-report/" and a query string is ignored since AbsolutePath
        /// excludes it.
        /// </summary>
        private bool IsBugReportRoute(string source)
        {
            if (!IsAllowedOrigin(source) || !Uri.TryCreate(source, UriKind.Absolute, out var uri))
            {
                return false;
            }

            var expectedPath = "/" + _route.Trim('/');
            return string.Equals("/" + uri.AbsolutePath.Trim('/'), expectedPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used for the configured URL, where a bad value must fail loudly rather than return
        /// false.
        /// </summary>
        private static string NormalizeOrigin(string source)
        {
            if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
            {
                throw new UriFormatException("The configured app URL must be an absolute URI.");
            }

            return NormalizeOrigin(uri);
        }

        private static string NormalizeOrigin(Uri uri)
        {
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new UriFormatException("The configured app URL must use HTTP or HTTPS.");
            }

            var port = uri.IsDefaultPort ? -1 : uri.Port;
            return uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() + (port > 0 ? ":" + port : string.Empty);
        }

        /// <summary>
        /// Opens only absolute http or https targets with the shell's default handler; blank
        /// strings and other schemes are silently ignored, and launch failures are logged rather
        /// than thrown.
        /// </summary>
        private static void OpenExternalUri(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return;
            }

            try
            {
                if (!Uri.TryCreate(uri, UriKind.Absolute, out var target) ||
                    (!string.Equals(target.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = target.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to open external navigation", ex);
            }
        }

        /// <summary>
        /// Returns false for text that does not parse as a JSON object or has another type, passing
        /// it on; after a successful parse any other failure is logged and still returns true, so
        /// the message stops here.
        /// </summary>
        private bool TryHandleBugReportSubmitted(string message)
        {
            try
            {
                var obj = JObject.Parse(message);
                if (!string.Equals(obj["type"]?.Value<string>(), "bugReportSubmitted", StringComparison.Ordinal))
                {
                    return false;
                }

                string reportId = obj["reportId"]?.Value<string>();
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][BugReport] Submission acknowledged reportId=" +
                    (reportId ?? "<none>"),
                    null);
                BugReportSubmitted?.Invoke(reportId);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][BugReport] Failed to process submission acknowledgement", ex);
                return true;
            }
        }

        /// <summary>
        /// Replies with the environment version packed into a "testReportContext" message; like the
        /// other Try handlers, it returns false only for unparsable JSON or a different type.
        /// </summary>
        private bool TryHandleTestReportContextRequest(string message)
        {
            try
            {
                var obj = JObject.Parse(message);
                if (!string.Equals(obj["type"]?.Value<string>(), "requestTestReportContext", StringComparison.Ordinal))
                {
                    return false;
                }

                var payloadJson = new JObject
                {
                    ["type"] = "testReportContext",
                    ["payload"] = DesktopTestReportContextFactory.BuildPayload(
                        EnvironmentManager.Instance.Version,
                        null)
                };

                webView.CoreWebView2.PostWebMessageAsJson(payloadJson.ToString(Formatting.None));
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][TestReport] Posted desktop context", null);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][TestReport] Failed to post desktop context", ex);
                return true;
            }
        }

        /// <summary>
        /// Handles three message types: a host-context request, worker enrollment and the Civil 3D
        /// file test. Replies echo the page's requestId so the page can match each reply to its
        /// request, and any other type returns false so the auth bridge gets it.
        /// </summary>
        private async Task<bool> TryHandleTestingFilesHostMessageAsync(string message)
        {
            JObject obj;
            try
            {
                obj = JObject.Parse(message);
            }
            catch (JsonException)
            {
                return false;
            }

            var type = obj["type"]?.Value<string>();
            if (string.Equals(type, "requestTestingFilesHostContext", StringComparison.Ordinal))
            {
                var response = new JObject
                {
                    ["type"] = "testingFilesHostContext",
                    ["payload"] = _testingFilesBridge.BuildContextPayload()
                };

                webView.CoreWebView2.PostWebMessageAsJson(response.ToString(Formatting.None));
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][TestingFiles] Posted host context", null);
                return true;
            }

            if (string.Equals(type, "enrollAutomationWorker", StringComparison.Ordinal))
            {
                // A payload that is missing or not a JSON object reaches the bridge as null.
                var enrollmentResult = _testingFilesBridge.EnrollAutomationWorker(obj["payload"] as JObject);
                var response = new JObject
                {
                    ["type"] = "automationWorkerEnrollmentResult",
                    ["requestId"] = obj["requestId"]?.Value<string>(),
                    ["payload"] = enrollmentResult
                };

                webView.CoreWebView2.PostWebMessageAsJson(response.ToString(Formatting.None));
                return true;
            }

            if (!string.Equals(type, "testTestingFilesInCivil", StringComparison.Ordinal))
            {
                return false;
            }

            var requestId = obj["requestId"]?.Value<string>();
            JObject resultPayload;
            try
            {
                // Download and launch failures become a status "error" reply with the exception
                // message, so the page always gets a result for its requestId.
                resultPayload = await _testingFilesBridge
                    .DownloadAndLaunchAsync(obj["payload"] as JObject)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][TestingFiles] Failed to open testing file", ex);
                resultPayload = new JObject
                {
                    ["status"] = "error",
                    ["message"] = ex.Message
                };
            }

            var completed = new JObject
            {
                ["type"] = "testingFilesCivilTestResult",
                ["requestId"] = requestId,
                ["payload"] = resultPayload
            };

            webView.CoreWebView2.PostWebMessageAsJson(completed.ToString(Formatting.None));
            return true;
        }

        /// <summary>
        /// Left-button drag on the custom title area moves the borderless window.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        /// <summary>
        /// Swaps the maximize and restore buttons to match the new state and adds an 8-pixel inset
        /// while maximized.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                // Shift the window content inward in maximized mode to prevent cut-off
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(0);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Bug report state containing the crash context and related diagnostic information
    /// that is passed to the hosted bug reporting page.
    /// </summary>
    public sealed class DesktopBugReportPayload
    {
        public DesktopBugReportPrefill Prefill { get; set; }
        public IDictionary<string, object> ReportContext { get; set; }
        public IDictionary<string, object> CrashContext { get; set; }
        public IList<DesktopHostAttachmentPayload> Attachments { get; set; }
        public IList<DesktopHostAttachmentMessagePayload> AttachmentWarnings { get; set; }
        public IList<DesktopHostAttachmentMessagePayload> AttachmentErrors { get; set; }

        /// <summary>
        /// Prefill appears only when set, and each context only when non-empty, with path-like data
        /// stripped. "attachments" is always present with files, warnings and errors arrays, even
        /// when all are empty.
        /// </summary>
        public JObject ToHostPayloadObject()
        {
            var payload = new JObject();

            if (Prefill != null)
            {
                payload["prefill"] = new JObject
                {
                    ["title"] = Prefill.Title,
                    ["description"] = Prefill.Description,
                    ["url"] = Prefill.Url
                };
            }

            if (CrashContext != null && CrashContext.Count > 0)
            {
                var crashContext = JObject.FromObject(CrashContext);
                RemoveLocalPaths(crashContext);
                payload["crashContext"] = crashContext;
            }

            if (ReportContext != null && ReportContext.Count > 0)
            {
                var reportContext = JObject.FromObject(ReportContext);
                RemoveLocalPaths(reportContext);
                payload["reportContext"] = reportContext;
            }

            var attachments = new JArray();
            foreach (var attachment in Attachments ?? new List<DesktopHostAttachmentPayload>())
            {
                // An attachment is kept only if it has a file name and either inline base64 or a
                // local path with a positive size; for example, a path with size 0 and no base64
                // is dropped.
                if (attachment == null || string.IsNullOrWhiteSpace(attachment.FileName))
                {
                    continue;
                }

                var hasInlineContent = !string.IsNullOrWhiteSpace(attachment.Base64);
                var hasStagedArtifact = !string.IsNullOrWhiteSpace(attachment.LocalPath) &&
                                        attachment.FileSizeBytes.GetValueOrDefault() > 0;
                if (!hasInlineContent && !hasStagedArtifact)
                {
                    continue;
                }

                var attachmentPayload = new JObject
                {
                    ["fileName"] = attachment.FileName,
                    ["mimeType"] = attachment.MimeType,
                    ["required"] = attachment.Required,
                    ["selectedByDefault"] = attachment.SelectedByDefault
                };

                if (attachment.FileSizeBytes.HasValue)
                {
                    attachmentPayload["fileSize"] = attachment.FileSizeBytes.Value;
                }

                if (attachment.LastWriteUtc.HasValue)
                {
                    attachmentPayload["lastWriteUtc"] = attachment.LastWriteUtc.Value;
                }

                if (!string.IsNullOrWhiteSpace(attachment.Sha256))
                {
                    attachmentPayload["sha256"] = attachment.Sha256;
                }

                if (hasInlineContent)
                {
                    attachmentPayload["base64"] = attachment.Base64;
                }

                // For a staged file, fileSize is written again with the same value already set
                // above, alongside the local path the host can read.
                if (hasStagedArtifact)
                {
                    attachmentPayload["localPath"] = attachment.LocalPath;
                    attachmentPayload["fileSize"] = attachment.FileSizeBytes.GetValueOrDefault();
                }

                attachments.Add(attachmentPayload);
            }

            payload["attachments"] = new JObject
            {
                ["files"] = attachments,
                ["warnings"] = ToHostMessages(AttachmentWarnings),
                ["errors"] = ToHostMessages(AttachmentErrors)
            };

            return payload;
        }

        public string ToHostPayloadJson()
        {
            return ToHostPayloadObject().ToString(Formatting.None);
        }

        /// <summary>
        /// Counts every list entry, including ones ToHostPayloadObject skips, and returns 0 when
        /// the list is null.
        /// </summary>
        public int CountInlineAttachments()
        {
            return Attachments == null ? 0 : Attachments.Count;
        }

        /// <summary>
        /// Skips null entries and entries with a blank code; null parameters become an empty object
        /// so the page always sees one.
        /// </summary>
        private static JArray ToHostMessages(IEnumerable<DesktopHostAttachmentMessagePayload> messages)
        {
            var array = new JArray();
            foreach (var message in messages ?? Enumerable.Empty<DesktopHostAttachmentMessagePayload>())
            {
                if (message == null || string.IsNullOrWhiteSpace(message.Code))
                {
                    continue;
                }

                array.Add(new JObject
                {
                    ["code"] = message.Code,
                    ["parameters"] = JObject.FromObject(message.Parameters ?? new Dictionary<string, string>())
                });
            }

            return array;
        }

        /// <summary>
        /// Walks the token tree and edits it in place. Object properties with path-like names are
        /// removed whatever their value, while array items are removed only when they are strings
        /// that look like rooted paths. A rooted path stored under an ordinary property name is
        /// kept. ToList snapshots let items be removed while looping.
        /// </summary>
        private static void RemoveLocalPaths(JToken token)
        {
            if (token is JObject obj)
            {
                foreach (var property in obj.Properties().ToList())
                {
                    if (IsLocalPathProperty(property.Name))
                    {
                        obj.Remove(property.Name);
                        continue;
                    }

                    RemoveLocalPaths(property.Value);
                }

                return;
            }

            if (token is JArray array)
            {
                foreach (var item in array.ToList())
                {
                    if (item.Type == JTokenType.String && IsRootedLocalPath(item.Value<string>()))
                    {
                        array.Remove(item);
                        continue;
                    }

                    RemoveLocalPaths(item);
                }
            }
        }

        /// <summary>
        /// Case-insensitive suffix test, so "LogFilePath" and "dumpPaths" are removed; the "_path"
        /// and "_paths" checks are already covered by the plain "path" and "paths" suffixes.
        /// </summary>
        private static bool IsLocalPathProperty(string propertyName)
        {
            string normalized = (propertyName ?? string.Empty).ToLowerInvariant();
            return normalized == "path"
                || normalized.EndsWith("_path")
                || normalized.EndsWith("_paths")
                || normalized.EndsWith("path")
                || normalized.EndsWith("paths");
        }

        /// <summary>
        /// Rooted by .NET rules, or drive-letter form such as "C:/temp" or "D:\x"; a relative value
        /// like "logs\a.txt" is kept.
        /// </summary>
        private static bool IsRootedLocalPath(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && (System.IO.Path.IsPathRooted(value)
                    || (value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '\\' || value[2] == '/')));
        }
    }

    /// <summary>
    /// Prefilled bug report fields provided by the desktop host.
    /// </summary>
    public sealed class DesktopBugReportPrefill
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
    }
}
