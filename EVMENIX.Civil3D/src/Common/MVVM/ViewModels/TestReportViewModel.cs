/*
 * Builds a JSON snapshot of plugin, Civil 3D, hardware and active-document context and posts it to
 * a WebView2 page as a "testReportContext" message. OnLoaded tries to build the payload early and
 * stores the web view. TryPostContextPayloadForRequest receives every incoming web message, and
 * for one of type "requestTestReportContext" it builds the payload if still missing and posts it.
 * Both paths share the stored web view and payload, and the payload is built once and reused for
 * later requests. Missing documents, wizard state or project files are recorded as diagnostic
 * lines and only leave keys out of the payload.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Host-owned diagnostics/test report context for the Test report window.
    /// </summary>
    public class TestReportViewModel : ViewModelBase
    {
        private const string LogPrefix = "[TestReport]";

        /// <summary>
        /// Set by OnLoaded, or by the first request that arrives with a ready web view while none
        /// is stored.
        /// </summary>
        private WebView2? _testReportWebView;
        /// <summary>
        /// Cached snapshot reused for every later request, so it reflects the state at the moment
        /// it was first built.
        /// </summary>
        private JObject? _testReportPayload;

        public override void OnLoaded(WebView2 webView)
        {
            base.OnLoaded(webView);

            // With no core yet, nothing is stored; a later request can still supply the web view
            // and build the payload lazily.
            if (webView?.CoreWebView2 == null)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} OnLoaded: CoreWebView2 is null");
                return;
            }

            try
            {
                string[] diagnostics;
                // If building throws, neither field is set and the request path retries the build.
                JObject payload = BuildContextPayload(out diagnostics);
                foreach (string line in diagnostics)
                    WebView2InitLogger.Instance.LogMessage($"{LogPrefix} {line}");

                _testReportWebView = webView;
                _testReportPayload = payload;

                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} payload ready");
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException) && !(ex is System.Threading.ThreadAbortException) && !(ex is AccessViolationException))
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} OnLoaded failed", ex);
            }
        }

        /// <summary>
        /// Call from the window for every <see cref="WebView2.WebMessageReceived"/>. Posts context if the page asked
        /// for it; <see cref="OnLoaded"/> may run before the page attaches its message listener, so the snapshot is built lazily.
        /// </summary>
        public void TryPostContextPayloadForRequest(string message, WebView2? webViewFromHost)
        {
            // The host's web view is adopted only when none is stored, so one stored by OnLoaded
            // is kept.
            if (webViewFromHost?.CoreWebView2 != null && _testReportWebView == null)
                _testReportWebView = webViewFromHost;

            if (_testReportWebView?.CoreWebView2 == null)
                return;

            try
            {
                // Null, empty, non-JSON or non-object messages throw JsonException and are logged
                // by the first catch below.
                JObject? root = JObject.Parse(message ?? string.Empty);
                string type = root["type"]?.Value<string>() ?? string.Empty;
                // Ordinal comparison, so the type must match exactly, including case; a missing
                // type becomes empty and is ignored.
                if (!string.Equals(type, "requestTestReportContext", StringComparison.Ordinal))
                    return;

                if (_testReportPayload == null)
                {
                    string[] diagnostics;
                    _testReportPayload = BuildContextPayload(out diagnostics);
                    foreach (string line in diagnostics)
                        WebView2InitLogger.Instance.LogMessage($"{LogPrefix} lazy {line}");
                }

                // Each matching request posts the same cached payload again.
                PostTestReportContext(_testReportWebView!, _testReportPayload!);
            }
            catch (JsonException ex)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} TryPostContextPayloadForRequest failed while parsing JSON", ex);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException) && !(ex is System.Threading.ThreadAbortException) && !(ex is AccessViolationException))
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} TryPostContextPayloadForRequest failed", ex);
            }
        }

        private static void PostTestReportContext(WebView2 webView, JObject payload)
        {
            try
            {
                // Failures here are logged rather than thrown, so the caller never sees them.
                if (webView?.CoreWebView2 == null)
                    return;

                JObject message = new JObject
                {
                    ["type"] = "testReportContext",
                    ["payload"] = payload
                };

                string json = message.ToString(Formatting.None);
                // The page receives the envelope already parsed as an object rather than as a
                // string.
                webView.CoreWebView2.PostWebMessageAsJson(json);
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} PostWebMessageAsJson sent, length={json.Length}");
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException) && !(ex is System.Threading.ThreadAbortException) && !(ex is AccessViolationException))
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} PostWebMessageAsJson failed", ex);
            }
        }

        internal static JObject BuildContextPayload(out string[] diagnostics)
        {
            var diag = new List<string>();

            var payload = new JObject
            {
                ["plugin_version"] = EnvironmentManager.Instance.Version,
                ["civil3d_version"] = BuildCivil3DVersionDisplay(),
                ["hardware_snapshot"] = ReportContextFactory.BuildHardwareSnapshot(
                    Civil3DVersionInfo.BuildPayload(),
                    GetCivil3DBuild()),
                ["processing_context"] = BuildProcessingContext(diag)
            };

            // Keys are omitted when unknown.
            string? testingFileId = payload["processing_context"]?["testing_file_id"]?.Value<string>();
            string? testingFileVersionId = payload["processing_context"]?["testing_file_version_id"]?.Value<string>();
            // Example: a processing_context testing_file_id of "abc" also appears as top-level
            // testing_file_id "abc", while a value of "  " stays only inside processing_context.
            if (!string.IsNullOrWhiteSpace(testingFileId))
                payload["testing_file_id"] = testingFileId;
            if (!string.IsNullOrWhiteSpace(testingFileVersionId))
                payload["testing_file_version_id"] = testingFileVersionId;

            diagnostics = diag.ToArray();
            return payload;
        }

        private static JObject BuildProcessingContext(List<string> diagnostics)
        {
            // source is the only key when there is no active document; the session keys below are
            // then skipped as well.
            var context = new JObject { ["source"] = "civil3d_plugin" };

            Document? doc = DocumentManager.ActiveDocument;
            if (doc == null)
            {
                diagnostics.Add("ActiveDocument is null");
                return context;
            }

            // The order matters: the pending wizard's layer_configuration is written before the
            // project JSON is read, and the project file only fills that key when it is still
            // absent.
            context["document_name"] = doc.Name ?? string.Empty;
            TryAddDrawingPath(context, doc, diagnostics);
            TryAddPendingWizardPayload(context, doc, diagnostics);
            TryAddProjectJson(context, doc, diagnostics);

            PluginSessionSnapshot activitySnapshot = PluginActivityTracker.ReadCurrentSnapshot();
            // Stable key for the current plugin process. Included even if project JSON had a match.
            context["process_session_id"] = activitySnapshot.ProcessSessionId;
            // An unset start time, equal to default(DateTime), is written as JSON null rather than
            // as year 1.
            context["activity_started_utc"] = activitySnapshot.SessionStartedUtc == default(DateTime)
                ? (JToken)JValue.CreateNull()
                : JToken.FromObject(activitySnapshot.SessionStartedUtc);
            context["activity_ended_utc"] = activitySnapshot.SessionEndedUtc.HasValue
                ? JToken.FromObject(activitySnapshot.SessionEndedUtc.Value)
                : (JToken)JValue.CreateNull();
            context["operation"] = activitySnapshot.Operation;
            // The session's project ID fills in only when the project JSON gave none or a blank
            // one.
            if (string.IsNullOrWhiteSpace(context["project_id"]?.Value<string>()) &&
                !string.IsNullOrWhiteSpace(activitySnapshot.ProjectId))
            {
                context["project_id"] = activitySnapshot.ProjectId;
            }

            return context;
        }

        private static void TryAddDrawingPath(JObject context, Document doc, List<string> diagnostics)
        {
            try
            {
                string? drawingPath = doc.Database?.Filename;
                // A blank filename, as for a drawing not yet saved, adds neither key.
                if (!string.IsNullOrWhiteSpace(drawingPath))
                {
                    context["drawing_file_name"] = Path.GetFileName(drawingPath);
                    context["drawing_path"] = drawingPath;
                }
            }
            catch (SystemException ex)
            {
                diagnostics.Add($"Database.Filename threw: {ex.Message}");
            }
        }

        private static void TryAddPendingWizardPayload(JObject context, Document doc, List<string> diagnostics)
        {
            LayerConfiguration? wizardPayload = WizardStateService.GetPendingWizard2DPayload(doc);
            if (wizardPayload == null)
            {
                diagnostics.Add("Pending wizard LayerConfiguration: none");
                return;
            }

            // The wizard state is serialized with Json.NET's default settings.
            JObject wizardJObject = JObject.FromObject(wizardPayload);
            context["layer_configuration"] = wizardJObject.DeepClone();
            diagnostics.Add("Pending wizard LayerConfiguration: captured");
        }

        private static void TryAddProjectJson(JObject context, Document doc, List<string> diagnostics)
        {
            string? projectPath = PersistentFileIdService.GetUnclassifiedProjectJsonPath(doc);
            // The path key is always written, as an empty string when no path is known.
            context["project_json_path"] = projectPath ?? string.Empty;

            if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath))
            {
                diagnostics.Add("Project JSON: file does not exist");
                return;
            }

            try
            {
                var fileInfo = new FileInfo(projectPath);
                context["project_json_file_name"] = fileInfo.Name;
                // Length in bytes as reported by the file system, taken before the text is read.
                context["project_json_byte_size"] = fileInfo.Length;

                string raw = ReadAllTextWithShare(projectPath);
                // A whitespace-only file adds only its name and size, with no hash or identifiers.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    diagnostics.Add("Project JSON: empty");
                    return;
                }

                // Parsing comes first, so invalid JSON adds no hash; the hash covers the UTF-8
                // bytes of the decoded text, which drops any byte order mark and can differ from
                // the file's raw bytes.
                JObject root = JObject.Parse(raw);
                context["project_json_content_hash"] = ReportContextFactory.ComputeSha256Hex(System.Text.Encoding.UTF8.GetBytes(raw));
                CopyProjectIdentifiers(root, context);

                // The PascalCase "Metadata" key takes precedence over "metadata".
                JObject? metadata = root["Metadata"] as JObject ?? root["metadata"] as JObject;
                if (TryReadJsonToken(metadata?["TestRunReplayContext"], out JToken? replayContext))
                    context["test_run_replay_context"] = replayContext;

                // The top-level fallback accepts only an object; when neither source has one, the
                // key may end up holding JSON null.
                if (context["test_run_replay_context"] == null)
                    context["test_run_replay_context"] = (root["test_run_replay_context"] as JObject)?.DeepClone();

                JToken? topLevelLayerConfiguration = root["LayerConfiguration"] ?? root["layerConfiguration"];
                // Only fills the key when no pending wizard payload already set it; PascalCase is
                // tried before camelCase.
                if (context["layer_configuration"] == null)
                    context["layer_configuration"] = topLevelLayerConfiguration?.DeepClone();

                diagnostics.Add("Project JSON: captured");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is System.ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException)
            {
                diagnostics.Add($"Project JSON: read failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false for a missing token, JSON null or a blank string. A string holding JSON is
        /// parsed, so "{\"a\":1}" yields the object {"a":1}. A string that is not valid JSON is
        /// kept as a cloned string, and any other token is cloned unchanged.
        /// </summary>
        private static bool TryReadJsonToken(JToken? token, out JToken? value)
        {
            value = null;
            if (token == null || token.Type == JTokenType.Null)
                return false;

            if (token.Type == JTokenType.String)
            {
                string? raw = token.Value<string>();
                if (string.IsNullOrWhiteSpace(raw))
                    return false;

                try
                {
                    value = JToken.Parse(raw);
                    return true;
                }
                catch (JsonException)
                {
                    value = token.DeepClone();
                    return true;
                }
            }

            value = token.DeepClone();
            return true;
        }

        /// <summary>
        /// Each identifier is read from its snake_case key first, then from its PascalCase key, and
        /// written under the snake_case name.
        /// </summary>
        private static void CopyProjectIdentifiers(JObject source, JObject target)
        {
            CopyFirstPresent(source, target, "project_id", "project_id", "ProjectId");
            CopyFirstPresent(source, target, "testing_file_id", "testing_file_id", "TestingFileId");
            CopyFirstPresent(source, target, "testing_file_version_id", "testing_file_version_id", "TestingFileVersionId");
            CopyFirstPresent(source, target, "lot_set_id", "lot_set_id", "LotSetId");
            CopyFirstPresent(source, target, "solution_id", "solution_id", "SolutionId");
            CopyFirstPresent(source, target, "job_id", "job_id", "JobId");
        }

        /// <summary>
        /// Example: with project_id null and ProjectId "p1" in the source, the target gets
        /// project_id "p1"; when neither is present, the target is left untouched.
        /// </summary>
        private static void CopyFirstPresent(JObject source, JObject target, string outputName, params string[] inputNames)
        {
            if (source == null)
                return;

            JToken? value = inputNames
                .Select(inputName => source[inputName])
                .FirstOrDefault(candidate => candidate != null && candidate.Type != JTokenType.Null);

            if (value != null)
                target[outputName] = value.DeepClone();
        }

        private static string ReadAllTextWithShare(string path)
        {
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing; a byte order mark, if present, overrides the UTF-8 default.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 8192, FileOptions.SequentialScan))
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Example: version "2024" with build "B1" gives "2024 (B1)"; if only one is non-blank,
        /// that one is returned; if both are blank, the build value is returned as is.
        /// </summary>
        private static string BuildCivil3DVersionDisplay()
        {
            string version = WindowFocusHelper.GetC3DVersion();
            string build = GetCivil3DBuild();
            if (!string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace(build))
                return version + " (" + build + ")";

            return string.IsNullOrWhiteSpace(version) ? build : version;
        }

        /// <summary>
        /// Shared by the version display and the hardware snapshot, so both report the same build
        /// string.
        /// </summary>
        private static string GetCivil3DBuild()
        {
            return Civil3DVersionInfo.BuildDisplayName();
        }
    }
}
