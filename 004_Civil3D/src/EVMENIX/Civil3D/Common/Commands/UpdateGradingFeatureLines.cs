/*
 * Reconciles feature-line elevations in a Civil 3D grading site with lot-line geometry from a
 * lot-set payload, then hands the CAD export to the AutoCAD Idle event. Execute validates the
 * request and finds the site's feature lines. It groups lot lines by the feature line they
 * reference, and for each group inserts, re-elevates or deletes points inside a transaction.
 * Touched feature lines are collected in GradingStateManager, which the idle handler reads, adding
 * limit-of-grade lines before calling ExportManager.ExportToCAD. Each handled outcome ends in
 * CompleteExport, which reports timings and counters.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Contracts;
using Utils.CurveUtils;
using EVMENIX.Civil3D.Common.Handlers;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Core;
using Commands.Production;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// One instance carries one export from request to result. The counters below are summed over
    /// every feature line processed and are sent with each phase record.
    /// </summary>
    public class UpdateGradingFeatureLines : IExecuteCommand
    {
        /// <summary>
        /// These hold the request payload. The parameterless constructor leaves both null, so
        /// ValidateRequest rejects such an instance.
        /// </summary>
        private BlockLots _blockLots;
        private SiteModel _gradingSite;

        /// <summary>
        /// Measures the whole export, possibly started by the caller before deserialization. It is
        /// stopped in CompleteExport and read as the elapsed time of each phase.
        /// </summary>
        private readonly Stopwatch _exportStopwatch;
        /// <summary>
        /// Holds the last duration per phase name; recording the same name again overwrites the
        /// earlier value.
        /// </summary>
        private readonly Dictionary<string, long> _phaseTimings = new Dictionary<string, long>();
        private readonly DateTime _startedAtUtc;
        private readonly int _messageCharacters;
        private readonly long _deserializationMs;
        /// <summary>
        /// When set, Execute reports this failure at once, without validating or touching the
        /// drawing.
        /// </summary>
        private readonly ExportResult _initialFailure;
        /// <summary>
        /// Consulted by CompleteExport; when TryComplete returns false, the result is neither
        /// stored nor reported.
        /// </summary>
        private readonly ExportTerminalGuard _terminalGuard = new ExportTerminalGuard();

        /// <summary>
        /// Skipped points count nodes dropped for having no usable segment, no computed Z, no
        /// projection onto the curve, or no point found after an insert attempt.
        /// </summary>
        private int _sourceFeatureLineCount;
        private int _processedFeatureLineCount;
        private int _jsonNodeCount;
        private int _existingPointCount;
        private int _insertedPointCount;
        private int _deletedPointCount;
        private int _skippedPointCount;
        private int _exportFeatureLineCount;
        /// <summary>
        /// Handle and duration of the longest single feature-line reconciliation, updated in
        /// UpdateFeatureLine.
        /// </summary>
        private string _slowestFeatureLineHandle;
        private long _slowestFeatureLineMs;

        /// <summary>
        /// Static, so these outlive one instance. insertedPoints records, per feature line, the
        /// elevation points this class inserted. insertedPointsBlockLotId is the lot-set UUID that
        /// record belongs to, and UpdateFeatureLines clears the record when the UUID changes.
        /// </summary>
        private static string insertedPointsBlockLotId;
        private static Dictionary<ObjectId, HashSet<Point3dWrapper>> insertedPoints = new Dictionary<ObjectId, HashSet<Point3dWrapper>>();

        /// <summary>
        /// IsExportScheduled becomes true only after Execute attaches the CAD write to the Idle
        /// event. ImmediateResult holds the result CompleteExport accepted.
        /// </summary>
        public bool IsExportScheduled { get; private set; }
        public ExportResult ImmediateResult { get; private set; }

        /// <summary>
        /// Optional arguments let a caller pass timing started before deserialization and a failure
        /// found while parsing. A missing stopwatch or start time defaults to now.
        /// </summary>
        public UpdateGradingFeatureLines(
            BlockLots blockLots,
            SiteModel gradingSite,
            Stopwatch exportStopwatch = null,
            DateTime? startedAtUtc = null,
            int messageCharacters = 0,
            long deserializationMs = 0,
            ExportResult initialFailure = null
        )
        {
            _blockLots = blockLots;
            _gradingSite = gradingSite;
            _exportStopwatch = exportStopwatch ?? Stopwatch.StartNew();
            _startedAtUtc = startedAtUtc ?? DateTime.UtcNow;
            _messageCharacters = messageCharacters;
            _deserializationMs = deserializationMs;
            _initialFailure = initialFailure;
        }

        public UpdateGradingFeatureLines()
        {
            _exportStopwatch = Stopwatch.StartNew();
            _startedAtUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Runs on the calling thread up to reconciliation. A successful run returns with the
        /// result still pending, because CompleteExport is then called from OnIdleCreateSurface.
        /// Critical exceptions are not caught here and leave without a result.
        /// </summary>
        public void Execute()
        {
            SendStartedEvent();
            // request_received is recorded with zero duration and zero elapsed time;
            // payload_deserialized carries the parse time supplied by the caller.
            RecordPhase("request_received", 0, elapsedMs: 0);
            RecordPhase("payload_deserialized", _deserializationMs);
            if (_initialFailure != null)
            {
                CompleteExport(_initialFailure);
                return;
            }

            try
            {
                var validationResult = ValidateRequest();
                if (validationResult != null)
                {
                    CompleteExport(validationResult);
                    return;
                }

                // Label points are rebuilt on each run; ProcessFeatureLine adds one projected 2D
                // point per processed node.
                GradingStateManager.SurfaceElevationLabelPoints.Clear();
                using (var profiler = new WorkflowProfiler("CadExportPreparation", ProcessType.Grading))
                {
                    // Get feature lines from site
                    List<ObjectId> featureLineIds;
                    var discoveryTimer = Stopwatch.StartNew();
                    using (profiler.StartOperation("FeatureLineDiscovery"))
                    {
                        featureLineIds = GetFeatureLineIdsFromSite(_gradingSite.Name);
                    }
                    discoveryTimer.Stop();
                    // A null list means the site lookup failed. The count becomes 0 before the
                    // phase is recorded, and the check below turns it into a validation failure.
                    _sourceFeatureLineCount = featureLineIds?.Count ?? 0;
                    RecordPhase("feature_lines_discovered", discoveryTimer.ElapsedMilliseconds);

                    if (featureLineIds == null)
                    {
                        CompleteExport(ExportResult.ValidationFailed(
                            "grading_site_not_found",
                            $"Grading site '{_gradingSite.Name}' was not found."
                        ));
                        return;
                    }

                    using (profiler.StartOperation("FeatureLineStyleSetup"))
                    {
                        FeatureLineUtils.CreateFeatureLineStyle();
                    }

                    // Edge event processing is suspended while points are edited. The stopwatch
                    // gives the phase record its own duration, separate from the profiler
                    // operation.
                    var reconciliationTimer = Stopwatch.StartNew();
                    using (profiler.StartOperation("FeatureLineReconciliation"))
                    using (EdgeEventMonitor.SuspendProcessing(nameof(UpdateGradingFeatureLines) + "." + nameof(UpdateFeatureLines)))
                    {
                        // Update feature lines with new elevations
                        UpdateFeatureLines(_blockLots, featureLineIds, profiler);
                    }
                    reconciliationTimer.Stop();
                    RecordPhase("feature_lines_reconciled", reconciliationTimer.ElapsedMilliseconds);
                    // Runs inside the profiler's using block, so the counts are recorded before
                    // the profiler is disposed.
                    RecordProfilerCounts(profiler);
                }

                // Do not export to CAD here, as it must be done on the UI thread via Idle event
                Application.Idle += OnIdleCreateSurface;
                // Marks that a result is still pending; ImmediateResult stays unset until the idle
                // handler completes the export.
                IsExportScheduled = true;
            }
            catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Any non-critical exception from discovery, style setup or reconciliation fails
                // the whole export under feature_line_reconciliation. This includes insert errors
                // that the per-node filters let through.
                CompleteExport(ExportResult.Failed(
                    "feature_line_reconciliation_failed",
                    ex.Message,
                    "feature_line_reconciliation",
                    exception: ex
                ));
            }
        }

        /// <summary>
        /// Runs once, because it unsubscribes before doing any work, so a later Idle event cannot
        /// repeat the export even if this one throws. Every return inside the try still passes
        /// through the finally, which records cad_write_completed and completes the export.
        /// </summary>
        private void OnIdleCreateSurface(object sender, EventArgs e)
        {
            Application.Idle -= OnIdleCreateSurface;

            var cadDuration = Stopwatch.StartNew();
            ExportResult cadResult = null;
            try
            {
                var doc = DocumentManager.ActiveDocument;
                if (doc is null)
                {
                    cadResult = ExportResult.Failed(
                        "active_document_unavailable",
                        "The active AutoCAD document is unavailable.",
                        "cad_write"
                    );
                    return;
                }

                using (doc.LockDocument())
                using (EdgeEventMonitor.SuspendProcessing(nameof(UpdateGradingFeatureLines) + "." + nameof(ExportManager.ExportToCAD)))
                {
                    // Ids collected by UpdateFeatureLines; a null list is treated as empty.
                    var featureLineIdsForExport = GradingStateManager.FeatureLineIds ?? new List<ObjectId>();
                    bool hasZones = LotZoneBoundaryExtractor.ExtractZoneBoundaries(_blockLots).Count > 0;

                    // Add limit-of-grade feature lines for export
                    if (featureLineIdsForExport.Count > 0 || !hasZones)
                    {
                        // Limit-of-grade lines are added when reconciled lines exist or when there
                        // are no zones. For example, with zero reconciled lines but some zone
                        // boundaries, none are added and the export proceeds with an empty list.
                        AddLimitOfGradeFeatureLines(featureLineIdsForExport);
                    }

                    // Fails only when the list is still empty and there are no zones; zones alone
                    // are enough to export.
                    if (featureLineIdsForExport.Count == 0 && !hasZones)
                    {
                        cadResult = ExportResult.ValidationFailed(
                            "no_export_geometry",
                            "No feature lines or zone data are available for CAD export."
                        );
                        return;
                    }

                    cadResult = ExportManager.ExportToCAD(featureLineIdsForExport, _blockLots);
                    // Set only after ExportToCAD returns, so it stays 0 when that call throws.
                    _exportFeatureLineCount = featureLineIdsForExport.Count;
                }
            }
            catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                cadResult = ExportResult.Failed(
                    "cad_write_exception",
                    ex.Message,
                    "cad_write",
                    exception: ex
                );
            }
            finally
            {
                cadDuration.Stop();
                // A critical exception skips the catch above and leaves cadResult null. This
                // fallback still lets the export complete before that exception propagates.
                cadResult = cadResult ?? ExportResult.Failed(
                    "cad_write_not_completed",
                    "CAD export ended without a result.",
                    "cad_write"
                );
                RecordPhase("cad_write_completed", cadDuration.ElapsedMilliseconds, cadResult);
                CompleteExport(cadResult);
            }
        }

        /// <summary>
        /// Appends each resolvable limit-of-grade handle from the payload to the export list in
        /// place, skipping ids already present. Unresolved handles are logged and ignored.
        /// </summary>
        private void AddLimitOfGradeFeatureLines(List<ObjectId> featureLineIdsForExport)
        {
            // Read handles directly from BlockLots
            var lofHandles = _blockLots?.LimitOfGradeHandles;
            if (lofHandles == null || lofHandles.Count == 0)
            {
                return;
            }

            foreach (var handle in lofHandles)
            {
                if (!ObjectHelpers.TryGetObjectIdFromHandle(handle, out ObjectId id))
                {
                    GradingFeatureLinesLogger.Debug($"\n[LIMIT_OF_GRADE] Could not resolve handle {handle} to a valid feature line.\n");
                    continue;
                }
                
                if (!featureLineIdsForExport.Contains(id))
                {
                    featureLineIdsForExport.Add(id);
                    GradingFeatureLinesLogger.Debug($"\n[LIMIT_OF_GRADE] Added feature line handle {handle} ({id}) to export list.\n");
                }
            }
        }

        /// <summary>
        /// Returns null when the static site is absent. Otherwise it returns whatever
        /// FeatureLinesHandler collects after Handle and then Execute.
        /// </summary>
        private List<ObjectId> GetFeatureLineIdsFromSite(string siteName)
        {
            var site = SiteManager.GetStaticSite(siteName);
            if (site is null)
            {
                GradingFeatureLinesLogger.Debug($"\nSite '{siteName}' not found. Please check if the site exists.\n");
                return null;
            }

            FeatureLinesHandler handler;
            handler = new FeatureLinesHandler(site);
            handler.Handle(FeatureLineProcessType.GetFeatureLinesFromSite);
            handler.Execute();
            return handler.FeatureLineIds;
        }

        /// <summary>
        /// Matches lot lines to site feature lines by handle and reconciles each matched feature
        /// line once with all of its lot lines. Each reconciled line is recorded in
        /// GradingStateManager.FeatureLineIds for the idle export.
        /// </summary>
        private void UpdateFeatureLines(BlockLots blockLots, List<ObjectId> featureLineIds, WorkflowProfiler profiler)
        {
            GradingFeatureLinesLogger.Debug($"\nStarting feature line updates with transaction...\n");

            var currentBlockLotId = blockLots.Uuid.ToString();
            // Switching lot sets discards the insert record, so deletions cannot act on points
            // recorded under another UUID.
            if (!string.Equals(insertedPointsBlockLotId, currentBlockLotId, StringComparison.Ordinal))
            {
                insertedPoints.Clear();
                insertedPointsBlockLotId = currentBlockLotId;
            }

            // The return value becomes the first-run flag passed down; when it is true,
            // ProcessFeatureLine performs no deletions.
            bool isFirstRunForBlocklot = GradingStateManager.SetBlockLotId(currentBlockLotId);
            // Blank handles are dropped and lookups ignore case, matching the case-insensitive
            // grouping below.
            var limitOfGradeHandles = new HashSet<string>(
                (blockLots.LimitOfGradeHandles ?? new List<string>())
                    .Where(handle => !string.IsNullOrWhiteSpace(handle)),
                StringComparer.OrdinalIgnoreCase
            );
            // Keyed by handle text. ToDictionary throws on a duplicate handle, and the catch in
            // Execute turns that into a failed export.
            var featureLinesById = featureLineIds.ToDictionary(
                id => id.Handle.ToString(),
                id => id,
                StringComparer.OrdinalIgnoreCase
            );
            // Side and central lot lines of every non-null lot are flattened together with their
            // lot id and grouped by referenced feature-line handle, ignoring case. For example,
            // lot 5's side line referencing 1A2 and lot 7's central line referencing 1a2 form one
            // group, reconciled once with lotIds "5,7".
            var lotLinesByFeatureLine = blockLots.Lots
                .Where(lot => lot != null)
                .SelectMany(lot =>
                    ((lot.Elements.LotLinesSide ?? new List<LotLineSide>()).Cast<SegmentModel>())
                        .Concat(lot.Elements.LotLinesCentral ?? new List<SegmentModel>())
                        .Where(lotLine => lotLine != null)
                        .Select(lotLine => new { LotId = $"{lot.Id}", LotLine = lotLine })
                )
                .GroupBy(
                    entry => entry.LotLine.FeatureLineReferenceHandleId,
                    StringComparer.OrdinalIgnoreCase
                );

            foreach (var featureLineGroup in lotLinesByFeatureLine)
            {
                // Limit-of-grade boundaries are not re-elevated here; AddLimitOfGradeFeatureLines
                // adds them to the export later.
                if (limitOfGradeHandles.Contains(featureLineGroup.Key))
                {
                    GradingFeatureLinesLogger.Debug(
                        $"\n[LIMIT_OF_GRADE] Skipping source boundary {featureLineGroup.Key} during lot feature-line reconciliation.\n"
                    );
                    continue;
                }

                // Blank keys and handles that are not among the site's feature lines are logged
                // and skipped.
                if (string.IsNullOrWhiteSpace(featureLineGroup.Key) ||
                    !featureLinesById.TryGetValue(featureLineGroup.Key, out ObjectId featureLineId))
                {
                    GradingFeatureLinesLogger.Debug($"\nFeatureLineReferenceHandleId mismatch: {featureLineGroup.Key}\n");
                    continue;
                }

                var lotLines = new List<SegmentModel>();
                var lotIds = new HashSet<string>();
                // Only lot lines whose own handle still resolves in the drawing contribute. lotIds
                // is a set, so a lot with several lines appears once.
                foreach (var entry in featureLineGroup)
                {
                    if (!ObjectHelpers.TryGetObjectIdFromHandle(entry.LotLine.HandleId, out _))
                    {
                        continue;
                    }

                    lotLines.Add(entry.LotLine);
                    lotIds.Add(entry.LotId);
                }

                // With no live lot lines, the feature line is neither edited nor added to the
                // export list.
                if (lotLines.Count == 0)
                {
                    continue;
                }

                UpdateFeatureLine(lotLines, featureLineId, string.Join(",", lotIds), isFirstRunForBlocklot, profiler); // Update the feature line

                // The shared list is created on demand; here it is only appended to, and without
                // duplicates.
                if (GradingStateManager.FeatureLineIds == null)
                    GradingStateManager.FeatureLineIds = new List<ObjectId>();

                if (!GradingStateManager.FeatureLineIds.Contains(featureLineId))
                    GradingStateManager.FeatureLineIds.Add(featureLineId);

            }

            GradingFeatureLinesLogger.Debug($"\nTransaction completed successfully\n");
        }

        /// <summary>
        /// Wraps ProcessFeatureLine in a profiler operation and a stopwatch. The processed count
        /// and the slowest-line record are updated even when the line could not be opened, but an
        /// exception skips both.
        /// </summary>
        private void UpdateFeatureLine(
            IReadOnlyCollection<SegmentModel> lotLines,
            ObjectId featureLineId,
            string lotIds,
            bool isFirstRunForBlocklot,
            WorkflowProfiler profiler)
        {
            var featureLineTimer = Stopwatch.StartNew();
            using (profiler.StartOperation($"ReconcileFeatureLine.{featureLineId.Handle}"))
            {
                ProcessFeatureLine(featureLineId, lotLines, lotIds, isFirstRunForBlocklot, profiler);
            }
            featureLineTimer.Stop();
            _processedFeatureLineCount++;
            if (featureLineTimer.ElapsedMilliseconds > _slowestFeatureLineMs)
            {
                _slowestFeatureLineMs = featureLineTimer.ElapsedMilliseconds;
                _slowestFeatureLineHandle = featureLineId.Handle.ToString();
            }
        }

        /// <summary>
        /// Reconciles one feature line with its JSON nodes inside a transaction. Each node gets a Z
        /// from the current points and is projected onto the curve. It is then located, or
        /// inserted, as a point whose elevation is set to the node's Z. Afterwards, PI points that
        /// are not JSON nodes but match a recorded insert are deleted, except on the first run for
        /// the lot set. Finally the graded style is applied.
        /// </summary>
        private void ProcessFeatureLine(
            ObjectId featureLineId,
            IReadOnlyCollection<SegmentModel> lotLines,
            string lotIds,
            bool isFirstRunForBlocklot,
            WorkflowProfiler profiler)
        {
            // Extract points from JSON
            var jsonPoints = ExtractJsonPoints(lotLines);
            // One tolerance comparer for 2D matching, used to locate points, to fill the
            // label-point sets and for the deletion checks.
            CustomPoint2dComparer comparer = new CustomPoint2dComparer(DocumentManager.EndpointMatchTolerance);

            using (var transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(ProcessFeatureLine)))
            {
                // Try to get the feature line without triggering a new transaction
                FeatureLine featureLine = null;
                try
                {
                    // Opens the line through the top transaction that StartTransaction began. An
                    // open failure, or an object that is not a feature line, completes the
                    // transaction and returns without changes.
                    featureLine = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction.GetObject(featureLineId, OpenMode.ForWrite) as FeatureLine;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\n[SKIP] Cannot open FL {featureLineId.Handle}: {ex.Message}\n");
                    transactionContext.Complete();
                    return;
                }
                
                if (featureLine is null)
                {
                    transactionContext.Complete();
                    return;
                }

                GradingFeatureLinesLogger.Debug($"\n[INFO] Featureline {featureLineId.Handle.Value} found for lots: {lotIds}\n");

                // Holds every point type, and its indices are the ones SetPointElevation receives,
                // so it is re-read after each insert or elevation change.
                var currentPoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                var currentNodes = currentPoints.GetNodeWrappers();

                // Both counts are added before the usable-segment check, so lines that get no
                // edits still contribute to them.
                _existingPointCount += currentPoints.Count;
                _jsonNodeCount += jsonPoints.Count;

                GradingFeatureLinesLogger.Debug($"\n[INFO] {currentPoints.Count} points found in the featureline\n");
                GradingFeatureLinesLogger.Debug($"\n[INFO] {jsonPoints.Count} points found from the JSON file\n");

                // Log existing featureline points before modification
                GradingFeatureLinesLogger.Debug(
                    $"\n[POINTS-BEFORE] Featureline {featureLineId.Handle} existing points " +
                    $"({currentPoints.Count}):\n{DescribePoints(currentPoints)}\n"
                );
                GradingFeatureLinesLogger.Debug(
                    $"\n[POINTS-JSON] Featureline {featureLineId.Handle} target JSON points " +
                    $"({jsonPoints.Count}):\n" +
                    string.Join("\n", jsonPoints.Select((n, i) => $"  [{i}] ({n.OriginalPosition.X}, {n.OriginalPosition.Y}, {n.OriginalPosition.Z})")) + "\n"
                );

                // A line with no usable segment gets no per-node edits: every JSON node is counted
                // as skipped and the loop runs over an empty sequence. The deletion and style
                // steps below still run.
                bool hasUsableSegment = FeatureLineHasUsableSegment(currentPoints);
                if (!hasUsableSegment && jsonPoints.Count > 0)
                {
                    _skippedPointCount += jsonPoints.Count;
                    GradingFeatureLinesLogger.Debug(
                        $"\n[SKIP] Featureline {featureLineId.Handle} has no usable (non-degenerate) " +
                        $"segment; skipping all {jsonPoints.Count} JSON node(s) for this featureline\n"
                    );
                }

                // Per-phase timing for the per-node loop below: Stopwatch tick deltas
                // are summed and emitted once per featureline as a single Mark line
                // together with the node count.
                long computeZTicks = 0L;
                long projectTicks = 0L;
                long lookupTicks = 0L;
                long insertTicks = 0L;
                long refreshTicks = 0L;
                long elevationTicks = 0L;
                int elevationWrites = 0;
                int elevationSkips = 0;
                int nodesProcessed = 0;

                // Iterate JSON nodes, update or add elevation points
                foreach (var node in hasUsableSegment ? jsonPoints : Enumerable.Empty<NodeWrapper>())
                {
                    nodesProcessed++;
                    GradingFeatureLinesLogger.Debug(
                        $"\n[NODE {nodesProcessed}/{jsonPoints.Count}] JSON target=" +
                        $"({node.OriginalPosition.X}, {node.OriginalPosition.Y}, " +
                        $"{node.OriginalPosition.Z}) on featureline {featureLineId.Handle}\n"
                    );
                    long t0 = Stopwatch.GetTimestamp();
                    // Interpolates Z from the current points at the node's 2D position; a null
                    // result skips the node.
                    var pt3DW = currentPoints.ComputeZForNode(node.Node2D);
                    computeZTicks += Stopwatch.GetTimestamp() - t0;
                    if (pt3DW is null) 
                    {
                        _skippedPointCount++;
                        GradingFeatureLinesLogger.Debug($"\n[SKIP] ComputeZForNode returned null for JSON node {node.Node2D}");
                        continue; 
                    }

                    t0 = Stopwatch.GetTimestamp();
                    // Projects the Z-bearing point onto the feature line. Item1 is the projected
                    // point used from here on, so the location searched and inserted is on the
                    // curve rather than the raw JSON position.
                    var projectedPointInfo = Checker.IsPointOnCurve(featureLine, pt3DW.GetAutocadPoint3d());
                    projectTicks += Stopwatch.GetTimestamp() - t0;
                    if (projectedPointInfo is null) 
                    {
                        _skippedPointCount++;
                        GradingFeatureLinesLogger.Debug($"\n[SKIP] Checker.IsPointOnCurve returned null for JSON node {node.Node2D}");
                        continue; 
                    }

                    var projectedPointW = new Point3dWrapper(projectedPointInfo.Value.Item1.X, projectedPointInfo.Value.Item1.Y, projectedPointInfo.Value.Item1.Z);
                    // Each projected 2D point is recorded for surface elevation labels, per
                    // feature line, in a set that uses the tolerance comparer.
                    if (!GradingStateManager.SurfaceElevationLabelPoints.TryGetValue(featureLineId, out HashSet<Point2dWrapper> projectedElevationPoints))
                    {
                        projectedElevationPoints = new HashSet<Point2dWrapper>(comparer);
                        GradingStateManager.SurfaceElevationLabelPoints[featureLineId] = projectedElevationPoints;
                    }
                    projectedElevationPoints.Add(projectedPointW.Convert2d());


                    var point2D = projectedPointW.Convert2d();

                    // Find or create elevation point
                    t0 = Stopwatch.GetTimestamp();
                    // A linear search over the current nodes with the tolerance comparer; a miss
                    // means the point must be inserted.
                    int index = currentNodes.FindIndex(node => comparer.Equals(node.Node2D, point2D));
                    lookupTicks += Stopwatch.GetTimestamp() - t0;

                    if (index < 0)
                    {
                        // usedInsertTimer is set before the insert call. An insert rejected by one
                        // of the filtered messages below therefore still triggers the refresh and
                        // the second search.
                        bool usedInsertTimer = false;
                        long insertStart = Stopwatch.GetTimestamp();
                        try
                        {
                            usedInsertTimer = true;
                            featureLine.InsertElevationPoint(projectedPointW.GetAutocadPoint3d());
                            _insertedPointCount++;
                            // Track inserted point for this featureline
                            if (!insertedPoints.ContainsKey(featureLineId))
                                insertedPoints[featureLineId] = new HashSet<Point3dWrapper>();
                            insertedPoints[featureLineId].Add(projectedPointW);
                            GradingFeatureLinesLogger.Debug($"\n[INSERT] Added elevation point at ({projectedPointW.X}, {projectedPointW.Y}, {projectedPointW.Z}) to featureline {featureLineId.Handle}");
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.Message.Contains("already a PI point") || ex.Message.Contains("already an elevation point"))
                        {
                            // Rejections for points already present, or at or beyond the line's
                            // ends, are written to the editor and skipped. Any other exception
                            // leaves this method and fails the reconciliation.
                            DocumentManager.DocumentEditor.WriteMessage($"\n[SKIP-INSERT] {ex.Message}: {projectedPointW} on featureline {featureLineId.Handle}\n");
                        }
                        catch (ArgumentException ex) when (ex.Message.IndexOf("already", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                           ex.Message.Contains("before or on the start point") ||
                                                           ex.Message.Contains("at or beyond the end point") ||
                                                           ex.Message.Contains("after or on the end point"))
                        {
                            DocumentManager.DocumentEditor.WriteMessage($"\n[SKIP-INSERT] {ex.Message} for point {projectedPointW} on featureline {featureLineId.Handle}\n");
                        }
                        finally
                        {
                            if (usedInsertTimer)
                            {
                                insertTicks += Stopwatch.GetTimestamp() - insertStart;
                            }
                        }

                        if (usedInsertTimer)
                        {
                            long refreshStart = Stopwatch.GetTimestamp();
                            // After an insert, indices shift, so the points are re-read and the
                            // projected point is searched again. If it is still not found, the
                            // node is skipped below.
                            currentPoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                            currentNodes = currentPoints.GetNodeWrappers();
                            index = currentNodes.FindIndex(node => comparer.Equals(node.Node2D, point2D));
                            refreshTicks += Stopwatch.GetTimestamp() - refreshStart;
                        }
                    }
                    else
                    {
                        GradingFeatureLinesLogger.Debug($"\n[UPDATE-ELEV] Point {projectedPointW} already exists – checking/updating elevation");
                    }

                    if (index < 0)
                    {
                        _skippedPointCount++;
                        GradingFeatureLinesLogger.Debug($"\n[SKIP] Point {projectedPointW} could not be inserted or located on featureline {featureLineId.Handle} after insert attempt\n");
                        continue;
                    }

                    if (index >= 0) 
                    {
                        // The target is the JSON node's own Z, not the computed or projected Z. A
                        // difference within 0.001 is left alone: a current 10.0004 against a
                        // target of 10.0 is a skip, while 10.002 is written.
                        double targetZ = node.OriginalPosition.Z;
                        if (Math.Abs(currentPoints[index].Z - targetZ) <= 0.001)
                        {
                            elevationSkips++;
                            GradingFeatureLinesLogger.Debug($"\n[OK] Point at index {index} on featureline {featureLineId.Handle} already at target elevation {targetZ} (within tolerance); no change\n");
                            continue;
                        }

                        long elevationStart = Stopwatch.GetTimestamp();
                        try
                        {
                            // The elevation is set by index into AllPoints, and the points are
                            // re-read so later nodes search the updated list. An AutoCAD exception
                            // skips the node, yet its time is still added to elevationTicks.
                            featureLine.SetPointElevation(index, targetZ);
                            elevationWrites++;
                            GradingFeatureLinesLogger.Debug($"\nPoint ({node.OriginalPosition.X}, {node.OriginalPosition.Y}, {targetZ}) set at elevation {targetZ} for featureline {featureLineId.Handle}\n");
                            currentPoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                            currentNodes = currentPoints.GetNodeWrappers();
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            continue;
                        }
                        finally
                        {
                            elevationTicks += Stopwatch.GetTimestamp() - elevationStart;
                        }
                    }
                }

                // Emit aggregated phase timings for this featureline, converted
                // from ticks to milliseconds, together with the node count.
                long ticksPerMs = Stopwatch.Frequency;
                // Stopwatch.Frequency is ticks per second, so ticks*1000/Frequency gives
                // milliseconds: 25,000,000 ticks at 10,000,000 per second reports 2500. points is
                // the count after the loop.
                profiler.Mark(
                    $"TIMING ReconcileFeatureLine.{featureLineId.Handle} " +
                    $"nodes={jsonPoints.Count} points={currentPoints.Count} " +
                    $"computeZMs={computeZTicks * 1000L / ticksPerMs} " +
                    $"projectToCurveMs={projectTicks * 1000L / ticksPerMs} " +
                    $"pointLookupMs={lookupTicks * 1000L / ticksPerMs} " +
                    $"insertMs={insertTicks * 1000L / ticksPerMs} " +
                    $"refreshMs={refreshTicks * 1000L / ticksPerMs} " +
                    $"setElevationMs={elevationTicks * 1000L / ticksPerMs} " +
                    $"elevationWrites={elevationWrites} elevationSkips={elevationSkips}"
                );

                // Deletion compares against the raw JSON 2D positions, not the projected ones.
                var expectedJsonPoints = jsonPoints.Select(j => j.Node2D).ToList();

                // Delete elevation points not in expected JSON points
                var featurePoints = featureLine.GetPoints(FeatureLinePointType.PIPoint);
                var featureNodes = featurePoints.GetNodeWrappers();

                // Iterates a PI-point snapshot from last to first; each point is deleted by its
                // coordinates rather than by index.
                for (int i = featurePoints.Count - 1; i >= 0; i--)
                {
                    var featureNode2D = featureNodes[i].Node2D;
                    var point3d = featurePoints[i];

                    bool isExpectedPoint = expectedJsonPoints.Any(j => comparer.Equals(j, featureNode2D));
                    bool hasInsertRecord = insertedPoints.TryGetValue(featureLineId, out var insertedSet);
                    // A point counts as inserted only if it is not a JSON node and matches, within
                    // tolerance, a point recorded for this feature line. NodeWrapper turns each
                    // recorded 3D point into 2D for the check.
                    bool isInsertedPoint = !isExpectedPoint && hasInsertRecord && insertedSet.Any(pw => comparer.Equals(new NodeWrapper(pw).Node2D, featureNode2D));

                    // Delete only if it's NOT expected and NOT a point we added in this run
                    if (!isExpectedPoint && isInsertedPoint)
                    {
                        // On the first run the point is kept, but its record is still removed
                        // below, so a later run will not delete it either.
                        if (isFirstRunForBlocklot)
                        {

                            GradingFeatureLinesLogger.Debug($"\n[INFO] Skipping elevation point deletion for first run of featureline {featureLineId.Handle}\n");
                        }
                        else
                        {
                            try
                            {
                                featureLine.DeleteElevationPoint(point3d);
                                _deletedPointCount++;
                                GradingFeatureLinesLogger.Debug(
                                    $"\n[DELETE] Removed elevation point ({featureNode2D.X}, {featureNode2D.Y}) (index {i}) from featureline {featureLineId.Handle}\n"
                                );
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception ex)
                            {
                                // A failed delete skips the record removal, so the point stays
                                // recorded and a later run for the same lot set can try again.
                                continue;
                            }
                        }

                        // Remove from recordset so we don't delete it twice in a session
                        var match = insertedSet.FirstOrDefault(pw => comparer.Equals(new NodeWrapper(pw).Node2D, featureNode2D));
                        // A per-line set that becomes empty is removed from the dictionary, so
                        // TryGetValue above fails for that line afterwards.
                        if (match != null)
                        {
                            insertedSet.Remove(match);
                            if (insertedSet.Count == 0) insertedPoints.Remove(featureLineId);
                        }
                    }
                }

                // The final PI and all-point snapshots are read only for the log messages.
                var finalCurvePoints = featureLine.GetPoints(FeatureLinePointType.PIPoint);
                var finalAllPoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                GradingFeatureLinesLogger.Debug(
                    $"\n[SUMMARY] Lots {lotIds}: {jsonPoints.Count} JSON nodes, " +
                    $"{finalCurvePoints.Count} PI points in featureline {featureLineId.Handle}\n"
                );
                GradingFeatureLinesLogger.Debug(
                    $"\n[POINTS-AFTER] Featureline {featureLineId.Handle} final PI points " +
                    $"({finalCurvePoints.Count}):\n{DescribePoints(finalCurvePoints)}\n" +
                    $"[POINTS-AFTER] Featureline {featureLineId.Handle} final all points " +
                    $"({finalAllPoints.Count}):\n{DescribePoints(finalAllPoints)}\n"
                );

                try
                {
                    // An AutoCAD exception while setting the style is ignored, so the transaction
                    // is still completed with the point edits.
                    featureLine.StyleName = LayerManager.GRADED_FEATURELINES_STYLE_NAME;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                }

                transactionContext.Complete(); // Ensure transaction completes
            }
            return;
        }

        /// <summary>
        /// Checks the payload, then the document, in a fixed order and returns the first failure,
        /// or null when the request can proceed. Only the missing document is reported as a plain
        /// failure rather than a validation failure.
        /// </summary>
        private ExportResult ValidateRequest()
        {
            if (_blockLots is null)
            {
                return ExportResult.ValidationFailed("missing_block_lots", "The lot-set export payload is missing.");
            }
            if (_gradingSite is null || string.IsNullOrWhiteSpace(_gradingSite.Name))
            {
                return ExportResult.ValidationFailed("missing_grading_site", "The grading site is missing.");
            }
            if (_blockLots.ExportSettings is null)
            {
                return ExportResult.ValidationFailed("missing_export_settings", "The lot-set export settings are missing.");
            }
            if (string.IsNullOrWhiteSpace(_blockLots.Uuid))
            {
                return ExportResult.ValidationFailed("missing_block_lots_uuid", "The lot-set UUID is missing.");
            }
            if (DocumentManager.ActiveDocument is null)
            {
                return ExportResult.Failed(
                    "active_document_unavailable",
                    "The active AutoCAD document is unavailable.",
                    "request_validation"
                );
            }
            return null;
        }

        /// <summary>
        /// Sent before validation, so the started event goes out even for requests that fail later.
        /// </summary>
        private void SendStartedEvent()
        {
            TrySendProgress(
                WebSocketTask.ExportToCadStarted.Name,
                ExportManager.BuildExportProgressContext(_blockLots)
            );
        }

        /// <summary>
        /// Stores the result, stops the total stopwatch, records the completed phase, queues a
        /// benchmark report and sends a success or failure event at 100 percent. Diagnostics are
        /// merged into the progress context and overwrite keys with the same name.
        /// </summary>
        private void CompleteExport(ExportResult result)
        {
            if (!_terminalGuard.TryComplete())
            {
                return;
            }

            ImmediateResult = result;
            _exportStopwatch.Stop();
            RecordPhase("completed", 0, result);

            var diagnostics = BuildDiagnostics();
            BenchmarkCadExportReporter.Default.QueueReport(
                DocumentManager.ActiveDocument,
                _blockLots,
                result.Outcome,
                _exportFeatureLineCount,
                _startedAtUtc,
                DateTime.UtcNow,
                result,
                diagnostics
            );

            string task = result.Status == ExportStatus.Success
                ? WebSocketTask.ExportToCadSucceeded.Name
                : WebSocketTask.ExportToCadFailed.Name;
            var progressContext = ExportManager.BuildExportProgressContext(_blockLots, result);
            foreach (var pair in diagnostics)
            {
                progressContext[pair.Key] = pair.Value;
            }
            TrySendProgress(task, progressContext, 100);
        }

        /// <summary>
        /// Catches non-critical errors: a missing server or a send failure is only logged, so
        /// sending progress cannot change the export result.
        /// </summary>
        private static void TrySendProgress(
            string task,
            Dictionary<string, object> context,
            int? percentage = null)
        {
            try
            {
                var server = WebSocketServerManager.Server;
                if (server is null)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[CAD Export] WebSocket server unavailable while sending " + task + "."
                    );
                    return;
                }
                server.SendProgress(task, percentage, context);
            }
            catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[CAD Export] Failed to send WebSocket event " + task + ".",
                    ex
                );
            }
        }

        /// <summary>
        /// Stores the duration locally and forwards it with the current counters. elapsedMs
        /// defaults to the total stopwatch, which stays at its final value once CompleteExport has
        /// stopped it.
        /// </summary>
        private void RecordPhase(
            string phase,
            long durationMs,
            ExportResult result = null,
            long? elapsedMs = null)
        {
            _phaseTimings[phase] = durationMs;
            ExportManager.RecordExportPhase(
                phase,
                DocumentManager.ActiveDocument,
                _blockLots,
                result,
                durationMs,
                elapsedMs ?? _exportStopwatch.ElapsedMilliseconds,
                _sourceFeatureLineCount,
                BuildSummaryCounts()
            );
        }

        /// <summary>
        /// A snapshot of the counters at call time under camelCase keys; BuildDiagnostics extends
        /// it.
        /// </summary>
        private Dictionary<string, object> BuildSummaryCounts()
        {
            return new Dictionary<string, object>
            {
                ["sourceFeatureLineCount"] = _sourceFeatureLineCount,
                ["processedFeatureLineCount"] = _processedFeatureLineCount,
                ["jsonNodeCount"] = _jsonNodeCount,
                ["existingPointCount"] = _existingPointCount,
                ["insertedPointCount"] = _insertedPointCount,
                ["deletedPointCount"] = _deletedPointCount,
                ["skippedPointCount"] = _skippedPointCount,
                ["slowestFeatureLineHandle"] = _slowestFeatureLineHandle,
                ["slowestFeatureLineMs"] = _slowestFeatureLineMs,
                ["messageCharacters"] = _messageCharacters,
                ["deserializationMs"] = _deserializationMs,
            };
        }

        /// <summary>
        /// Adds snake_case totals to the counters. The phase timings are copied into a new
        /// dictionary, so the report does not share _phaseTimings.
        /// </summary>
        private Dictionary<string, object> BuildDiagnostics()
        {
            var diagnostics = BuildSummaryCounts();
            diagnostics["message_characters"] = _messageCharacters;
            diagnostics["total_elapsed_ms"] = _exportStopwatch.ElapsedMilliseconds;
            diagnostics["export_feature_line_count"] = _exportFeatureLineCount;
            diagnostics["phase_timings_ms"] = new Dictionary<string, long>(_phaseTimings);
            return diagnostics;
        }

        /// <summary>
        /// Copies the counters into the profiler as named counts; the slowest-line data is not
        /// included.
        /// </summary>
        private void RecordProfilerCounts(WorkflowProfiler profiler)
        {
            profiler.RecordCount("CadExport.SourceFeatureLines", _sourceFeatureLineCount);
            profiler.RecordCount("CadExport.ProcessedFeatureLines", _processedFeatureLineCount);
            profiler.RecordCount("CadExport.JsonNodes", _jsonNodeCount);
            profiler.RecordCount("CadExport.ExistingPoints", _existingPointCount);
            profiler.RecordCount("CadExport.InsertedPoints", _insertedPointCount);
            profiler.RecordCount("CadExport.DeletedPoints", _deletedPointCount);
            profiler.RecordCount("CadExport.SkippedPoints", _skippedPointCount);
        }

        /// <summary>
        /// Collects unique 3D nodes from every lot line: all sub-segment vertices first, then the
        /// first two entries of Segment when it has at least two. Points within
        /// EndpointMatchTolerance of an earlier one are dropped, so the first occurrence is the one
        /// kept.
        /// </summary>
        private List<NodeWrapper> ExtractJsonPoints(IEnumerable<SegmentModel> lotLines)
        {
            List<NodeWrapper> jsonPoints = new List<NodeWrapper>();
            var comparator = new CustomPoint3dComparer(DocumentManager.EndpointMatchTolerance);

            foreach (var lotLine in lotLines)
            {
                // Extract from SubSegments
                foreach (var subSeg in lotLine.SubSegments ?? new List<SubSegment>())
                {
                    foreach (var coordsList in subSeg.Segment ?? new List<List<double>>())
                    {
                        // Each coordinate list needs at least three values; a shorter one throws
                        // and fails the reconciliation.
                        var point = new Point3dWrapper(coordsList[0], coordsList[1], coordsList[2]);
                        AddJsonPoint(point, jsonPoints, comparator);
                    }
                }

                // Extract from Segment
                if (lotLine.Segment != null && lotLine.Segment.Count >= 2)
                {
                    // Start point
                    var startPoint = new Point3dWrapper(lotLine.Segment[0][0], lotLine.Segment[0][1], lotLine.Segment[0][2]);
                    AddJsonPoint(startPoint, jsonPoints, comparator);

                    // End point
                    var endPoint = new Point3dWrapper(lotLine.Segment[1][0], lotLine.Segment[1][1], lotLine.Segment[1][2]);
                    AddJsonPoint(endPoint, jsonPoints, comparator);
                }
            }

            return jsonPoints;
        }

        /// <summary>
        /// Returns true once any consecutive pair differs in plan by a squared distance over 1e-12,
        /// that is, a distance over 1e-6; Z is ignored. For (0,0), (0,0), (3,4), the first pair
        /// gives 0 and the second gives 25, so the result is true. Fewer than two points return
        /// false.
        /// </summary>
        private static bool FeatureLineHasUsableSegment(Point3dCollection points)
        {
            for (int i = 0; i < points.Count - 1; i++)
            {
                double dx = points[i + 1].X - points[i].X;
                double dy = points[i + 1].Y - points[i].Y;
                if (dx * dx + dy * dy > 1e-12)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Produces one indexed line per point for the debug logs.
        /// </summary>
        private static string DescribePoints(Point3dCollection points)
        {
            var lines = new List<string>();
            for (int i = 0; i < points.Count; i++)
            {
                lines.Add($"  [{i}] ({points[i].X}, {points[i].Y}, {points[i].Z})");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// A linear scan, so each add costs the current list length. When two points match within
        /// tolerance, the one added first is kept.
        /// </summary>
        private void AddJsonPoint(Point3dWrapper point, List<NodeWrapper> jsonPoints, CustomPoint3dComparer comparator)
        {
            var tempNode = new NodeWrapper(point);
            if (!jsonPoints.Any(n => comparator.Equals(tempNode.OriginalPosition, n.OriginalPosition)))
                jsonPoints.Add(tempNode);
        }


    }
}
