/*
 * Feeds the wizard page in a WebView2 control and stores what the page sends back. On load, it
 * registers host values for page script (layer snapshot, socket URL, site-vis data, any pending
 * layer selections, metadata, line-work type and process type codes) and starts live layer sync
 * for the active document. On save, it parses the page's JSON into a layer configuration and fills
 * keys the payload left out from the previously pending payload. It then updates the project id,
 * name and issue thresholds and stores the configuration as the new pending payload, which later
 * loads and saves read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.MVVM.Models;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Core;
using Helpers = EVMENIX.Civil3D.Common.Helpers;
using Autodesk.AutoCAD.ApplicationServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public class WizardViewModel : ViewModelBase
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// WPF <see cref="MainWindow.NavigateToWebViewHtml"/> passes a new <see cref="Microsoft.Web.WebView2.Wpf.WebView2"/> each navigation.
        /// When the incoming layer preview is sparse but the prior navigation had previews, keep those HighlightJson strings.
        /// 2D wizard Layers tab saves every extension key on load, so include pond TOB, property line, and GE/ID closing previews in the skip set
        /// so empty rows from the server do not erase the user's still-open temporary PolyFix overlays.
        /// </summary>
        private static readonly HashSet<string> SparseMergeSkipExtensionKeysFor2DWizard = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            LayerManager.POND_TOP_OF_BANK_JSON_NAME,
            LayerManager.PROPERTY_LINE_JSON_NAME,
            LayerManager.LIMIT_OF_GRADE_JSON_NAME,
            LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME,
            LayerManager.BASIN_JSON_NAME,
        };

        /// <summary>
        /// Fills gaps in incoming from previous, in place. A previous key is copied when it is
        /// non-empty, not in the skip set and holds at least one non-empty string, and incoming has
        /// no entry for it, a null list, or only null/empty strings. Copied lists drop empty
        /// strings. Example: previous {"A":["h1",""]} and incoming {"A":[""]} give incoming "A" =
        /// ["h1"]; if incoming had ["h2"], it is kept.
        /// </summary>
        private static void MergeSparseLayersFromPrevious(Dictionary<string, List<string>> incoming,
            Dictionary<string, List<string>> previous,
            ISet<string> skipKeysFromPrevious = null)
        {
            if (incoming == null || previous == null)
                return;
            foreach (var kv in previous)
            {
                if (string.IsNullOrEmpty(kv.Key))
                    continue;
                if (skipKeysFromPrevious != null && skipKeysFromPrevious.Contains(kv.Key))
                    continue;
                var prevList = kv.Value?.FindAll(s => !string.IsNullOrEmpty(s)) ?? new List<string>();
                if (prevList.Count == 0)
                    continue;
                if (!incoming.TryGetValue(kv.Key, out var inc) || inc == null)
                {
                    incoming[kv.Key] = new List<string>(prevList);
                    continue;
                }
                // An incoming list with any real string is left untouched, even if previous had
                // more entries.
                var incNonEmpty = inc.FindAll(s => !string.IsNullOrEmpty(s)).Count;
                if (incNonEmpty == 0)
                    incoming[kv.Key] = new List<string>(prevList);
            }
        }

        public override void OnLoaded(WebView2 webView)
        {
            // Each AddHostObjectToScript name below is the key page script uses to reach that
            // value.
            base.OnLoaded(webView);
            try
            {
                // doc can be null here; the snapshot is built regardless, while later steps guard
                // with doc?.Name and the doc != null check.
                var doc = DocumentManager.ActiveDocument;
                var layersSnapshot = ProjectLayersSnapshotService.Build(doc);
                var layersJson = JsonConvert.SerializeObject(layersSnapshot);

                webView.CoreWebView2.AddHostObjectToScript("layers", layersJson);
                webView.CoreWebView2.AddHostObjectToScript("webSocketUrl", WebSocketServerManager.ListenerUrl);

                // Site-vis, pending selections and metadata each have their own try, so a failure
                // there is logged at Info and later hosts still register. A failure outside these
                // inner blocks skips every later registration.
                try
                {
                    webView.CoreWebView2.AddHostObjectToScript(
                        "siteVisData",
                        SiteVisDataInjector.CreateHost(doc?.Name));
                }
                catch (Exception visEx)
                {
                    _logger.LogMessage(
                        $"WizardViewModel: failed to register site-vis data host: {visEx.Message}",
                        LogLevel.Info);
                }

                try
                {
                    var pendingLayers = WizardStateService.GetPendingWizard2DPayload(doc);
                    // Registered only when a pending payload exists, so on a first visit the page
                    // gets no wizardLayerSelections host.
                    if (pendingLayers != null)
                    {
                        var host = new WizardLayerSelectionsHost(JsonConvert.SerializeObject(pendingLayers));
                        webView.CoreWebView2.AddHostObjectToScript(WizardLayerSelectionsHost.HostName, host);
                    }
                }
                catch (Exception preEx)
                {
                    _logger.LogMessage(
                        $"WizardViewModel: failed to register layer-selections host: {preEx.Message}",
                        LogLevel.Info);
                }

                // Start listening for batch polyline updates back into the web client
                if (doc != null)
                {
                    ProjectLayersLiveSyncService.Instance.Start(doc);
                }

                // Load wizard metadata from JSON file and push to frontend
                try
                {
                    var gradingOps = new GradingFeatureLineFilesOperations(doc);
                    var gradingData = gradingOps.ReadFromJson();
                    
                    if (gradingData != null)
                    {
                        // Values found in the JSON metadata win; DocumentManager values fill only
                        // the keys still missing.
                        var wizardMetadata = new Dictionary<string, object>();
                        
                        // Extract metadata fields from JSON if they exist
                        if (gradingData.Metadata != null)
                        {
                            if (gradingData.Metadata.TryGetValue("MaxIssueLengthToFlag", out var maxIssueLength))
                                wizardMetadata["MaxIssueLengthToFlag"] = maxIssueLength;
                            if (gradingData.Metadata.TryGetValue("MaxOverlapTolerance", out var maxOverlapTol))
                                wizardMetadata["MaxOverlapTolerance"] = maxOverlapTol;
                            if (gradingData.Metadata.TryGetValue("ProjectName", out var projName))
                                wizardMetadata["ProjectName"] = projName;
                        }
                        
                        // Fall back to document manager values if not found in JSON
                        if (!wizardMetadata.ContainsKey("MaxIssueLengthToFlag"))
                            wizardMetadata["MaxIssueLengthToFlag"] = DocumentManager.MaxIssueLengthToFlag;
                        // MinIssueLengthToFlag is never read from the JSON, so it always comes
                        // from DocumentManager.
                        if (!wizardMetadata.ContainsKey("MinIssueLengthToFlag"))
                            wizardMetadata["MinIssueLengthToFlag"] = DocumentManager.MinIssueLengthToFlag;
                        if (!wizardMetadata.ContainsKey("MaxOverlapTolerance"))
                            wizardMetadata["MaxOverlapTolerance"] = DocumentManager.MaxOverlapTolerance;
                        // ProjectName falls back to the DWG file name only when that name is
                        // non-empty; otherwise the key is left out.
                        if (!wizardMetadata.ContainsKey("ProjectName") && !string.IsNullOrEmpty(gradingData.DwgFileName))
                            wizardMetadata["ProjectName"] = gradingData.DwgFileName;
                        
                        if (wizardMetadata.Count > 0)
                        {
                            var wizardMetadataJson = JsonConvert.SerializeObject(wizardMetadata);
                            webView.CoreWebView2.AddHostObjectToScript("wizardMetadata", wizardMetadataJson);
                        }
                    }
                }
                catch (Exception metaEx)
                {
                    _logger.LogMessage($"WizardViewModel: failed to load wizard metadata from JSON: {metaEx.Message}", LogLevel.Info);
                }

                // Throws InvalidOperationException for a path with none of the known markers. The
                // outer catch then logs it, and processTypes is never registered.
                var lineWorkType = WizardLineWorkTypeResolver.ResolveLineWorkType(WebviewPath);
                webView.CoreWebView2.AddHostObjectToScript("lineWorkType", lineWorkType);

                // Also provide a canonical list of process type numeric codes so they remain
                // consistent across HTML/C# if enum values are ever changed.
                var processTypeCodes = Helpers.ProcessTypeHelper
                    .GetCheckProcessTypesInOrder()
                    .Select(pt => (int)pt)
                    .ToArray();
                // Sent as a JSON array of the integer enum values, in GetCheckProcessTypesInOrder
                // order.
                var processTypesJson = JsonConvert.SerializeObject(processTypeCodes);
                webView.CoreWebView2.AddHostObjectToScript("processTypes", processTypesJson);
            }
            catch (Exception ex)
            {
                _logger.LogError("WizardViewModel.OnLoaded", "Failed to initialize wizard host objects", ex);
            }
        }

        public override void OnSave(object obj, ViewModelBase viewModel = null, WebView2 webview = null)
        {
            // Null saves are dropped without logging.
            if (obj == null)
            {
                return;
            }

            try
            {
                // The converter applies only to deserialization; non-string objects are first
                // serialized with default settings.
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new Converters.ObjectConverter());

                string jsonPayload;
                if (obj is string str)
                {
                    jsonPayload = str;
                }
                else
                {
                    jsonPayload = JsonConvert.SerializeObject(obj);
                }

                // Settings-only payloads are ignored. Text that mentions globalSettings in any
                // case but lacks both the exact "Curves" and "Layers" keys returns without logging
                // or touching pending state.
                if (jsonPayload.IndexOf("globalSettings", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    jsonPayload.IndexOf("\"Curves\"", StringComparison.Ordinal) < 0 &&
                    jsonPayload.IndexOf("\"Layers\"", StringComparison.Ordinal) < 0)
                {
                    return;
                }

                // Defensive guard: only treat actual JSON payloads as wizard save data.
                var trimmedPayload = jsonPayload.TrimStart();
                // The first non-whitespace character must be '{' or '['. Anything else, including
                // empty or whitespace-only text, is logged with its length and first character and
                // dropped.
                if (trimmedPayload.Length == 0 || (trimmedPayload[0] != '{' && trimmedPayload[0] != '['))
                {
                    _logger.LogOperation(
                        "WizardViewModel.OnSave",
                        "Ignoring non-JSON wizard save payload",
                        new Dictionary<string, object>
                        {
                            { "PayloadLength", jsonPayload.Length },
                            { "PayloadFirstCharacter", trimmedPayload.Length == 0 ? string.Empty : trimmedPayload[0].ToString() }
                        });
                    return;
                }

                var config = JsonConvert.DeserializeObject<EVMENIX.Civil3D.Common.MVVM.Models.LayerConfiguration>(jsonPayload, settings);
                if (config == null)
                {
                    return;
                }

                var doc = DocumentManager.ActiveDocument;

                // Key presence is tested on the raw text, case-sensitively, because the
                // deserialized config cannot tell an omitted property from an empty one. When
                // BoundaryLayerNames is absent, layer lists the page left empty are refilled from
                // the previous pending payload. On 2D paths, the extension keys in the skip set
                // are excluded, so they stay empty.
                var configLacksBoundaryLayerKey = jsonPayload.IndexOf("\"BoundaryLayerNames\"", StringComparison.Ordinal) < 0;
                var is2dWizardPath = WebviewPath != null && WebviewPath.IndexOf("2d-checks", StringComparison.OrdinalIgnoreCase) >= 0;
                // Read before SetPendingWizard2DPayload at the end, so it holds the payload from
                // the previous save, or null if there was none.
                var previousPending = WizardStateService.GetPendingWizard2DPayload(doc);
                if (configLacksBoundaryLayerKey && config.Layers != null)
                {
                    if (previousPending?.Layers != null)
                    {
                        var skipKeys = is2dWizardPath
                            ? SparseMergeSkipExtensionKeysFor2DWizard
                            : null;
                        MergeSparseLayersFromPrevious(config.Layers, previousPending.Layers, skipKeys);
                    }
                }

                // 2D completion modal: merge PL surface handle from prior navigation when JSON omits it (C# Post).
                const string plHandleKeyA = "\"PropertyLineSurfaceHandleId\"";
                const string plHandleKeyB = "\"propertyLineSurfaceHandleId\"";
                // Both key casings count as explicit. If neither appears and the config has no
                // handles, the previous list is reused as the same list instance.
                var hasExplicitPlHandleInPayload = jsonPayload.IndexOf(plHandleKeyA, StringComparison.Ordinal) >= 0 ||
                                                     jsonPayload.IndexOf(plHandleKeyB, StringComparison.Ordinal) >= 0;
                if (!hasExplicitPlHandleInPayload)
                {
                    if (config.PropertyLineSurfaceHandleId == null || config.PropertyLineSurfaceHandleId.Count == 0)
                    {
                        if (previousPending?.PropertyLineSurfaceHandleId != null &&
                            previousPending.PropertyLineSurfaceHandleId.Count > 0)
                        {
                            config.PropertyLineSurfaceHandleId = previousPending.PropertyLineSurfaceHandleId;
                        }
                    }
                }

                // Wizard JSON can omit keys that exist on a prior-navigation pending payload (e.g. old HTML / no selectedSurfaceHandleId).
                // Only merge when the payload did not send the key, so an explicit clear in a newer bundle is respected.
                if (previousPending != null)
                {
                    // Only the PascalCase key is checked here, so a camelCase key in the text
                    // counts as absent.
                    if (jsonPayload.IndexOf("\"SelectedSurfaceHandleId\"", StringComparison.Ordinal) < 0
                        && string.IsNullOrEmpty(config.SelectedSurfaceHandleId)
                        && !string.IsNullOrEmpty(previousPending.SelectedSurfaceHandleId))
                    {
                        config.SelectedSurfaceHandleId = previousPending.SelectedSurfaceHandleId;
                    }

                    // Unlike its neighbours, SubmitMode is taken from the previous payload
                    // whenever the key is absent, even if the config already holds a value.
                    if (jsonPayload.IndexOf("\"SubmitMode\"", StringComparison.Ordinal) < 0
                        && !string.IsNullOrEmpty(previousPending.SubmitMode))
                    {
                        config.SubmitMode = previousPending.SubmitMode;
                    }

                    if (jsonPayload.IndexOf("\"ContentHash\"", StringComparison.Ordinal) < 0
                        && string.IsNullOrEmpty(config.ContentHash)
                        && !string.IsNullOrEmpty(previousPending.ContentHash))
                    {
                        config.ContentHash = previousPending.ContentHash;
                    }
                }

                // The project id update runs before data migration, and both run only for a
                // non-empty id.
                if (!string.IsNullOrEmpty(config.ProjectId))
                {
                    PersistentFileIdService.UpdateProjectId(doc, config.ProjectId);
                    DataMigrationService.MigrateExistingData(doc, config.ProjectId);
                }

                if (!string.IsNullOrEmpty(config.ProjectName))
                {
                    WizardStateService.SetPendingProjectName(doc, config.ProjectName);
                }

                // Assigned on every save that reaches here, even when the payload omitted these
                // fields, so the deserialized config's values replace the current ones.
                DocumentManager.MaxIssueLengthToFlag = config.MaxIssueLengthToFlag;
                DocumentManager.MinIssueLengthToFlag = config.MinIssueLengthToFlag;
                DocumentManager.MaxOverlapTolerance = config.MaxOverlapTolerance;

                // The stored config becomes previousPending for the next save and the
                // wizardLayerSelections payload for the next load.
                WizardStateService.SetPendingWizard2DPayload(doc!, config);
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON in DeserializeObject, is logged and
                // swallowed. If it happens before the final store, the previous pending payload
                // remains, though earlier steps such as the project id update may already have
                // run.
                _logger.LogError("WizardViewModel.OnSave", "Failed to persist project info from wizard", ex);
            }
        }

    }
}
