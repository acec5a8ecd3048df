/*
 * Runs one export of a block of lots into Civil 3D and then checks what the export produced. Run
 * first validates the block's identity and zone data. It then deletes artifacts recorded in the
 * zone and grading state for the same export name. Next it generates curb, setback and swale
 * feature lines, drainage objects, lot and wall labels and a surface, and zooms the view to the
 * results. Generated feature lines are appended to one list that feeds the surface step and the
 * view selection. Each artifact category is then counted against an expectation derived from the
 * block data and settings, and any applicable mismatch makes the result a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Keeps no per-run data in its own fields; everything a run needs comes from the BlockLots
    /// argument and from the injected zone and grading state providers, which are read both during
    /// cleanup and during verification.
    /// </summary>
    public sealed class ExportCore
    {
        /// <summary>
        /// Passed to GetOrCreateSite; the site id it returns is handed to the curb, setback, swale
        /// and surface steps.
        /// </summary>
        private const string SiteName = "drtwrk_Site";

        /// <summary>
        /// Used to focus the window, to select and zoom, and for IsResident, which decides which
        /// handles count as actual during verification.
        /// </summary>
        private readonly IExportCadGateway _cad;
        private readonly IEditorOutput _editor;
        private readonly ISiteProvider _siteProvider;
        /// <summary>
        /// Supplies zone feature lines, cogo points and surfaces for an export; ZoneSurfaces is
        /// looked up by export name both for the view selection and for zone verification.
        /// </summary>
        private readonly IZoneStateProvider _zoneState;
        /// <summary>
        /// Supplies the setback, swale, curb and wall-label references and the drainage points that
        /// are removed at the start of each run.
        /// </summary>
        private readonly IGradingStateProvider _gradingState;
        private readonly IJsonMetadataReader _jsonMetadata;
        private readonly IExportCleanupService _cleanup;
        private readonly ICurbService _curbs;
        private readonly ISetbackService _setbacks;
        private readonly ISwaleService _swales;
        private readonly IDrainageService _drainage;
        private readonly ILotLabelService _lotLabels;
        private readonly IWallLabelService _wallLabels;
        private readonly ISurfaceService _surface;
        /// <summary>
        /// Optional structured trace sink; it is invoked only when the trace environment variable
        /// equals "1".
        /// </summary>
        private readonly Action<string, Dictionary<string, object>> _traceProgress;
        /// <summary>
        /// Optional; when it is null, the before and after visual checks are skipped through the
        /// null-conditional calls in Run.
        /// </summary>
        private readonly IExportVisualCheckService _visualCheck;

        /// <summary>
        /// Every service argument is required and a null one throws ArgumentNullException at
        /// construction; only the trace callback and the visual check may be left null.
        /// </summary>
        internal ExportCore(
            IExportCadGateway cad,
            IEditorOutput editor,
            ISiteProvider siteProvider,
            IZoneStateProvider zoneState,
            IGradingStateProvider gradingState,
            IJsonMetadataReader jsonMetadata,
            IExportCleanupService cleanup,
            ICurbService curbs,
            ISetbackService setbacks,
            ISwaleService swales,
            IDrainageService drainage,
            ILotLabelService lotLabels,
            IWallLabelService wallLabels,
            ISurfaceService surface,
            Action<string, Dictionary<string, object>> traceProgress = null,
            IExportVisualCheckService visualCheck = null)
        {
            _cad = cad ?? throw new ArgumentNullException(nameof(cad));
            _editor = editor ?? throw new ArgumentNullException(nameof(editor));
            _siteProvider = siteProvider ?? throw new ArgumentNullException(nameof(siteProvider));
            _zoneState = zoneState ?? throw new ArgumentNullException(nameof(zoneState));
            _gradingState = gradingState ?? throw new ArgumentNullException(nameof(gradingState));
            _jsonMetadata = jsonMetadata ?? throw new ArgumentNullException(nameof(jsonMetadata));
            _cleanup = cleanup ?? throw new ArgumentNullException(nameof(cleanup));
            _curbs = curbs ?? throw new ArgumentNullException(nameof(curbs));
            _setbacks = setbacks ?? throw new ArgumentNullException(nameof(setbacks));
            _swales = swales ?? throw new ArgumentNullException(nameof(swales));
            _drainage = drainage ?? throw new ArgumentNullException(nameof(drainage));
            _lotLabels = lotLabels ?? throw new ArgumentNullException(nameof(lotLabels));
            _wallLabels = wallLabels ?? throw new ArgumentNullException(nameof(wallLabels));
            _surface = surface ?? throw new ArgumentNullException(nameof(surface));
            _traceProgress = traceProgress;
            _visualCheck = visualCheck;
        }

        /// <summary>
        /// Returns a validation failure without touching CAD when the input is unusable, a failure
        /// when a step throws or verification finds a mismatch, and success otherwise. featureLines
        /// may be null or empty if the block yields zone boundaries; when it is non-null, the
        /// caller's list itself receives the generated lines.
        /// </summary>
        public ExportResult Run(List<FeatureLineHandle> featureLines, BlockLots blockLots)
        {
            if (blockLots == null)
            {
                _editor.WriteMessage("\nBlock lots not provided. Export skipped.");
                return ExportResult.ValidationFailed(
                    "missing_block_lots",
                    "Block lots not provided.");
            }

            // The export UUID must appear in ActiveProjectExportIds under a case-insensitive
            // comparison, so uuid "AB" matches an entry "ab"; a null inventory, a blank UUID or a
            // blank project id all fail here.
            if (string.IsNullOrWhiteSpace(blockLots.Uuid)
                || string.IsNullOrWhiteSpace(blockLots.ProjectId)
                || blockLots.ActiveProjectExportIds == null
                || !blockLots.ActiveProjectExportIds.Contains(
                    blockLots.Uuid,
                    StringComparer.OrdinalIgnoreCase))
            {
                _editor.WriteMessage("\nCAD export identity is incomplete. Refresh the project and try again.");
                return ExportResult.ValidationFailed(
                    "invalid_export_identity",
                    "Project ID, export UUID, and active project export inventory must agree.");
            }

            // Extraction runs before the emptiness check below, so an export with no supplied
            // feature lines can still proceed when the block data yields zone boundaries.
            var hasElementsZoneData = LotZoneBoundaryExtractor.HasElementsZoneData(blockLots);
            var extractedZoneBoundaries = LotZoneBoundaryExtractor.ExtractZoneBoundaries(blockLots);
            var extractedZoneHighCentralPoints = LotZoneBoundaryExtractor.ExtractZoneHighCentralPoints(blockLots);

            // Zone boundaries are overwritten with the extracted set on every run, while high
            // central points are replaced only when elements zone data exists, so existing points
            // survive otherwise.
            blockLots.ZoneBoundaries = extractedZoneBoundaries;

            if (hasElementsZoneData)
            {
                blockLots.ZoneHighCentralPoints = extractedZoneHighCentralPoints;
            }

            var hasSuppliedFeatureLines = featureLines != null && featureLines.Count > 0;
            var hasZoneBoundaries = blockLots.ZoneBoundaries != null && blockLots.ZoneBoundaries.Count > 0;

            // At least one source of geometry is needed: either supplied feature lines or
            // extracted zone boundaries.
            if (!hasSuppliedFeatureLines && !hasZoneBoundaries)
            {
                _editor.WriteMessage("\nNo existing feature lines provided and no zone data found. Export skipped.");
                return ExportResult.ValidationFailed(
                    "missing_feature_lines",
                    "No existing feature lines or zone data provided.");
            }

            // Standalone structures-only export: preserve zone walls for wall generation
            // Only clear walls if we have elevation feature lines (normal export flow)
            if (hasSuppliedFeatureLines && blockLots.ZoneWallStore != null && blockLots.ZoneWallStore.Count > 0)
            {
                // Replacing the store with an empty list also means CountWalls finds no zone walls
                // when verification computes the expected wall labels.
                blockLots.ZoneWallStore = new List<ZoneWall>();
            }

            // From here on featureLines is non-null. suppliedFeatureLines is a copy taken before
            // the curb, setback and swale lines are appended, so graded-line verification counts
            // only what the caller passed in.
            featureLines = featureLines ?? new List<FeatureLineHandle>();
            var suppliedFeatureLines = featureLines.ToList();

            try
            {
                // The export UUID serves as the export name for cleanup, generation, state
                // lookups, tracing and the visual check.
                var exportName = blockLots.Uuid;
                _visualCheck?.CaptureBeforeExport(exportName, blockLots);
                // Trace steps come in start and complete pairs; when a step throws, its complete
                // entry is absent from the log, which marks the step that failed.
                TraceExportStep(exportName, "focus-civil3d-start", featureLines, blockLots);
                _cad.FocusActiveCivil3DWindow();
                TraceExportStep(exportName, "focus-civil3d-complete", featureLines, blockLots);

                TraceExportStep(exportName, "site-start", featureLines, blockLots);
                var siteId = _siteProvider.GetOrCreateSite(SiteName);
                TraceExportStep(exportName, "site-complete", featureLines, blockLots);

                TraceExportStep(exportName, "cleanup-start", featureLines, blockLots);
                // Cleanup must come before generation: it deletes entities recorded for this
                // export name, so the new run does not leave the previous run's artifacts next to
                // its own.
                _cleanup.DeleteFeatureLines(exportName, _zoneState.ZoneFeatureLines);
                _cleanup.DeleteCogoPoints(exportName, _zoneState.ZoneCogoPoints);
                // Zone state is cleared only after the feature lines and cogo points it references
                // have been handed to cleanup.
                _zoneState.ClearZoneState(exportName);

                // Also clear any stale feature-line references left behind by earlier failed runs.
                _cleanup.DeleteFeatureLines(exportName, _gradingState.SetbackFeatureLines);
                _cleanup.DeleteLabels(exportName, _gradingState.SetbackLabels);
                _cleanup.DeleteFeatureLines(exportName, _gradingState.SwalesFeatureLines);
                _cleanup.DeleteLabels(exportName, _gradingState.WallLabels);
                _cleanup.DeleteFeatureLines(exportName, _gradingState.CurbFeatureLines);
                _gradingState.ClearDrainagePoints();
                TraceExportStep(exportName, "cleanup-complete", featureLines, blockLots);

                // Generate Curbs
                TraceExportStep(exportName, "curbs-start", featureLines, blockLots);
                IReadOnlyList<CadEntityHandle> surfaceIds = _jsonMetadata.GetSelectedSurfaceObjectIds();

                // A missing road surface is reported but does not stop the export; the curb and
                // surface steps still receive the null or empty list.
                if (surfaceIds == null || surfaceIds.Count == 0)
                {
                    _editor.WriteMessage("\n[ExportManager] No road surface selected for this project — road tie-in skipped.");
                }

                // Verification expects one curb line for each lot that has road boundary segments,
                // matching this mode.
                var curbLines = _curbs.GenerateCurbsFeatureLines(
                    exportName, blockLots, surfaceIds, siteId, CurbMode.RoadBoundarySegments);
                // Appending here puts curb lines into the set the surface is built from and into
                // the view selection.
                featureLines.AddRange(curbLines);
                TraceExportStep(exportName, "curbs-complete", featureLines, blockLots);

                // Without settings, a default ExportSettings decides which optional steps and
                // label flags apply.
                var settings = blockLots.ExportSettings ?? new ExportSettings();

                IReadOnlyList<FeatureLineHandle> setbackLines = null;
                // When SetbacksIn2d is off, setbackLines stays null; verification then treats it
                // as an empty list and marks the category not applicable.
                if (settings.SetbacksIn2d)
                {
                    TraceExportStep(exportName, "setbacks-start", featureLines, blockLots);
                    setbackLines = _setbacks.GenerateSetbackFeatureLines(exportName, blockLots, siteId);
                    featureLines.AddRange(setbackLines);
                    TraceExportStep(exportName, "setbacks-complete", featureLines, blockLots);
                }

                TraceExportStep(exportName, "swales-start", featureLines, blockLots);
                var swaleLines = _swales.GenerateSwaleFeatureLines(exportName, blockLots, siteId);
                featureLines.AddRange(swaleLines);
                TraceExportStep(exportName, "swales-complete", featureLines, blockLots);

                TraceExportStep(exportName, "drainage-start", featureLines, blockLots);
                // The returned count is compared in verification with the non-null DrainageCheck
                // points, but only when DrainageLabels is set.
                var drainageObjectCount = _drainage.SaveDrainagePoints(exportName, blockLots);
                TraceExportStep(exportName, "drainage-complete", featureLines, blockLots);

                var lotLabelOptions = BuildLotLabelOptions(settings);
                var wallLabelTypes = BuildWallLabelTypes(settings);

                TraceExportStep(exportName, "lot-labels-start", featureLines, blockLots);
                // Lot labels are placed even when no lot label flag is set; the options only
                // choose what each label shows.
                IReadOnlyList<CadEntityHandle> lotLabelIds = _lotLabels.PlaceLotLabels(
                    exportName, blockLots, lotLabelOptions);
                TraceExportStep(exportName, "lot-labels-complete", featureLines, blockLots);

                IReadOnlyList<CadEntityHandle> wallLabelIds = null;
                // Wall labels are placed only when at least one retaining or stem flag is set;
                // otherwise wallLabelIds stays null.
                if (wallLabelTypes != WallLabelTypes.None)
                {
                    TraceExportStep(exportName, "wall-labels-start", featureLines, blockLots);
                    wallLabelIds = _wallLabels.PlaceWallLabels(
                        exportName, blockLots, lotLabelOptions, wallLabelTypes);
                    TraceExportStep(exportName, "wall-labels-complete", featureLines, blockLots);
                }

                // Captured before the surface step. With no feature lines, no surface is expected:
                // a null surface id is neither reported nor counted as missing, and lot labels are
                // not verified.
                var hasSurfacePoints = featureLines.Count > 0;
                TraceExportStep(exportName, "surface-start", featureLines, blockLots);
                var surfaceId = _surface.CreateSurfaceAndApplyLabels(
                    exportName, featureLines, blockLots, siteId, surfaceIds);

                if (hasSurfacePoints && surfaceId.IsNull)
                {
                    _editor.WriteMessage($"\n[ExportManager] Surface creation failed.");
                }
                TraceExportStep(exportName, "surface-complete", featureLines, blockLots);

                TraceExportStep(exportName, "select-zoom-start", featureLines, blockLots);
                // The view selection is a copy of every supplied and generated line, plus the main
                // surface and any zone surfaces stored for this export.
                var viewHandles = new List<FeatureLineHandle>(featureLines);
                var viewCogoHandles = new List<CadEntityHandle> { surfaceId };
                if (_zoneState.ZoneSurfaces.TryGetValue(exportName, out var zoneSurface))
                {
                    viewCogoHandles.AddRange(zoneSurface);
                }

                // When no boundary has a usable point, viewMin and viewMax are null and are passed
                // on as such.
                TryComputeZoneBoundaryExtents(blockLots, out var viewMin, out var viewMax);
                _cad.SelectAndZoomFeatureLines(
                    viewHandles,
                    blockLots.LimitOfGradeHandles,
                    viewCogoHandles,
                    viewMin,
                    viewMax);
                TraceExportStep(exportName, "select-zoom-complete", featureLines, blockLots);

                _visualCheck?.VerifyAfterExport(
                    exportName,
                    blockLots,
                    surfaceId,
                    hasSurfacePoints);

                var verification = BuildVerification(
                    suppliedFeatureLines,
                    curbLines,
                    setbackLines,
                    swaleLines,
                    lotLabelIds,
                    wallLabelIds,
                    drainageObjectCount,
                    surfaceId,
                    blockLots,
                    hasSurfacePoints);
                // Only applicable categories whose counts differ fail, including counts above the
                // expectation; for example, 3 expected curbs with 4 resident ones also fails.
                var invalidCategories = verification.Categories
                    .Where(category => category.Applicable
                        && category.Expected != category.Actual)
                    .ToList();
                if (invalidCategories.Count > 0)
                {
                    var message = "Export completed with missing or invalid CAD artifacts: "
                        + string.Join("; ", invalidCategories.Select(category =>
                            $"{category.Name} expected={category.Expected} actual={category.Actual}"));
                    _editor.WriteMessage("\n[ExportManager] " + message);
                    // The failed result carries a verification rebuilt with a failed status and
                    // the same categories, so the caller can see every category, including those
                    // that matched.
                    return ExportResult.Failed(
                        "cad_artifact_verification_failed",
                        message,
                        "verification",
                        verification: new CadExportVerification(
                            "failed",
                            "cad_artifact_verification_failed",
                            message,
                            verification.Categories));
                }

                return ExportResult.Succeeded(verification);
            }
            catch (Exception ex)
            {
                _editor.WriteMessage($"\n[ExportManager] ExportToCAD failed: {ex.Message}");
                return ExportResult.Failed(
                    ex.GetType().Name,
                    ex.Message,
                    "export_to_cad",
                    exception: ex);
            }
        }

        /// <summary>
        /// Each enabled setting ORs in its own flag, so LotType and PadLabels alone give ShowType |
        /// ShowPad, and all settings off give None.
        /// </summary>
        private static LotLabelOptions BuildLotLabelOptions(ExportSettings s)
        {
            var o = LotLabelOptions.None;
            if (s.LotType) o |= LotLabelOptions.ShowType;
            if (s.FinishedFloor) o |= LotLabelOptions.ShowFinishedFloor;
            if (s.PadLabels) o |= LotLabelOptions.ShowPad;
            if (s.WallLabels) o |= LotLabelOptions.ShowWallPlaced;
            return o;
        }

        /// <summary>
        /// Builds the flag set from the six retaining and stem settings; the result is None when
        /// none of them is set, which makes Run skip wall label placement.
        /// </summary>
        private static WallLabelTypes BuildWallLabelTypes(ExportSettings s)
        {
            var t = WallLabelTypes.None;
            if (s.RetainingBottomOfWall) t |= WallLabelTypes.RetainingBow;
            if (s.RetainingTopOfWall) t |= WallLabelTypes.RetainingTow;
            if (s.RetainingWallType) t |= WallLabelTypes.RetainingWallType;
            if (s.StemBottomOfWall) t |= WallLabelTypes.StemBow;
            if (s.StemTopOfWall) t |= WallLabelTypes.StemTow;
            if (s.StemWallType) t |= WallLabelTypes.StemWallType;
            return t;
        }

        /// <summary>
        /// Computes the axis-aligned box around all zone boundary points. A point needs X and Y,
        /// and a missing Z counts as 0. For example, points [1,2] and [5,-3,10] give min (1,-3,0)
        /// and max (5,2,10). Null boundaries, null point lists and points with fewer than two
        /// values are skipped.
        /// </summary>
        private static bool TryComputeZoneBoundaryExtents(
            BlockLots blockLots,
            out ZonePoint min,
            out ZonePoint max)
        {
            var minX = 0.0;
            var minY = 0.0;
            var minZ = 0.0;
            var maxX = 0.0;
            var maxY = 0.0;
            var maxZ = 0.0;
            var any = false;

            void Update(double x, double y, double z)
            {
                // The first point seeds both min and max, so the initial zeros never pull the box
                // toward the origin.
                if (!any)
                {
                    minX = maxX = x;
                    minY = maxY = y;
                    minZ = maxZ = z;
                    any = true;
                    return;
                }

                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }

            foreach (var boundary in blockLots.ZoneBoundaries ?? new List<ZoneBoundaryEntry>())
            {
                foreach (var point in boundary?.Points ?? new List<List<double>>())
                {
                    if (point != null && point.Count >= 2)
                    {
                        Update(point[0], point[1], point.Count > 2 ? point[2] : 0.0);
                    }
                }
            }

            // Both outputs are null when no usable point was found, and the method then returns
            // false.
            min = any ? new ZonePoint(minX, minY, minZ) : null;
            max = any ? new ZonePoint(maxX, maxY, maxZ) : null;
            return any;
        }

        /// <summary>
        /// Builds nine categories. Expected counts are derived from the block data and settings
        /// rather than from what the generators returned, and actual counts come from the handles
        /// the gateway reports as resident.
        /// </summary>
        private CadExportVerification BuildVerification(
            IReadOnlyList<FeatureLineHandle> suppliedFeatureLines,
            IReadOnlyList<FeatureLineHandle> generatedCurbs,
            IReadOnlyList<FeatureLineHandle> setbackLines,
            IReadOnlyList<FeatureLineHandle> swaleLines,
            IReadOnlyList<CadEntityHandle> lotLabelIds,
            IReadOnlyList<CadEntityHandle> wallLabelIds,
            int drainageObjectCount,
            CadEntityHandle surfaceId,
            BlockLots blockLots,
            bool expectMainSurface)
        {
            // Expected swale lines are recounted from the swale data through
            // SwaleFeatureLinePaths.Generate, summed over every swale of every lot.
            var expectedSwaleLines = CountSwaleFeatureLines(blockLots);
            var wallLabelTypes = BuildWallLabelTypes(blockLots.ExportSettings ?? new ExportSettings());
            var expectedWallLabels = CountWalls(blockLots, wallLabelTypes);

            // Graded lines are always applicable with an expectation equal to the supplied count,
            // so any supplied line that is no longer resident fails the export.
            var categories = new List<CadExportCategory>
            {
                VerifyFeatureLines(
                    "graded_feature_lines",
                    true,
                    suppliedFeatureLines?.Count ?? 0,
                    suppliedFeatureLines),
                VerifyFeatureLines(
                    "generated_curbs",
                    CountLotsWithRoadBoundarySegments(blockLots) > 0,
                    CountLotsWithRoadBoundarySegments(blockLots),
                    generatedCurbs),
                VerifyFeatureLines(
                    "setback_feature_lines",
                    blockLots.ExportSettings != null && blockLots.ExportSettings.SetbacksIn2d,
                    CountLotsWithSetbacks(blockLots),
                    setbackLines),
                VerifyFeatureLines(
                    "swale_feature_lines",
                    expectedSwaleLines > 0,
                    expectedSwaleLines,
                    swaleLines),
                VerifyEntities(
                    "lot_labels",
                    expectMainSurface && BuildLotLabelOptions(
                        blockLots.ExportSettings ?? new ExportSettings()) != LotLabelOptions.None,
                    blockLots.Lots?.Count ?? 0,
                    lotLabelIds),
                VerifyEntities(
                    "wall_labels",
                    expectedWallLabels > 0,
                    expectedWallLabels,
                    wallLabelIds),
                VerifyCount(
                    "drainage_objects",
                    blockLots.ExportSettings?.DrainageLabels == true,
                    blockLots.DrainageCheck?.Count(point => point != null) ?? 0,
                    drainageObjectCount),
                VerifyZoneArtifacts(blockLots),
                VerifySurface(surfaceId, expectMainSurface)
            };

            // The status is "succeeded" even when counts differ; Run inspects the categories and
            // replaces this with a failed verification when needed.
            return new CadExportVerification("succeeded", null, null, categories);
        }

        /// <summary>
        /// A category that does not apply gets an expected count of 0, but its resident handles are
        /// still counted. For example, if applicable with 4 expected and 2 resident, the missing
        /// list is name[2] and name[3].
        /// </summary>
        private CadExportCategory VerifyFeatureLines(
            string name,
            bool applicable,
            int expected,
            IReadOnlyList<FeatureLineHandle> handles)
        {
            var normalizedExpected = applicable ? expected : 0;
            var resident = (handles ?? new List<FeatureLineHandle>())
                .Where(_cad.IsResident)
                .Select(HandleText)
                .ToList();
            return new CadExportCategory(
                name,
                applicable,
                normalizedExpected,
                resident.Count,
                resident,
                Missing(name, normalizedExpected, resident.Count));
        }

        /// <summary>
        /// When no surface is expected, the category is empty and not applicable. Otherwise exactly
        /// one resident surface is expected, and a non-resident one lists the category name as
        /// missing.
        /// </summary>
        private CadExportCategory VerifySurface(
            CadEntityHandle surfaceId,
            bool expectMainSurface)
        {
            if (!expectMainSurface)
            {
                return new CadExportCategory(
                    "created_surface",
                    false,
                    0,
                    0,
                    new List<string>(),
                    new List<string>());
            }

            var resident = _cad.IsResident(surfaceId);
            return new CadExportCategory(
                "created_surface",
                true,
                1,
                resident ? 1 : 0,
                resident ? new List<string> { HandleText(surfaceId) } : new List<string>(),
                resident ? new List<string>() : new List<string> { "created_surface" });
        }

        /// <summary>
        /// Same counting as VerifyFeatureLines, applied to entity handles such as labels and zone
        /// surfaces.
        /// </summary>
        private CadExportCategory VerifyEntities(
            string name,
            bool applicable,
            int expected,
            IReadOnlyList<CadEntityHandle> handles)
        {
            var normalizedExpected = applicable ? expected : 0;
            var resident = (handles ?? new List<CadEntityHandle>())
                .Where(_cad.IsResident)
                .Select(HandleText)
                .ToList();
            return new CadExportCategory(
                name,
                applicable,
                normalizedExpected,
                resident.Count,
                resident,
                Missing(name, normalizedExpected, resident.Count));
        }

        /// <summary>
        /// Compares plain counts that have no handles behind them, so the category is marked as not
        /// requiring handle evidence.
        /// </summary>
        private static CadExportCategory VerifyCount(
            string name,
            bool applicable,
            int expected,
            int actual)
        {
            var normalizedExpected = applicable ? expected : 0;
            return new CadExportCategory(
                name,
                applicable,
                normalizedExpected,
                actual,
                new List<string>(),
                Missing(name, normalizedExpected, actual),
                requiresHandleEvidence: false);
        }

        /// <summary>
        /// The comparison ignores case, and a null entry or a null zone type gives false.
        /// </summary>
        private static bool IsPondBoundary(ZoneBoundaryEntry entry)
        {
            return string.Equals(
                entry?.ZoneType,
                "pond",
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsExclusionBoundary(ZoneBoundaryEntry entry)
        {
            return string.Equals(
                entry?.ZoneType,
                "exclusion",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects one resident zone handle for each boundary that is neither a pond nor an
        /// exclusion; three boundaries with one pond expect 2. Actual handles come from
        /// ZoneSurfaces stored under the export UUID.
        /// </summary>
        private CadExportCategory VerifyZoneArtifacts(BlockLots blockLots)
        {
            var expectedMacroBoundaries = blockLots.ZoneBoundaries?.Count(entry =>
                !IsPondBoundary(entry)
                && !IsExclusionBoundary(entry)) ?? 0;
            var zoneFeatureLines = _zoneState.ZoneSurfaces.TryGetValue(
                blockLots.Uuid,
                out var handles)
                ? handles
                : new List<CadEntityHandle>();

            return VerifyEntities(
                "zone_boundary_feature_lines",
                expectedMacroBoundaries > 0,
                expectedMacroBoundaries,
                zoneFeatureLines);
        }

        /// <summary>
        /// Names the slots from actual up to expected minus one, so expected 3 and actual 1 give
        /// name[1] and name[2]; the list is empty when actual is at least expected.
        /// </summary>
        private static List<string> Missing(string name, int expected, int actual)
        {
            var missing = new List<string>();
            for (var index = actual; index < expected; index++)
            {
                missing.Add($"{name}[{index}]");
            }
            return missing;
        }

        /// <summary>
        /// A null tag yields an empty string, so such handles still count toward the resident
        /// total.
        /// </summary>
        private static string HandleText(FeatureLineHandle handle) => handle.Tag?.ToString() ?? string.Empty;
        private static string HandleText(CadEntityHandle handle) => handle.Tag?.ToString() ?? string.Empty;

        /// <summary>
        /// Null lots or elements count as having no segments, because the lifted comparison with a
        /// null count is false.
        /// </summary>
        private static int CountLotsWithRoadBoundarySegments(BlockLots blockLots)
            => blockLots?.Lots?.Count(lot => lot?.Elements?.RoadBoundarySegments?.Count > 0) ?? 0;

        /// <summary>
        /// A lot counts once if it has either setback segments or setback lines, even when it has
        /// both.
        /// </summary>
        private static int CountLotsWithSetbacks(BlockLots blockLots)
            => blockLots?.Lots?.Count(lot =>
                lot?.Elements?.SetbackSegments?.Count > 0 ||
                lot?.Elements?.SetbackLines?.Count > 0) ?? 0;

        private static int CountSwaleFeatureLines(BlockLots blockLots)
            => blockLots?.Lots?.Sum(lot =>
                lot?.Elements?.Swales?.Sum(swale => SwaleFeatureLinePaths.Generate(swale).Count) ?? 0) ?? 0;

        /// <summary>
        /// Counts lot walls that have at least one point and whose type is rendered for the flags,
        /// plus the non-empty segments of each rendered zone wall. For example, two rendered lot
        /// walls and a zone wall with segments of sizes 3, 0 and 2 give 2 + 2 = 4.
        /// </summary>
        private static int CountWalls(BlockLots blockLots, WallLabelTypes types)
        {
            var domain = new WallLabelDomain();
            var lotCount = blockLots?.Lots?.Sum(lot =>
                    lot?.Elements?.Wall?.Count(wall =>
                        wall?.Points?.Count > 0 && domain.ShouldRenderWall(wall.Type, types)) ?? 0) ?? 0;

            var zoneCount = blockLots?.ZoneWallStore?.Sum(zone =>
            {
                if (!domain.ShouldRenderWall(zone?.WallType, types))
                {
                    return 0;
                }
                return zone?.Geometry?.WallSegments?.Count(segment => segment?.Count > 0) ?? 0;
            }) ?? 0;

            return lotCount + zoneCount;
        }

        /// <summary>
        /// Writes the trimmed message to the logger on every call; the editor message and the
        /// structured callback are added only when the trace environment variable is "1".
        /// </summary>
        private void TraceExportStep(
            string exportName,
            string step,
            IReadOnlyCollection<FeatureLineHandle> featureLines,
            BlockLots blockLots)
        {
            var message =
                $"\n[ExportManager][trace] {step} export={exportName ?? "unknown"} " +
                $"lotSet={blockLots?.LotSetId ?? "unknown"} lots={blockLots?.Lots?.Count ?? 0} " +
                $"featureLines={featureLines?.Count ?? 0}";
            var logMessage = message.Trim();
            WebView2InitLogger.Instance.LogMessage(logMessage);

            if (Environment.GetEnvironmentVariable("EVMENIX_E2E_CAD_EXPORT_TRACE") != "1")
            {
                return;
            }

            _editor.WriteMessage(message);
            _traceProgress?.Invoke(
                "ExportToCadTrace",
                new Dictionary<string, object>
                {
                    ["step"] = step,
                    ["exportName"] = exportName ?? "unknown",
                    ["blockLotsUuid"] = blockLots?.Uuid,
                    ["lotSetId"] = blockLots?.LotSetId,
                    ["exportSessionId"] = blockLots?.ExportSessionId,
                    ["lotCount"] = blockLots?.Lots?.Count ?? 0,
                    ["featureLineCount"] = featureLines?.Count ?? 0
                });
        }
    }
}
