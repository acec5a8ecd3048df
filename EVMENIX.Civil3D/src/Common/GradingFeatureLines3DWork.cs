/*
 * Runs the 3D grading pass over the lot lines. It restores tolerances and surface settings from
 * the previously exported JSON, builds the block-lot elements and road surfaces, and then takes
 * the lot lines through a fixed sequence: splitting, adjacency graphs, feature lines, extensions
 * and elevations, PI points, remediation, boundary sync, error highlighting, corridors and export.
 * RunGradingFeatureLinesOperations does the setup and hands off to ProcessBlockLotElements. The
 * two methods share instance fields such as _projectionElements, _blockLotObjectsDict,
 * _geometryProcessor and _tempSurfaceCleanupAction. Fully-enclosed duplicate lot lines wait in a
 * field between quarantine and restore, so they skip graph building but still reach the error
 * report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Commands.Standalone;
using EVMENIX.Civil3D.Common.Telemetry;
using EVMENIX.Civil3D.Contracts;
using Core;
using Newtonsoft.Json.Linq;
using Utils;
using Utils.FeatureLine;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// 3D variant of the grading workflow. Members such as _document, _logger, _fileOperations,
    /// _siteManager, _labelManager and _errorHandler are used here without being declared in this
    /// class, so they come through GradingFeatureLinesWorkBase.
    /// </summary>
    internal class GradingFeatureLines3DWork : GradingFeatureLinesWorkBase, IGradingFeatureLines3DWorkContract
    {
        /// <summary>
        /// These three services are created once per workflow instance in the constructor. All
        /// three share the single ProgressReportingService built there.
        /// </summary>
        private readonly ValidationService _validationService;
        private readonly EventSetupService _eventSetupService;
        private readonly BlockLotElementsInitializationService _initializationService;

        // Approval gate shared by all graph approval stages of this workflow.
        private readonly GraphApprovalGate _graphApprovalGate = new GraphApprovalGate();

        /// <summary>
        /// Temporary combined surface cleanup action.
        /// Cleanup is deferred until after export at the end of ProcessBlockLotElements
        /// so all consumers can access the combined surface.
        /// </summary>
        private Action _tempSurfaceCleanupAction;

        /// <summary>
        /// Fully-enclosed duplicates held back from the lot-line list until the error
        /// report is built, then returned to the list.
        /// </summary>
        private readonly List<GeometryWrapperBase> _fullyEnclosedOverlapEdges = new List<GeometryWrapperBase>();

        /// <summary>
        /// Gets geometry processor with corridor lists for deferred processing
        /// </summary>
        private GeometryObjectsProcessor _geometryProcessor;

        /// <summary>Create the workflow with the progress reporting, validation, and initialization helpers it needs.</summary>
        public GradingFeatureLines3DWork(ApplicationServices.Document document, List<SettingModel> settings) : base(document, settings)
        {
            // One reporter instance is passed to all three services, so their progress goes
            // through the same object.
            var progressReporter = new ProgressReportingService();
            _validationService = new ValidationService(progressReporter);
            // The JSON operations service is bound to the same document as the workflow, so event
            // setup reads and writes that document's data.
            _eventSetupService = new EventSetupService(progressReporter, new JsonOperationsService(document));
            _initializationService = new BlockLotElementsInitializationService(
                document.Editor, document, progressReporter);
        }

        /// <summary>Read the previous 2D results, initialize block-lot elements and surfaces, then process them into 3D feature lines.</summary>
        public override void RunGradingFeatureLinesOperations()
        {
            // The shared cancellation state is reset at the very start, before any of the
            // IsCancellationRequested checks in this method or in ProcessBlockLotElements read it.
            ProgressCancellationHelper.ResetToken();
            // The preview cache is keyed by document name. _document?.Name passes null when no
            // document is attached.
            WrapPreviewCache.Invalidate(_document?.Name);
            // The telemetry scope wraps the whole try/catch. Exactly one of Complete, Cancel or
            // Fail marks the outcome on each path that reaches them, and the scope is disposed
            // after the catch rethrows.
            using (var workflow = new PluginWorkflowTelemetryScope("run_3d", _document?.Name, this.GetTelemetryContext))
            try
            {
                // The endpoint index is static state that QuarantineFullyEnclosedOverlapEdges
                // fills through Capture. Resetting it here keeps endpoints captured in an earlier
                // run out of this one.
                FullyEnclosedEndpointIndex.ResetCaptured();
                // Reports 0% under the 3D start task. Later steps raise the percentage through
                // UpdateProgress and UpdateCombineProgress.
                WebSocketServerManager.Server?.SendProgress(WebSocketTask.Linework3DStarted.Name, 0);
                ProgressUiHelper.YieldToUi();

                _logger.LogOperation("ReadFromJson", "Reading previous results from JSON file");
                // previousEntity can be null when no earlier results exist. The null-conditional
                // check below then skips the whole metadata restore.
                var previousEntity = _fileOperations.ReadFromJson();

                if (previousEntity?.Metadata != null)
                {
                    // The tolerances are written to static DocumentManager properties, so every
                    // later validation step in this process reads the restored values.
                    if (previousEntity.Metadata.TryGetValue("MaxIssueLengthToFlag", out var maxIssue))
                    {
                        var value = Convert.ToDouble(maxIssue);
                        DocumentManager.MaxIssueLengthToFlag = value;
                        _logger.LogOperation("RestoreToleranceValues", $"Restored MaxIssueLengthToFlag from metadata: {value}");
                    }
                    if (previousEntity.Metadata.TryGetValue("MinIssueLengthToFlag", out var minIssue))
                    {
                        var value = Convert.ToDouble(minIssue);
                        DocumentManager.MinIssueLengthToFlag = value;
                        _logger.LogOperation("RestoreToleranceValues", $"Restored MinIssueLengthToFlag from metadata: {value}");
                    }
                    if (previousEntity.Metadata.TryGetValue("MaxOverlapTolerance", out var maxOverlap))
                    {
                        var value = Convert.ToDouble(maxOverlap);
                        DocumentManager.MaxOverlapTolerance = value;
                        _logger.LogOperation("RestoreToleranceValues", $"Restored MaxOverlapTolerance from metadata: {value}");
                    }

                    // Precedence is wizard config first, then an already populated map, then
                    // metadata. The parsed map replaces the field only when the wizard supplied
                    // nothing, the field is null or empty, and the parse found at least one layer.
                    var surfaceHandleIdByLayer = ParsePropertyLineSurfaceHandleIdFromMetadata(previousEntity.Metadata);
                    // For example, if the wizard flag is false, the field holds 0 entries and
                    // metadata yields 2 layers, the 2-layer map is adopted. If the field already
                    // has 1 entry, metadata is ignored.
                    if (!_wizardProvidedPropertyLineSurfaceConfig
                        && (_propertyLineSurfaceHandleIdByLayer == null || _propertyLineSurfaceHandleIdByLayer.Count == 0)
                        && surfaceHandleIdByLayer.Count > 0)
                    {
                        _propertyLineSurfaceHandleIdByLayer = surfaceHandleIdByLayer;
                    }
                }

                _logger.LogOperation("ExtractPreviousAttributes", "Extracting attributes from previous data");
                // Attributes from the previous run feed straight into the initialization call
                // below. ExtractPreviousAttributes receives previousEntity even when it is null.
                Attributes = ExtractPreviousAttributes(previousEntity);

                SetProjectNameInFileOperations();

                // The setup profiler is disposed in the finally block below rather than by a
                // using. This covers the early return on failed initialization as well.
                var setupProfiler = new WorkflowProfiler("GradingFeatureLines3D_Setup", ProcessType.LineWork3D);
                BlockLotElements blockLotElements = null;
                SiteModel selectedSiteModel = null;
                // Everything inside this try is setup only. Processing starts after the finally,
                // once the profiler has been disposed.
                try
                {
                setupProfiler.TakeMemorySnapshot("SetupStart");

                Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict;
                Dictionary<string, List<GeometryWrapperBase>> initializationSurfaces;
                GeometryObjectsProcessor geometryProcessor;
                // The initialization service returns a four-item tuple: the elements, the
                // layer-keyed object dictionary, the surfaces found and the geometry processor.
                // These are deconstructed straight into the locals.
                using (setupProfiler.StartOperation("Init.ProcessGeometry"))
                {
                    (blockLotElements, blockLotObjectsDict, initializationSurfaces, geometryProcessor) = _initializationService.InitializeBlockLotElementsWithAttributes(
                        _selectedLayers,
                        Attributes,
                        _resetMetadata,
                        _siteManager,
                        _layerTableModel);
                }

                // A null surface map is replaced with an empty one, so SurfaceElements and
                // property-line remediation never receive null.
                _initializationSurfaces = initializationSurfaces ?? new Dictionary<string, List<GeometryWrapperBase>>();
                SetPropertyLineSurfaceHandleIdInFileOperations();
                WebSocketServerManager.Server?.SendProgress("Initialize BlockLot Elements With Attributes", 10);
                ProgressUiHelper.YieldToUi();
                // Both results are stored in fields before the null check below.
                // ProcessBlockLotElements uses the _geometryProcessor field, not its
                // geometryProcessor parameter, and it reads and writes _blockLotObjectsDict
                // throughout.
                _geometryProcessor = geometryProcessor;
                _blockLotObjectsDict = blockLotObjectsDict;

                // The early return inside the try still runs the setup profiler's finally. The
                // telemetry scope records a failure, but no exception is thrown to the caller.
                if (blockLotElements == null || blockLotObjectsDict == null)
                {
                    _logger.LogOperation("RunGradingFeatureLinesOperations.InitializationFailed", "Block lot elements initialization failed");
                    workflow.Fail("initialization_failed", "3D block lot element initialization failed.", "run_3d");
                    return;
                }

                // Road pavement for projections (same pipeline as Check Extensions & Elevations).
                var projectionLayersToProcess = _layerTableModel.TryGetLayerPatternsByElementType(
                    _selectedLayers, LayerManager.ROAD_COMBO_JSON_NAME);
                // The projection elements combine the initialization surfaces with the road layer
                // patterns found for the selected layers. Step 5, Step 6 and PI points read
                // _projectionElements later.
                _projectionElements = new SurfaceElements(
                    _initializationSurfaces ?? new Dictionary<string, List<GeometryWrapperBase>>(),
                    new List<Dictionary<string, List<string>>> { projectionLayersToProcess });

                // Adapts the combine step's progress into UpdateCombineProgress, which both logs
                // and sends each update.
                Action<string, int, string> updateProgressCallback =
                    (task, percentage, subtask) => UpdateCombineProgress(task, percentage, subtask);

                using (setupProfiler.StartOperation("CombineRoadSurfaces"))
                {
                    // The combine call may return a cleanup action for the temporary combined
                    // surface. That action is kept in a field so it survives until after export,
                    // or until the finally block in ProcessBlockLotElements.
                    var combine = CheckExtensionsElevationsGradingCommand.CombineRoadSurfacesInProjectionElements(
                        _projectionElements,
                        updateProgressCallback,
                        initializationSurfaces);
                    // A null result leaves any earlier action in the field untouched.
                    if (combine != null)
                        _tempSurfaceCleanupAction = combine;
                }

                // Road surfaces named by previously stored handles are added to the projection
                // roads before the handle list is rebuilt below.
                RoadSurfaceProjectionHelper.PopulateRoadsFromSelectedSurfaceHandles(
                    _projectionElements,
                    SelectedSurfaceHandleIds);

                if (_projectionElements?.Roads.Item1 != null && _projectionElements.Roads.Item1.Count > 0)
                {
                    // Keeps one wrapper per surface handle, skipping null wrappers and null object
                    // ids. For example, wrappers with handles 2A, 2A, 3F give two surfaces: the
                    // first 2A and 3F.
                    var inputSurfaces = _projectionElements.Roads.Item1
                        .OfType<SurfaceWrapper>()
                        .Where(s => s != null && !s.ObjectId.IsNull)
                        .GroupBy(s => s.ObjectId.Handle.ToString())
                        .Select(g => g.First())
                        .ToList();

                    if (inputSurfaces.Any())
                    {
                        // Each input surface is pinned before any downstream step can rebuild it.
                        foreach (var surface in inputSurfaces)
                            SurfaceUtils.TryPinSurfaceAgainstRebuild(surface.ObjectId);

                        var surfaceHandles = inputSurfaces
                            .Select(s => s.ObjectId.Handle.ToString())
                            .ToList();

                        // SequenceEqual is order-sensitive, so the same handles in a different
                        // order count as a change. The handles are then stored and written to file
                        // operations again; otherwise nothing is persisted.
                        if (SelectedSurfaceHandleIds == null
                            || !SelectedSurfaceHandleIds.SequenceEqual(surfaceHandles))
                        {
                            SelectedSurfaceHandleIds = surfaceHandles;
                            SetSelectedSurfaceInfoInFileOperations();
                            _logger.LogOperation(
                                "SelectedSurfaceHandlesUpdated",
                                $"Stored {surfaceHandles.Count} surface handle(s)");
                        }
                    }
                }

                // A site model is built only when a site is selected. Without one,
                // selectedSiteModel stays null, CanExecute is not set here, and later GetSite
                // calls receive a null name.
                var selectedSite = _siteManager.SelectedSite;
                if (selectedSite != null)
                {
                    selectedSiteModel = new SiteModel
                    {
                        Name = selectedSite.Name,
                        ObjectId = selectedSite.ObjectId
                    };

                    blockLotElements.CanExecute = true;
                }

                setupProfiler.TakeMemorySnapshot("SetupEnd");
                }
                finally
                {
                    setupProfiler.Dispose();
                }

                // Tags the file operations with the 3d_checks replay context. The same call is
                // repeated after remediation and before export, so later writes carry the same
                // tag.
                SetTestRunReplayContextInFileOperations("3d_checks");
                // Edge event handling is suspended for the whole of ProcessBlockLotElements.
                // Disposing the scope resumes it, whether that method returns early or throws.
                using (Handlers.EdgeEventMonitor.SuspendProcessing("GradingFeatureLines3DWork.ProcessBlockLotElements"))
                {
                    // Opens the boundary elevation audit for this run. The Checkpoint calls inside
                    // ProcessBlockLotElements add labelled entries to it.
                    BoundaryElevationAudit.BeginRun(blockLotElements, "AfterSelectionAndProcessing");
                    // Passed by ref because several steps inside replace the BlockLotElements
                    // instance. The caller's variable must see the final one.
                    ProcessBlockLotElements(ref blockLotElements, _geometryProcessor, selectedSiteModel);
                }

                // Stored even when ProcessBlockLotElements returned early on cancellation, so the
                // field always holds the last state reached.
                _blockLotElementsProcessed = blockLotElements;

                _logger.LogOperation("RunGradingFeatureLinesFilePreparationChecker",
                    "Completed grading feature lines processing successfully");

                // Early returns inside ProcessBlockLotElements do not throw. Only a pending
                // cancellation is told apart here and recorded as cancelled; any other completed
                // path reaches Complete.
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    workflow.Cancel("run_3d", "3D workflow cancelled during processing.");
                    return;
                }

                workflow.Complete();
            }
            catch (Exception ex)
            {
                // Records the failure on the telemetry scope and logs it, then rethrows the
                // original exception with its stack.
                workflow.Fail(ex, "run_3d");
                _logger.LogError("RunGradingFeatureLinesOperations.Error",
                    "Failed to run grading feature lines operations", ex);
                throw;
            }
        }

        /// <summary>
        /// Take the fully-enclosed duplicates out of the lot-line list before the connectivity
        /// graph runs, and index their endpoints.
        /// </summary>
        private void QuarantineFullyEnclosedOverlapEdges(ref BlockLotElements blockLotElements)
        {
            // LotLines is a nullable value type, so the null-conditional chain yields null both
            // when blockLotElements is null and when LotLines has no value.
            var lineStructure = blockLotElements?.LotLines;
            var lotLine = lineStructure?.Item1;
            if (lotLine == null || lotLine.Count == 0)
                return;

            // Partitions the lot lines in one pass and keeps their original order. Anything that
            // is not a fully-enclosed EdgeWrapperBase stays in the list.
            var kept = new List<GeometryWrapperBase>(lotLine.Count);
            var quarantined = new List<GeometryWrapperBase>();
            foreach (var geometry in lotLine)
            {
                // Only edges flagged FullyEnclosed are held back. The flag is read after both
                // overlap highlighting passes in ProcessBlockLotElements have run.
                if (geometry is EdgeWrapperBase edge && edge.FullyEnclosed)
                {
                    quarantined.Add(geometry);
                    continue;
                }

                kept.Add(geometry);
            }

            // With nothing to quarantine, the structure is left as it was and the field gets no
            // entries.
            if (quarantined.Count == 0)
                return;

            // Entries are appended, not replaced. The field is cleared only by
            // RestoreFullyEnclosedOverlapEdges.
            _fullyEnclosedOverlapEdges.AddRange(quarantined);
            // Indexes the endpoints of the held-back edges in the static index that was reset at
            // the start of the run. The returned count is logged below.
            var captured = FullyEnclosedEndpointIndex.Capture(quarantined);

            // Because LotLines is a value type, the geometry is set on a local copy that is then
            // assigned back. Changing the copy alone would not reach blockLotElements.
            var structure = lineStructure.Value;
            structure.SetGeometry(kept);
            blockLotElements.LotLines = structure;

            _logger.LogOperation("QuarantineFullyEnclosedOverlapEdges",
                "Removed fully-enclosed duplicates from the lot-line list until report build",
                new Dictionary<string, object>
                {
                    ["QuarantinedCount"] = quarantined.Count,
                    ["RemainingCount"] = kept.Count,
                    ["QuarantinedHandles"] = string.Join(
                        ",",
                        quarantined.OfType<EdgeWrapperBase>().Select(e => e.HandleId)),
                    ["DuplicateEndpointsIndexed"] = captured.Count
                });
        }

        /// <summary>Put the held-back duplicates back before the error report is built.</summary>
        private void RestoreFullyEnclosedOverlapEdges(ref BlockLotElements blockLotElements)
        {
            // Nothing was quarantined, so the lot-line structure is left untouched.
            if (_fullyEnclosedOverlapEdges.Count == 0)
                return;

            var lineStructure = blockLotElements?.LotLines;
            var lotLine = lineStructure?.Item1;
            // Without a lot-line list the method returns before the Clear below, so held-back
            // edges stay in the field.
            if (lotLine == null)
                return;

            int restored = 0;
            foreach (var edge in _fullyEnclosedOverlapEdges)
            {
                // Null entries are skipped. The Contains check stops an edge already back in the
                // list from being added twice, and restored counts only real additions.
                if (edge == null || lotLine.Contains(edge))
                    continue;

                lotLine.Add(edge);
                restored++;
            }

            var structure = lineStructure.Value;
            // The list was changed in place, but the structure is still a copy. SetGeometry and
            // the assignment below publish it back to blockLotElements.
            structure.SetGeometry(lotLine);
            blockLotElements.LotLines = structure;

            _logger.LogOperation("RestoreFullyEnclosedOverlapEdges",
                "Re-attached fully-enclosed duplicates so their overlap issue reaches the report",
                new Dictionary<string, object>
                {
                    ["RestoredCount"] = restored,
                    ["TotalCount"] = lotLine.Count
                });

            // Cleared so that later approval snapshots no longer add these edges as separate
            // overlap sources, since they are back in the lot-line list.
            _fullyEnclosedOverlapEdges.Clear();
        }

        /// <summary>
        /// Show the graph for approval at the given stage. Returns false when there is no graph or the user cancels.
        /// </summary>
        private bool ApproveGraphOrCancel(
            GraphWrapper graph,
            ref BlockLotElements blockLotElements,
            string stage,
            params string[] previousSteps)
        {
            // A null graph reads as stop. Every caller returns from ProcessBlockLotElements when
            // this method returns false.
            if (graph == null)
                return false;

            // When the gate is disabled, no snapshot is built and processing always continues.
            if (!GraphApprovalGate.IsEnabled)
                return true;

            // With lot lines present, the snapshot service builds the data so node hangs can be
            // added from the lot-line edges. Otherwise the graph converts itself. The stage and
            // previous steps label the view.
            var graphData = blockLotElements?.LotLines.HasValue == true
                ? GraphVisualizationSnapshotService.BuildSnapshot(graph, stage, "3D", previousSteps)
                : graph.ToVisualizationData(stage, "3D", previousSteps);
            if (blockLotElements?.LotLines.HasValue == true)
            {
                GraphVisualizationSnapshotService.EnrichWithValidatedNodeHangs(
                    graphData,
                    blockLotElements.LotLines.Value.Item1);
            }

            // Highlight the quarantined duplicates and overlapping lot lines in this approval.
            var overlapEdgeSources = new List<EdgeWrapperBase>();
            // Quarantined duplicates are highlighted even though they are not in the graph. While
            // they are held back, this field is the only place they exist.
            overlapEdgeSources.AddRange(_fullyEnclosedOverlapEdges.OfType<EdgeWrapperBase>());
            if (blockLotElements?.LotLines.HasValue == true
                && blockLotElements.LotLines.Value.Item1 != null)
            {
                // Adds lot-line edges that carry at least one overlapping segment. Edges with a
                // null or empty list are left out.
                overlapEdgeSources.AddRange(
                    blockLotElements.LotLines.Value.Item1.OfType<EdgeWrapperBase>()
                        .Where(e => e?.OverlappingSegments != null && e.OverlappingSegments.Count > 0));
            }
            if (overlapEdgeSources.Count > 0)
                GraphWrapperVisualizationExtensions.CollectOverlapHighlightsFromEdges(
                    overlapEdgeSources, graphData);

            GraphVisualizationSnapshotService.AppendContextLayerEdges(graphData, blockLotElements);

            // Any result other than Cancelled lets processing continue.
            var approval = _graphApprovalGate.RequestApproval(graphData);
            if (approval == GraphApprovalResult.Cancelled)
            {
                // Cancel sets the shared cancellation state. RunGradingFeatureLinesOperations
                // reads it after ProcessBlockLotElements returns and marks the workflow cancelled.
                ProgressCancellationHelper.Cancel();
                ProgressCancellationHelper.HandleCancellation(_document);
                _logger.LogOperation(
                    "ProcessBlockLotElements.GraphApprovalCancelled",
                    "User cancelled graph approval at stage: " + stage);
                return false;
            }

            return true;
        }

        /// <summary>Run the 3D lot-line processing with select graph approvals, correlating telemetry by document name.</summary>
        public override void ProcessBlockLotElements(
            ref BlockLotElements blockLotElements,
            GeometryObjectsProcessor geometryProcessor,
            SiteModel selectedSiteModel)
        {
            // A using declaration, so the profiler is disposed when the method exits, after the
            // finally block has saved the CSV report.
            using var profiler = new WorkflowProfiler("GradingFeatureLines3D", ProcessType.LineWork3D);
            // Becomes true only after the normal cleanup near export. The finally block uses it to
            // remove the temporary surface and curves on every earlier exit, whether by return or
            // by exception.
            bool temporaryObjectsCleared = false;

            try
            {
                profiler.TakeMemorySnapshot("BeforeProcessing");
                UpdateProgress(WebSocketTask.Linework3DStarted.Name, 5);

                // Checked before the argument validation below, so a pending cancellation returns
                // quietly even when blockLotElements is null.
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Thrown inside the try, so the catch logs it and takes a memory snapshot, and the
                // finally still cleans up.
                if (blockLotElements == null)
                    throw new ArgumentNullException(nameof(blockLotElements));

                // Resolved by name each time. A null selectedSiteModel passes a null name, and the
                // result is used by feature lines and remediation.
                var selectedSite = _siteManager.GetSite(selectedSiteModel?.Name);
                // Fingerprints of protected sources are taken before any step changes geometry.
                // The export step compares them with a second capture to list mutations.
                var protectedSourceFingerprints =
                    PropertyLineRemediationService.CaptureProtectedSourceFingerprints(blockLotElements);
                // Stays null on every early return. Only the export step fills it, and it is what
                // gets recorded and sent on completion.
                JObject integrityEvidence = null;

                // For a nullable value type, == null is the same as HasValue being false.
                if (blockLotElements.LotLines == null)
                    throw new InvalidOperationException("LotLines must be initialized before running the 3D grading workflow.");

                using (profiler.StartOperation("TrimLotLinesOffLimitOfGrade"))
                {
                    TrimLotLinesOffLimitOfGrade(ref blockLotElements);
                }

                using (profiler.StartOperation("HighlightOverlaps"))
                {
                    // Copy, highlight and write back. HighlightErrors takes the structure by ref,
                    // and the result must be assigned back to the property.
                    var lotLineStructure = blockLotElements.LotLines.Value;
                    _validationService.HighlightErrors(ref lotLineStructure, ProcessType.Overlaps, false, _errorHandler);
                    blockLotElements.LotLines = lotLineStructure;

                    // Cross-layer overlaps are marked without display flags. The quarantine that
                    // follows reads the FullyEnclosed flags left by these two overlap passes.
                    HighlightCrossLayerLotLineOverlaps(ref blockLotElements, displayFlags: false);

                    // Fully-enclosed duplicates are set aside until the error report is built.
                    QuarantineFullyEnclosedOverlapEdges(ref blockLotElements);
                }

                // Step 1: Process Splits - Split edges at node locations
                using (profiler.StartOperation("ProcessSplits"))
                {
                    // Splits edges with node computation, coincidence validation and edge
                    // expansion all on. This is the step the initial adjacency approval lists as
                    // splitting edges at crossings.
                    CheckNodesGradingCommand.ProcessSplits(ref blockLotElements, false, computeNodes: true, validateNodeCoincidence: true, expandEdges: true);
                }

                // Labels are cleared after splitting, so labels left from earlier steps do not
                // survive into adjacency.
                _labelManager.ClearLabels();
                UpdateProgress("Process Splits", 10);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 2: First node adjacency computation
                GraphWrapper graph;
                using (profiler.StartOperation("ComputeNodeAdjacency"))
                {
                    // A null graph means adjacency was not produced, and the method returns
                    // without a message. The null check comes after LogNullCheck so the element
                    // state is still logged.
                    graph = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                    LogNullCheck(blockLotElements);
                    if (graph == null)
                        return; // Exit if cancellation was detected

                    // Approval gate at the initial adjacency stage.
                    if (!ApproveGraphOrCancel(graph, ref blockLotElements, "Initial adjacency", "Highlight overlaps", "Split edges at crossings"))
                        return;
                }

                // Logs the lot-line count after adjacency, or 0 when there are no lot lines.
                profiler.RecordCount("NodeAdjacency", blockLotElements.LotLines?.Item1?.Count ?? 0);

                // Step 3: Process Feature Lines
                _labelManager.ClearErasedLabels();
                UpdateProgress("Process Feature Lines", 15);

                // The feature line style is created before any feature line is built in the step
                // below.
                FeatureLineUtils.CreateFeatureLineStyle();

                // Only counts are compared afterwards. For example, 120 edges before and 124 after
                // triggers a recompute; 120 and 120 skips it, even if edges were swapped.
                int initialEdgeCount = blockLotElements.LotLines?.Item1?.Count ?? 0;

                // Variables must be captured in local scope for lambda in ProfileOperation
                var localBlockLotElements = blockLotElements;
                // C# forbids using a ref parameter inside a lambda, so the elements pass through a
                // local and are copied back after the profiled operation.
                profiler.ProfileOperation("ProcessFeatureLines", () =>
                {
                    // Each Handle call sets the operation, and the following ExecuteAction runs
                    // it. All feature lines are gathered first, then creation runs.
                    var processor = new FeatureLinesHandler(localBlockLotElements, selectedSite, _siteManager);

                    // Get all feature lines
                    processor.Handle(FeatureLineProcessType.GetAllFeatureLines);
                    processor.ExecuteAction();

                    // Create feature lines - ALWAYS call to handle updates
                    processor.Handle(FeatureLineProcessType.CreateFeatureLine);
                    processor.ExecuteAction();

                    // The handler may hand back a different instance, so its BlockLotElements
                    // replaces the local.
                    localBlockLotElements = processor.BlockLotElements;
                });
                blockLotElements = localBlockLotElements;

                int finalEdgeCount = blockLotElements?.LotLines?.Item1?.Count ?? 0;
                profiler.RecordCount("FeatureLines", blockLotElements?.LotLines?.Item1?.Count ?? 0);
                LogNullCheck(blockLotElements);

                UpdateProgress("Process Feature Lines", 20);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 4: Recompute node adjacency ONLY if edges changed
                using (profiler.StartOperation("RecomputeNodeAdjacency"))
                {
                    // The adjacency rebuild and its approval gate run only when the edge count
                    // changed. Otherwise the graph from Step 2 stays current.
                    if (initialEdgeCount != finalEdgeCount)
                    {
                        _logger.LogOperation("RecomputeNodeAdjacency", $"Recomputing node adjacency - edge count changed from {initialEdgeCount} to {finalEdgeCount}");
                        graph = _validationService.ComputeNodeAdjacency(ref blockLotElements);

                        if (graph == null)
                        {
                            _logger.LogOperation("ProcessBlockLotElements.CancellationDetected",
                                "Final node adjacency computation was cancelled. Exiting process.");
                            return;
                        }

                        // Approval gate after node adjacency rebuild (3D-specific stage).
                        if (!ApproveGraphOrCancel(graph, ref blockLotElements, "After feature lines", "Initial adjacency", "Process feature lines"))
                            return;
                    }
                    else
                    {
                        _logger.LogOperation("RecomputeNodeAdjacency", "Skipping node adjacency recomputation - no edges added/removed by feature line processing");
                    }
                }

                // Step 5: FIRST - Collect extension data BEFORE highlighting errors
                using (profiler.StartOperation("CollectExtensionDataForNodes"))
                {
                    // The average limit is computed first because the collector below needs it
                    // before ExecuteAction.
                    var collectAverageHandlerForHighlighting = new ComputeExtensionAverageHandler(blockLotElements, _projectionElements);
                    collectAverageHandlerForHighlighting.ExecuteAction();
                    double extensionAverageLimitForHighlighting = collectAverageHandlerForHighlighting.ExtensionAverageLimit;

                    // The false argument matches the one passed again in Step 6. This first
                    // collection gives the node validation in Step 5c data to check.
                    var collectForHighlightingHandler = new CollectExtensionDataHandler(blockLotElements, _projectionElements, false);
                    collectForHighlightingHandler.ExtensionAverageLimit = extensionAverageLimitForHighlighting;
                    collectForHighlightingHandler.ExecuteAction();
                }

                UpdateProgress("Extension Data Collected", 22);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 5c: SECOND - Highlight errors AFTER collecting data (now has data to validate)
                if (blockLotElements != null && blockLotElements.LotLines.HasValue)
                {
                    using (profiler.StartOperation("HighlightNodeErrors"))
                    {
                        // One copy is carried through both the overlap pass and the node pass,
                        // then written back once. Node errors therefore see the overlap results.
                        var targetStructureOverlaps = blockLotElements.LotLines.Value;

                        // Run overlaps first.
                        UpdateProgress("Detecting Overlaps", 23, "Checking for overlapping edges...");
                        _validationService.HighlightErrors(ref targetStructureOverlaps, ProcessType.Overlaps, false, _errorHandler);

                        // Then run node errors
                        UpdateProgress("Detecting Node Errors", 24, "Checking node adjacency...");
                        _validationService.HighlightErrors(ref targetStructureOverlaps, ProcessType.Nodes, false, _errorHandler);

                        blockLotElements.LotLines = targetStructureOverlaps;
                    }
                }

                UpdateProgress("Highlight Errors", 25);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 6b: Collect elevations for curbs, RW, EOP, and CL layers BEFORE Step 6
                // Skip if corridors were processed (corridor feature lines already have elevations)
                using (profiler.StartOperation("CollectCurbRwEopElevations"))
                {
                    // When corridors were processed, the road elevations are expected from
                    // corridor feature lines, so the whole collection is skipped.
                    if (_geometryProcessor?.HasProcessedCorridors == true)
                    {
                        _logger.LogOperation("Step6b.CollectElevations.Skipped",
                            "Skipping elevation collection - corridors were processed, elevations should come from corridor feature lines");
                    }
                    else
                    {
                        // Failures here are logged and the workflow continues to Step 6. Only the
                        // runtime-critical exception types escape this catch.
                        try
                        {
                            UpdateProgress(
                                "Step 6b - Collecting Road Elevations",
                                26,
                                "Collecting elevations for curbs, right of ways, EOP, and road center line (CL)");

                            if (ProgressCancellationHelper.IsCancellationRequested())
                            {
                                ProgressCancellationHelper.HandleCancellation(_document);
                                // Returning inside this try still runs the outer finally, which
                                // removes temporary objects.
                                return;
                            }

                            _logger.LogOperation(
                                "Step6b.CollectElevations.Start",
                                "Starting elevation collection for curbs, RW, EOP, and CL (before naked-node extension)");
                            var collectSelectedSite = _siteManager.GetSite(selectedSiteModel?.Name);
                            var collectElevationsSuccess = CheckExtensionsElevationsGradingCommand.CollectCurbRwEopElevations(
                                ref blockLotElements,
                                _projectionElements,
                                collectSelectedSite,
                                _siteManager);
                            // A false result only changes the progress text and log entry. Both
                            // branches report 27% and the run goes on.
                            if (collectElevationsSuccess)
                            {
                                UpdateProgress(
                                    "Step 6b - Road Elevations Collected",
                                    27,
                                    "Elevations collected for curbs, right of ways, EOP, and road center line (CL)");
                                _logger.LogOperation("Step6b.CollectElevations.Success",
                                    "Completed elevation collection for curbs, RW, EOP, and CL");
                            }
                            else
                            {
                                UpdateProgress(
                                    "Step 6b - Road Elevations Collection Failed",
                                    27,
                                    "Elevation collection failed for curbs, right of ways, EOP, and road center line (CL)");
                                _logger.LogOperation("Step6b.CollectElevations.Failed",
                                    "Elevation collection failed for curbs, RW, EOP, and CL");
                            }

                            if (ProgressCancellationHelper.IsCancellationRequested())
                            {
                                ProgressCancellationHelper.HandleCancellation(_document);
                                return;
                            }

                            // Sync dict entries for collected road layers before the Step 6 extend.
                            CheckExtensionsElevationsGradingCommand.RefreshRoadLayerBlockLotObjectsDict(
                                blockLotElements,
                                _blockLotObjectsDict);

                            // Logged after the dictionary refresh, so the log shows the elements
                            // that Step 6 will extend.
                            LogNullCheck(blockLotElements);
                        }
                        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException and not ThreadAbortException)
                        {
                            // Catch non-fatal exceptions to prevent blocking the entire workflow
                            _logger.LogError("Step6b.CollectElevations.Error",
                                "Failed while collecting elevations for curbs, RW, EOP, and CL", ex);
                        }
                    }
                }

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 6: Extend and get elevation for naked nodes.
                using (profiler.StartOperation("ExtendNakedNodes"))
                {
                    // Clear pending road element splits for this run.
                    ExtendAndGetElevationHandler.ClearPendingRoadElementSplits();

                    // Collect average FIRST, then create and execute handler
                    var collectAverageHandler = new ComputeExtensionAverageHandler(blockLotElements, _projectionElements);
                    // The average and the extension data are collected again here because Step 6b
                    // may have given road layers new elevations since Step 5.
                    collectAverageHandler.ExecuteAction();
                    double extensionAverageLimit = collectAverageHandler.ExtensionAverageLimit;

                    // Re-run CollectExtensionDataHandler now that curbs/RW have elevation data from Step 6b
                    var collectHandler = new CollectExtensionDataHandler(blockLotElements, _projectionElements, false);
                    collectHandler.ExtensionAverageLimit = extensionAverageLimit;
                    collectHandler.ExecuteAction();

                    // The same average limit goes to the collector and the extender, so both judge
                    // extensions by one threshold.
                    var handler = new ExtendAndGetElevationHandler(blockLotElements, _projectionElements, false);
                    handler.ExtensionAverageLimit = extensionAverageLimit;
                    handler.ExecuteAction();
                    // The extender can replace the elements. The pending road splits it records
                    // are applied after corridor processing.
                    blockLotElements = handler.BlockLotElements;
                }
                LogNullCheck(blockLotElements);

                UpdateProgress("Extend Naked Nodes", 30);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Step 8: Add PI points - Points on feature lines (Keep after extension)
                localBlockLotElements = blockLotElements;
                // A return inside this lambda ends only the PI-point step. The method then carries
                // on and stops at a later cancellation check.
                profiler.ProfileOperation("AddPiPoints", () =>
                {
                    var selectedSite = _siteManager.GetSite(selectedSiteModel?.Name);
                    // The first road surface with a valid object id is used. With no such surface,
                    // the whole step is skipped and no progress is reported.
                    var primarySurfaceWrapper = _projectionElements?.Roads.Item1?
                        .OfType<SurfaceWrapper>()
                        .FirstOrDefault(s => s != null && !s.ObjectId.IsNull);

                    if (primarySurfaceWrapper != null)
                    {
                        // The layer name is preferred. A blank layer name falls back to the
                        // surface name, and then to "UnnamedSurface" when that is null.
                        var surfaceName = string.IsNullOrWhiteSpace(primarySurfaceWrapper.LayerName)
                            ? primarySurfaceWrapper.Surface.Name ?? "UnnamedSurface"
                            : primarySurfaceWrapper.LayerName;
                        UpdateProgress("Step 8 - Adding PI Points", 40, $"Using surface '{surfaceName}' for PI points");

                        // Checked after the 40% update but before the handler runs, so a
                        // cancellation here skips the PI points.
                        if (ProgressCancellationHelper.IsCancellationRequested())
                        {
                            ProgressCancellationHelper.HandleCancellation(_document);
                            return;
                        }

                        _logger.LogOperation("Step8.AddPiPoints.Start", $"Adding PI points using surface: {surfaceName}");
                        // The overload that takes a surface wrapper is used here, unlike Step 3,
                        // and the true flag is passed.
                        var handler = new FeatureLinesHandler(localBlockLotElements, primarySurfaceWrapper, selectedSite, true);
                        handler.Handle(FeatureLineProcessType.AddPiPoints);
                        handler.ExecuteAction();
                        localBlockLotElements = handler.BlockLotElements;

                        UpdateProgress("Step 8 - PI Points Added", 50, $"PI points added using surface: {surfaceName}");

                        if (ProgressCancellationHelper.IsCancellationRequested())
                        {
                            ProgressCancellationHelper.HandleCancellation(_document);
                            return;
                        }

                        _logger.LogOperation("Step8.AddPiPoints.Success", $"Added PI points using surface: {surfaceName}");
                        LogNullCheck(localBlockLotElements);
                    }
                });
                blockLotElements = localBlockLotElements;

                // Step 8.5: Property-line remediation.
                if (_propertyLineSurfaceHandleIdByLayer != null && _propertyLineSurfaceHandleIdByLayer.Count > 0)
                {
                    using (profiler.StartOperation("RemediatePropertyLines"))
                    {
                        // Returns the surface to use per layer after the edits. It is stored on
                        // the file operations right after.
                        var postEditSurfaceByLayer = PropertyLineRemediationService.Apply(
                            ref blockLotElements,
                            _propertyLineSurfaceHandleIdByLayer,
                            _initializationSurfaces,
                            selectedSite,
                            _siteManager,
                            (description, current, total) =>
                            {
                                // Maps remediation progress onto 50–77%. For example, current 3 of
                                // 9 gives 50 + (int)(27.0*3/9) = 59; 9 of 9 gives 77; total 0
                                // stays at 50; Min caps any overshoot at 77.
                                var p = total > 0 ? 50 + (int)(27.0 * current / total) : 50;
                                UpdateProgress(description, System.Math.Min(77, p));
                            });

                        // Stores the edited surface map for later writes. The replay context is
                        // set again so those writes keep the 3d_checks tag.
                        SetExistingElevationSurfaceByLayer(postEditSurfaceByLayer);
                        SetTestRunReplayContextInFileOperations("3d_checks");
                    }
                    UpdateProgress("Boundary elevation remediation complete", 78);

                    // Re-publish preview edge sets after remediation mutates graded output.
                    if (blockLotElements.PondTopOfBanks is { } ptbPairDict
                        && ptbPairDict.Item1 != null && ptbPairDict.Item1.Count > 0 && _blockLotObjectsDict != null)
                        _blockLotObjectsDict[LayerManager.POND_TOP_OF_BANK_JSON_NAME] = ptbPairDict.Item1;
                    // An is { } pattern tests that the nullable structure has a value and binds
                    // it. An empty list leaves the dictionary entry from before remediation in
                    // place.
                    if (blockLotElements.LimitOfGrades is { } logPairDict
                        && logPairDict.Item1 != null && logPairDict.Item1.Count > 0 && _blockLotObjectsDict != null)
                        _blockLotObjectsDict[LayerManager.LIMIT_OF_GRADE_JSON_NAME] = logPairDict.Item1;
                    if (blockLotElements.LimitOfExclusions is { } loePairDict
                        && loePairDict.Item1 != null && loePairDict.Item1.Count > 0 && _blockLotObjectsDict != null)
                        _blockLotObjectsDict[LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME] = loePairDict.Item1;
                }

                BoundaryElevationAudit.Checkpoint(blockLotElements, "BeforeBoundarySync");
                // Stamps the lot-line style first and then applies style priority, so the rank
                // logging afterwards sees both.
                FeatureLineUtils.StampLotLineFeatureLineStyle(blockLotElements);
                FeatureLineUtils.ApplyFeatureLineStylePriority();
                BoundaryElevationAudit.LogStyleRanks(blockLotElements);
                var boundaryElementsForSync = blockLotElements;
                // When no boundary profile has edges, both the sync and the dictionary re-publish
                // below are skipped.
                bool anyBoundaryCorridorEdges = BoundaryLayer3DProfiles.All.Any(profile =>
                    (profile.GetEdges(boundaryElementsForSync)?.Count ?? 0) > 0);
                if (anyBoundaryCorridorEdges)
                {
                    // Boundary sync failures are logged and the workflow continues.
                    try
                    {
                        using (profiler.StartOperation("SyncBoundaryConnectionElevations"))
                        {
                            // Only AutoCAD runtime, invalid-operation and argument exceptions are
                            // swallowed. Any other exception reaches the outer catch, which
                            // rethrows.
                            CheckExtensionsElevationsGradingCommand.SyncAllBoundaryConnectionElevations(
                                ref blockLotElements);
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception boundarySyncEx)
                    {
                        _logger.LogError("GradingFeatureLines3DWork.SyncBoundaryConnectionElevations",
                            "Boundary connection elevation sync failed; continuing 3D workflow", boundarySyncEx);
                    }
                    catch (InvalidOperationException boundarySyncEx)
                    {
                        _logger.LogError("GradingFeatureLines3DWork.SyncBoundaryConnectionElevations",
                            "Boundary connection elevation sync failed; continuing 3D workflow", boundarySyncEx);
                    }
                    catch (ArgumentException boundarySyncEx)
                    {
                        _logger.LogError("GradingFeatureLines3DWork.SyncBoundaryConnectionElevations",
                            "Boundary connection elevation sync failed; continuing 3D workflow", boundarySyncEx);
                    }

                    // Re-publish the boundary layer edge lists into the dict.
                    foreach (var profile in BoundaryLayer3DProfiles.All)
                    {
                        // Runs even after a caught sync failure. A profile with no edges keeps its
                        // existing dictionary entry.
                        var edges = profile.GetEdges(blockLotElements);
                        if (edges != null && edges.Count > 0 && _blockLotObjectsDict != null)
                            _blockLotObjectsDict[profile.JsonLayerName] = edges;
                    }
                }

                BoundaryElevationAudit.Checkpoint(blockLotElements, "AfterBoundarySync");

                // Step 9: Recompute node adjacency after step 6 and 8
                // Steps 6 and 8 can add/modify edges, so we need to recompute node adjacency
                // after all edge modifications are complete
                GraphWrapper lastNodeGraph = null;
                using (profiler.StartOperation("FinalNodeAdjacency"))
                {
                    _logger.LogOperation("Step9.RecomputeNodeAdjacency", "Recomputing node adjacency after extensions and PI points");
                    // Always recomputed here, unlike Step 4. Steps 6 and 8 can change edges
                    // without changing the edge count.
                    var finalGraph = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                    // Kept for the approval gate after error highlighting. It is non-null there
                    // because a null graph returns just below.
                    lastNodeGraph = finalGraph;
                    LogNullCheck(blockLotElements);

                    if (finalGraph == null)
                        return; // Exit if cancellation was detected

                    // Approval gate after final node adjacency (extensions + PI-point pass).
                    if (!ApproveGraphOrCancel(finalGraph, ref blockLotElements, "Final adjacency", "After feature lines", "Collect extension data", "Highlight node errors", "Process extensions", "Process elevations", "Add PI points"))
                        return;
                }

                UpdateProgress("Step 9 - Node Adjacency Recomputed", 80, "Node adjacency recomputed after extensions and PI points");

                // Final boundary elevation checkpoint.
                BoundaryElevationAudit.Checkpoint(blockLotElements, "AfterFinalAdjacency");

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Re-attach the quarantined duplicates before the error report is built.
                RestoreFullyEnclosedOverlapEdges(ref blockLotElements);

                // Step 9.5: Highlight intersection issues (runs AFTER all feature lines created)
                using (profiler.StartOperation("HighlightAllErrors"))
                {
                    _labelManager.ClearLabels();
                // Both the lot-line and right-of-way blocks sit inside the HighlightAllErrors
                // timing.
                if (blockLotElements.LotLines != null)
                {
                    // Old process attributes and overlap state are removed before the full
                    // highlight, so earlier overlap marks do not mix with this final pass. A last
                    // cleanup follows it.
                    var lotLineStructure = blockLotElements.LotLines.Value;

                    // Step 1: Remove all old overlap attributes and colors
                    RemoveProcessAttributesWithoutFlagId(ref lotLineStructure);
                    // Resets overlap data on the lot-line list itself. The restored duplicates are
                    // in that list by now, so they are reset and checked again too.
                    ResetOverlapAttributesAndOperations(lotLineStructure.Item1);

                    // Step 2: Recheck overlapping geometries for combined lines
                    _errorHandler.HighlightAllErrors(ref lotLineStructure, true);

                    // Last-pass cleanup.
                    RemoveProcessAttributesWithoutFlagId(ref lotLineStructure);

                    blockLotElements.LotLines = lotLineStructure; // Write back
                }

                // Highlight overlaps for road lines
                if (blockLotElements.RightOfWays != null)
                {
                    // Right-of-way overlaps get the same clean, highlight, clean order through the
                    // road-specific process type.
                    var rightOfWayStructure = blockLotElements.RightOfWays.Value;
                    RemoveProcessAttributesWithoutFlagId(ref rightOfWayStructure);

                    // Run overlap highlight for road lines
                    _validationService.HighlightErrors(ref rightOfWayStructure, ProcessType.RightOfWaysOverlaps, true, _errorHandler);

                    RemoveProcessAttributesWithoutFlagId(ref rightOfWayStructure);

                    blockLotElements.RightOfWays = rightOfWayStructure; // Write back
                }
                }

                LogNullCheck(blockLotElements);

                // Final verification pass approval gate.
                if (lastNodeGraph != null && !ApproveGraphOrCancel(lastNodeGraph, ref blockLotElements, "After error highlighting", "After feature lines", "Collect extension data", "Highlight node errors", "Process extensions", "Process elevations", "Add PI points", "Final adjacency"))
                    return;

                UpdateProgress("Step 10 - Highlight Errors", 90, "Highlighting all error types");
                BoundaryElevationAudit.Checkpoint(blockLotElements, "AfterHighlightErrors");

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Corridors run only when initialization produced a processor. Both cancellation
                // checks around it use the shared state.
                if (_geometryProcessor != null)
                {
                    // Step 10.5: Process deferred corridors BEFORE exporting
                    if (ProgressCancellationHelper.IsCancellationRequested())
                    {
                        ProgressCancellationHelper.HandleCancellation(_document);
                        return;
                    }

                    using (profiler.StartOperation("ProcessDeferredCorridors"))
                    {
                    // Process deferred corridors with progress reporting
                    _geometryProcessor.ProcessDeferredCorridors(
                        onProgress: (current, total) =>
                        {
                            // Progress is sent only at every 20th corridor and at the last. For
                            // example, with 45 corridors updates go out at 20, 40 and 45.
                            if (current % 20 != 0 && current != total) return; // throttle UI pings

                            // Maps corridor progress onto 94–100%. With 45 corridors: 20 → 94+2 =
                            // 96, 40 → 94+5 = 99, 45 → 100; a total of 0 gives 94.
                            var p = total > 0 ? 94 + (int)(6.0 * current / total) : 94;
                            UpdateProgress(
                                "Process Corridors",
                                p,
                                $"Corridor {current} of {total}");
                        },
                        checkCancel: () => ProgressCancellationHelper.IsCancellationRequested());
                    }

                    ProgressUiHelper.YieldToUi();

                    if (ProgressCancellationHelper.IsCancellationRequested())
                    {
                        ProgressCancellationHelper.HandleCancellation(_document);
                        return;
                    }
                }

                // The copy runs from the dictionary into the elements. It runs only when corridors
                // were processed, so corridor road geometry replaces the element lists.
                if (_geometryProcessor?.HasProcessedCorridors == true)
                    CheckExtensionsElevationsGradingCommand.SyncBlockLotElementsRoadLayersFromDict(
                        ref blockLotElements,
                        _blockLotObjectsDict);

                using (profiler.StartOperation("ApplyRoadElementSplits"))
                {
                    // Reads the splits recorded during Step 6, whose list was cleared at the start
                    // of that step. With none, the dictionary is not touched.
                    var pendingRoadSplits = ExtendAndGetElevationHandler.GetPendingRoadElementSplits();
                    if (pendingRoadSplits.Count > 0)
                    {
                        // Splits are applied to the elements and the dictionary together. The road
                        // layer entries are then rebuilt from the updated elements.
                        CheckExtensionsElevationsGradingCommand.ApplyPendingRoadElementSplits(
                            ref blockLotElements,
                            pendingRoadSplits,
                            _blockLotObjectsDict);
                        CheckExtensionsElevationsGradingCommand.RefreshRoadLayerBlockLotObjectsDict(
                            blockLotElements,
                            _blockLotObjectsDict);
                    }
                }

                UpdateProgress("Step 10.8 - Road Element Splits", 94);
                BoundaryElevationAudit.Checkpoint(blockLotElements, "AfterRoadElementSplits");

                LogNullCheck(blockLotElements);

                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                    return;
                }

                // Enforce the lot-line naked/boundary elevation rule before export.
                using (profiler.StartOperation("ClearNonNakedLotLineElevations"))
                {
                    try
                    {
                        // Non-naked lot-line elevations are cleared from nodes and feature line
                        // vertices, and both counts are logged. A failure is logged, and export
                        // still goes ahead.
                        var clearedNodes = PiPointsPopulator.ClearNonNakedLotLineElevations(
                            blockLotElements, out var clearedFeatureVertices);
                        _logger.LogOperation(
                            "Step10.9.ClearNonNakedLotLineElevations",
                            "Enforced the lot-line naked/boundary elevation rule before export",
                            new Dictionary<string, object>
                            {
                                ["NodesCleared"] = clearedNodes,
                                ["FeatureLineVerticesCleared"] = clearedFeatureVertices,
                            });
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException and not ThreadAbortException)
                    {
                        _logger.LogError("Step10.9.ClearNonNakedLotLineElevations.Error",
                            "Failed to enforce the non-naked lot-line elevation rule", ex);
                    }

                    LogNullCheck(blockLotElements);
                }

                BoundaryElevationAudit.Checkpoint(blockLotElements, "AfterClearNonNakedLotLineElevations");

                using (profiler.StartOperation("SetupEventsAndExport"))
                {
                    // Compares the fingerprints taken at the start with a fresh capture. Each
                    // mutation records its handle, its role and its differences joined with ", ",
                    // so differences A and B become "A, B".
                    var propertyLineMutations = AutomationIntegrityEvidence.Compare(
                        protectedSourceFingerprints,
                        PropertyLineRemediationService.CaptureProtectedSourceFingerprints(blockLotElements));
                    // Each tie summary keeps its role, its expected value and its completed value.
                    var lotLineTies = PropertyLineRemediationService.SummarizeLotLineTies(blockLotElements);
                    // executed and applicable are always true here. The object is later recorded
                    // in the end-to-end event sink and sent with the completion progress.
                    integrityEvidence = new JObject
                    {
                        ["executed"] = true,
                        ["applicable"] = true,
                        ["protectedSourceMutations"] = JArray.FromObject(propertyLineMutations.Select(mutation =>
                            new { mutation.HandleId, mutation.Role, Differences = string.Join(", ", mutation.Differences) })),
                        ["ties"] = JArray.FromObject(lotLineTies.Select(tie =>
                            new { tie.Role, tie.Expected, tie.Completed }))
                    };
                    // Handed to file operations before the replay context is set and the export
                    // below.
                    SetIntegrityEvidence(integrityEvidence);
                    SetTestRunReplayContextInFileOperations("3d_checks");

                    // Clean up processed data from lot lines before export
                    if (blockLotElements.LotLines != null)
                    {
                        var lotLineStructure = blockLotElements.LotLines.Value;
                        // Process attributes on lot lines and right-of-ways are removed before
                        // event setup. The same cleanup is then applied to every dictionary entry.
                        RemoveProcessAttributesWithoutFlagId(ref lotLineStructure);
                        blockLotElements.LotLines = lotLineStructure;
                    }

                    // Clean up processed data from road lines before export
                    if (blockLotElements.RightOfWays != null)
                    {
                        var rightOfWayStructure = blockLotElements.RightOfWays.Value;
                        RemoveProcessAttributesWithoutFlagId(ref rightOfWayStructure);
                        blockLotElements.RightOfWays = rightOfWayStructure;
                    }

                    // Setup events and update dictionary with final geometry
                    _eventSetupService.SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, _blockLotObjectsDict);

                    // Runs after event setup has written the final geometry into the dictionary,
                    // so the entries it updated are cleaned too.
                    RemoveProcessAttributesWithoutFlagIdFromDictionary(_blockLotObjectsDict);
                    BoundaryElevationAudit.Checkpoint(blockLotElements, "BeforeExport");
                    // Writes the final dictionary. The next run reads this file back through
                    // ReadFromJson.
                    _fileOperations.ExportToJson(_blockLotObjectsDict); // Export to json for restoration and act as a waypoint
                }

                // Cleanup temporary combined surface AFTER all consumers have run
                try
                {
                    // The cleanup action runs only after export. AutoCAD runtime exceptions are
                    // ignored, other SystemException types are logged, and anything else reaches
                    // the outer catch.
                    _tempSurfaceCleanupAction?.Invoke();
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Surface may already be deleted or undo operation failed - safe to ignore
                    // Plugin workflow must continue even if cleanup fails
                }
                catch (SystemException ex)
                {
                    _logger.LogError("CleanupTempSurface.Error", "Failed to cleanup temporary combined surface", ex);
                    // Don't throw - cleanup failure shouldn't stop the plugin workflow
                }

                // Clear the temporary parcel segment curves
                try
                {
                    // Temporary parcel segment curves are removed after export, and failures are
                    // logged without stopping the run.
                    CurveProcessor.ClearTemporaryParcelSegmentCurves();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not ThreadAbortException)
                {
                    _logger.LogError("CleanupTemporaryCurves.Error", "Failed to cleanup temporary parcel segment curves", ex);
                    // Don't throw - cleanup failure shouldn't stop the plugin workflow
                }

                // Set even when either cleanup above failed, so the finally block does not try the
                // same cleanup again.
                temporaryObjectsCleared = true;
                profiler.TakeMemorySnapshot("AfterProcessing");

                // Capturing locals before the closure so we can inspect the result after.
                var blockLotObjectsDict = _blockLotObjectsDict;
                // A null project name becomes an empty string for the report injector.
                var projectName = this.ProjectName ?? string.Empty;
                var labelManager = _labelManager;

                // Populate the 3D report synchronously on the UI dispatcher.
                bool reportInjected = false;
                // Dispatcher.Invoke returns only after the delegate has run, so reportInjected
                // holds the injector's result when it is read below.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    reportInjected = Wizard2DReportInjector.InjectReport(
                        blockLotObjectsDict,
                        projectName,
                        labelManager,
                        EVMENIX.Civil3D.Common.Types.ProcessType.LineWork3D);
                }, System.Windows.Threading.DispatcherPriority.Normal);

                // On failure, an error status is sent under the completion task and the method
                // returns. The completion event is not recorded, and integrity evidence is not
                // sent.
                if (!reportInjected)
                {
                    // Inject failed — report a terminal error.
                    WebSocketServerManager.Server?.SendProgress(
                        WebSocketTask.Linework3DCompleted.Name,
                        100,
                        new Dictionary<string, object>
                        {
                            { "status", "error" },
                            { "message", "The 3D review report could not be prepared. Please retry." }
                        });
                    return;
                }

                // Records the completion event with the integrity evidence only after the report
                // was injected.
                Civil3dE2EEventSink.Record(
                    "linework-3d-completed",
                    _document,
                    new Dictionary<string, object> { ["integrityEvidence"] = integrityEvidence });

                // The success payload carries the class name and the integrity evidence alongside
                // Done at 100%.
                WebSocketServerManager.Server?.SendProgress(
                    WebSocketTask.Linework3DCompleted.Name,
                    100,
                    new Dictionary<string, object>
                    {
                        { "status", "Done" },
                        { "youAreIn", this.GetType().Name },
                        { "integrityEvidence", integrityEvidence }
                    });
                ProgressUiHelper.YieldToUi();

                // Catches a cancellation that arrived while the report was being prepared. The
                // method ends either way.
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    ProgressCancellationHelper.HandleCancellation(_document);
                }
            }
            catch (Exception ex)
            {
                // Takes an error memory snapshot and logs, then rethrows. The finally still runs
                // cleanup and saves the timing report.
                profiler.TakeMemorySnapshot("Error");
                _logger.LogError("ProcessBlockLotElements.Error",
                    "Failed to process block lot elements", ex);
                throw;
            }
            finally
            {
                // Remove temporary drawing objects when the run ended before the normal cleanup.
                if (!temporaryObjectsCleared)
                {
                    // The action is copied and the field nulled before invoking, so it runs at
                    // most once even if later code reaches it. The timing CSV is saved whether or
                    // not cleanup ran.
                    try
                    {
                        var pendingSurfaceCleanup = _tempSurfaceCleanupAction;
                        _tempSurfaceCleanupAction = null;
                        pendingSurfaceCleanup?.Invoke();
                        CurveProcessor.ClearTemporaryParcelSegmentCurves();
                    }
                    catch (Exception cleanupEx) when (cleanupEx is not OutOfMemoryException and not StackOverflowException and not ThreadAbortException)
                    {
                        _logger.LogError("CleanupTemporaryObjects.Error", "Failed to cleanup temporary objects after an incomplete run", cleanupEx);
                    }
                }

                // Save timing report
                profiler.SaveReportCsv();
            }
        }

        /// <summary>
        /// Passed as a delegate to the telemetry scope in RunGradingFeatureLinesOperations, which
        /// builds the context from the current document.
        /// </summary>
        private Dictionary<string, object> GetTelemetryContext()
        {
            return PluginTelemetryContextFactory.Create(_document);
        }

        /// <summary>
        /// Used only as the combine-surfaces callback. Each update is logged with its percentage
        /// and then sent over the WebSocket server.
        /// </summary>
        private void UpdateCombineProgress(string taskName, int percentage, string subtask)
        {
            _logger.LogOperation("CombineSurfaces", $"{taskName}: {subtask}",
                new Dictionary<string, object> { { "Percentage", percentage } });

            // A null subtask sends no payload. Otherwise the text goes under the key "subtask".
            WebSocketServerManager.Server?.SendProgress(taskName, percentage, subtask == null ? null : new Dictionary<string, object> { { "subtask", subtask } });
            ProgressUiHelper.YieldToUi();
        }

        /// <summary>
        /// Static so that code outside this instance can report progress. Every call in this class
        /// uses the default, so each update also yields to the UI.
        /// </summary>
        internal static void UpdateProgress(string taskName, int percentage, string subtask = null, bool yieldToUi = true)
        {
            // The payload key here is the literal "SubTask: ", while UpdateCombineProgress uses
            // "subtask". A listener that shows subtasks has to read both keys.
            WebSocketServerManager.Server?.SendProgress(taskName, percentage, subtask == null ? null : new Dictionary<string, object> { { "SubTask: ", subtask } });
            if (yieldToUi) ProgressUiHelper.YieldToUi();
        }
    }
}
