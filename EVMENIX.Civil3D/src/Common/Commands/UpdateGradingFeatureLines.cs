/*
 * Updates the feature lines of a grading site from the lot lines in a lot-set payload, then
 * schedules a CAD export for the next idle event and reports how it ended. Execute checks the
 * request, finds the site's feature lines and reconciles each one that lot lines point to: it
 * inserts or moves elevation points to the payload's targets and deletes points that an earlier
 * run inserted but the payload no longer holds. Reconciled ids are added to
 * GradingStateManager.FeatureLineIds, which the idle handler reads and exports. The static
 * insertedPoints map carries inserted points from one run to the next for the same lot set. Every
 * path ends in CompleteExport, which reports only once: it queues a benchmark report and sends a
 * success or failure WebSocket event with counters and phase timings.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Commands.Production;
using Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Utils.CurveUtils;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace EVMENIX.Civil3D.Common.Commands
{
	/// <summary>
	/// Counters and timings add up over the object's life and are never reset, so each instance
	/// serves one export run.
	/// </summary>
	public class UpdateGradingFeatureLines : IExecuteCommand
	{
		private BlockLots _blockLots;
		private SiteModel _gradingSite;
		/// <summary>
		/// Total run time: it is stopped in CompleteExport, so total_elapsed_ms freezes at the
		/// moment the outcome is reported.
		/// </summary>
		private readonly Stopwatch _exportStopwatch;
		private readonly DateTime _startedAtUtc;
		/// <summary>
		/// Lets CompleteExport report at most once, although both Execute and the idle handler can
		/// reach it.
		/// </summary>
		private readonly ExportTerminalGuard _terminalGuard = new ExportTerminalGuard();
		private readonly int _messageCharacters;
		private readonly long _deserializationMs;
		/// <summary>
		/// When set, Execute reports this result at once and skips validation and reconciliation.
		/// </summary>
		private readonly ExportResult? _initialFailure;
		/// <summary>
		/// Phase name mapped to its duration; recording the same phase again overwrites the earlier
		/// value.
		/// </summary>
		private readonly Dictionary<string, long> _phaseTimings = new Dictionary<string, long>();
		/// <summary>
		/// Run counters, reported with every recorded phase through BuildSummaryCounts.
		/// </summary>
		private int _sourceFeatureLineCount;
		private int _processedFeatureLineCount;
		private int _jsonNodeCount;
		private int _existingPointCount;
		private int _insertedPointCount;
		private int _deletedPointCount;
		private int _skippedPointCount;
		private int _exportFeatureLineCount;
		private string? _slowestFeatureLineHandle;
		private long _slowestFeatureLineMs;
		/// <summary>
		/// Lot-set UUID whose inserts the static insertedPoints map holds; when the UUID changes,
		/// that map is cleared.
		/// </summary>
		private static string? insertedPointsBlockLotId;

		/// <summary>
		/// True once the idle handler is attached; the outcome then arrives later through
		/// CompleteExport.
		/// </summary>
		public bool IsExportScheduled { get; private set; }
		/// <summary>
		/// Set by the first CompleteExport; it stays null while the CAD write is still waiting for
		/// the idle event.
		/// </summary>
		public ExportResult? ImmediateResult { get; private set; }

		public UpdateGradingFeatureLines(
			BlockLots blockLots,
			SiteModel gradingSite,
			Stopwatch? exportStopwatch = null,
			DateTime? startedAtUtc = null,
			int messageCharacters = 0,
			long deserializationMs = 0,
			ExportResult? initialFailure = null)
		{
			_blockLots = blockLots;
			_gradingSite = gradingSite;
			// A stopwatch passed in lets total time include work done before construction, such as
			// deserialization.
			_exportStopwatch = exportStopwatch ?? Stopwatch.StartNew();
			_startedAtUtc = startedAtUtc ?? DateTime.UtcNow;
			_messageCharacters = messageCharacters;
			_deserializationMs = deserializationMs;
			_initialFailure = initialFailure;
		}

		/// <summary>
		/// Leaves the payload and site null, so Execute ends with the missing_block_lots validation
		/// failure.
		/// </summary>
		public UpdateGradingFeatureLines()
		{
			_exportStopwatch = Stopwatch.StartNew();
			_startedAtUtc = DateTime.UtcNow;
		}

		/// <summary>
		/// Order: started event, initial phases, early failure, validation, discovery, style setup,
		/// then reconciliation. The CAD write itself is deferred to Application.Idle, so a normal
		/// run returns here with no result yet.
		/// </summary>
		public void Execute()
		{
			SendStartedEvent();
			// Passes 0 as elapsed time so this phase marks the start of the timeline, not the
			// current stopwatch reading.
			RecordPhase("request_received", 0, null, 0);
			RecordPhase("payload_deserialized", _deserializationMs);

			if (_initialFailure != null)
			{
				CompleteExport(_initialFailure);
				return;
			}

			try
			{
				ExportResult? validationFailure = ValidateRequest();
				if (validationFailure != null)
				{
					CompleteExport(validationFailure);
					return;
				}

				// Clear surface elevation label points at the start of each run.
				GradingStateManager.SurfaceElevationLabelPoints.Clear();

				// The profiler covers discovery, style setup and reconciliation; its counts are
				// recorded before it is disposed.
				using (var profiler = new WorkflowProfiler(
					"CadExportPreparation",
					ProcessType.Grading))
				{
					List<ObjectId>? featureLineIds;
					var discoveryWatch = Stopwatch.StartNew();
					using (profiler.StartOperation("FeatureLineDiscovery"))
					{
						featureLineIds = GetFeatureLineIdsFromSite(_gradingSite.Name);
					}
					discoveryWatch.Stop();
					// A null list means the site was not found; the count is then 0.
					_sourceFeatureLineCount = featureLineIds?.Count ?? 0;
					RecordPhase("feature_lines_discovered", discoveryWatch.ElapsedMilliseconds);
					// An empty list is not a failure: reconciliation then does nothing, and the
					// idle step decides from zone geometry.
					if (featureLineIds == null)
					{
						CompleteExport(ExportResult.ValidationFailed("grading_site_not_found", $"Grading site '{_gradingSite.Name}' was not found."));
						return;
					}

					using (profiler.StartOperation("FeatureLineStyleSetup"))
					{
						// Runs before reconciliation, which sets
						// LayerManager.GRADED_FEATURELINES_STYLE_NAME on each processed feature
						// line and ignores a failure to do so.
						FeatureLineUtils.CreateFeatureLineStyle();
					}

					var reconciliationWatch = Stopwatch.StartNew();
					using (profiler.StartOperation("FeatureLineReconciliation"))
					{
						// Feature line edits happen inside this suspension scope; the using block
						// ends it, even when an exception is thrown.
						using (EdgeEventMonitor.SuspendProcessing("UpdateGradingFeatureLines.UpdateFeatureLines"))
						{
							UpdateFeatureLines(_blockLots, featureLineIds, profiler);
						}
					}
					reconciliationWatch.Stop();
					RecordPhase("feature_lines_reconciled", reconciliationWatch.ElapsedMilliseconds);
					RecordProfilerCounts(profiler);
				}

				// The handler removes itself on first run, so the export runs once. If an
				// exception is thrown before this line, no export is scheduled.
				Application.Idle += OnIdleCreateSurface;
				IsExportScheduled = true;
			}
			catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
			{
				CompleteExport(ExportResult.Failed("feature_line_reconciliation_failed", ex.Message, "feature_line_reconciliation", ex));
			}
		}

		/// <summary>
		/// Runs once on the first idle event. It locks the document, takes the reconciled ids, adds
		/// limit-of-grade lines and exports. The finally block makes sure a result is recorded and
		/// reported even after an early return.
		/// </summary>
		private void OnIdleCreateSurface(object? sender, EventArgs e)
		{
			// Removed before any work, so an exception below cannot make the handler run again on
			// the next idle event.
			Application.Idle -= OnIdleCreateSurface;
			var writeWatch = Stopwatch.StartNew();
			ExportResult? result = null;
			try
			{
				var doc = DocumentManager.ActiveDocument;
				if (doc == null)
				{
					result = ExportResult.Failed("active_document_unavailable", "The active AutoCAD document is unavailable.", "cad_write");
					return;
				}

				using (doc.LockDocument())
				using (EdgeEventMonitor.SuspendProcessing("UpdateGradingFeatureLines.ExportToCAD"))
				{
					// When not null, this is the list held by GradingStateManager itself, and
					// AddLimitOfGradeFeatureLines appends to it in place.
					var featureLineIdsForExport = GradingStateManager.FeatureLineIds ?? new List<ObjectId>();
					var zones = LotZoneBoundaryExtractor.ExtractZoneBoundaries(_blockLots);
					bool hasZoneGeometry = zones.Count > 0;

					// Skipped only when zones exist but nothing was reconciled. With 0 lines and 2
					// zones, only zones are exported. With 0 lines and 0 zones, limit-of-grade
					// lines are added and may alone be enough to export.
					if (featureLineIdsForExport.Count > 0 || !hasZoneGeometry)
					{
						AddLimitOfGradeFeatureLines(featureLineIdsForExport);
					}

					// Checked after limit-of-grade lines were added, so those alone count as
					// export geometry.
					if (featureLineIdsForExport.Count == 0 && !hasZoneGeometry)
					{
						result = ExportResult.ValidationFailed("no_export_geometry", "No feature lines or zone data are available for CAD export.");
						return;
					}

					result = ExportManager.ExportToCAD(featureLineIdsForExport, _blockLots);
					// Includes limit-of-grade lines; it stays 0 if ExportToCAD throws.
					_exportFeatureLineCount = featureLineIdsForExport.Count;
				}
			}
			catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
			{
				result = ExportResult.Failed("cad_write_exception", ex.Message, "cad_write", ex);
			}
			finally
			{
				writeWatch.Stop();
				// Also covers ExportToCAD returning null.
				result ??= ExportResult.Failed("cad_write_not_completed", "CAD export ended without a result.", "cad_write");
				RecordPhase("cad_write_completed", writeWatch.ElapsedMilliseconds, result);
				CompleteExport(result);
			}
		}

		/// <summary>
		/// Resolves each limit-of-grade handle and appends its id once. Handles that do not resolve
		/// are logged and skipped; Contains makes this a linear scan per handle.
		/// </summary>
		private void AddLimitOfGradeFeatureLines(List<ObjectId> featureLineIdsForExport)
		{
			var limitOfGradeHandles = _blockLots?.LimitOfGradeHandles;
			if (limitOfGradeHandles == null || limitOfGradeHandles.Count == 0) return;

			foreach (var handle in limitOfGradeHandles)
			{
				if (!ObjectHelpers.TryGetObjectIdFromHandle(handle, out ObjectId foundId))
				{
					GradingFeatureLinesLogger.Debug($"\n[LIMIT_OF_GRADE] Could not resolve handle {handle} to a valid feature line.\n");
					continue;
				}

				if (!featureLineIdsForExport.Contains(foundId))
				{
					featureLineIdsForExport.Add(foundId);
					GradingFeatureLinesLogger.Debug($"\n[LIMIT_OF_GRADE] Added feature line handle {handle} ({foundId}) to export list.\n");
				}
			}
		}

		/// <summary>
		/// Returns null when the site is missing. Execute also treats a null list from the handler
		/// as a missing site.
		/// </summary>
		private List<ObjectId>? GetFeatureLineIdsFromSite(string siteName)
		{
			var site = SiteManager.GetStaticSite(siteName);
			if (site == null)
			{
				GradingFeatureLinesLogger.Debug($"\nSite '{siteName}' not found. Please check if the site exists.\n");
				return null;
			}

			var featureLinesHandler = new FeatureLinesHandler(site);
			featureLinesHandler.Handle(FeatureLineProcessType.GetFeatureLinesFromSite);
			featureLinesHandler.Execute();
			return featureLinesHandler.FeatureLineIds;
		}

		/// <summary>
		/// Groups side and central lot lines by the feature line handle they reference. It skips
		/// limit-of-grade and unknown handles and reconciles each feature line once with all its
		/// valid lot lines. Reconciled ids go to GradingStateManager.FeatureLineIds.
		/// </summary>
		private void UpdateFeatureLines(BlockLots blockLots, List<ObjectId> featureLineIds, WorkflowProfiler profiler)
		{
			GradingFeatureLinesLogger.Debug("\nStarting feature line updates with transaction...\n");
			var currentGroup = blockLots.Uuid.ToString();
			// A new lot set clears insertedPoints, so a later cleanup never deletes points
			// inserted for another lot set. Example: lot set A inserts points; a run for B clears
			// them, so B cannot delete A's inserts.
			if (!string.Equals(insertedPointsBlockLotId, currentGroup, StringComparison.Ordinal))
			{
				insertedPoints.Clear();
				insertedPointsBlockLotId = currentGroup;
			}
			// The returned flag is passed down; when it is true, cleanup keeps points that would
			// otherwise be deleted.
			bool isFirstRunForBlocklot = GradingStateManager.SetBlockLotId(currentGroup);
			// Blank handles are dropped, and matching ignores case, as it does for the feature
			// line lookup below.
			var limitOfGradeHandles = blockLots.LimitOfGradeHandles
				?.Where(handle => !string.IsNullOrWhiteSpace(handle))
				.ToHashSet(StringComparer.OrdinalIgnoreCase)
				?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// A handle that occurs twice in featureLineIds throws here; Execute reports that as
			// feature_line_reconciliation_failed.
			var featureLinesById = featureLineIds.ToDictionary(id => id.Handle.ToString(), StringComparer.OrdinalIgnoreCase);
			// Null lots and null lot lines are skipped. Side lines are cast to SegmentModel so
			// both kinds group under one key, and lot ids are turned into strings for logging.
			var lotLinesByFeatureLineHandle = blockLots.Lots
				.Where(lot => lot != null)
				.SelectMany(lot => (lot.Elements.LotLinesSide ?? new List<LotLineSide>())
					.Cast<SegmentModel>()
					.Concat(lot.Elements.LotLinesCentral ?? new List<SegmentModel>())
					.Where(lotLine => lotLine != null)
					.Select(lotLine => new { LotId = $"{lot.Id}", LotLine = lotLine }))
				.GroupBy(entry => entry.LotLine.FeatureLineReferenceHandleId, StringComparer.OrdinalIgnoreCase);

			foreach (var featureLineGroup in lotLinesByFeatureLineHandle)
			{
				// Limit-of-grade boundaries are not reconciled here; the idle handler adds them to
				// the export.
				if (limitOfGradeHandles.Contains(featureLineGroup.Key))
				{
					GradingFeatureLinesLogger.Debug($"\n[LIMIT_OF_GRADE] Skipping source boundary {featureLineGroup.Key} during lot feature-line reconciliation.\n");
					continue;
				}
				// Blank or null keys and handles not found in the site land here and are only
				// logged.
				if (string.IsNullOrWhiteSpace(featureLineGroup.Key) || !featureLinesById.TryGetValue(featureLineGroup.Key, out var featureLineId))
				{
					GradingFeatureLinesLogger.Debug($"\nFeatureLineReferenceHandleId mismatch: {featureLineGroup.Key}\n");
					continue;
				}

				var validLotLines = new List<SegmentModel>();
				var lotIdsForFeatureLine = new HashSet<string>();
				foreach (var entry in featureLineGroup)
				{
					// A lot line whose own drawing handle no longer resolves is dropped. If none
					// remain, the feature line is neither changed nor exported.
					if (!ObjectHelpers.TryGetObjectIdFromHandle(entry.LotLine.HandleId, out _)) continue;
					validLotLines.Add(entry.LotLine);
					lotIdsForFeatureLine.Add(entry.LotId);
				}
				if (validLotLines.Count == 0) continue;

				// Lot ids are deduplicated and joined with commas, for log messages only.
				UpdateFeatureLine(validLotLines, featureLineId, string.Join(",", lotIdsForFeatureLine), isFirstRunForBlocklot, profiler);
				GradingStateManager.FeatureLineIds ??= new List<ObjectId>();
				if (!GradingStateManager.FeatureLineIds.Contains(featureLineId))
					GradingStateManager.FeatureLineIds.Add(featureLineId);
			}

			GradingFeatureLinesLogger.Debug("\nTransaction completed successfully\n");
		}

		/// <summary>
		/// Times one reconciliation and tracks the slowest; the comparison is strictly greater, so
		/// on a tie the first feature line stays recorded.
		/// </summary>
		private void UpdateFeatureLine(
			IReadOnlyCollection<SegmentModel> lotLines,
			ObjectId featureLineId,
			string lotIds,
			bool isFirstRunForBlocklot,
			WorkflowProfiler profiler)
		{
			var profileWatch = Stopwatch.StartNew();
			using (profiler.StartOperation($"ReconcileFeatureLine.{featureLineId.Handle}"))
			{
				ProcessFeatureLine(featureLineId, lotLines, lotIds, isFirstRunForBlocklot, profiler);
			}

			profileWatch.Stop();
			_processedFeatureLineCount++;
			if (profileWatch.ElapsedMilliseconds > _slowestFeatureLineMs)
			{
				_slowestFeatureLineMs = profileWatch.ElapsedMilliseconds;
				_slowestFeatureLineHandle = featureLineId.Handle.ToString();
			}
		}

		/// <summary>
		/// One transaction per feature line. For each target it computes Z, projects onto the curve
		/// and records a label point. It then finds or inserts a vertex at that XY and sets the
		/// payload's Z. Afterwards it deletes points it inserted earlier that are no longer
		/// targets, sets the style and commits.
		/// </summary>
		private void ProcessFeatureLine(
			ObjectId featureLineId,
			IReadOnlyCollection<SegmentModel> lotLines,
			string lotIds,
			bool isFirstRunForBlocklot,
			WorkflowProfiler profiler)
		{
			// Targets are deduplicated within tolerance and keep the order of the payload.
			var jsonPoints = ExtractJsonPoints(lotLines);
			// Every 2D match below, for vertices, labels and cleanup, uses this tolerance.
			var comparer = new CustomPoint2dComparer(DocumentManager.EndpointMatchTolerance);
			using (TransactionContext transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ProcessFeatureLine"))
			{
				Autodesk.Civil.DatabaseServices.FeatureLine featureLine;
				try
				{
					// An open failure is logged and the feature line skipped. The transaction is
					// still completed. An object that is not a feature line gives null and is
					// skipped the same way.
					featureLine = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction.GetObject(featureLineId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.FeatureLine;
				}
				catch (Exception ex)
				{
					GradingFeatureLinesLogger.Debug($"\n[SKIP] Cannot open FL {featureLineId.Handle}: {ex.Message}\n");
					transactionContext.Complete();
					return;
				}
				if (featureLine == null)
				{
					transactionContext.Complete();
					return;
				}
				GradingFeatureLinesLogger.Debug($"\n[INFO] Featureline {featureLineId.Handle.Value} found for lots: {lotIds}\n");
				var pointsInFeatureLine = featureLine.GetPoints(FeatureLinePointType.AllPoints);

				var existingPoints = Point3dUtils.GetNodeWrappers(pointsInFeatureLine);
				_existingPointCount += pointsInFeatureLine.Count;
				_jsonNodeCount += jsonPoints.Count;

				GradingFeatureLinesLogger.Debug($"\n[INFO] {pointsInFeatureLine.Count} points found in the featureline\n");
				GradingFeatureLinesLogger.Debug($"\n[INFO] {jsonPoints.Count} points found from the JSON file\n");

				GradingFeatureLinesLogger.Debug($"\n[POINTS-BEFORE] Featureline {featureLineId.Handle} existing points " +
										 $"({pointsInFeatureLine.Count}):\n{DescribePoints(pointsInFeatureLine)}\n");
				GradingFeatureLinesLogger.Debug($"\n[POINTS-JSON] Featureline {featureLineId.Handle} target JSON points " +
										 $"({jsonPoints.Count}):\n" +
										 string.Join("\n", jsonPoints.Select((n, i) =>
											 $"  [{i}] ({n.OriginalPosition.X}, {n.OriginalPosition.Y}, {n.OriginalPosition.Z})")) +
										 "\n");

				// Fewer than two points, or all points at one XY, leaves no segment to project
				// onto. Every target then counts as skipped, the loop runs over an empty sequence,
				// and cleanup and style still run.
				bool hasUsableSegment = FeatureLineHasUsableSegment(pointsInFeatureLine);
				if (!hasUsableSegment && jsonPoints.Count > 0)
				{
					_skippedPointCount += jsonPoints.Count;
					GradingFeatureLinesLogger.Debug($"\n[SKIP] Featureline {featureLineId.Handle} has no usable (non-degenerate) " +
											 $"segment; skipping all {jsonPoints.Count} JSON node(s) for this featureline\n");
				}

				long computeZTicks = 0;
				long projectTicks = 0;
				long lookupTicks = 0;
				long insertTicks = 0;
				long refreshTicks = 0;
				long setElevationTicks = 0;
				int setElevationWrites = 0;
				int setElevationSkips = 0;
				int nodeOrdinal = 0;

				foreach (var node in hasUsableSegment ? jsonPoints : Enumerable.Empty<NodeWrapper>())
				{
					nodeOrdinal++;
					GradingFeatureLinesLogger.Debug($"\n[NODE {nodeOrdinal}/{jsonPoints.Count}] JSON target=" +
											 $"({node.OriginalPosition.X}, {node.OriginalPosition.Y}, {node.OriginalPosition.Z}) on featureline {featureLineId.Handle}\n");
					long stageStart = Stopwatch.GetTimestamp();
					// A null result means no 3D point could be derived for the node's XY from the
					// current points, so the node is skipped.
					Point3dWrapper? computedPoint = Point3dUtils.ComputeZForNode(pointsInFeatureLine, node.Node2D);
					computeZTicks += Stopwatch.GetTimestamp() - stageStart;
					if (computedPoint == null)
					{
						_skippedPointCount++;
						GradingFeatureLinesLogger.Debug($"\n[SKIP] ComputeZForNode returned null for JSON node {node.Node2D}");
						continue;
					}

					stageStart = Stopwatch.GetTimestamp();
					// No value means the point does not lie on the feature line within 1e-06;
					// otherwise Item1 of the tuple is the point on the curve.
					var projectedPoint = Checker.IsPointOnCurve(featureLine, computedPoint.GetAutocadPoint3d(), false, 1e-06);
					projectTicks += Stopwatch.GetTimestamp() - stageStart;
					if (!projectedPoint.HasValue)
					{
						_skippedPointCount++;
						GradingFeatureLinesLogger.Debug($"\n[SKIP] Checker.IsPointOnCurve returned null for JSON node {node.Node2D}");
						continue;
					}

					var updatedPoint = new Point3dWrapper(projectedPoint.Value.Item1.X, projectedPoint.Value.Item1.Y, projectedPoint.Value.Item1.Z);

					// Each projected target is recorded as a label point, deduplicated in 2D,
					// whether or not a vertex is later changed.
					if (!GradingStateManager.SurfaceElevationLabelPoints.TryGetValue(featureLineId, out var labelPointSet))
					{
						labelPointSet = new HashSet<Point2dWrapper>(comparer);
						GradingStateManager.SurfaceElevationLabelPoints[featureLineId] = labelPointSet;
					}
					labelPointSet.Add(updatedPoint.Convert2d());

					Point2dWrapper point2D = updatedPoint.Convert2d();
					stageStart = Stopwatch.GetTimestamp();
					// Linear search matching vertices by XY only; their Z is ignored.
					int existingIndex = existingPoints.FindIndex(node => comparer.Equals(node.Node2D, point2D));
					lookupTicks += Stopwatch.GetTimestamp() - stageStart;

					if (existingIndex < 0)
					{
						// Set before the insert, so the point array is reloaded even when a
						// handled "already exists" error occurs; the vertex may then be found.
						// Exceptions not matched by the filters leave ProcessFeatureLine and reach
						// Execute's catch.
						bool refreshPointArray = false;
						long insertStart = Stopwatch.GetTimestamp();
						try
						{
							refreshPointArray = true;
							featureLine.InsertElevationPoint(updatedPoint.GetAutocadPoint3d());
							_insertedPointCount++;
							// Only points inserted here are tracked, and cleanup deletes only
							// tracked points.
							if (!insertedPoints.ContainsKey(featureLineId))
								insertedPoints[featureLineId] = new HashSet<Point3dWrapper>();
							insertedPoints[featureLineId].Add(updatedPoint);
							GradingFeatureLinesLogger.Debug($"\n[INSERT] Added elevation point at ({updatedPoint.X}, {updatedPoint.Y}, {updatedPoint.Z}) to featureline {featureLineId.Handle}");
						}
						catch (Exception ex) when (ex.Message.Contains("already a PI point") || ex.Message.Contains("already an elevation point"))
						{
							DocumentManager.DocumentEditor.WriteMessage($"\n[SKIP-INSERT] {ex.Message}: {updatedPoint} on featureline {featureLineId.Handle}\n");
						}
						catch (ArgumentException argEx) when (argEx.Message.IndexOf("already", StringComparison.OrdinalIgnoreCase) >= 0 ||
															   argEx.Message.Contains("before or on the start point") ||
															   argEx.Message.Contains("at or beyond the end point") ||
															   argEx.Message.Contains("after or on the end point"))
						{
							DocumentManager.DocumentEditor.WriteMessage($"\n[SKIP-INSERT] {argEx.Message} for point {updatedPoint} on featureline {featureLineId.Handle}\n");
						}
						finally
						{
							insertTicks += Stopwatch.GetTimestamp() - insertStart;
						}
						if (refreshPointArray)
						{
							long refreshStart = Stopwatch.GetTimestamp();
							// An insert shifts vertex indices, so the array and wrappers are
							// reloaded before the index is searched again.
							pointsInFeatureLine = featureLine.GetPoints(FeatureLinePointType.AllPoints);
							existingPoints = Point3dUtils.GetNodeWrappers(pointsInFeatureLine);
							existingIndex = existingPoints.FindIndex(node => comparer.Equals(node.Node2D, point2D));
							refreshTicks += Stopwatch.GetTimestamp() - refreshStart;
						}
					}
					else
					{
						GradingFeatureLinesLogger.Debug($"\n[UPDATE-ELEV] Point {updatedPoint} already exists – checking/updating elevation");
					}

					// Still missing after the attempt, for example when an insert at the start or
					// end point is rejected; the elevation is left unchanged.
					if (existingIndex < 0)
					{
						_skippedPointCount++;
						GradingFeatureLinesLogger.Debug($"\n[SKIP] Point {updatedPoint} could not be inserted or located on " +
												 $"featureline {featureLineId.Handle} after insert attempt\n");
					}

					if (existingIndex >= 0)
					{
						// The target elevation is the payload's Z; the projected point only gives
						// the location. Example: an existing 100.0004 against a target of 100.0
						// differs by 0.0004, which is at most 0.001, so nothing is written.
						double newElevation = node.OriginalPosition.Z;
						if (Math.Abs(pointsInFeatureLine[existingIndex].Z - newElevation) <= 0.001)
						{
							setElevationSkips++;
							GradingFeatureLinesLogger.Debug($"\n[OK] Point at index {existingIndex} on featureline {featureLineId.Handle} " +
													 $"already at target elevation {newElevation} (within tolerance); no change\n");
							continue;
						}

						long setElevationStart = Stopwatch.GetTimestamp();
						try
						{
							// The index points into the AllPoints array. After a write the arrays
							// are reloaded; a failed write skips the node without a message.
							featureLine.SetPointElevation(existingIndex, newElevation);
							setElevationWrites++;
							GradingFeatureLinesLogger.Debug($"\nPoint ({node.OriginalPosition.X}, {node.OriginalPosition.Y}, {newElevation}) set at elevation {newElevation} for featureline {featureLineId.Handle}\n");
							pointsInFeatureLine = featureLine.GetPoints(FeatureLinePointType.AllPoints);
							existingPoints = Point3dUtils.GetNodeWrappers(pointsInFeatureLine);
						}
						catch (Exception)
						{
							continue;
						}
						finally
						{
							setElevationTicks += Stopwatch.GetTimestamp() - setElevationStart;
						}
					}
				}
				// Ticks become milliseconds by integer division: with a Frequency of 10,000,000,
				// 25,000 ticks give 2 ms. Here points= is the count after the updates.
				profiler.Mark($"TIMING ReconcileFeatureLine.{featureLineId.Handle} " +
							  $"nodes={jsonPoints.Count} points={pointsInFeatureLine.Count} " +
							  $"computeZMs={computeZTicks * 1000 / Stopwatch.Frequency} " +
							  $"projectToCurveMs={projectTicks * 1000 / Stopwatch.Frequency} " +
							  $"pointLookupMs={lookupTicks * 1000 / Stopwatch.Frequency} " +
							  $"insertMs={insertTicks * 1000 / Stopwatch.Frequency} " +
							  $"refreshMs={refreshTicks * 1000 / Stopwatch.Frequency} " +
							  $"setElevationMs={setElevationTicks * 1000 / Stopwatch.Frequency} " +
							  $"elevationWrites={setElevationWrites} elevationSkips={setElevationSkips}");

				// Cleanup compares by XY only.
				List<Point2dWrapper> jsonPointsSet = jsonPoints.Select(j => j.Node2D).ToList();

				// Cleanup after insertion
				Point3dCollection elevationPoints = featureLine.GetPoints(FeatureLinePointType.ElevationPoint);
				var normalEdgePoints = Point3dUtils.GetNodeWrappers(elevationPoints);
				// Walks a snapshot taken before any deletion; each point is deleted by its
				// position, not by its index.
				for (int i = elevationPoints.Count - 1; i >= 0; i--)
				{
					Point2dWrapper featureNode2D = normalEdgePoints[i].Node2D;
					var point = elevationPoints[i];
					bool existsInJson = jsonPointsSet.Any(j => comparer.Equals(j, featureNode2D));
					bool isInserted = insertedPoints.TryGetValue(featureLineId, out var set);
					// A point is deleted only if it is no longer a target and this command
					// inserted it on this feature line earlier. Example: run 1 inserts at (10,5);
					// when run 2's payload lacks (10,5), run 2 deletes it.
					if (!existsInJson && isInserted && set.Any(pw => comparer.Equals(new NodeWrapper(pw).Node2D, featureNode2D)))
					{
						// On a first run the point stays, but it is still dropped from tracking
						// below, so later runs will not delete it either.
						if (isFirstRunForBlocklot)
						{
							GradingFeatureLinesLogger.Debug($"\n[INFO] Skipping elevation point deletion for first run of featureline {featureLineId.Handle}\n");
						}
						else
						{
							try
							{
								featureLine.DeleteElevationPoint(point);
								_deletedPointCount++;
								GradingFeatureLinesLogger.Debug($"\n[DELETE] Removed elevation point ({featureNode2D.X}, {featureNode2D.Y}) (index {i}) from featureline {featureLineId.Handle}\n");
							}
							catch (Exception)
							{
								// A failed delete skips the tracking removal below, so the point
								// stays tracked and is tried again on a later run.
								continue;
							}
						}
						var pointWrapper = set.FirstOrDefault(pw => comparer.Equals(new NodeWrapper(pw).Node2D, featureNode2D));
						if (pointWrapper != null)
						{
							set.Remove(pointWrapper);
							// Empty sets are removed, so the TryGetValue lookup above returns
							// false for this feature line from then on.
							if (set.Count == 0)
							{
								insertedPoints.Remove(featureLineId);
							}
						}
					}
				}

				// Holds PI points and is used only for the log lines below.
				Point3dCollection elevationPointsFinal = featureLine.GetPoints(FeatureLinePointType.PIPoint);
				Point3dCollection finalPoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
				GradingFeatureLinesLogger.Debug($"\n[SUMMARY] Lots {lotIds}: {jsonPoints.Count} JSON nodes, {elevationPointsFinal.Count} PI points in featureline {featureLineId.Handle}\n");
				GradingFeatureLinesLogger.Debug($"\n[POINTS-AFTER] Featureline {featureLineId.Handle} final PI points " +
										 $"({elevationPointsFinal.Count}):\n{DescribePoints(elevationPointsFinal)}\n" +
										 $"[POINTS-AFTER] Featureline {featureLineId.Handle} final all points " +
										 $"({finalPoints.Count}):\n{DescribePoints(finalPoints)}\n");
				try
				{
					// A failure to set the style is ignored, so the point edits are still
					// committed.
					featureLine.StyleName = LayerManager.GRADED_FEATURELINES_STYLE_NAME;
				}
				catch (Exception)
				{
				}
				transactionContext.Complete();
			}
		}

		/// <summary>
		/// Checks run in order and the first failure is returned. A missing active document is
		/// reported as Failed, not ValidationFailed; null means the request is complete.
		/// </summary>
		private ExportResult? ValidateRequest()
		{
			if (_blockLots == null)
				return ExportResult.ValidationFailed("missing_block_lots", "The lot-set export payload is missing.");
			if (_gradingSite == null || string.IsNullOrWhiteSpace(_gradingSite.Name))
				return ExportResult.ValidationFailed("missing_grading_site", "The grading site is missing.");
			if (_blockLots.ExportSettings == null)
				return ExportResult.ValidationFailed("missing_export_settings", "The lot-set export settings are missing.");
			if (string.IsNullOrWhiteSpace(_blockLots.Uuid))
				return ExportResult.ValidationFailed("missing_block_lots_uuid", "The lot-set UUID is missing.");
			if (DocumentManager.ActiveDocument == null)
				return ExportResult.Failed("active_document_unavailable", "The active AutoCAD document is unavailable.", "request_validation");
			return null;
		}

		private void SendStartedEvent()
		{
			// Sent before validation, so _blockLots may still be null here.
			TrySendProgress(WebSocketTask.ExportToCadStarted.Name, ExportManager.BuildExportProgressContext(_blockLots));
		}

		/// <summary>
		/// Stops the stopwatch before the "completed" phase so the reported total is final.
		/// Diagnostic keys overwrite context entries of the same name, and the event is sent at 100
		/// percent.
		/// </summary>
		private void CompleteExport(ExportResult result)
		{
			if (!_terminalGuard.TryComplete()) return;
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
				diagnostics);
			// Any status other than Succeeded sends the failed event.
			string taskName = result.Status == ExportStatus.Succeeded
				? WebSocketTask.ExportToCadSucceeded.Name
				: WebSocketTask.ExportToCadFailed.Name;
			var context = ExportManager.BuildExportProgressContext(_blockLots, result);
			foreach (var diagnostic in diagnostics)
			{
				context[diagnostic.Key] = diagnostic.Value;
			}
			TrySendProgress(taskName, context, 100);
		}

		/// <summary>
		/// A send failure or a missing server is logged, not thrown, so reporting an outcome never
		/// fails because of the socket.
		/// </summary>
		private static void TrySendProgress(string task, Dictionary<string, object?> context, int? percentage = null)
		{
			try
			{
				var server = global::Core.WebSocketServerManager.Server;
				if (server == null)
				{
					WebView2InitLogger.Instance.LogMessage($"[CAD Export] WebSocket server unavailable while sending {task}.");
					return;
				}
				server.SendProgress(task, percentage.HasValue ? percentage.Value : (double?)null, context);
			}
			catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
			{
				WebView2InitLogger.Instance.LogMessage($"[CAD Export] Failed to send WebSocket event {task}.", ex);
			}
		}

		private void RecordPhase(string phase, long durationMs, ExportResult? result = null)
		{
			RecordPhase(phase, durationMs, result, null);
		}

		/// <summary>
		/// Elapsed time defaults to the stopwatch's current reading, and each call sends the
		/// counters as they stand at that moment.
		/// </summary>
		private void RecordPhase(string phase, long durationMs, ExportResult? result, long? elapsedMs)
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
				BuildSummaryCounts());
		}

		/// <summary>
		/// A snapshot of the counters; the same map is the base for the diagnostics.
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
				["deserializationMs"] = _deserializationMs
			};
		}

		/// <summary>
		/// Adds the total time, the export count and a copy of the phase timings, so phases
		/// recorded later do not change this map. messageCharacters also appears under a snake_case
		/// key.
		/// </summary>
		private Dictionary<string, object?> BuildDiagnostics()
		{
			var diagnostics = BuildSummaryCounts();
			diagnostics["message_characters"] = _messageCharacters;
			diagnostics["total_elapsed_ms"] = _exportStopwatch.ElapsedMilliseconds;
			diagnostics["export_feature_line_count"] = _exportFeatureLineCount;
			diagnostics["phase_timings_ms"] = new Dictionary<string, long>(_phaseTimings);
			return diagnostics;
		}

		/// <summary>
		/// Called after reconciliation, while the profiler is still open.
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
		/// For each lot line it takes every sub-segment point, then the first two points of its
		/// segment. Every point must have at least three coordinates, and a point repeated within
		/// tolerance is kept once, at its first place.
		/// </summary>
		private List<NodeWrapper> ExtractJsonPoints(IEnumerable<SegmentModel> lotLines)
		{
			var jsonPoints = new List<NodeWrapper>();
			var comparator = new CustomPoint3dComparer(DocumentManager.EndpointMatchTolerance);
			foreach (var lotLine in lotLines)
			{
				foreach (var subSegment in lotLine.SubSegments ?? new List<SubSegment>())
				{
					foreach (var seg in subSegment.Segment ?? new List<List<double>>())
					{
						AddJsonPoint(new Point3dWrapper(seg[0], seg[1], seg[2]), jsonPoints, comparator);
					}
				}
				// Only the first two segment points are used; any further points are ignored.
				if (lotLine.Segment != null && lotLine.Segment.Count >= 2)
				{
					AddJsonPoint(new Point3dWrapper(lotLine.Segment[0][0], lotLine.Segment[0][1], lotLine.Segment[0][2]), jsonPoints, comparator);
					AddJsonPoint(new Point3dWrapper(lotLine.Segment[1][0], lotLine.Segment[1][1], lotLine.Segment[1][2]), jsonPoints, comparator);
				}
			}
			return jsonPoints;
		}

		/// <summary>
		/// True when some neighbouring pair differs in XY by more than 1e-6, compared as the
		/// squared distance against 1e-12. Example: (0,0) to (0,0.000001) gives exactly 1e-12,
		/// which is not greater, so false.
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
		/// Formats points for debug logging only.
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
		/// Linear scan of earlier targets, so extraction time grows with the square of the node
		/// count; the first occurrence wins.
		/// </summary>
		private void AddJsonPoint(Point3dWrapper point, List<NodeWrapper> jsonPoints, CustomPoint3dComparer comparator)
		{
			var tempNode = new NodeWrapper(point);
			if (!jsonPoints.Any(n => comparator.Equals(tempNode.OriginalPosition, n.OriginalPosition)))
			{
				jsonPoints.Add(tempNode);
			}
		}

		/// <summary>
		/// Outlives each command instance, so a later run for the same lot set can delete points an
		/// earlier run inserted; it is cleared when the lot set changes.
		/// </summary>
		private static Dictionary<ObjectId, HashSet<Point3dWrapper>> insertedPoints = new Dictionary<ObjectId, HashSet<Point3dWrapper>>();
	}
}
