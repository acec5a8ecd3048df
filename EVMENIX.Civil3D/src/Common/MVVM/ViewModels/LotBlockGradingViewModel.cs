/*
 * Loads a saved lot-block grading snapshot for the active drawing from a JSON file under local
 * application data, publishes it to a WebView2 page, and handles export requests the page sends
 * back. OnLoaded exposes the WebSocket URL and starts ExposeGradingDataAsync, which reads the file
 * on a worker thread, sets GradingBlockLots and GradingSite, wraps them with drawing identity, and
 * exposes the JSON within a size limit. The exposed host object carries a callback that copies the
 * shown snapshot to a project-named file and stores the project ID in the drawing, one call at a
 * time. UpdateGradingFeatureLines messages become BlockLots, run through the export command, and
 * are answered with a success or failure acknowledgement.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Extensions;
using Core;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Commands;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public class LotBlockGradingViewModel : ViewModelBase, IAsyncWebViewLoad
    {
        private GradingBlockLots? _gradingBlockLots;
        private Models.SiteModel? _gradingSite;
        private BlockLots? _blockLots;
        /// <summary>
        /// Captured once in the constructor, so loading and project-ID persistence act on the
        /// drawing that opened the view rather than whichever drawing is active later.
        /// </summary>
        private readonly Document _originatingDocument;
        private string _dataDirectory = string.Empty;
        /// <summary>
        /// Starts as the persistent-file-id path and is switched to the project-named path only
        /// after PersistProjectIdFromWebView has stored the ID in the drawing.
        /// </summary>
        private string _jsonFilePath = string.Empty;
        /// <summary>
        /// Null until OnLoaded runs; PostExportAcknowledgement posts nothing while it or its
        /// CoreWebView2 is null.
        /// </summary>
        private WebView2? _webView;
        /// <summary>
        /// Hash read from the snapshot's Metadata and sent to the page in the wrapper's contentHash
        /// field.
        /// </summary>
        private string? _contentHash;

        /// <summary>
        /// The setters of this and the next two properties raise a change notification on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public GradingBlockLots? GradingBlockLots
        {
            get => _gradingBlockLots;
            set
            {
                _gradingBlockLots = value;
                OnPropertyChanged(nameof(GradingBlockLots));
            }
        }

        public Models.SiteModel? GradingSite
        {
            get => _gradingSite;
            set
            {
                _gradingSite = value;
                OnPropertyChanged(nameof(GradingSite));
            }
        }

        public BlockLots? BlockLots
        {
            get => _blockLots;
            set
            {
                _blockLots = value;
                OnPropertyChanged(nameof(BlockLots));
            }
        }

        private string _projectName = string.Empty;
        /// <summary>
        /// A single-slot gate, so concurrent project-ID saves from the page wait for each other
        /// instead of copying files and writing the drawing's ID at the same time.
        /// </summary>
        private readonly SemaphoreSlim _projectIdPersistenceGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Throws InvalidOperationException when no drawing is active. A null projectName becomes
        /// empty, which makes the wrapper fall back to the drawing's file name.
        /// </summary>
        public LotBlockGradingViewModel(string projectName = "")
        {
            _projectName = projectName ?? string.Empty;
            _originatingDocument = Managers.DocumentManager.ActiveDocument ?? throw new InvalidOperationException("An active Civil 3D document is required.");

            InitializeDataPaths();
        }

        /// <summary>
        /// The directory must be set first, because GetJsonFilePath combines its result with
        /// _dataDirectory.
        /// </summary>
        private void InitializeDataPaths()
        {
            _dataDirectory = GetDataDirectory();
            _jsonFilePath = GetJsonFilePath(_originatingDocument);
        }

        /// <summary>
        /// CreateDirectory also creates missing parent folders and does nothing when the folder
        /// already exists, so every caller gets a usable path.
        /// </summary>
        private string GetDataDirectory()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var targetDir = Path.Combine(localAppData, "LORDETEC", "Civil3D", "Data");
            Directory.CreateDirectory(targetDir);
            return targetDir;
        }

        /// <summary>
        /// Example: a persistent file ID of abc gives abc_unclassified.json inside the data
        /// directory.
        /// </summary>
        private string GetJsonFilePath(Document document)
        {
            string persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(document);
            return Path.Combine(_dataDirectory, persistentFileId + "_unclassified.json");
        }

        /// <summary>
        /// Carries load results out of the worker thread, so observable properties are only set
        /// once ExposeGradingDataAsync has resumed. The handoff hash stays empty when no file was
        /// read.
        /// </summary>
        private sealed class ExistingDataSnapshot
        {
            public GradingBlockLots? GradingBlockLots { get; set; }
            public Models.SiteModel? GradingSite { get; set; }
            public string? ContentHash { get; set; }
            public string HandoffSnapshotHash { get; set; } = string.Empty;
        }

        /// <summary>
        /// Never throws: a missing file or any failure while reading or parsing returns an empty
        /// GradingBlockLots with no site, content hash or handoff hash.
        /// </summary>
        private ExistingDataSnapshot LoadExistingData(string jsonFilePath)
        {
            try
            {
                JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath, "Attempting to load data from " + jsonFilePath);

                if (File.Exists(jsonFilePath))
                {
                    string handoffSnapshotHash;
                    // Besides the text, the migration helper reports a hash of the snapshot it
                    // read; that hash later lets PrepareProjectSnapshot copy exactly this
                    // snapshot.
                    string jsonContent = LotBlockHandoffFileMigration.ReadSnapshotText(
                        jsonFilePath,
                        out handoffSnapshotHash);
                    JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath, "Successfully read file", $"File size: {jsonContent.Length} bytes");

                    // Camel-case names map the file's JSON onto LotBlockGradingData, and null
                    // values are skipped rather than assigned.
                    var settings = new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    };

                    var existingData = JsonConvert.DeserializeObject<LotBlockGradingData>(jsonContent, settings);
                    // If Metadata or its ContentHash entry is missing, hashObject stays null, and
                    // Convert.ToString then yields an empty string rather than null.
                    object? hashObject = null;
                    existingData?.Metadata?.TryGetValue(
                        "ContentHash",
                        out hashObject);
                    string? storedContentHash = Convert.ToString(hashObject)?.Trim();

                    JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath, "Deserialized GradingData", "Elements: " + (existingData?.LotBlockElements?.GetElementCounts() ?? "null"));

                    var gradingBlockLots = existingData?.LotBlockElements;
                    Models.SiteModel? gradingSite = null;

                    if (gradingBlockLots != null)
                    {
                        // The site comes only from the first lot line: when its SiteResult is
                        // Valid, its string value builds a SiteModel. With no lot lines,
                        // FirstOrDefault gives null, the comparison fails, and the site stays
                        // null.
                        gradingSite = gradingBlockLots.LotLine.FirstOrDefault()?.Attributes.SiteResult.ActionResultType == (int)Civil3D.Common.Types.ActionResultType.Valid
                                ? new Models.SiteModel(gradingBlockLots.LotLine.FirstOrDefault()?.Attributes.SiteResult.Value as string)
                                : null;
                    }

                    JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath, "GradingBlockLots load: " + (gradingBlockLots != null ? "Success" : "Failed"));
                    return new ExistingDataSnapshot
                    {
                        GradingBlockLots = gradingBlockLots,
                        GradingSite = gradingSite,
                        ContentHash = storedContentHash,
                        HandoffSnapshotHash = handoffSnapshotHash
                    };
                }

                // A missing file still returns an empty structure rather than null, so the page
                // always receives lotBlockElements.
                JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath, "File does not exist - initializing empty GradingBlockLots");
                return new ExistingDataSnapshot
                {
                    GradingBlockLots = new GradingBlockLots()
                };
            }
            catch (Exception ex)
            {
                JsonDataLogger.Instance.LogJsonError("LoadExistingData", jsonFilePath, ex);
                return new ExistingDataSnapshot
                {
                    GradingBlockLots = new GradingBlockLots()
                };
            }
        }

        /// <summary>
        /// Called by the page through the gradingData host object. It trims and checks the ID,
        /// then, under the gate, builds the project path and rejects it if it escapes the data
        /// directory. It copies the handoff snapshot there on a worker thread, then, on the
        /// application thread, writes the ID into the originating drawing and switches
        /// _jsonFilePath. If that last step fails, a snapshot copied by this call is deleted and
        /// the exception is rethrown.
        /// </summary>
        private async Task PersistProjectIdFromWebView(
            Document originatingDocument,
            string handoffJsonPath,
            string handoffSnapshotHash,
            string projectId)
        {
            string normalizedProjectId = projectId?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedProjectId))
            {
                throw new ArgumentException(
                    "A project ID is required.",
                    nameof(projectId));
            }

            // ConfigureAwait(false) lets the rest run on a pool thread, which is why document
            // access below is marshalled through ApplicationThreadExecutor.
            await _projectIdPersistenceGate.WaitAsync().ConfigureAwait(false);
            try
            {
                string projectJsonPath = Path.Combine(
                    _dataDirectory,
                    $"{normalizedProjectId}_unclassified.json");
                // Example: an ID such as ..\other resolves outside the data directory and is
                // rejected before any file is touched.
                if (!IsWithinDataDirectory(projectJsonPath))
                {
                    throw new ArgumentException(
                        "The project ID is not a valid file name.",
                        nameof(projectId));
                }

                // The result decides whether the rollback below deletes the target file, so a
                // failed rebind only removes a snapshot this call reports it prepared.
                bool copiedSnapshot = await Task.Run(() =>
                    LotBlockHandoffFileMigration.PrepareProjectSnapshot(
                        handoffJsonPath,
                        projectJsonPath,
                        handoffSnapshotHash)).ConfigureAwait(false);

                try
                {
                    await ApplicationThreadExecutor.ExecuteAsync(() =>
                    {
                        Document? document = null;
                        // The drawing is found by reference among the open documents; if it has
                        // been closed since the view opened, the lookup fails and the call throws.
                        foreach (Document candidate in Autodesk.AutoCAD.ApplicationServices
                            .Core.Application.DocumentManager)
                        {
                            if (ReferenceEquals(candidate, originatingDocument))
                            {
                                document = candidate;
                                break;
                            }
                        }

                        if (document is null)
                        {
                            throw new InvalidOperationException(
                                "The originating Civil 3D document is unavailable.");
                        }

                        PersistentFileIdService.SetPersistentFileIdStrict(document, normalizedProjectId);
                        // Assigned on the application thread only after the ID is stored, so the
                        // handoff path and the drawing's ID change together or not at all.
                        _jsonFilePath = projectJsonPath;
                    }).ConfigureAwait(false);
                }
                catch
                {
                    // Undo the copy so a failed rebind leaves no project file behind, then rethrow
                    // the original exception to the page.
                    if (copiedSnapshot)
                    {
                        await Task.Run(() =>
                            LotBlockHandoffFileMigration.TryDeletePreparedSnapshot(
                                projectJsonPath)).ConfigureAwait(false);
                    }
                    throw;
                }
            }
            finally
            {
                // Released in finally so a failed or rejected call does not block later saves.
                _projectIdPersistenceGate.Release();
            }
        }

        /// <summary>
        /// Appending a separator stops a sibling folder whose name only starts with the same text,
        /// such as Data2 next to Data, from passing the prefix test; the comparison ignores case.
        /// </summary>
        private bool IsWithinDataDirectory(string path)
        {
            string baseDirectory = Path.GetFullPath(_dataDirectory);
            if (!Path.EndsInDirectorySeparator(baseDirectory))
            {
                baseDirectory += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase);
        }

        public override void ProcessWebMessageFromHost(string message)
        {
            // Only text that looks like a JSON object is handled; anything else is ignored without
            // logging or an acknowledgement.
            if (string.IsNullOrWhiteSpace(message) || !message.TrimStart().StartsWith("{"))
            {
                return;
            }

            JsonDataLogger.Instance.LogJsonOperation("OnWebMessageReceived", "WebMessage", "Received web message", $"Message characters: {message.Length}");

            DateTime messageReceivedAtUtc = DateTime.UtcNow;
            var messageReceivedStopwatch = Stopwatch.StartNew();
            // A plain substring check is made before parsing, so a message that names the export
            // type but fails to parse still gets a failure acknowledgement.
            bool isExportRequest = message.IndexOf(
                "UpdateGradingFeatureLines",
                StringComparison.Ordinal) >= 0;
            // Stays false until the export command takes over; failures before that point are
            // recorded through CompleteRejectedExport.
            bool exportAttemptStarted = false;

            try
            {
                var eventData = JsonConvert.DeserializeObject<EventData>(message);
                // Other event types, or a missing payload, return silently with no
                // acknowledgement.
                if (eventData == null || eventData.Type != "UpdateGradingFeatureLines" || eventData.Object == null)
                {
                    return;
                }

                isExportRequest = true;
                // Cleared first so a payload that fails to convert leaves no stale BlockLots from
                // an earlier request.
                BlockLots = null;
                JsonDataLogger.Instance.LogJsonOperation("OnWebMessageReceived", "WebMessage", "Processing UpdateGradingFeatureLines event");

                if (!(eventData.Object is Newtonsoft.Json.Linq.JToken objectToken) ||
                    !JsonServices<BlockLots>.TryGetBlockLots(objectToken, out BlockLots? deserializedBlockLots))
                {
                    throw new JsonSerializationException("Unable to convert the grading payload to BlockLots.");
                }

                BlockLots = deserializedBlockLots;
                // Time from receipt to a usable BlockLots, handed to the command for its timing
                // record.
                long deserializationElapsedMilliseconds = messageReceivedStopwatch.ElapsedMilliseconds;
                JsonDataLogger.Instance.LogJsonOperation("OnWebMessageReceived", "WebMessage", $"Deserialized BlockLots in {deserializationElapsedMilliseconds} ms");

                JsonDataLogger.Instance.LogJsonOperation("OnWebMessageReceived", "WebMessage", "Executing UpdateGradingFeatureLines without modifying the file");
                var updateGradingFeatureLines = new UpdateGradingFeatureLines(
                    BlockLots,
                    GradingSite,
                    messageReceivedStopwatch,
                    messageReceivedAtUtc,
                    message.Length,
                    deserializationElapsedMilliseconds);
                // Set just before Execute, so an exception thrown by the command is not also
                // recorded as a rejection; it still gets a failure acknowledgement below.
                exportAttemptStarted = true;
                updateGradingFeatureLines.Execute();

                // The acknowledgement reports only whether the export was scheduled. A rejection
                // uses the command's immediate error message, or a generic text when it has none.
                bool exportAccepted = updateGradingFeatureLines.IsExportScheduled;
                string acknowledgementMessage = exportAccepted
                    ? "Grading feature-line export accepted"
                    : updateGradingFeatureLines.ImmediateResult?.ErrorMessage
                      ?? "Grading feature-line export rejected";
                PostExportAcknowledgement(
                    acknowledgementSucceeded: exportAccepted,
                    acknowledgementMessage: acknowledgementMessage);

                JsonDataLogger.Instance.LogJsonOperation(
                    "OnWebMessageReceived",
                    "WebMessage",
                    "Sent export acknowledgement to frontend");
            }
            catch (JsonException ex)
            {
                string acknowledgementMessage = "Error parsing JSON data: " + ex.Message;
                // For export requests, a parse failure is recorded as a rejected export when the
                // command never started, and the page always gets a failure acknowledgement. Other
                // messages are only logged.
                if (isExportRequest && !exportAttemptStarted)
                {
                    CompleteRejectedExport(
                        messageReceivedStopwatch,
                        messageReceivedAtUtc,
                        message.Length,
                        "payload_deserialization_failed",
                        acknowledgementMessage,
                        "payload_deserialization");
                }
                if (isExportRequest)
                {
                    PostExportAcknowledgement(
                        acknowledgementSucceeded: false,
                        acknowledgementMessage: acknowledgementMessage);
                }
                else
                {
                    JsonDataLogger.Instance.LogJsonError(
                        "OnWebMessageReceived",
                        "Unable to parse web message",
                        ex);
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                string acknowledgementMessage = "Error processing grading feature lines: " + ex.Message;
                // Same handling as the JSON case but with its own error code and stage. Critical
                // exceptions are excluded by the filter and propagate to the caller.
                if (isExportRequest && !exportAttemptStarted)
                {
                    CompleteRejectedExport(
                        messageReceivedStopwatch,
                        messageReceivedAtUtc,
                        message.Length,
                        "export_request_failed",
                        acknowledgementMessage,
                        "request_processing");
                }
                if (isExportRequest)
                {
                    PostExportAcknowledgement(
                        acknowledgementSucceeded: false,
                        acknowledgementMessage: acknowledgementMessage);
                }
                else
                {
                    JsonDataLogger.Instance.LogJsonError(
                        "OnWebMessageReceived",
                        "Unable to process web message",
                        ex);
                }
            }
        }

        /// <summary>
        /// Runs the export command with no block lots and a preset failure, so rejected requests
        /// are recorded through the same command, using the original stopwatch and receipt time.
        /// The elapsed time at rejection is passed as the deserialization time.
        /// </summary>
        private void CompleteRejectedExport(
            Stopwatch exportStopwatch,
            DateTime requestStartedAtUtc,
            int messageCharacters,
            string errorCode,
            string errorMessage,
            string errorStage)
        {
            var exportOutcome = new UpdateGradingFeatureLines(
                blockLots: null,
                gradingSite: GradingSite,
                exportStopwatch: exportStopwatch,
                startedAtUtc: requestStartedAtUtc,
                messageCharacters: messageCharacters,
                deserializationMs: exportStopwatch.ElapsedMilliseconds,
                initialFailure: Commands.ExportResult.Failed(
                    errorCode,
                    errorMessage,
                    errorStage));
            exportOutcome.Execute();
        }

        /// <summary>
        /// Posts a JSON object with success and message fields. Nothing is sent before the WebView
        /// core exists, and non-critical posting errors are logged rather than rethrown.
        /// </summary>
        private void PostExportAcknowledgement(bool acknowledgementSucceeded, string acknowledgementMessage)
        {
            try
            {
                if (_webView?.CoreWebView2 is not null)
                {
                    var acknowledgement = new { success = acknowledgementSucceeded, message = acknowledgementMessage };
                    string acknowledgementJson = JsonConvert.SerializeObject(acknowledgement);
                    _webView.CoreWebView2.PostWebMessageAsJson(acknowledgementJson);
                }
            }
            catch (Exception ackEx) when (!ExceptionHelper.IsCriticalException(ackEx))
            {
                WebView2InitLogger.Instance.LogMessage("[CAD Export] Unable to post export acknowledgement to the WebView.", ackEx);
            }
        }

        /// <summary>
        /// Stores the view before calling the base class. Returns early when CoreWebView2 has not
        /// been created yet, and logs any failure without rethrowing.
        /// </summary>
        public override void OnLoaded(WebView2 webView)
        {
            try
            {
                _webView = webView;
                base.OnLoaded(webView);

                if (webView.CoreWebView2 is not { } coreWebView2)
                    return;

                // Force the singleton to initialize before the JS runs
                _ = WebSocketServerManager.Server;

                // Exposed before the grading data load starts, so the page can read the WebSocket
                // URL even if that load fails or is rejected.
                coreWebView2.AddHostObjectToScript("webSocketUrl", WebSocketServerManager.ListenerUrl);

                // Kept so WaitForWebViewLoadAsync can await the data exposure that this method
                // starts without awaiting it.
                _gradingDataLoadTask = ExposeGradingDataAsync(webView);
            }
            catch (Exception ex)
            {
                JsonDataLogger.Instance.LogJsonError("OnLoaded", "WebView2", ex);
            }
        }

        /// <summary>
        /// Starts completed, so waiting before OnLoaded, or after an early return there, finishes
        /// at once.
        /// </summary>
        private Task? _gradingDataLoadTask = Task.CompletedTask;

        public Task WaitForWebViewLoadAsync() => _gradingDataLoadTask ?? Task.CompletedTask;

        /// <summary>
        /// Copies the document and handoff path into locals before any await, so a project-ID save
        /// that changes _jsonFilePath mid-load cannot mix paths. The await keeps the captured
        /// context, so the property setters and WebView2 calls afterwards run where OnLoaded was
        /// called. Errors are logged and the task still completes normally.
        /// </summary>
        private async Task ExposeGradingDataAsync(WebView2 webView)
        {
            try
            {
                Document originatingDocument = _originatingDocument;
                string handoffJsonPath = _jsonFilePath;
                ExistingDataSnapshot existingData = await Task.Run(() => LoadExistingData(handoffJsonPath));
                // The view may have been torn down while the file loaded; in that case nothing is
                // published.
                if (webView.CoreWebView2 is null)
                {
                    return;
                }

                GradingBlockLots = existingData.GradingBlockLots;
                GradingSite = existingData.GradingSite;
                _contentHash = existingData.ContentHash;
                string handoffSnapshotHash = existingData.HandoffSnapshotHash;

                JsonDataLogger.Instance.LogJsonOperation("OnLoaded", "GradingBlockLots", "GradingBlockLots state before wrapper creation", "Elements: " + (GradingBlockLots?.GetElementCounts() ?? "null"));

                var gradingDataWrapper = new GradingDataWrapper
                {
                    lotBlockElements = GradingBlockLots,
                    dwgFileName = !string.IsNullOrEmpty(_projectName) ? _projectName : Path.GetFileNameWithoutExtension(originatingDocument.Name),
                    drawingFileName = originatingDocument.Name,
                    drawingSessionId = DrawingSessionIdentityService.Get(originatingDocument),
                    persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(originatingDocument),
                    contentHash = _contentHash,
                    createdDate = DateTime.Now,
                    updatedDate = DateTime.Now,
                    type = "LotBlock",
                    version = "1.0"
                };

                var wrapperSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                // Serializes and measures the UTF-8 size against the given byte limit in one step.
                // When the limit is exceeded, the page gets a gradingDataError host object instead
                // of gradingData, and the same message is written to the command line.
                if (!LotBlockHandoffPolicy.TrySerializeWithinLimit(
                    gradingDataWrapper,
                    wrapperSettings,
                    314572800L,
                    out string wrapperJson,
                    out long wrapperUtf8ByteLength))
                {
                    string rejectionMessage = LotBlockHandoffPolicy.FormatOversizedMessage();
                    JsonDataLogger.Instance.LogJsonOperation("OnLoaded", "WebView2", "Rejected oversized lot-block handoff", rejectionMessage);
                    webView.CoreWebView2.AddHostObjectToScript(
                        "gradingDataError",
                        new LotBlockHandoffErrorHost(rejectionMessage));
                    Managers.DocumentManager.DocumentEditor?.WriteMessage($"\n{rejectionMessage}\n");
                    return;
                }

                // The callback captures the document, path and snapshot hash from this load, so a
                // project ID saved later copies exactly the snapshot the page was shown.
                webView.CoreWebView2.AddHostObjectToScript(
                    "gradingData",
                    new LotLinesTypeHost(
                        wrapperJson,
                        projectId => PersistProjectIdFromWebView(
                            originatingDocument,
                            handoffJsonPath,
                            handoffSnapshotHash,
                            projectId)));

                JsonDataLogger.Instance.LogJsonOperation("OnLoaded", "WebView2", "Final grading data exposed to WebView2", $"Payload size: {wrapperUtf8ByteLength} bytes");
            }
            catch (Exception ex)
            {
                JsonDataLogger.Instance.LogJsonError("OnLoaded", "WebView2", ex);
            }
        }
    }
}
