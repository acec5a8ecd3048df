/*
 * Turns review state into window-title text and into a JSON file kept per drawing, and handles two
 * WebView events that drive autofocus. UpdateJsonData queues a background publish that refreshes
 * the UI but persists nothing. FlushJsonDataForHandoffAsync goes through UpdateJsonDataCoreAsync,
 * which queues callers on _jsonUpdateSemaphore and moves the work onto AutoCAD's application
 * thread. There, UpdateJsonDataOnApplicationThread splits lot lines from right-of-way lines, reads
 * the previous file to keep its created date and metadata, and rewrites the file.
 * AwaitPendingStatePublishOnCancelAsync drains pending publishes before the window closes.
 * OnSetAutoFocus and OnUpdateIssueOrder update the autofocus flag and the issue order the autofix
 * navigation follows, and defer any focusing they start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the Grading Lot Review interface
    /// Supports both GradingProcess (grading issues) and LineWorkProcess (modified data access)
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Picks the display text from the command's runtime type alone, testing the branches in
        /// order so the first match wins; because `is` also matches derived types, a subclass of
        /// one of these commands takes its base type's branch. The four check commands go through
        /// GetCheckDisplayName, while the 2D, 3D and lot/block grading commands go through
        /// GetLineWorkDisplayName.
        /// </summary>
        private string GetDisplayNameForCommand(BaseCommand commandInstance)
        {
            // Match on command type only (avoid BaseCommand.Name)
            if (commandInstance is CheckOverlapsCommand)
                return ProcessTypeHelper.GetCheckDisplayName(ProcessType.Overlaps);

            if (commandInstance is CheckNodesCommand)
                return ProcessTypeHelper.GetCheckDisplayName(ProcessType.Nodes);

            if (commandInstance is CheckFeatureLinesCommand)
                return ProcessTypeHelper.GetCheckDisplayName(ProcessType.FeatureLines);

            if (commandInstance is CheckExtensionsElevationsCommand)
                return ProcessTypeHelper.GetCheckDisplayName(ProcessType.Extensions);

            if (commandInstance is GradingFeatureLines2DWorkCommand)
                return ProcessTypeHelper.GetLineWorkDisplayName(ProcessType.LineWork2D);

            if (commandInstance is GradingFeatureLines3DWorkCommand)
                return ProcessTypeHelper.GetLineWorkDisplayName(ProcessType.LineWork3D);

            if (commandInstance is LotBlockGradingCommand)
                return ProcessTypeHelper.GetLineWorkDisplayName(ProcessType.Grading);

            // Any command type not listed above, and a null instance (for which every `is` test is
            // false), gets this literal text.
            return "UNKNOWN";
        }

        /// <summary>
        /// Builds the review window title from _currentProcessType, but checks for a cancellation
        /// request first so no title is computed for a window that should not open.
        /// </summary>
        private string GetDynamicTitle()
        {
        // Check for cancellation first
        if (ProgressCancellationHelper.IsCancellationRequested())
        {
            // The cancellation is handled against whatever document is active right now, and the
            // empty string returned next is the caller's signal to stop building the window.
            ProgressCancellationHelper.HandleCancellation(DocumentManager.ActiveDocument);
            return string.Empty; // Return empty to abort window creation
        }
        GradingFeatureLinesLogger.Instance.LogMessage(
            $"GetDynamicTitle - CurrentProcessType: {_currentProcessType}",
            LogLevel.Info);
        
        // Handle unknown/null process types
        if (_currentProcessType == ProcessType.None)
        {
            // ProcessType.None gets a fixed generic title instead of going through the
            // display-name helpers.
            return "Linework Check Issue Review";
        }
        
        // For example, if the helper returned "Nodes", the title would be "Nodes Check Issue
        // Review"; the same suffix is used for line-work and grading types too.
        var processTypeName = GetProcessTypeDisplayName(_currentProcessType);
        var dynamicTitle = $"{processTypeName} Check Issue Review";
        
        GradingFeatureLinesLogger.Instance.LogMessage(
            $"GetDynamicTitle - ProcessTypeName: {processTypeName}, DynamicTitle: {dynamicTitle}",
            LogLevel.Info);

            return dynamicTitle;
        }

        /// <summary>
        /// Gets the display name for a ProcessType for dynamic window titles
        /// Uses ProcessTypeHelper to ensure consistency across the application
        /// </summary>
        /// <param name="processType">The ProcessType enum value</param>
        /// <returns>The display name for the process type</returns>
        private string GetProcessTypeDisplayName(ProcessType processType)
        {
            // For LineWork processes, use the LineWork-specific display name
            if (processType == ProcessType.LineWork2D || processType == ProcessType.LineWork3D)
            {
                // Only LineWork2D and LineWork3D take the line-work name here. Grading falls
                // through to GetCheckDisplayName, whereas GetDisplayNameForCommand sends
                // LotBlockGradingCommand through GetLineWorkDisplayName, so the two methods can
                // give different text for grading.
                return ProcessTypeHelper.GetLineWorkDisplayName(processType);
            }
            
            // For all other processes (including Grading and Check types), use the Check Display name
            return ProcessTypeHelper.GetCheckDisplayName(processType);
        }
        
        /// <summary>
        /// Runs before the window closes so that review state queued for saving is not lost.
        /// Stopping the debounce first means no timer can start a new publish while the method is
        /// draining, and only then is the in-flight task awaited and the leftover request
        /// collected.
        /// </summary>
        private async Task AwaitPendingStatePublishOnCancelAsync()
        {
            StopPendingStatePublishDebounce();
            // When no publish has ever been scheduled, _statePublishTask is null and a completed
            // task is awaited instead, so the method continues at once.
            await (_statePublishTask ?? Task.CompletedTask).ConfigureAwait(false);

            // Takes the request that has built up in the publisher; it is rerun only if it asked
            // for JSON to be written, because a refresh-only request has no value once the window
            // is going away.
            ReviewStatePublishRequest pending = _statePublisher.TakePendingForBatch();
            if (pending.PersistJson)
            {
                // The UI refresh and any UI operation are removed because the view is closing;
                // only the file write is carried out.
                pending.RefreshUi = false;
                pending.UiOperation = null;
                ScheduleStatePublishInBackground(pending, "WindowClosePendingStatePublish");
                // _statePublishTask is read again after scheduling, so this await targets the task
                // current at this point rather than the one awaited above.
                await (_statePublishTask ?? Task.CompletedTask).ConfigureAwait(false);
            }

            // The null-conditional chain logs 0 for either count when the issue state manager or
            // its lists are missing, so logging cannot throw during close.
            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.OnCancel",
                "Pending review state publication completed before close",
                new Dictionary<string, object>
                {
                    ["ActiveIssues"] = _issueStateManager?.GetActiveIssues()?.Count ?? 0,
                    ["ResolvedIssues"] = _issueStateManager?.GetResolvedIssues()?.Count ?? 0
                });
        }
        /// <summary>
        /// Hands the task to QueueBackgroundTask without awaiting it, so the caller returns at
        /// once; it routes through UpdateJsonDataAsync, which sets persistJson to false, so no file
        /// is written on this path.
        /// </summary>
        private void UpdateJsonData()
        {
            QueueBackgroundTask(UpdateJsonDataAsync("Background"), nameof(UpdateJsonData));
        }

        /// <summary>
        /// Background state publication that refreshes the UI without persisting JSON.
        /// </summary>
        private async Task UpdateJsonDataAsync(string reason)
        {
            // Both persistence and UI operation are switched off; only a UI refresh is requested
            // from PublishStateAsync.
            await PublishStateAsync(
                    reason,
                    refreshUi: true,
                    persistJson: false,
                    uiOperation: null)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the background path, this writes the file directly, tags it with the active
        /// autofix trace session, and sets throwOnFailure so a failed write reaches the caller
        /// instead of only being logged.
        /// </summary>
        private async Task FlushJsonDataForHandoffAsync(string reason)
        {
            await UpdateJsonDataCoreAsync(reason, _activeAutofixTraceSessionId, throwOnFailure: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Callers wait on _jsonUpdateSemaphore before any work is sent to the application thread,
        /// so overlapping updates queue behind one another instead of running against the same file
        /// together.
        /// </summary>
        private async Task UpdateJsonDataCoreAsync(string reason, string traceSessionId = null, bool throwOnFailure = false)
        {
            await _jsonUpdateSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // The write touches the drawing database, so it is marshalled to the application
                // thread; the method it calls throws if it finds itself anywhere else.
                await ApplicationThreadExecutor.ExecuteAsync(() =>
                {
                    UpdateJsonDataOnApplicationThread(reason, traceSessionId, throwOnFailure);
                }).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so that an exception thrown by a failed handoff still frees
                // the semaphore and later updates are not blocked.
                _jsonUpdateSemaphore.Release();
            }
        }

        private void UpdateJsonDataOnApplicationThread(string reason, string traceSessionId, bool throwOnFailure)
        {
            // Guards the thread requirement directly, so a caller that skipped
            // UpdateJsonDataCoreAsync fails at once instead of touching CAD objects from a worker
            // thread.
            if (!ApplicationThreadExecutor.HasUiThreadAccess)
            {
                throw new InvalidOperationException("CAD-backed JSON updates must run on AutoCAD's UI thread.");
            }

            // An explicit trace session ID wins; a null one falls back to the field, and if both
            // are empty no tracing or timing happens.
            var traceSessionIdToUse = traceSessionId ?? _activeAutofixTraceSessionId;
            Stopwatch sw = null;

            try
            {
                // With no active document or database there is nothing to save: background callers
                // return quietly, and handoff callers get an exception.
                if (DocumentManager.ActiveDocument?.Database == null)
                {
                    if (throwOnFailure)
                    {
                        throw new InvalidOperationException("No active document/database available for JSON handoff update.");
                    }
                    return;
                }

                // Validate all required data is available before proceeding
                // Store document reference to prevent AccessViolationException if document is closed during update
                var document = DocumentManager.ActiveDocument;
                // The active document is read once more into a local, and every later step uses
                // that one reference rather than querying DocumentManager again.
                if (document == null)
                {
                    _logger.LogWarning(
                        "SimplifiedGradingReviewViewModel.UpdateJsonDataCoreAsync",
                        "Active document became null between database check and JSON update - aborting",
                        new Dictionary<string, object> { ["Reason"] = reason ?? string.Empty });
                    if (throwOnFailure)
                    {
                        throw new InvalidOperationException("Active document became unavailable during JSON handoff update.");
                    }
                    return;
                }

                // The stopwatch exists only when a trace session ID is present; the finally block
                // tests it for null, so the completion event is sent only when a start event was
                // sent.
                if (!string.IsNullOrWhiteSpace(traceSessionIdToUse))
                {
                    sw = Stopwatch.StartNew();
                    RecordAutofixTraceEvent(traceSessionIdToUse, "json_update_start", "json_update", null, "started", null, new Dictionary<string, object>
                    {
                        ["reason"] = reason ?? string.Empty
                    }, true);
                }

                // Use persistent file ID service to ensure consistent file naming
                var dataFolderPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC",
                    "Civil3D",
                    "Data"
                );
                
                // The file name comes from the persistent ID service rather than from the
                // drawing's name; for an ID "abc" the result is "abc_unclassified.json" inside the
                // Data folder under local application data.
                var uniqueFileId = PersistentFileIdService.GetOrCreatePersistentFileId(document);
                var fileName = $"{uniqueFileId}_unclassified.json";
                var jsonFilePath = Path.Combine(dataFolderPath, fileName);
                
                // Errors in this block are logged and swallowed for background callers and
                // rethrown only when throwOnFailure is set; the outer finally still records the
                // trace completion either way.
                try
                {
                    // Separate lot lines and right of ways from _gradingLotLines using new layer names
                    var lotLinesList = new List<GeometryWrapperBase>();
                    // Items in _gradingLotLines that are not EdgeWrapperBase, or whose
                    // JsonLayerName matches neither constant, land in neither list and so drop out
                    // of both entries written below.
                    var rightOfWayList = new List<GeometryWrapperBase>();
                    
                    foreach (var item in _gradingLotLines)
                    {
                        if (item is EdgeWrapperBase edgeWrapper)
                        {
                            var jsonLayerName = edgeWrapper.JsonLayerName;
                            // string.Equals is ordinal and case-sensitive, so a layer name
                            // differing only in case does not match; a null JsonLayerName throws
                            // here and ends the update through the catch below.
                            if (jsonLayerName.Equals(LayerManager.LOTLINE_JSON_NAME))
                            {
                                lotLinesList.Add(item);
                            }
                            else if (jsonLayerName.Equals(LayerManager.RIGHT_OF_WAY_JSON_NAME))
                            {
                                rightOfWayList.Add(item);
                            }
                        }
                    }
                    
                    // Update the dictionary with separated lot lines and right of ways using new layer names
                    if (_blockLotElements.ContainsKey(LayerManager.LOTLINE_JSON_NAME))
                    {
                        // Both entries are replaced only when the key is already present; if
                        // _blockLotElements lacks a key, the new list is not added and that
                        // category is not written from this partition.
                        _blockLotElements[LayerManager.LOTLINE_JSON_NAME] = lotLinesList;
                    }
                    if (_blockLotElements.ContainsKey(LayerManager.RIGHT_OF_WAY_JSON_NAME))
                    {
                        _blockLotElements[LayerManager.RIGHT_OF_WAY_JSON_NAME] = rightOfWayList;
                    }
                    
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateJsonData",
                        "Separated lot lines and right of ways for JSON update",
                        new Dictionary<string, object>
                        {
                            ["TotalItems"] = _gradingLotLines.Count,
                            ["LotLines"] = lotLinesList.Count,
                            ["RightOfWays"] = rightOfWayList.Count
                        });
                    // Ensure directory exists
                    Directory.CreateDirectory(dataFolderPath);
                    
                    // Always create new data with preserved CreatedDate from existing file
                    GradingFeatureLineData oldData = null;
                    // Defaults to now and is replaced by the previous file's CreatedDate when one
                    // can be read, so the created date survives every rewrite.
                    DateTime createdDate = DateTime.Now;
                    
                    // If reading or parsing fails, the error is logged and the update goes on with
                    // a fresh created date and no old metadata, so the rewritten file loses both.
                    if (File.Exists(jsonFilePath))
                    {
                        // Read existing data to get the CreatedDate and metadata
                        try
                        {
                            var existingJsonContent = File.ReadAllText(jsonFilePath);
                            // Add ProcessResultConverter to handle nested ProcessResult types properly
                            var jsonSettings = new JsonSerializerSettings
                            {
                                Converters = { new ProcessResultConverter() },
                                NullValueHandling = NullValueHandling.Ignore // Handle missing collections that should be empty
                            };
                            // ProcessResultConverter handles the nested ProcessResult values, and
                            // NullValueHandling.Ignore skips null JSON values so property defaults
                            // are kept.
                            oldData = JsonConvert.DeserializeObject<GradingFeatureLineData>(existingJsonContent, jsonSettings);
                            // Deserialization can return null, for example when the file holds the
                            // literal null, and the created date then falls back to now.
                            createdDate = oldData?.CreatedDate ?? DateTime.Now;
                            
                            _logger.LogJsonOperation("Read Existing JSON",
                                "Successfully read existing grading feature line data",
                                jsonFilePath,
                                true,
                                metadata: new Dictionary<string, object>
                                {
                                    ["FileSize"] = existingJsonContent.Length,
                                    ["CreatedDate"] = createdDate
                                });
                        }
                        catch (Exception ex)
                        {
                            _logger.LogJsonOperation("Read Existing JSON",
                                "Failed to read existing grading feature line data",
                                jsonFilePath,
                                false,
                                ex.Message);
                            _logger.LogError("UpdateJsonData.ReadExisting",
                                "Error reading existing JSON file",
                                ex);
                        }
                    }
                    
                    // Create new GradingFeatureLineData instance
                    var data = new GradingFeatureLineData
                    {
                        DwgFileName = !string.IsNullOrEmpty(_projectName) ? _projectName : Path.GetFileNameWithoutExtension(document.Name),
                        CreatedDate = createdDate
                    };
                    
                    // Preserve metadata from oldData across JSON updates
                    if (oldData != null && oldData.Metadata != null)
                    {
                        // The deprecated keys are compared case-insensitively, so a key differing
                        // only in case from a deprecated one is dropped too. The new data object
                        // takes DwgFileName from _projectName when that is non-empty, or from the
                        // document name without its extension.
                        var deprecatedMetadataKeys = new HashSet<string>(
                            MetadataKeys.DeprecatedMetadataKeys,
                            StringComparer.OrdinalIgnoreCase);

                        // Preserve all metadata from old data except deprecated keys
                        foreach (var metaEntry in oldData.Metadata)
                        {
                            // Skip deprecated candidate metadata - LayerKey on candidate objects replaces it
                            if (deprecatedMetadataKeys.Contains(metaEntry.Key))
                            {
                                // Skipped keys are not copied, so every rewrite removes them from
                                // the saved file for good.
                                continue;
                            }
                            // Every other key is copied through SetMetadataKey with its old value,
                            // so metadata written by other steps outlives this rewrite.
                            data.SetMetadataKey(metaEntry.Key, metaEntry.Value);
                        }
                        
                        // MetadataKeysCount is the old count, including any keys skipped as
                        // deprecated, so it can be higher than the number actually kept.
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateJsonData",
                            "Preserved existing metadata from previous JSON data",
                            new Dictionary<string, object>
                            {
                                ["MetadataKeysCount"] = oldData.Metadata.Count,
                                ["PreservedSurfaceHandleId"] = oldData.Metadata.ContainsKey("SelectedSurfaceHandleIds") 
                                    ? oldData.Metadata["SelectedSurfaceHandleIds"] : "Not found"
                            });
                    }
                    
                    // Update the modified timestamp
                    data.UpdateModifiedDate();
                    // UpdateModifiedDate is called just before this, so the saved modified date is
                    // the time of this write, while the created date keeps its earlier value. The
                    // writer serializes _blockLotElements together with the new data under the
                    // chosen file name, and the file is written only when Execute runs.
                    var writer = new JsonServices<GradingFeatureLineData>(
                       document.Editor,
                       Path.GetFileName(jsonFilePath),
                       dataFolderPath,
                       _blockLotElements,
                       data,
                       JsonServiceProcessType.Serialize);
                    writer.Execute();

                    // LotLineCount is the size of _gradingLotLines before partitioning, not the
                    // number of items written.
                    _logger.LogJsonOperation("Update JSON Data",
                        "Successfully updated grading feature line data file",
                        jsonFilePath,
                        true,
                        metadata: new Dictionary<string, object>
                        {
                            ["FilePath"] = jsonFilePath,
                            ["LotLineCount"] = _gradingLotLines?.Count ?? 0,
                            ["CreatedDate"] = data.CreatedDate,
                            ["ModifiedDate"] = data.UpdatedDate
                        });

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateJsonData",
                        "Updated JSON data file",
                        new Dictionary<string, object>
                        {
                            ["FilePath"] = jsonFilePath,
                            ["LotLineCount"] = _gradingLotLines?.Count ?? 0
                        });
                    
                    GradingFeatureLinesLogger.Debug("\n" +
                        $"Updated JSON data file: {jsonFilePath}\n");
                    
                }
                catch (Exception ex)
                {
                    // Any failure in the block above lands here, including a null layer name, a
                    // JsonServices error or a directory that cannot be created.
                    _logger.LogJsonOperation("Update JSON Data",
                        "Failed to update grading feature line data file",
                        jsonFilePath,
                        false,
                        ex.Message,
                        new Dictionary<string, object>
                        {
                            ["LotLineCount"] = _gradingLotLines?.Count ?? 0
                        });

                    _logger.LogError("SimplifiedGradingReviewViewModel.UpdateJsonData",
                        "Error updating JSON data file",
                        ex,
                        new Dictionary<string, object>
                        {
                            ["ErrorMessage"] = ex.Message
                        });
                    
                    GradingFeatureLinesLogger.Debug("\n" +
                        $"Error updating JSON data file: {ex.Message}\n");

                    if (throwOnFailure)
                    {
                        // A bare throw keeps the original stack trace for the handoff caller.
                        throw;
                    }
                }
            }
            finally
            {
                // Runs even when the update failed or was rethrown, so every traced start gets a
                // completion event; the status is always "completed" and the elapsed time covers
                // the whole attempt.
                if (sw != null)
                {
                    sw.Stop();
                    RecordAutofixTraceEvent(traceSessionIdToUse, "json_update_complete", "json_update", sw.ElapsedMilliseconds, "completed", null, new Dictionary<string, object>
                    {
                        ["reason"] = reason ?? string.Empty
                    }, false);
                }
            }
        }

        /// <summary>
        /// Handles the AutoFocus setting change from WebView
        /// </summary>
        private void OnSetAutoFocus(bool eventDataValue)
        {
            // ShouldSkipDeferredFocusWork is checked before anything is recorded, so a skipped
            // toggle leaves the flag unchanged and writes no trace or log.
            if (ShouldSkipDeferredFocusWork())
            {
                return;
            }
            // The focus-flow ID links this log entry to later focus logs from the same toggle.
            int focusFlowId = BeginFocusFlow(nameof(OnSetAutoFocus));
            LogFocusFlow(
                focusFlowId,
                "AutoFocus.Set",
                "AutoFocus setting changed from WebView",
                BuildFocusFlowSnapshot(eventType: "SetAutoFocus"));
            RecordAutofixUiTraceEvent(null, "review_autofocus_toggled", "review_interaction", null, eventDataValue ? "enabled" : "disabled", null, new Dictionary<string, object>
            {
                ["current_focused_issue_id"] = _currentFocusedIssueId ?? string.Empty
            }, true);
            // The flag is stored only after the trace event, which reads the old focused-issue ID
            // and records the new value from eventDataValue.
            _autoFocusEnabled = eventDataValue;
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnSetAutoFocus",
                "AutoFocus setting changed",
                new Dictionary<string, object>
            {
                    ["FocusFlowId"] = focusFlowId,
                    ["AutoFocusEnabled"] = eventDataValue,
                    ["CurrentFocusedIssueId"] = _currentFocusedIssueId ?? "none",
                    ["ActiveIssuesCount"] = _issueStateManager.GetActiveIssues().Count
                });

            // Turning autofocus off only clears the flag; nothing is scheduled and any current
            // focus is left alone.
            if (!eventDataValue)
            {
                return;
            }

            // Defer focusing until AutoCAD is idle so the toggle state publishes first.
            EventHandler idleHandler = null;
            // The handler unsubscribes itself first, so it runs on the first idle only, and it
            // checks the skip condition again because state can change between the toggle and that
            // idle.
            idleHandler = (sender, e) =>
            {
                Application.Idle -= idleHandler;

                if (ShouldSkipDeferredFocusWork())
                {
                    return;
                }

                ApplyAutoFocusEnabledSideEffects(nameof(OnSetAutoFocus));
            };

            // Subscribing to Application.Idle defers the focus side effects until AutoCAD is idle,
            // which lets the toggle state publish to the WebView before any focusing happens.
            Application.Idle += idleHandler;
        }

        /// <summary>
        /// Handles the issue ordering changes coming from the WebView.
        /// Used to keep the canonical current issue order up to date for deterministic autofix navigation.
        /// </summary>
        /// <param name="rawOrder">Serialized payload (List, JArray, or JSON string)</param>
        private void OnUpdateIssueOrder(object rawOrder)
        {
            // Accepts an issue order in several shapes: null (taken as empty), a JObject or JSON
            // object text with issueIds/sortOption in camel or Pascal case, a JArray or JSON array
            // text, or any other object, which is serialized and then parsed the same way.
            try
            {
                IEnumerable<string> issueIds = null;
                string sortOption = null;

                if (rawOrder == null)
                {
                    issueIds = new List<string>();
                }
                else if (rawOrder is JObject reviewOrder)
                {
                    issueIds = reviewOrder["issueIds"]?.ToObject<List<string>>()
                        ?? reviewOrder["IssueIds"]?.ToObject<List<string>>();
                    sortOption = reviewOrder["sortOption"]?.ToString()
                        ?? reviewOrder["SortOption"]?.ToString();
                }
                else if (rawOrder is JArray jArray)
                {
                    issueIds = jArray.ToObject<List<string>>();
                }
                else if (rawOrder is string jsonText)
                {
                    // Leading whitespace is ignored; text starting with "{" is read as an object
                    // carrying a sort option, and any other text is read as a bare ID list with no
                    // sort option.
                    if (jsonText.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    {
                        var reviewOrderObject = JObject.Parse(jsonText);
                        issueIds = reviewOrderObject["issueIds"]?.ToObject<List<string>>()
                            ?? reviewOrderObject["IssueIds"]?.ToObject<List<string>>();
                        sortOption = reviewOrderObject["sortOption"]?.ToString()
                            ?? reviewOrderObject["SortOption"]?.ToString();
                    }
                    else
                    {
                        issueIds = JsonConvert.DeserializeObject<List<string>>(jsonText);
                    }
                }
                else
                {
                    // Other payload types go through a serialize-and-parse round trip, so lists
                    // and anonymous objects end up on the same two paths as JSON text.
                    var serialized = JsonConvert.SerializeObject(rawOrder);
                    if (serialized.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    {
                        var reviewOrderObject = JObject.Parse(serialized);
                        issueIds = reviewOrderObject["issueIds"]?.ToObject<List<string>>()
                            ?? reviewOrderObject["IssueIds"]?.ToObject<List<string>>();
                        sortOption = reviewOrderObject["sortOption"]?.ToString()
                            ?? reviewOrderObject["SortOption"]?.ToString();
                    }
                    else
                    {
                        issueIds = JsonConvert.DeserializeObject<List<string>>(serialized);
                    }
                }

                // Blank IDs are dropped, the rest are trimmed and then deduplicated
                // case-insensitively, keeping the first occurrence in order: [" A1", "a1", "",
                // "B2"] becomes ["A1", "B2"].
                var sanitizedIssueIds = (issueIds ?? new List<string>())
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Select(id => id.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var activeIssues = _issueStateManager.GetActiveIssues().ToList();

                // The WebView proposes an empty order while its grid is still rendering its own
                // initial sort.  Treating that transient payload as authoritative has cleared the
                // review chain before Trim/Extend could enter deferred autofix.  The next complete
                // order snapshot will update the Picker; an empty order never clears actual work.
                if (sanitizedIssueIds.Count == 0 && activeIssues.Count > 0)
                {
                    // The empty order is ignored only while active issues exist; with no active
                    // issues, an empty order is accepted and stored like any other.
                    RecordAutofixUiTraceEvent(null, "review_issue_order_received", "review_interaction", null, "ignored_empty", null, new Dictionary<string, object>
                    {
                        ["issue_count"] = sanitizedIssueIds.Count,
                        ["active_issue_count"] = activeIssues.Count,
                        ["sort_option"] = sortOption ?? string.Empty
                    }, true);
                    return;
                }

                // A sort change counts only when both the stored and incoming options are
                // non-empty and differ ignoring case: "severity" to "Severity" is no change, and
                // the first option received never counts as one.
                var sortChanged = !string.IsNullOrEmpty(_uiSortOption) &&
                                  !string.IsNullOrEmpty(sortOption) &&
                                  !string.Equals(_uiSortOption, sortOption, StringComparison.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(sortOption))
                {
                    _uiSortOption = sortOption;
                }

                // For sort option "id" and IDs A, B the signature is "id|A|B"; the ordinal
                // comparison below means a change in ID casing counts as a new order.
                var issueOrderSignature = $"{sortOption ?? string.Empty}|{string.Join("|", sanitizedIssueIds)}";

                // The duplicate check and the three field writes share one lock, so no other
                // holder of _uiIssueOrderLock sees a new order paired with an old signature.
                lock (_uiIssueOrderLock)
                {
                    if (string.Equals(_lastUiIssueOrderSignature, issueOrderSignature, StringComparison.Ordinal))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnUpdateIssueOrder",
                            "Ignoring duplicate issue ordering from UI",
                            new Dictionary<string, object>
                            {
                                ["SanitizedIdsCount"] = sanitizedIssueIds.Count,
                                ["FirstIds"] = sanitizedIssueIds.Take(5).ToList(),
                                ["SortOption"] = sortOption ?? "none"
                            });
                        RecordAutofixUiTraceEvent(null, "review_issue_order_received", "review_interaction", null, "duplicate", null, new Dictionary<string, object>
                        {
                            ["issue_count"] = sanitizedIssueIds.Count,
                            ["sort_option"] = sortOption ?? string.Empty
                        }, true);
                        return;
                    }

                    // The previous order is copied before it is replaced, giving an empty list the
                    // first time an order arrives.
                    _previousUiIssueOrder = _uiIssueOrder?.ToList() ?? new List<string>();
                    _uiIssueOrder = sanitizedIssueIds;
                    _lastUiIssueOrderSignature = issueOrderSignature;
                }

                // Null when the sanitized list is empty, which blocks both autofocus cases below.
                var firstIssueId = sanitizedIssueIds.FirstOrDefault();

                // Never let the WebView's reconciliation confirmation recreate the first
                // Trim/Extend fix after StartNewAutofixTraceSession cleared the review chain.
                var suppressAutofocusDuringUiOrder = IsAutofixPublishBatchActive() ||
                                                     _trimExtendAutofixInProgress ||
                                                     _bulkAutofixInProgress;
                // Initial autofocus happens once: _receivedUiIssueOrderForAutofocus is set only
                // when focusing is actually scheduled, so an order that arrives while suppressed
                // leaves it pending for a later order.
                var shouldRunInitialAutofocus = _autoFocusEnabled &&
                                                !_receivedUiIssueOrderForAutofocus &&
                                                !string.IsNullOrEmpty(firstIssueId);
                // A sort resync needs autofocus on, a real sort change, a first issue, and no
                // active autofix chain.
                var shouldResyncAfterSort = _autoFocusEnabled &&
                                            sortChanged &&
                                            !IsInAutofixChain() &&
                                            !string.IsNullOrEmpty(firstIssueId);

                if (!suppressAutofocusDuringUiOrder && (shouldRunInitialAutofocus || shouldResyncAfterSort))
                {
                    _receivedUiIssueOrderForAutofocus = true;
                    // When both cases apply, the reason passed is "SortResync"; either way the
                    // first issue in the new order is the one focused.
                    ScheduleUiOrderAutofocus(firstIssueId, shouldResyncAfterSort ? "SortResync" : "InitialOrder");
                }

                // TotalIdsReceived counts the IDs before sanitizing, so comparing it with
                // SanitizedIdsCount shows how many blanks and duplicates were dropped.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnUpdateIssueOrder",
                    "Received updated issue ordering from UI",
                    new Dictionary<string, object>
                    {
                        ["TotalIdsReceived"] = issueIds?.Count() ?? 0,
                        ["SanitizedIdsCount"] = sanitizedIssueIds.Count,
                        ["FirstIds"] = sanitizedIssueIds.Take(5).ToList(),
                        ["SortOption"] = sortOption ?? "none",
                        ["SortChanged"] = sortChanged,
                        ["UiOrderAutofocusSuppressed"] = suppressAutofocusDuringUiOrder,
                        ["InitialAutofocusScheduled"] = shouldRunInitialAutofocus && !suppressAutofocusDuringUiOrder,
                        ["SortResyncAutofocusScheduled"] = shouldResyncAfterSort && !suppressAutofocusDuringUiOrder
                    });

                RecordAutofixUiTraceEvent(null, "review_issue_order_received", "review_interaction", null, "applied", null, new Dictionary<string, object>
                {
                    ["issue_count"] = sanitizedIssueIds.Count,
                    ["sort_option"] = sortOption ?? string.Empty,
                    ["sort_changed"] = sortChanged,
                    ["autofocus_suppressed"] = suppressAutofocusDuringUiOrder,
                    ["initial_autofocus_scheduled"] = shouldRunInitialAutofocus && !suppressAutofocusDuringUiOrder,
                    ["sort_resync_autofocus_scheduled"] = shouldResyncAfterSort && !suppressAutofocusDuringUiOrder
                }, true);
            }
            catch (Exception ex)
            {
                // Malformed JSON or elements that cannot convert to strings end up here; a failure
                // during parsing leaves the stored order and signature unchanged, and the
                // exception does not reach the WebView event source.
                RecordAutofixUiTraceEvent(null, "review_issue_order_received", "review_interaction", null, "faulted", ex, new Dictionary<string, object>
                {
                    ["raw_order_type"] = rawOrder?.GetType().FullName ?? "null"
                }, true);

                _logger.LogError("SimplifiedGradingReviewViewModel.OnUpdateIssueOrder",
                    "Failed to process issue order update",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["RawOrderType"] = rawOrder?.GetType().FullName ?? "null",
                        ["RawOrder"] = rawOrder?.ToString() ?? "null"
                    });
            }
        }
    }
}
