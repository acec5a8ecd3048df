/*
 * Runs the 2D grading workflow for lot lines and right-of-ways, and builds a lighter geometry
 * preview for the wizard. The preview filters the selected layers by wizard mode. It re-streams a
 * cached payload when the selection signature and the drawing revision are unchanged; otherwise it
 * wraps and simplifies the edges, builds a JSON payload, caches it and pushes it. The full run
 * reads the previous JSON, initializes block-lot elements, restores surface handles and then calls
 * ProcessBlockLotElements. That method runs a fixed sequence: trim, adjacency, splits, overlap
 * highlighting, adjacency again, feature lines, naked-node extension, PI points, final adjacency,
 * error highlighting, JSON export and feature-line deletion. Fully-enclosed lot-line edges are set
 * aside in a shared list between the quarantine step and the restore step, and the graph-approval
 * check reads that list too. Cancellation is checked between stages, and a cancelled approval
 * cancels the whole run.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Commands.Standalone;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Telemetry;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Core
{
    /// <summary>
    /// Handles the grading feature lines 2D operations.
    /// </summary>
    public class GradingFeatureLines2DWork : GradingFeatureLinesWorkBase, IGradingFeatureLines2DWorkContract
    {
        // Service dependencies
        private readonly ValidationService _validationService;
        /// <summary>
        /// Used only at export time, to wire lot-line events and update the block-lot object
        /// dictionary just before it is written to JSON.
        /// </summary>
        private readonly EventSetupService _eventSetupService;
        /// <summary>
        /// Shared by both paths: the preview calls its wrap-only method, and the full run calls its
        /// full initialization with attributes.
        /// </summary>
        private readonly BlockLotElementsInitializationService _initializationService;
        /// <summary>
        /// Shows graph snapshots for approval at several stages; it is consulted only when
        /// GraphApprovalGate.IsEnabled is true (see ApproveGraphOrCancel).
        /// </summary>
        private readonly GraphApprovalGate _graphApprovalGate = new();

        // Lot-line segments fully enclosed by another edge, set aside while the graph is built and
        // restored before highlighting.
        private readonly List<GeometryWrapperBase> _fullyEnclosedOverlapEdges = new();

        // ── Constructor ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Initializes a new instance of the GradingFeatureLines2DWork class.
        /// </summary>
        /// <param name="document">The AutoCAD document.</param>
        /// <param name="settings">The grading settings.</param>
        public GradingFeatureLines2DWork(Document document, List<SettingModel> settings)
            : base(document, settings)
        {
            // One progress-reporting instance is shared by all three services, so their progress
            // goes through the same reporter.
            var progressReporting = new ProgressReportingService();
            // Built from the same document and handed only to the event-setup service, which uses
            // it for its JSON work.
            var jsonService = new JsonOperationsService(document);
            
            _validationService = new ValidationService(progressReporting);
            _eventSetupService = new EventSetupService(progressReporting, jsonService);
            _initializationService = new BlockLotElementsInitializationService(document.Editor, document, progressReporting);
            
            // A null settings list is logged as a count of 0 rather than failing construction.
            _logger.LogOperation("GradingFeatureLines2DWork.Constructor", "Initializing GradingFeatureLines2DWork with service delegation",
                new Dictionary<string, object> 
                { 
                    ["DocumentName"] = document.Name, 
                    ["SettingsCount"] = settings?.Count ?? 0,
                    ["Refactored"] = true 
                });
        }

        // ── Interface Implementation ────────────────────────────────────────────────

        /// <summary>
        /// Wrap the currently selected layers' geometry into the simplified wrapped
        /// form and stream it to the wizard (via the JS page preview bridge). Used by
        /// the wizard purely for geometry display — wraps through WrapSelectedGeometryEdges
        /// (no ComputeNodeAdjacency, no cross-layer intersection splits) and pushes the
        /// simplified wrapped shape straight to the page.
        /// </summary>
        public void WrapSelectedGeometryForPreview(
            Action<string, string>? onEntityWrapped = null,
            bool forceRewrap = false,
            string wizardMode = null)
        {
            // The whole preview runs inside a read-only drawing-mutation scope, which is disposed
            // when the core method returns or throws.
            using (DrawingMutationScope.EnterReadOnly())
            {
                WrapSelectedGeometryForPreviewCore(onEntityWrapped, forceRewrap, wizardMode);
            }
        }

        /// <summary>
        /// Flow: normalize the mode and filter the selection, compute a cache signature, and on a
        /// cache hit re-push the stored payload. On a miss it wraps the edges, simplifies them
        /// inside a transaction, builds the payload, caches it and pushes it. Each failure path,
        /// whether empty geometry, a failed build or an exception, ends in NotifyFailed.
        /// </summary>
        private void WrapSelectedGeometryForPreviewCore(
            Action<string, string>? onEntityWrapped,
            bool forceRewrap,
            string wizardMode)
        {
            // Exceptions are logged and turned into a failure notification for the wizard. Unlike
            // the full run, nothing is rethrown here.
            try
            {
                // The project name is pushed to file operations before anything else, because
                // ProjectName feeds both the cache signature and the payload.
                this.SetProjectNameInFileOperations();

                // The normalized mode is used for filtering, for the signature and for logging, so
                // cache entries are keyed by the normalized form.
                wizardMode = WizardPreviewScope.Normalize(wizardMode);
                // A null layer selection is treated as an empty dictionary rather than an error.
                var selection = WizardPreviewScope.FilterSelection(
                    _selectedLayers ?? new Dictionary<string, List<LayerModel>>(),
                    wizardMode);
                // Each layer list is reduced to the Value of its models, so only those values, the
                // project name and the mode decide whether two selections share a cache entry.
                var signatureInput = selection.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.Select(m => m.Value).ToList());

                // The document name partitions the cache and selects the revision tracker; it is
                // null when there is no document.
                var document = _document?.Name;
                var signature = WrapPreviewCache.ComputeSignature(signatureInput, ProjectName, wizardMode);
                // The epoch and the revision counter are read before wrapping. A cache hit needs
                // both to match the stored entry, so any drawing edit that advances the counter
                // forces a rewrap.
                var curveRevisionEpoch = DrawingRevisionTracker.CurrentEpoch(document);
                var curveRevisionCounter = DrawingRevisionTracker.CurrentRevision(document);

                // forceRewrap skips the lookup entirely. On a hit, the document, signature, epoch
                // and counter all match, and the stored token is re-sent under its original stream
                // id without touching the drawing.
                if (!forceRewrap && WrapPreviewCache.TryGet(document, signature, curveRevisionEpoch, curveRevisionCounter, out var cachedToken, out var cachedStreamId))
                {
                    this._logger.LogOperation("WrapSelectedGeometryForPreview.CacheHit", "Selection and drawing unchanged since last wrap — re-streaming cached payload",
                        new Dictionary<string, object>
                        {
                            ["PayloadChars"] = cachedToken?.Length ?? 0,
                            ["RevisionCounter"] = curveRevisionCounter
                        });

                    WrapSelectedGeometryInjector.Push(cachedToken!, cachedStreamId!);
                    return;
                }

                // RevisionEpochTracked is false when the tracker returned a null or empty epoch.
                this._logger.LogOperation("WrapSelectedGeometryForPreview.CacheMiss", "Wrapping from the drawing",
                    new Dictionary<string, object>
                    {
                        ["Forced"] = forceRewrap,
                        ["RevisionEpochTracked"] = !string.IsNullOrEmpty(curveRevisionEpoch),
                        ["RevisionCounter"] = curveRevisionCounter
                    });

                this._logger.LogOperation("WrapSelectedGeometryForPreview.Selection", "Wrapping selected geometry for layer preview",
                    new Dictionary<string, object>
                    {
                        ["SelectedLayers"] = signatureInput.ToDictionary(kvp => kvp.Key, kvp => string.Join(", ", kvp.Value)),
                        ["ProjectName"] = this.ProjectName ?? string.Empty,
                        ["WizardMode"] = wizardMode
                    });

                // Attributes is replaced with a fresh empty list. The same list object is passed
                // into the wrap call, so the preview does not carry attributes over from an
                // earlier full run.
                this.Attributes = new List<SimplifiedEdgeAttributes>();

                // Only the filtered selection is wrapped. The onEntityWrapped callback is
                // forwarded so the caller can observe each entity as it is wrapped.
                var wrappedBlockLotCollector = _initializationService.WrapSelectedGeometryEdges(
                    selection,
                    this.Attributes,
                    _resetMetadata,
                    _siteManager,
                    onEntityWrapped: onEntityWrapped);
                // A null collector means nothing was gathered. The wizard gets a failure signal,
                // and nothing is cached, so the next call wraps again.
                if (wrappedBlockLotCollector == null)
                {
                    this._logger.LogOperation("WrapSelectedGeometryForPreview.Empty", "No geometry collected for the current selection");
                    WrapSelectedGeometryInjector.NotifyFailed();
                    return;
                }

                Dictionary<string, List<SimplifiedEdgeWrapperBase>> processedLayers;
                Dictionary<string, List<SimplifiedEdgeWrapperBase>> nonLotLines;
                // ConvertEdges runs inside a transaction that is completed after it. It splits the
                // result into processed lot layers and non-lot lines, which are the two inputs the
                // payload builder needs.
                using (var transaction = TransactionContext.StartTransaction(this._document, "WrapSelectedGeometryForPreviewCore"))
                {
                    SimplifyJsonProcessor.ConvertEdges(wrappedBlockLotCollector, out processedLayers, out nonLotLines);
                    transaction.Complete();
                }

                this._logger.LogOperation("WrapSelectedGeometryForPreview.Wrapped", "Wrapped geometry ready to stream",
                    new Dictionary<string, object>
                    {
                        ["LayerCounts"] = (processedLayers ?? new Dictionary<string, List<SimplifiedEdgeWrapperBase>>())
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.Count ?? 0)
                    });

                // When TryBuild fails, the else branch notifies failure and the cache is left
                // without an entry for this signature.
                if (WrapSelectedGeometryPayload.TryBuild(processedLayers, nonLotLines, this.ProjectName, 314572800L, out var payloadJson, out _))
                {
                    // Every fresh wrap gets a new stream id ("N" format: 32 hex digits, no
                    // hyphens); only a cache hit reuses an old one.
                    var streamId = Guid.NewGuid().ToString("N");
                    // The epoch and revision are read again here rather than reusing the values
                    // read before wrapping. If the revision moved during the wrap, the entry is
                    // keyed to the later value. For example, counter 7 before and 8 after means
                    // the entry is stored with 8.
                    WrapPreviewCache.Store(
                        document,
                        signature,
                        payloadJson,
                        streamId,
                        DrawingRevisionTracker.CurrentEpoch(document),
                        DrawingRevisionTracker.CurrentRevision(document));

                    // Push returns false when no wizard WebView can be resolved; the payload stays
                    // cached either way, so a later call can hit the cache.
                    var pushed = WrapSelectedGeometryInjector.Push(payloadJson, streamId);
                    this._logger.LogOperation("WrapSelectedGeometryForPreview.Pushed",
                        pushed ? "Streamed wrapped payload to wizard WebView" : "Could not resolve wizard WebView to push to",
                        new Dictionary<string, object> { ["PayloadChars"] = payloadJson?.Length ?? 0, ["Pushed"] = pushed });
                }
                else
                {
                    WrapSelectedGeometryInjector.NotifyFailed();
                }
            }
            catch (System.Exception ex)
            {
                // The error is logged and the wizard is told the preview failed; the caller sees a
                // normal return.
                this._logger.LogError("WrapSelectedGeometryForPreview", "Failed to wrap selected geometry for preview", ex);
                WrapSelectedGeometryInjector.NotifyFailed();
            }
        }

        /// <summary>
        /// Runs the core grading feature lines operations for the 2D elements(Lot Lines, Right Of Ways).
        /// </summary>
        public override void RunGradingFeatureLinesOperations()
        {
            // The cancellation token is reset first, so a cancellation left over from an earlier
            // run does not stop this one at the first check.
            ProgressCancellationHelper.ResetToken();
            // The preview cache for this document is dropped, so a preview requested after this
            // run wraps afresh instead of re-streaming a payload built before it.
            WrapPreviewCache.Invalidate(_document?.Name);

            // The telemetry scope is disposed when the method exits; Complete, Cancel or Fail
            // record the outcome on the way out. The context factory is passed as a delegate.
            using var workflowTelemetry = new PluginWorkflowTelemetryScope("run_2d", _document?.Name, () => PluginTelemetryContextFactory.Create(_document));
            // The fully-enclosed endpoint capture is reset, so captures made by
            // QuarantineFullyEnclosedOverlapEdges in an earlier run do not carry into this one.
            Utils.FeatureLine.FullyEnclosedEndpointIndex.ResetCaptured();
            _logger.LogOperation("RunGradingFeatureLinesOperations.Start", "Starting grading feature lines operations",
                new Dictionary<string, object> 
                { 
                    ["DocumentName"] = _document.Name, 
                    ["SettingsCount"] = _settings?.Count ?? 0,
                });

            try
            {
                _logger.LogOperation("ReadFromJson", "Reading previous results from JSON file");
                // Previous results seed Attributes, so attribute values from the last export are
                // available to the initialization below.
                var previousResults = _fileOperations.ReadFromJson();

                _logger.LogOperation("ExtractPreviousAttributes", "Extracting attributes from previous data");
                this.Attributes = ExtractPreviousAttributes(previousResults);

                // First cancellation point: after the setup reads and before any drawing work.
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    workflowTelemetry.Cancel("run_2d", "2D workflow cancelled during setup.");
                    return;
                }

                this.SetProjectNameInFileOperations();

                // The initializer returns a four-part tuple; only the element set and the object
                // dictionary are used here.
                var (blockLotElements, blockLotObjectsDict, _, _) = _initializationService.InitializeBlockLotElementsWithAttributes(
                    _selectedLayers,
                    this.Attributes,
                    _resetMetadata,
                    _siteManager,
                    _layerTableModel);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // The dictionary field is assigned before the null check, so after a failed
                // initialization it holds whatever the initializer returned.
                this._blockLotObjectsDict = blockLotObjectsDict;

                // If either part is null, the run stops with a failed-initialization telemetry
                // record, and no processing or report happens.
                if (blockLotElements == null || blockLotObjectsDict == null)
                {
                    _logger.LogOperation("RunGradingFeatureLinesOperations.InitializationFailed", "Block lot elements initialization failed");
                    workflowTelemetry.Fail("initialization_failed", "2D block lot element initialization failed.", "run_2d");
                    return;
                }

                // CanExecute is set to true only when a site is selected; otherwise it keeps the
                // value the initializer gave it.
                var selectedSite = _siteManager.SelectedSite;
                SiteModel selectedSiteModel = null;
                if (selectedSite != null)
                {
                    selectedSiteModel = new SiteModel
                    {
                        Name = selectedSite.Name,
                        ObjectId = selectedSite.ObjectId
                    };
                    blockLotElements.CanExecute = true;
                }

                // Surface handles are taken from the previous JSON only when none are selected
                // now, so a current selection always wins.
                if (this.SelectedSurfaceHandleIds == null || !this.SelectedSurfaceHandleIds.Any())
                {
                    var readResult = this._fileOperations.ReadFromJson();
                    if (readResult?.Metadata != null && readResult.Metadata.ContainsKey("SelectedSurfaceHandleIds"))
                    {
                        try
                        {
                            // The metadata value is read as a JSON array of strings; a null value
                            // falls back to "[]", which restores nothing.
                            var preservedHandles = JsonConvert.DeserializeObject<List<string>>(readResult.Metadata["SelectedSurfaceHandleIds"]?.ToString() ?? "[]");
                            if (preservedHandles != null && preservedHandles.Any())
                            {
                                this.SelectedSurfaceHandleIds = preservedHandles;
                                this._logger.LogOperation("RestoreSurfaceHandles", $"Restored {this.SelectedSurfaceHandleIds.Count} surface handle(s) from previous JSON.");
                                this.SetSelectedSurfaceInfoInFileOperations();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A malformed metadata value is logged with its raw content and the
                            // run continues without surface handles.
                            this._logger.LogError("RestoreSurfaceHandles.Error", "Failed to restore surface handle IDs from previous JSON.", ex,
                                new Dictionary<string, object> { ["MetadataValue"] = readResult.Metadata["SelectedSurfaceHandleIds"] });
                        }
                    }
                }

                // Surface info is pushed to file operations whenever handles exist, whether they
                // were selected directly or restored above.
                if (this.SelectedSurfaceHandleIds != null && this.SelectedSurfaceHandleIds.Any())
                {
                    this.SetSelectedSurfaceInfoInFileOperations();
                }

                _logger.LogOperation("RunGradingFeatureLinesOperations.ProcessElements", "Processing block lot elements");
                // The test-run replay context is tagged "2d_checks" before processing starts.
                this.SetTestRunReplayContextInFileOperations("2d_checks");
                // No geometry processor is passed; ProcessBlockLotElements only logs whether one
                // was given.
                ProcessBlockLotElements(ref blockLotElements, null, selectedSiteModel);
                this._blockLotElementsProcessed = blockLotElements;
                _logger.LogOperation("RunGradingFeatureLinesOperations.Complete", "Completed grading feature lines processing successfully",
                    new Dictionary<string, object> { ["ProcessedElementsValid"] = _blockLotElementsProcessed != null });

                // A cancellation during processing skips the report injection and the completion
                // message.
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    workflowTelemetry.Cancel("run_2d", "2D workflow cancelled during processing.");
                    return;
                }

                // If the report cannot be injected, the wizard gets an error-status progress
                // message at 100 percent, telemetry records the failure and the method returns.
                if (!Wizard2DReportInjector.InjectReport(
                        this._blockLotObjectsDict,
                        this.ProjectName,
                        this._labelManager))
                {
                    WebSocketServerManager.Server?.SendProgress(WebSocketTask.Linework2DCompleted.Name, 100, new()
                    {
                        ["status"] = "error",
                        ["message"] = "The 2D review report could not be prepared. Please retry."
                    });
                    workflowTelemetry.Fail("review_report_injection_failed", "2D review report injection failed.", "run_2d");
                    return;
                }
                // Success is reported at 100 percent with status "Done" and the concrete type
                // name.
                WebSocketServerManager.Server?.SendProgress(WebSocketTask.Linework2DCompleted.Name, 100, new()
                {
                    ["status"] = "Done",
                    ["youAreIn"] = this.GetType().Name,
                    ["refactored"] = true
                });
                // The UI is given a chance to process the completion message before telemetry is
                // marked complete.
                ProgressUiHelper.YieldToUi();
                workflowTelemetry.Complete();
            }
            catch (System.Exception ex)
            {
                // Telemetry records the exception, it is logged with document context, and then it
                // is rethrown so the caller still sees it.
                workflowTelemetry.Fail(ex, "run_2d");
                _logger.LogError("RunGradingFeatureLinesOperations.Error", "Failed to run grading feature lines operations", ex,
                    new Dictionary<string, object> 
                    { 
                        ["DocumentName"] = _document.Name, 
                        ["SettingsCount"] = _settings?.Count ?? 0,
                    });
                throw;
            }
        }

        /// <summary>
        /// Removes fully-enclosed lot-line segments from the lot-line list until the graph has been
        /// built, stashing them for restoration.
        /// </summary>
        private void QuarantineFullyEnclosedOverlapEdges(ref BlockLotElements? blockLotElements)
        {
            // LotLines is a Nullable of a value type, and Item1 is its geometry list.
            var lotLines = blockLotElements?.LotLines?.Item1;
            // A missing or empty lot-line list leaves the stash unchanged.
            if (lotLines == null || lotLines.Count == 0)
            {
                return;
            }

            var retained = new List<GeometryWrapperBase>(lotLines.Count);
            var quarantined = new List<GeometryWrapperBase>();

            // Only EdgeWrapperBase items flagged FullyEnclosed are moved out. Other geometry kinds
            // stay in the list in their original order.
            foreach (var geometry in lotLines)
            {
                if (geometry is EdgeWrapperBase edge && edge.FullyEnclosed)
                {
                    quarantined.Add(geometry);
                }
                else
                {
                    retained.Add(geometry);
                }
            }

            // With nothing to quarantine, the lot-line list is not rebuilt and no endpoint index
            // is captured.
            if (quarantined.Count == 0)
            {
                return;
            }

            // The stash grows across calls and is emptied only by
            // RestoreFullyEnclosedOverlapEdges. ApproveGraphOrCancel reads it meanwhile, so the
            // stashed edges still show up in highlights.
            _fullyEnclosedOverlapEdges.AddRange(quarantined);

            // Capture the duplicate overlaps the index will lose before they are removed.
            var index = Utils.FeatureLine.FullyEnclosedEndpointIndex.Capture(quarantined);

            // Because LotLines is a nullable value type, .Value yields a copy. SetGeometry changes
            // that copy, and the result must be assigned back, or the lot-line list would stay
            // unchanged.
            var elements = blockLotElements.LotLines!.Value;
            elements.SetGeometry(retained);
            blockLotElements.LotLines = elements;

            _logger.LogOperation("QuarantineFullyEnclosedOverlapEdges", "Removed fully-enclosed duplicates from the lot-line list until report build", new Dictionary<string, object>
            {
                ["QuarantinedCount"] = quarantined.Count,
                ["RemainingCount"] = retained.Count,
                ["QuarantinedHandles"] = string.Join(",", quarantined.OfType<EdgeWrapperBase>().Select(e => e.HandleId)),
                ["DuplicateEndpointsIndexed"] = index.Count
            });
        }

        /// <summary>
        /// Puts fully-enclosed duplicate edges back into the lot-line list once the graph has been
        /// built.
        /// </summary>
        private void RestoreFullyEnclosedOverlapEdges(ref BlockLotElements? blockLotElements)
        {
            // An empty stash means nothing was quarantined, and the lot-line list is left
            // untouched.
            if (_fullyEnclosedOverlapEdges.Count == 0)
            {
                return;
            }

            // Without a lot-line list the method returns early and the stash is not cleared.
            var lotLines = blockLotElements?.LotLines?.Item1;
            if (lotLines == null)
            {
                return;
            }

            var restored = 0;
            foreach (var geometry in _fullyEnclosedOverlapEdges)
            {
                // Null entries are skipped, and Contains keeps an edge that is already present
                // from being added a second time. Restored edges are appended after the existing
                // ones.
                if (geometry == null || lotLines.Contains(geometry))
                {
                    continue;
                }

                lotLines.Add(geometry);
                restored++;
            }

            // The list is changed in place, but it is still passed through SetGeometry and
            // assigned back on the value-type copy, as in the quarantine step.
            var elements = blockLotElements!.LotLines!.Value;
            elements.SetGeometry(lotLines);
            blockLotElements.LotLines = elements;

            _logger.LogOperation("RestoreFullyEnclosedOverlapEdges", "Re-attached fully-enclosed duplicates so their overlap issue reaches the report", new Dictionary<string, object>
            {
                ["RestoredCount"] = restored,
                ["TotalCount"] = lotLines.Count
            });

            // The stash is cleared only after a restore, so the same edges are not restored twice
            // and are not highlighted at later approval stages.
            _fullyEnclosedOverlapEdges.Clear();
        }

        /// <summary>
        /// Returns false for a null graph or when the user cancels, and every caller then ends
        /// processing. Returns true at once when the approval gate is disabled, which skips
        /// building the snapshot. previousSteps are the stage names passed on to the snapshot.
        /// </summary>
        private bool ApproveGraphOrCancel(GraphWrapper graph, ref BlockLotElements? blockLotElements, string stage, params string[] previousSteps)
        {
            if (graph == null)
            {
                return false;
            }

            if (!GraphApprovalGate.IsEnabled)
            {
                return true;
            }

            // When lot lines exist, the snapshot service builds the data; otherwise the graph
            // converts itself.
            var graphData = blockLotElements?.LotLines.HasValue == true
                ? GraphVisualizationSnapshotService.BuildSnapshot(
                    graph,
                    stage,
                    "2D",
                    previousSteps)
                : graph.ToVisualizationData(stage, "2D", previousSteps);
            if (blockLotElements?.LotLines.HasValue == true)
            {
                // Node-hang data comes from the current lot-line list, so stashed fully-enclosed
                // edges are not part of it.
                GraphVisualizationSnapshotService.EnrichWithValidatedNodeHangs(graphData, blockLotElements.LotLines.Value.Item1);
            }

            // Candidates are the stashed edges plus lot-line edges that have at least one
            // overlapping segment. The stashed ones must be added explicitly because they are not
            // in the lot-line list while quarantined.
            var overlapCandidates = new List<EdgeWrapperBase>();
            overlapCandidates.AddRange(_fullyEnclosedOverlapEdges.OfType<EdgeWrapperBase>());

            var lotLineEdges = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>();
            if (lotLineEdges != null)
            {
                overlapCandidates.AddRange(lotLineEdges.Where(e => e?.OverlappingSegments != null && e.OverlappingSegments.Count > 0));
            }

            if (overlapCandidates.Count > 0)
            {
                GraphWrapperVisualizationExtensions.CollectOverlapHighlightsFromEdges(overlapCandidates, graphData);
            }

            // Edges from context layers are added so the approver sees them next to the graph.
            GraphVisualizationSnapshotService.AppendContextLayerEdges(graphData, blockLotElements);

            // A cancelled approval cancels the whole run through the shared token and handles the
            // cancellation before returning false.
            if (_graphApprovalGate.RequestApproval(graphData) == GraphApprovalResult.Cancelled)
            {
                ProgressCancellationHelper.Cancel();
                ProgressCancellationHelper.HandleCancellation(_document);
                _logger.LogOperation("ProcessBlockLotElements.GraphApprovalCancelled", "User cancelled graph approval at stage: " + stage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Processes block lot elements (lot lines and right of ways) to calculate grading attributes.
        /// This method has been refactored to delegate to the standalone Check Nodes command for better separation of concerns.
        /// </summary>
        /// <param name="blockLotElements">Block lot elements to process.</param>
        /// <param name="geometryObjectsProcessor">Geometry processor for additional operations.</param>
        /// <param name="selectedSiteModel">Selected site model for context.</param>
        /// <remarks> Updates the passed BlockLotElements with:
        /// - EdgeWrapper attributes (MinCode, MaxCode, GradingGroupId, etc.)
        /// - NodeWrapper attributes (MinCode, MaxCode, GradingGroupId, etc.)
        /// - FeatureLine for geometry (or null for closed shapes)
        /// - EntityId for existing feature lines
        /// - ElevationDictionary for osculation points</remarks>
        public override void ProcessBlockLotElements(ref BlockLotElements? blockLotElements, GeometryObjectsProcessor? geometryObjectsProcessor, SiteModel selectedSiteModel)
        {
            // A ref parameter cannot be captured by a lambda, so this local carries the element
            // set into each ProfileOperation delegate and back out.
            BlockLotElements localBlockLotElements;
            
            _logger.LogOperation("ProcessBlockLotElements.Start", "Starting block lot elements processing with delegation to standalone commands",
                new Dictionary<string, object>
                {
                    ["BlockLotElementsValid"] = blockLotElements != null,
                    ["GeometryProcessorValid"] = geometryObjectsProcessor != null,
                    ["SiteModelValid"] = selectedSiteModel != null,
                    ["SiteModelName"] = selectedSiteModel?.Name,
                    ["Refactored"] = true
                });

            // The profiler is disposed on exit; its CSV report is saved in the finally block on
            // every exit, including early returns.
            using var profiler = new WorkflowProfiler("GradingFeatureLines2D", ProcessType.LineWork2D);
            try
            {
                ProgressMethodAsync(WebSocketTask.Linework2DStarted.Name, 0);
                profiler.TakeMemorySnapshot("BeforeProcessing");

                // Clearing existing labels.
                _logger.LogOperation("ProcessBlockLotElements.ClearLabels", "Clearing existing labels");
                // Labels left from earlier runs are cleared before any highlighting.
                _labelManager.ClearLabels();

                DocumentManager.WriteDebugMessage("\nPreparing to process block lot elements for preparation check...\n");

                using (profiler.StartOperation("TrimLotLinesOffLimitOfGrade"))
                {
                    // Lot lines are trimmed at the limit of grade before the first adjacency, so
                    // the graph is built from the trimmed geometry.
                    TrimLotLinesOffLimitOfGrade(ref blockLotElements);
                }

                // Step 1: Initial node adjacency computation before splits.
                GraphWrapper nodeAdjacencyResult;
                using (profiler.StartOperation("ComputeNodeAdjacency"))
                {
                    _logger.LogOperation("ProcessBlockLotElements.ComputeNodeAdjacency", "Computing node adjacency for initialization");
                    // A null graph ends processing silently. The same pattern repeats at each
                    // adjacency step below.
                    nodeAdjacencyResult = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                    LogNullCheck(blockLotElements);
                    if (nodeAdjacencyResult == null) return;
                    // The stage label and the list of earlier steps are what the approver sees for
                    // this snapshot.
                    if (!ApproveGraphOrCancel(nodeAdjacencyResult, ref blockLotElements, "Initial adjacency",
                        "Read JSON",
                        "Extract attributes",
                        "Initialize block-lot elements",
                        "Clear labels"))
                    {
                        return;
                    }
                }

                profiler.RecordCount("NodeAdjacency", blockLotElements?.LotLines?.Item1?.Count ?? 0);
                ProgressMethodAsync("Node Adjacency Computation", 10);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 2: Process splits at crossing objects
                using (profiler.StartOperation("ProcessSplits"))
                {
                    // Splits reuse the Check Nodes command with every mode flag false; only
                    // cross-layer splitting is enabled.
                    _logger.LogOperation("ProcessBlockLotElements.ProcessSplits", "Starting split operations at crossing objects");
                    DocumentManager.WriteDebugMessage("\nProcessing edge splits at crossing objects...\n");
                    
                    // Delegate to the Check Nodes command; cross-layer splits are allowed here.
                    CheckNodesGradingCommand.ProcessSplits(ref blockLotElements, isRunCheckNodes: false, isPrepareLayers: false, isRun3DCheck: false, allowCrossLayerSplit: true);
                }

                // Progress: 40% - Edge splitting complete
                ProgressMethodAsync("Edge Splitting Completed", 40);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 3: highlight collinear overlaps that survived split/delete.
                if (blockLotElements?.LotLines != null)
                {
                    // HighlightErrors works on a copy of the lot-line value, which is written back
                    // afterwards. Flags are not displayed in this pass.
                    using (profiler.StartOperation("HighlightOverlapsPostSplit"))
                    {
                        var elements = blockLotElements.LotLines.Value;
                        _validationService.HighlightErrors(
                            ref elements,
                            ProcessType.Overlaps,
                            displayFlags: false,
                            _errorHandler);
                        blockLotElements.LotLines = elements;
                    }

                    // Labels are cleared again before the cross-layer overlap pass.
                    _labelManager.ClearLabels();
                    ProgressMethodAsync("Highlighting Overlaps", 42);
                    HighlightCrossLayerLotLineOverlaps(ref blockLotElements, displayFlags: false);
                    // Quarantine runs after both overlap passes and before the adjacency is
                    // recomputed. From here until restoration, the graph and the feature-line work
                    // run without the fully-enclosed edges.
                    QuarantineFullyEnclosedOverlapEdges(ref blockLotElements);
                }

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 4: Recompute initial node adjacency after splits.
                using (profiler.StartOperation("RecomputeNodeAdjacencyAfterSplits"))
                {
                    // The recomputed graph reflects the split edges and excludes the quarantined
                    // ones.
                    var recomputedNodeAdjacencyResult = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                    LogNullCheck(blockLotElements);
                    if (recomputedNodeAdjacencyResult == null) return;
                    if (!ApproveGraphOrCancel(recomputedNodeAdjacencyResult, ref blockLotElements, "After splits",
                        "Initial adjacency",
                        "Split edges at crossings",
                        "Highlight overlaps"))
                    {
                        return;
                    }
                }

                // Progress: 45% - Final node adjacency computation complete
                ProgressMethodAsync("Graph Wrapper Completed", 45);
                
                // Step 5: ProcessFeatureLines
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }
                
                // Holds the final adjacency graph for the extra approval after error highlighting;
                // it stays null if that step is not reached.
                GraphWrapper midProcessingGraph = null;

                localBlockLotElements = blockLotElements;
                profiler.ProfileOperation("ProcessFeatureLines", () =>
                {
                    _logger.LogOperation("ProcessBlockLotElements.ProcessFeatureLines", "Processing feature lines");
                    DocumentManager.WriteDebugMessage("\nStarted Processing FeatureLines\n");
                    // The site is looked up by name; with no selected site model, GetSite receives
                    // null.
                    var site = _siteManager.GetSite(selectedSiteModel?.Name);
                    var featureLinesHandler = new FeatureLinesHandler(localBlockLotElements, site, _siteManager);
                    // Each Handle call is paired with ExecuteAction: existing feature lines are
                    // gathered first, then new ones are created, and the handler's element set
                    // becomes the result.
                    featureLinesHandler.Handle(FeatureLineProcessType.GetAllFeatureLines);
                    featureLinesHandler.ExecuteAction();
                    
                    featureLinesHandler.Handle(FeatureLineProcessType.CreateFeatureLine);
                    featureLinesHandler.ExecuteAction();
                    localBlockLotElements = featureLinesHandler.BlockLotElements;
                });
                blockLotElements = localBlockLotElements;
                profiler.RecordCount("FeatureLines", blockLotElements?.LotLines?.Item1?.Count ?? 0);

                LogNullCheck(blockLotElements);

                // Progress: 55% - Feature lines processed.
                ProgressMethodAsync("ProcessFeatureLines", 55);

                // Step 5: Extend naked nodes toward their neighbours.
                using (profiler.StartOperation("ExtendNakedNodes"))
                {
                    // Naked nodes are extended after feature lines exist and before PI points are
                    // added.
                    CheckExtensionsElevationsGradingCommand.ExtendNakedNodesHelper(ref blockLotElements);
                }
                if (blockLotElements?.LotLines?.Item1 != null)
                {
                    // Overlap flags on nodes are cleared after the extension, and cleared again
                    // after the final adjacency.
                    Utils.CurveUtils.OverlapDetector.ClearOverlapFlagsOnNodes(blockLotElements.LotLines.Value.Item1.OfType<EdgeWrapperBase>().ToList());
                }
                ProgressMethodAsync("Extending Naked Nodes", 60);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 5.5: Add PI points
                localBlockLotElements = blockLotElements;
                profiler.ProfileOperation("AddPiPoints", () =>
                {
                    _logger.LogOperation("ProcessBlockLotElements.AddPiPoints", "Adding PI points");
                    var site = _siteManager.GetSite(selectedSiteModel?.Name);
                    // PI points are added by a separate handler instance with the same site, and
                    // its element set replaces the current one.
                    var piHandler = new FeatureLinesHandler(localBlockLotElements, site, _siteManager);
                    piHandler.Handle(FeatureLineProcessType.AddPiPoints);
                    piHandler.ExecuteAction();
                    localBlockLotElements = piHandler.BlockLotElements;
                });
                blockLotElements = localBlockLotElements;

                LogNullCheck(blockLotElements);
                
                ProgressMethodAsync("Adding PI Points", 70);

                // Step 7: Recompute node adjacency after final geometry work.
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }
                
                using (profiler.StartOperation("FinalNodeAdjacency"))
                {
                    // This graph is the last adjacency computed and is reused at the approval
                    // after error highlighting.
                    var nodeAdjacencyResultFinal = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                    midProcessingGraph = nodeAdjacencyResultFinal;
                    if (nodeAdjacencyResultFinal == null)
                    {
                        _logger.LogOperation("ProcessBlockLotElements.CancellationDetected", "Final node adjacency computation was cancelled. Exiting process.");
                        return;
                    }

                    if (!ApproveGraphOrCancel(nodeAdjacencyResultFinal, ref blockLotElements, "Final adjacency",
                        "After splits",
                        "Highlight overlaps",
                        "Process feature lines",
                        "Extend naked nodes",
                        "Add PI points"))
                    {
                        return;
                    }
                }

                if (blockLotElements?.LotLines?.Item1 != null)
                {
                    Utils.CurveUtils.OverlapDetector.ClearOverlapFlagsOnNodes(blockLotElements.LotLines.Value.Item1.OfType<EdgeWrapperBase>().ToList());
                }


                // Stashed edges are put back only after the final adjacency and before error
                // highlighting, so their overlap issues reach the final pass and the exported
                // data.
                RestoreFullyEnclosedOverlapEdges(ref blockLotElements);

                // Progress: 2D Final Error Checking
                ProgressMethodAsync("Checking 2D Errors", 70);

                using (profiler.StartOperation("HighlightErrors"))
                {
                    // Labels are cleared so only flags from this final pass are shown.
                    _labelManager.ClearLabels();
                    if (blockLotElements.LotLines != null)
                    {
                        var elements = blockLotElements.LotLines.Value;
                        // Attributes without a flag id are removed both before and after
                        // highlighting, so neither stale entries nor ones added without a flag id
                        // survive the pass.
                        RemoveProcessAttributesWithoutFlagId(ref elements);
                        // Reset overlap attributes and operations before the final pass.
                        ResetOverlapAttributesAndOperations(elements.Item1);
                        // This is the only lot-line pass that displays flags.
                        _errorHandler.Highlight2DErrors(ref elements, displayFlags: true);
                        RemoveProcessAttributesWithoutFlagId(ref elements);
                        blockLotElements.LotLines = elements;
                    }
                    if (blockLotElements.RightOfWays != null)
                    {
                        var elements = blockLotElements.RightOfWays.Value;
                        RemoveProcessAttributesWithoutFlagId(ref elements);
                        // Right-of-ways get their own overlap check with flags displayed, again on
                        // a copy that is written back.
                        _validationService.HighlightErrors(
                            ref elements,
                            ProcessType.RightOfWaysOverlaps,
                            displayFlags: true,
                            _errorHandler);
                        RemoveProcessAttributesWithoutFlagId(ref elements);
                        blockLotElements.RightOfWays = elements;
                    }
                }

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                ProgressMethodAsync("2D Errors Checked", 75);

                LogNullCheck(blockLotElements);

                // A second approval reuses the final adjacency graph, and now includes the
                // restored fully-enclosed edges in its overlap candidates.
                if (midProcessingGraph != null && !ApproveGraphOrCancel(midProcessingGraph, ref blockLotElements, "After error highlighting", 
                    "After splits", 
                    "Highlight overlaps", 
                    "Process feature lines", 
                    "Extend naked nodes", 
                    "Add PI points", 
                    "Final adjacency"))
                {
                    return;
                }

                // Step 9: Clear elevations from non-naked lot-line nodes and feature-line vertices
                // before JSON export.
                using (profiler.StartOperation("ClearNonNakedLotLineElevations"))
                {
                    // Failure of the elevation clearing is logged and the run continues. The when
                    // clause lets out-of-memory, stack overflow, access violation and thread abort
                    // exceptions propagate.
                    try
                    {
                        // Returns the count of cleared nodes and reports the count of cleared
                        // feature-line vertices through the out parameter; both are logged.
                        var clearedNodes = Utils.FeatureLine.PiPointsPopulator.ClearNonNakedLotLineElevations(blockLotElements, out var clearedVertices);
                        _logger.LogOperation("Step9.9.ClearNonNakedLotLineElevations", "Enforced the lot-line naked/boundary elevation rule before export",
                            new Dictionary<string, object>
                            {
                                ["NodesCleared"] = clearedNodes,
                                ["FeatureLineVerticesCleared"] = clearedVertices
                            });
                    }
                    catch (System.Exception rex) when (rex is not System.OutOfMemoryException and not System.StackOverflowException and not System.AccessViolationException and not System.Threading.ThreadAbortException)
                    {
                        _logger.LogError("Step9.9.ClearNonNakedLotLineElevations.Error", "Failed to enforce the non-naked lot-line elevation rule", rex);
                    }

                    LogNullCheck(blockLotElements);
                }

                // Step 10: Setup events and export JSON file.
                using (profiler.StartOperation("SetupEventsAndExport"))
                {
                    _logger.LogOperation("ProcessBlockLotElements.SetupEventsAndExport", "Setting up lot lines events and exporting JSON");
                    
                    // Remove ProcessAttributes from any nodes that don't have FlagId
                    if (blockLotElements.LotLines != null)
                    {
                        // Attributes without a flag id are removed once more before the event
                        // setup reads the elements.
                        var elements = blockLotElements.LotLines.Value;
                        RemoveProcessAttributesWithoutFlagId(ref elements);
                        blockLotElements.LotLines = elements;
                    }
                    if (blockLotElements.RightOfWays != null)
                    {
                        var elements = blockLotElements.RightOfWays.Value;
                        RemoveProcessAttributesWithoutFlagId(ref elements);
                        blockLotElements.RightOfWays = elements;
                    }
                    
                    // Event setup updates the shared object dictionary from the elements. The
                    // dictionary is then stripped the same way and exported, so the JSON reflects
                    // this final state.
                    _eventSetupService.SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, _blockLotObjectsDict);
                    RemoveProcessAttributesWithoutFlagIdFromDictionary(_blockLotObjectsDict);
                    _fileOperations.ExportToJson(_blockLotObjectsDict);
                }
                
                // Progress: JSON Export
                ProgressMethodAsync("Exporting JSON", 80);

                // Progress: FeatureLine Deletion
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }
                
                localBlockLotElements = blockLotElements;
                profiler.ProfileOperation("DeleteFeatureLines", () =>
                {
                    _logger.LogOperation("ProcessBlockLotElements.DeleteFeatureLines", "Deleting feature lines");
                    // Deletion uses a handler without a site; the export above has already run, so
                    // the JSON was written before the feature lines are removed.
                    var featureLinesHandler = new FeatureLinesHandler(localBlockLotElements);
                    featureLinesHandler.Handle(FeatureLineProcessType.DeleteFeatureLines);
                    featureLinesHandler.ExecuteAction();
                });
                blockLotElements = localBlockLotElements;

                // Progress: Complete
                ProgressMethodAsync("Deleting FeatureLines", 100);
                
                profiler.TakeMemorySnapshot("AfterProcessing");

                // Check for cancellation at the end
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                _logger.LogOperation("ProcessBlockLotElements.Complete", "Block lot elements processing completed with delegation", 
                    new Dictionary<string, object> 
                    { 
                        ["FinalElementsCount"] = blockLotElements?.LotLines?.Item1?.Count ?? 0,
                        ["Refactored"] = true
                    });
            }
            catch (Exception ex)
            {
                // On failure, a memory snapshot is taken and the error is logged with what was
                // passed in, then the exception is rethrown.
                profiler.TakeMemorySnapshot("Error");
                _logger.LogError("ProcessBlockLotElements.Error", "Failed to process block lot elements", ex,
                    new Dictionary<string, object>
                    {
                        ["BlockLotElementsValid"] = blockLotElements != null,
                        ["GeometryProcessorValid"] = geometryObjectsProcessor != null,
                        ["SiteModelValid"] = selectedSiteModel != null,
                        ["Refactored"] = true
                    });
                throw;
            }
            finally
            {
                try
                {
                    // Temporary parcel segment curves are cleared on every exit, including
                    // cancellations and approval refusals. Cleanup errors are logged, except
                    // out-of-memory, stack overflow and thread abort, which are rethrown.
                    CurveProcessor.ClearTemporaryParcelSegmentCurves();
                }
                catch (Exception cleanupEx)
                {
                    if (cleanupEx is OutOfMemoryException or StackOverflowException or ThreadAbortException)
                    {
                        throw;
                    }
                    _logger.LogError("ProcessBlockLotElements.CleanupTemporaryCurves.Error", "Failed to cleanup temporary parcel segment curves", cleanupEx);
                }

                // The profiler report is saved even when processing failed or returned early.
                profiler.SaveReportCsv();
            }
        }

        private Dictionary<string, object> BuildContextForLogging()
        {
            // Returns the same telemetry context that the workflow scope builds for this document.
            return PluginTelemetryContextFactory.Create(_document);
        }

        /// <summary>
        /// Sends progress when a WebSocket server exists and always yields to the UI afterwards; it
        /// runs synchronously, and a missing server only skips the send.
        /// </summary>
        internal static void ProgressMethodAsync(string taskName, double percentage, Dictionary<string, object>? extraData = null)
        {
            WebSocketServerManager.Server?.SendProgress(taskName, percentage, extraData);
            ProgressUiHelper.YieldToUi();
        }
    }
}
