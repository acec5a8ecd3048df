/*
 * Stores per-drawing grading feature line data as one JSON file under the local application data
 * folder, named from the drawing's persistent file id plus "_unclassified.json". Callers first set
 * instance state through the setters (project name, surfaces, tolerances, property line handles,
 * replay stage). ExportToJson then reads the existing file, keeps its creation date and surviving
 * metadata, adds fresh metadata, a content hash, a submit mode and merged replay contexts, writes
 * the file, and records a last-run context. ReadFromJson also accepts an older dictionary-only
 * layout. The PreFileCheck methods read and rewrite one metadata entry without geometry. Replay
 * contexts queued on one instance reach exports from any instance that resolves the same file
 * path, through a static, lock-guarded dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVMENIX.Civil3D.Common.Configuration;

namespace EVMENIX.Civil3D.Common.Core
{
    /// <summary>
    /// Handles grading feature line operations for JSON files in AppData
    /// </summary>
    public class GradingFeatureLineFilesOperations
    {
        /// <summary>
        /// The drawing whose name, editor and persistent file id decide the file path, the fallback
        /// names and where user messages go.
        /// </summary>
        private readonly Document _document;
        private readonly GradingFeatureLinesLogger _logger;
        private readonly string _dataDirectory;
        /// <summary>
        /// Both properties are recomputed on every access, so a change in the persistent id moves
        /// later reads and writes to a different file. Example: id "abc" gives "&lt;data
        /// dir&gt;\abc_unclassified.json".
        /// </summary>
        private string PersistentFileId => PersistentFileIdService.GetOrCreatePersistentFileId(_document);
        private string JsonFilePath => Path.Combine(_dataDirectory, $"{PersistentFileId}_unclassified.json");
        private string _projectName;
        /// <summary>
        /// Written to metadata only when non-empty; otherwise the previously saved list survives
        /// through the metadata copy in ExportToJson.
        /// </summary>
        private List<string> _selectedSurfaceHandleIds = new List<string>();
        /// <summary>
        /// Layer-keyed handle map; an empty map at export keeps whatever map the existing file
        /// already holds.
        /// </summary>
        private Dictionary<string, string> _propertyLineSurfaceHandleIdByLayer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-instance tolerance overrides; a null here means ExportToJson writes the
        /// DocumentManager value current at export time.
        /// </summary>
        private double? _maxIssueLengthToFlag;
        private double? _minIssueLengthToFlag;
        private double? _maxOverlapTolerance;
        /// <summary>
        /// Static, so one lock guards the queue for every instance in the process.
        /// </summary>
        private static readonly object TestRunReplayContextLock = new object();
        /// <summary>
        /// Shared by all instances, keyed case-insensitively by JSON file path; each value maps
        /// stage names to stage context objects.
        /// </summary>
        private static readonly Dictionary<string, JObject> PendingTestRunReplayContexts = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last stage set on this instance; it is applied after queued and existing contexts, so it
        /// wins for a stage of the same name.
        /// </summary>
        private string _testRunReplayStage;
        private JObject _testRunReplayStageContext;

        // Keep track of last loads/writes to reduce duplicate log spam
        private static string _lastLoadedPath = null;
        /// <summary>
        /// Static, so the "Loaded previous data" debug line prints once per combination of path,
        /// project id and drawing name across all instances.
        /// </summary>
        private static string _lastLoadedProjectId = null;
        private static string _lastLoadedDocPath = null;

        /// <summary>
        /// Building an instance creates the data directory; project name starts empty, so exported
        /// names fall back to the drawing name until SetProjectName is called.
        /// </summary>
        public GradingFeatureLineFilesOperations(Document document)
        {
            _document = document;
            _logger = GradingFeatureLinesLogger.Instance;
            _dataDirectory = InitializeDataDirectory();
            _projectName = string.Empty;
            _selectedSurfaceHandleIds = new List<string>();
        }

        /// <summary>
        /// Restores tolerance values from JSON metadata to DocumentManager if available.
        /// This ensures that when opening from file database, the last saved tolerance values are restored.
        /// </summary>
        public bool RestoreToleranceValuesFromMetadata()
        {
            // ReadFromJson returns null when no project id is resolved, when the file is missing,
            // or when it cannot be read, and all of these return false here.
            var data = ReadFromJson();
            if (data?.Metadata == null) return false;

            bool restored = false;
            // Uses |= rather than ||, so all three keys are tried even after one succeeds.
            // Example: only MaxIssueLengthToFlag present gives true, and only that value changes.
            restored |= TryRestoreTolerance(data.Metadata, "MaxIssueLengthToFlag", v => DocumentManager.MaxIssueLengthToFlag = v);
            restored |= TryRestoreTolerance(data.Metadata, "MinIssueLengthToFlag", v => DocumentManager.MinIssueLengthToFlag = v);
            restored |= TryRestoreTolerance(data.Metadata, "MaxOverlapTolerance", v => DocumentManager.MaxOverlapTolerance = v);
            if (restored)
            {
                // Logs all three DocumentManager values, including ones left unchanged because
                // their keys were missing or invalid.
                _logger?.LogOperation("GradingFeatureLineFilesOperations.RestoreToleranceValuesFromMetadata", "Restored tolerance values from JSON metadata",
                    new Dictionary<string, object>
                    {
                        { "MinIssueLengthToFlag", DocumentManager.MinIssueLengthToFlag },
                        { "MaxIssueLengthToFlag", DocumentManager.MaxIssueLengthToFlag },
                        { "MaxOverlapTolerance", DocumentManager.MaxOverlapTolerance }
                    });
            }
            return restored;
        }

        private bool TryRestoreTolerance(Dictionary<string, object> metadata, string key, Action<double> apply)
        {
            if (!metadata.TryGetValue(key, out object raw) || raw == null) return false;
            try
            {
                apply(Convert.ToDouble(raw));
                return true;
            }
            catch (ArgumentNullException ex)
            {
                // Conversion failures are logged and reported as false so one bad key does not
                // stop the other tolerances; exceptions outside these types, for example from the
                // apply delegate, propagate to the caller.
                _logger?.LogError("GradingFeatureLineFilesOperations.RestoreToleranceValuesFromMetadata", $"Null tolerance value for metadata key '{key}'", ex, null);
                return false;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                _logger?.LogError("GradingFeatureLineFilesOperations.RestoreToleranceValuesFromMetadata", $"Failed to convert tolerance value for metadata key '{key}'", ex, null);
                return false;
            }
        }



        public void SetProjectName(string projectName)
        {
            // Null becomes empty, and empty makes DwgFileName and ProjectName fall back to the
            // drawing file name without extension.
            _projectName = projectName ?? string.Empty;
        }

        public void SetSelectedSurfaceInfo(List<string> surfaceHandleIds)
        {
            // Copies the list, so later changes to the caller's list do not alter what is
            // exported; null clears the selection.
            _selectedSurfaceHandleIds = surfaceHandleIds?.ToList() ?? new List<string>();
        }
        
        public void SetToleranceValues(double? maxIssueLengthToFlag, double? minIssueLengthToFlag, double? maxOverlapTolerance)
        {
            // Stored as given; nulls are resolved only at export time, against DocumentManager.
            _maxIssueLengthToFlag = maxIssueLengthToFlag;
            _minIssueLengthToFlag = minIssueLengthToFlag;
            _maxOverlapTolerance = maxOverlapTolerance;
        }

        /// <summary>
        /// Sets the property line surface handle for API lookup by handle UID.
        /// </summary>

        public void SetPropertyLineSurfaceHandleId(Dictionary<string, string> surfaceNameOrHandleByLayer)
        {
            // Replaces the whole map with the resolver's handle-id form of the given names or
            // handles.
            _propertyLineSurfaceHandleIdByLayer = PropertyLineSurfaceResolver.ToHandleIdMap(surfaceNameOrHandleByLayer);
        }

        /// <summary>
        /// Stores replay context from a specific test-run stage for inclusion in the next Save as JSON file export.
        /// </summary>
        public void SetTestRunReplayContext(string stage, JObject stageContext)
        {
            // Kept on the instance even when not queued below; export applies it only under the
            // same non-blank-stage, non-null-context condition.
            _testRunReplayStage = stage;
            _testRunReplayStageContext = stageContext;

            // Reading JsonFilePath resolves the persistent file id, so this check runs the id
            // service.
            if (string.IsNullOrWhiteSpace(stage) || stageContext == null || string.IsNullOrWhiteSpace(JsonFilePath))
            {
                return;
            }

            // The lock is required because the dictionary is static and shared by every instance.
            lock (TestRunReplayContextLock)
            {
                if (!PendingTestRunReplayContexts.TryGetValue(JsonFilePath, out var pendingContext))
                {
                    pendingContext = new JObject();
                    PendingTestRunReplayContexts[JsonFilePath] = pendingContext;
                }

                // Deep clone so later edits to the caller's object do not change the queued
                // context; calling again with the same stage overwrites the earlier entry.
                pendingContext[stage] = stageContext.DeepClone();
            }
        }

        /// <summary>
        /// Reads grading feature line data from JSON file, creates new if not exists
        /// </summary>
        public GradingFeatureLineData? ReadFromJson()
        {
            // The outer try turns every failure into a user message, a log entry and a null
            // result, so callers never see an exception from this method.
            try
            {
                // Check if ProjectId is available - if not, we can't properly identify the file
                if (PersistentFileIdService.CurrentProjectId == null)
                {
                    // Silently return null - no need to log this as it's an expected state
                    return null;
                }

                // A missing file is a normal state and returns null, which callers treat as no
                // previous data.
                if (!File.Exists(JsonFilePath))
                {
                    // No previous data file exists - this is normal for new projects or first time access
                    GradingFeatureLinesLogger.Debug($"\nNo previous data found at: {JsonFilePath}\n");
                    return null;
                }

                var json = File.ReadAllText(JsonFilePath);
                
                // Deserialize as GradingFeatureLineData (invalid geometries need to be loaded too for hover messages)
                var settings = new JsonSerializerSettings
                {
                    Converters = { new ProcessResultConverter() },
                    NullValueHandling = NullValueHandling.Ignore, // Skip null values to avoid deserialization issues
                };

                // The current format is tried first; any exception here, including one thrown
                // while logging the result, falls through to the old-format attempt.
                try 
                {
                    var result = JsonConvert.DeserializeObject<GradingFeatureLineData>(json, settings);
                    // The debug line is suppressed when the path, project id and drawing name all
                    // match the previous successful load.
                    if (_lastLoadedPath == null || _lastLoadedPath != JsonFilePath || _lastLoadedProjectId != PersistentFileIdService.CurrentProjectId ||
                        _lastLoadedDocPath != _document.Name)
                    {
                        GradingFeatureLinesLogger.Debug($"\nLoaded previous data from: {JsonFilePath}");
                        _lastLoadedPath = JsonFilePath;
                        _lastLoadedProjectId = PersistentFileIdService.CurrentProjectId;
                        _lastLoadedDocPath = _document.Name;
                    }
                    // Runs on every read, unlike the deduplicated debug line. ElementCount sums
                    // the list sizes across all categories: lists of 3 and 2 give 5.
                    _logger.LogJsonOperation("Read JSON", "Successfully loaded previous data from JSON", JsonFilePath, true,
                        additionalInfo: new Dictionary<string, object> 
                        { 
                            { "CreatedDate", result.CreatedDate }, 
                            { "ElementCount", result.LotBlockElements?.Sum(kvp => kvp.Value.Count) ?? 0 }
                        });
                    return result;
                }
                catch
                {
                    // Try to deserialize as the old format (Dictionary) and convert to new format
                    var oldData = JsonConvert.DeserializeObject<Dictionary<string, List<SimplifiedEdgeWrapperBase>>>(json, settings);
                    // The old layout is a top-level object mapping category names to edge lists;
                    // the whole map becomes LotBlockElements.
                    if (oldData != null)
                    {
                        // Convert old format to new GradingFeatureLineData format
                        var newData = new GradingFeatureLineData
                        {
                            DwgFileName = !string.IsNullOrEmpty(_projectName) ? _projectName : Path.GetFileNameWithoutExtension(_document.Name),
                            PersistentFileId = PersistentFileId,
                            CreatedDate = DateTime.Now, // Since we don't know when this was originally created
                            LotBlockElements = oldData // All loaded data goes to LotBlockElements for backward compatibility
                        };
                        // The converted data is only returned here; the file keeps the old layout
                        // until an export rewrites it.
                        newData.UpdateModifiedDate();

                        // This check ignores the drawing name and does not update the stored
                        // drawing path, unlike the current-format branch.
                        if(_lastLoadedPath == null || _lastLoadedPath != JsonFilePath || _lastLoadedProjectId != PersistentFileIdService.CurrentProjectId)
                        {
                            GradingFeatureLinesLogger.Debug($"\nConverted old format data from: {JsonFilePath}");
                            _lastLoadedPath = JsonFilePath;
                            _lastLoadedProjectId = PersistentFileIdService.CurrentProjectId;
                        }
                        _logger.LogJsonOperation("Read JSON", "Successfully converted old format data", JsonFilePath, true,
                                                    additionalInfo: new Dictionary<string, object>
                                                    {
                                                        { "CreatedDate", newData.CreatedDate },
                                                        { "ElementCount", newData.LotBlockElements?.Sum(kvp => kvp.Value.Count) ?? 0 },
                                                        { "ConversionType", "OldFormatToNewFormat" }
                                                    });
                        return newData;
                    }
                    // Reached only when the old-format attempt returns null; it rethrows the
                    // original current-format exception to the outer catch.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Wrapped so a failure while writing to the editor cannot escape the error
                // handler.
                try
                {
                    _document?.Editor?.WriteMessage($"\nError reading JSON file: {ex.Message}\n");
                    GradingFeatureLinesLogger.Debug($"\nError reading JSON file: {ex.Message}");
                }
                catch { /* ignore secondary failures while logging */ }

                // Failures are logged and reported as null, so callers cannot tell a corrupt file
                // from a missing one except through the log.
                _logger.LogJsonOperation("Read JSON", "Failed to read or deserialize JSON file", JsonFilePath, false, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Exports grading feature line data to JSON file with persistent identification
        /// </summary>
        public void ExportToJson(Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            // Every failure is reported and logged but not rethrown, so callers get no signal that
            // the export failed.
            try
            {
                // Created again in case the folder was removed after construction; this does
                // nothing when it already exists.
                Directory.CreateDirectory(_dataDirectory);

                // Check if file exists before we write
                var fileExists = File.Exists(JsonFilePath);

                // First, try to preserve the CreatedDate from existing data
                var existingData = ReadFromJson();
                // Reading first keeps the original creation date across exports; a new file, or a
                // read that returns null, takes the current time.
                var createdDate = existingData?.CreatedDate ?? DateTime.Now; // Preserve original creation date or use current

                var data = new GradingFeatureLineData
                {
                    DwgFileName = !string.IsNullOrEmpty(_projectName) ? _projectName : Path.GetFileNameWithoutExtension(_document.Name),
                    PersistentFileId = PersistentFileId, // Use the persistent file ID
                    CreatedDate = createdDate // Preserve original creation date
                };

                // Preserve existing metadata, then apply updated metadata
                if (existingData?.Metadata != null)
                {
                    // Deprecated keys are dropped when copying forward, so each export removes
                    // them from the file.
                    var deprecatedKeys = new System.Collections.Generic.HashSet<string>(MetadataKeys.DeprecatedMetadataKeys, StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in existingData.Metadata)
                    {
                        if (deprecatedKeys.Contains(kvp.Key)) continue;
                        // Skipped here so the property line handles are decided by the
                        // new-or-preserved logic further down.
                        if (string.Equals(kvp.Key, "PropertyLineSurfaceHandleId", StringComparison.OrdinalIgnoreCase)) continue;
                        data.SetMetadataKey(kvp.Key, kvp.Value);
                    }
                }

                // Add selected surface handle IDs to metadata (multiple surfaces supported)
                if (_selectedSurfaceHandleIds?.Any() == true)
                {
                    // Replaces any copied list only when this instance has a selection.
                    data.SetMetadataKey("SelectedSurfaceHandleIds", _selectedSurfaceHandleIds);
                }
                
                // Add tolerance values to metadata if available
                data.SetMetadataKey("MaxIssueLengthToFlag", _maxIssueLengthToFlag ?? DocumentManager.MaxIssueLengthToFlag);
                // All three tolerances are always written and override copied values: the instance
                // override if set, else the DocumentManager value.
                data.SetMetadataKey("MinIssueLengthToFlag", _minIssueLengthToFlag ?? DocumentManager.MinIssueLengthToFlag);
                data.SetMetadataKey("MaxOverlapTolerance", _maxOverlapTolerance ?? DocumentManager.MaxOverlapTolerance);
                
                // Add project name to metadata if provided
                var finalProjectName = !string.IsNullOrEmpty(_projectName) ? _projectName : data.DwgFileName;
                // Both branches come out the same: a set project name, or the drawing name without
                // extension that DwgFileName already holds.
                data.SetMetadataKey("ProjectName", finalProjectName);
                // Unlike DwgFileName this keeps the extension, for example "Site.dwg" rather than
                // "Site".
                data.SetMetadataKey("DrawingFileName", Path.GetFileName(_document.Name));
                data.SetMetadataKey("DrawingSessionId", DrawingSessionIdentityService.Get(_document));

                // Add property line surface handles to metadata (dictionary)
                if (_propertyLineSurfaceHandleIdByLayer != null && _propertyLineSurfaceHandleIdByLayer.Count > 0)
                {
                    // A non-empty map on this instance wins; otherwise the previously saved value
                    // is carried over, which is why the copy loop above skipped this key.
                    data.SetMetadataKey("PropertyLineSurfaceHandleId", _propertyLineSurfaceHandleIdByLayer);
                }
                else if (existingData?.Metadata != null && existingData.Metadata.TryGetValue("PropertyLineSurfaceHandleId", out var existingHandle) && existingHandle != null)
                {
                    data.SetMetadataKey("PropertyLineSurfaceHandleId", existingHandle);
                }
                
                // Compute unified ContentHash from all geometry objects in their submitted state
                var contentHash = GeometryContentHashService.ComputeFromGeometryWrappers(blockLotObjectsDict);
                data.SetMetadataKey("ContentHash", contentHash);
                
                // SubmitMode: "create" if no existing PersistentFileId, "update" if updating
                var isUpdate = fileExists || !string.IsNullOrEmpty(existingData?.PersistentFileId);
                data.SetMetadataKey("SubmitMode", isUpdate ? "update" : "create");
                // Runs after the hash and submit mode are known, because each replayed stage
                // context is stamped with both.
                SetTestRunReplayContextMetadata(data, existingData, contentHash, isUpdate);
                
                data.UpdateModifiedDate();
                
                // Debug output for ProjectId - only if logging is enabled
                if (DocumentManager.EnableDebugLogging)
                {
                    // Debug output runs only while DocumentManager.EnableDebugLogging is on.
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: Using ProjectId = '{PersistentFileId}'");
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: Using ProjectName = '{_projectName}'");
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: Selected Surface Handle IDs = '{string.Join(", ", _selectedSurfaceHandleIds)}'");
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: JSON file path = '{JsonFilePath}'");
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: Metadata = {Newtonsoft.Json.JsonConvert.SerializeObject(data.Metadata, Newtonsoft.Json.Formatting.None)}");
                }

                // Log operation with all metadata
                _logger.LogOperation("Prepare JSON Export", "Preparing grading feature line data for export",
                    new Dictionary<string, object>
                    {
                        { "DwgFileName", data.DwgFileName },
                        { "PersistentFileId", data.PersistentFileId },
                        { "CreatedDate", data.CreatedDate },
                        { "ModifiedDate", data.UpdatedDate },
                        { "CategoryCount", blockLotObjectsDict.Count },
                        { "IsNewFile", !fileExists },
                        { "Metadata", data.Metadata }
                    });

                var jsonFileName = Path.GetFileName(JsonFilePath);
                // JsonServices receives the geometry dictionary and the prepared data object and
                // performs the serialization and the write into the data directory.
                new JsonServices<GradingFeatureLineData>(_document.Editor, jsonFileName, _dataDirectory, blockLotObjectsDict, data, JsonServiceProcessType.Serialize).ExecuteAction();

                _document?.Editor?.WriteMessage($"\nData exported to: {JsonFilePath}\n");
                // Runs after the write, so the saved context points at the file just written; its
                // own failures are only logged.
                SaveLastTestRunContext(data);
                GradingFeatureLinesLogger.Debug($"\nData exported to: {JsonFilePath}\n");

                // The file size is read back from disk after the write.
                _logger.LogJsonOperation("Export JSON",
                    fileExists ? "Successfully exported grading feature line data" : "Successfully created new JSON file for grading feature line data",
                    JsonFilePath, true,
                    additionalInfo: new Dictionary<string, object>
                    {
                        { "DwgFileName", data.DwgFileName },
                        { "PersistentFileId", data.PersistentFileId },
                        { "ElementCount", blockLotObjectsDict.Sum(kvp => kvp.Value.Count) },
                        { "IsNewFile", !fileExists },
                        { "FileSize", new FileInfo(JsonFilePath).Length },
                        { "Metadata", data.Metadata }
                    });
            }
            catch (Exception ex)
            {
                try
                {
                    _document?.Editor?.WriteMessage($"\nError exporting JSON file: {ex.Message}\n");
                    GradingFeatureLinesLogger.Debug($"\nError exporting JSON file: {ex.Message}");
                }
                catch { /* ignore secondary failures while logging */ }

                // Logs with null-tolerant counts, because the failure may come from a null
                // geometry dictionary.
                _logger.LogError("ExportToJson", "Failed to export data to JSON", ex,
                    new Dictionary<string, object>
                    {
                        { "FilePath", JsonFilePath },
                        { "DwgName", Path.GetFileNameWithoutExtension(_document.Name) },
                        { "PersistentFileId", PersistentFileId },
                        { "CategoryCount", blockLotObjectsDict?.Count ?? 0 }
                    });
            }
        }

        /// <summary>
        /// Reads the PreFileCheck result summary from the cached file metadata.
        /// </summary>
        public EVMENIX.Civil3D.Common.Dtos.PreFileCheckResultSummary? ReadPreFileCheckMetadata()
        {
            // Shares ReadFromJson's null cases, so an unresolved project id or a missing file
            // gives null.
            var data = ReadFromJson();
            if (data?.Metadata != null && data.Metadata.TryGetValue("PreFileCheck", out var raw) && raw != null)
            {
                try
                {
                    // Round-trips through JSON so whatever type the metadata holds, such as a
                    // JObject or a dictionary, becomes the summary type; malformed data falls into
                    // the empty catch and yields null.
                    return JsonConvert.DeserializeObject<EVMENIX.Civil3D.Common.Dtos.PreFileCheckResultSummary>(
                        JsonConvert.SerializeObject(raw));
                }
                catch (Exception) { /* not cached or malformed — defensive; swallow so PreFileCheck flow isn't blocked by cache failures */ }
            }
            return null;
        }

        /// <summary>
        /// Writes the PreFileCheck result summary to the cached file metadata without requiring geometry objects.
        /// Returns true if the write succeeded, false if it failed (e.g. the guard prevented a stale-data overwrite).
        /// </summary>
        public bool WritePreFileCheckMetadata(EVMENIX.Civil3D.Common.Dtos.PreFileCheckResultSummary summary)
        {
            try
            {
                // Creates the folder so a first-time write can succeed before any geometry export.
                Directory.CreateDirectory(_dataDirectory);
                var existingData = ReadFromJson();

                // If the JSON file exists but ReadFromJson() returned null, it means
                // PersistentFileIdService.CurrentProjectId was not yet resolved.
                // Writing now would fall back to an empty stub that clobbers LotBlockElements,
                // Corridors, and all other data. Skip the write in this case.
                if (existingData == null && File.Exists(JsonFilePath))
                {
                    GradingFeatureLinesLogger.Debug(
                        "\nWritePreFileCheckMetadata: aborting — " + JsonFilePath +
                        " exists but ReadFromJson() returned null (PersistentFileIdService.CurrentProjectId not resolved yet); " +
                        "writing now would overwrite existing LotBlockElements/Corridors with an empty stub.\n");
                    // Returning false tells the caller nothing was written, so it can retry once
                    // the project id is resolved.
                    return false;
                }

                // Same creation-date rule as ExportToJson: keep the original, or take now for a
                // new file.
                var createdDate = existingData?.CreatedDate ?? DateTime.Now;

                var data = new GradingFeatureLineData
                {
                    DwgFileName = !string.IsNullOrEmpty(_projectName) ? _projectName : Path.GetFileNameWithoutExtension(_document.Name),
                    PersistentFileId = PersistentFileId,
                    CreatedDate = createdDate
                };

                if (existingData?.LotBlockElements != null)
                {
                    // Geometry, corridors and replay context are copied from the existing file,
                    // because this write carries no new geometry.
                    data.LotBlockElements = existingData.LotBlockElements;
                }

                if (existingData?.Corridors != null)
                {
                    data.Corridors = existingData.Corridors;
                }

                if (existingData?.TestRunReplayContext != null)
                {
                    data.TestRunReplayContext = existingData.TestRunReplayContext;
                }

                if (existingData?.Metadata != null)
                {
                    foreach (var kvp in existingData.Metadata)
                    {
                        // Unlike ExportToJson, every existing key is copied, deprecated ones and
                        // property line handles included.
                        data.SetMetadataKey(kvp.Key, kvp.Value);
                    }
                }

                // Overwrites any previous PreFileCheck entry with the new summary.
                data.SetMetadataKey("PreFileCheck", summary);
                data.UpdateModifiedDate();

                var jsonFileName = Path.GetFileName(JsonFilePath);
                var metadataEmpty = new Dictionary<string, List<GeometryWrapperBase>>();
                // An empty geometry dictionary is passed, and the prepared data object is written
                // directly through SerializeAndWriteJsonToUserFolder rather than ExecuteAction.
                new JsonServices<GradingFeatureLineData>(_document.Editor, jsonFileName, _dataDirectory, metadataEmpty, data, JsonServiceProcessType.Serialize)
                    .SerializeAndWriteJsonToUserFolder(jsonFileName, data, _dataDirectory);

                return true;
            }
            catch (Exception ex)
            {
                // Failures are only written to the debug log and reported as false.
                GradingFeatureLinesLogger.Debug($"\nFailed to write pre-file-check metadata: {ex.Message}");
                return false;
            }
        }

        private void SaveLastTestRunContext(GradingFeatureLineData data)
        {
            try
            {
                // Uses the metadata ProjectName when present, else DwgFileName; null document or
                // data give empty strings.
                var context = new JObject
                {
                    ["document_name"] = _document?.Name ?? string.Empty,
                    ["drawing_file_name"] = string.IsNullOrWhiteSpace(_document?.Name) ? string.Empty : Path.GetFileName(_document.Name),
                    ["ProjectId"] = data?.PersistentFileId ?? string.Empty,
                    ["ProjectName"] = data?.Metadata != null && data.Metadata.TryGetValue("ProjectName", out var projectName)
                        ? JToken.FromObject(projectName)
                        : JValue.CreateString(data?.DwgFileName ?? string.Empty)
                };

                if (data?.TestRunReplayContext != null)
                {
                    // The same replay context is stored under two key spellings, each as its own
                    // clone.
                    context["TestRunReplayContext"] = data.TestRunReplayContext.DeepClone();
                    context["test_run_replay_context"] = data.TestRunReplayContext.DeepClone();
                }

                // Records this project JSON path with the environment version and the Civil 3D
                // display name as the last run.
                TestReportContextStore.SaveLastRunFromProjectJson(
                    JsonFilePath,
                    EnvironmentManager.Instance.Version,
                    Civil3DVersionInfo.BuildDisplayName(),
                    context,
                    null);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a failed context save never fails the export.
                _logger.LogError("SaveLastTestRunContext", "Failed to save last test run context", ex, null);
            }
        }

        /// <summary>
        /// Builds the replay context in three layers, later layers winning per stage name: existing
        /// file, then queued contexts for this path, then this instance's stage. Example: existing,
        /// queued and instance entries for "stageA" leave the instance one.
        /// </summary>
        private void SetTestRunReplayContextMetadata(GradingFeatureLineData data, GradingFeatureLineData? existingData, string contentHash, bool isUpdate)
        {
            if (data == null)
            {
                return;
            }

            var replayContext = ReadExistingReplayContext(existingData);
            MergePendingReplayContext(replayContext, contentHash, isUpdate);

            if (!string.IsNullOrWhiteSpace(_testRunReplayStage) && _testRunReplayStageContext != null)
            {
                replayContext[_testRunReplayStage] = BuildExportStageContext(_testRunReplayStageContext, contentHash, isUpdate);
            }

            // When no layer supplied anything, neither the metadata key nor the property is set by
            // this method.
            if (!replayContext.HasValues)
            {
                return;
            }

            // Stored both as a metadata key and as the typed property, so readers of either find
            // it.
            data.SetMetadataKey("TestRunReplayContext", replayContext);
            data.TestRunReplayContext = replayContext;
        }

        private void MergePendingReplayContext(JObject replayContext, string contentHash, bool isUpdate)
        {
            // Same guard as SetTestRunReplayContext: a blank path means nothing could have been
            // queued for it.
            if (string.IsNullOrWhiteSpace(JsonFilePath))
            {
                return;
            }

            lock (TestRunReplayContextLock)
            {
                // Entries are read here but not removed, so queued stages are merged again into
                // every later export of the same path.
                if (!PendingTestRunReplayContexts.TryGetValue(JsonFilePath, out var pendingContext))
                {
                    return;
                }

                foreach (var property in pendingContext.Properties())
                {
                    // Object stages get the current hash and submit mode; other values are copied
                    // unchanged.
                    replayContext[property.Name] = property.Value is JObject stageContext
                        ? BuildExportStageContext(stageContext, contentHash, isUpdate)
                        : property.Value.DeepClone();
                }
            }
        }

        /// <summary>
        /// Works on a clone, so queued and stored contexts keep their old values; a null hash is
        /// written as an empty string, and existing ContentHash and SubmitMode values are replaced.
        /// </summary>
        private static JObject BuildExportStageContext(JObject stageContext, string contentHash, bool isUpdate)
        {
            var updatedContext = (JObject)stageContext.DeepClone();
            updatedContext["ContentHash"] = contentHash ?? string.Empty;
            updatedContext["SubmitMode"] = isUpdate ? "update" : "create";
            return updatedContext;
        }

        /// <summary>
        /// The metadata copy is preferred over the TestRunReplayContext property; when neither
        /// exists, an empty object is returned for the merge steps to fill.
        /// </summary>
        private static JObject ReadExistingReplayContext(GradingFeatureLineData? existingData)
        {
            if (TryParseReplayContext(existingData?.Metadata, out var metadataContext))
            {
                return metadataContext;
            }

            if (existingData?.TestRunReplayContext != null)
            {
                return (JObject)existingData.TestRunReplayContext.DeepClone();
            }

            return new JObject();
        }

        /// <summary>
        /// Accepts a JObject, a JSON string, or any object JObject.FromObject can convert; blank
        /// strings and values that fail to parse or are not objects return false with a null
        /// output.
        /// </summary>
        private static bool TryParseReplayContext(Dictionary<string, object>? metadata, out JObject? replayContext)
        {
            replayContext = null;
            if (metadata == null || !metadata.TryGetValue("TestRunReplayContext", out var rawContext) || rawContext == null)
            {
                return false;
            }

            try
            {
                if (rawContext is JObject jObject)
                {
                    replayContext = (JObject)jObject.DeepClone();
                    return true;
                }

                if (rawContext is string jsonString)
                {
                    if (string.IsNullOrWhiteSpace(jsonString))
                    {
                        return false;
                    }

                    replayContext = JObject.Parse(jsonString);
                    return true;
                }

                replayContext = JObject.FromObject(rawContext);
                return true;
            }
            catch (JsonException)     { return false; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// The path is fixed under the user's local application data folder, independent of the
        /// drawing's own location, and is created on every construction.
        /// </summary>
        private string InitializeDataDirectory()
        {
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LORDETEC", "Civil3D", "Data");

            Directory.CreateDirectory(dataDir);
            return dataDir;
        }
    }
}
