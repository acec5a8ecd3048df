/*
 * Builds surfaces and their labels through an ISurfaceGateway, reporting each step to an
 * ISurfaceLogger. A main surface is built from the request's feature lines, and each non-pond zone
 * boundary gets its own surface. Pond and exclusion boundaries are then cut as holes into the
 * nearest ancestor zone surface, or into the main surface. Styles are resolved before any surface
 * is made. Zone surfaces are built before any holes, because hole targeting reads the
 * uuid-to-surface map that zone creation fills. Helpers also parse "project|owner" GUID manifest
 * entries into the set of owner ids for one project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands
{
    public static class SurfaceManagerCore
    {
        /// <summary>
        /// Caps how many ParentZoneUuid links ResolvePondTargetSurface follows, so a cycle among
        /// hole entries stops after 32 hops and falls back to the main surface.
        /// </summary>
        private const int MaxPondAncestorWalk = 32;

        /// <summary>
        /// Outcomes: skipped when there are neither feature lines nor zone boundaries; a failure
        /// when styles are incomplete or the main surface cannot be created; otherwise Ok with the
        /// main handle, or OkZoneOnly when only zones were given. A zone surface that fails to
        /// create is logged and skipped, not fatal.
        /// </summary>
        public static SurfaceCreationResult CreateSurfaceAndApplyLabels(
            SurfaceCreationRequest request,
            ISurfaceGateway gateway,
            ISurfaceLogger log)
        {
            // Road surface handles alone never start surface creation; they only add tie-in work
            // to surfaces made from feature lines or zones.
            bool hasFeatureLines = request.FeatureLines != null && request.FeatureLines.Count > 0;
            bool hasBlockLots = HasZoneBoundaries(request.BlockLots);
            bool hasRoadStructures = request.RoadSurfaceHandles != null && request.RoadSurfaceHandles.Count > 0;

            // Returns before style resolution, so the gateway is not called at all for an empty
            // request.
            if (!hasFeatureLines && !hasBlockLots)
            {
                log.Info("\nNo feature lines or zone boundaries provided. Surface creation skipped.");
                return SurfaceCreationResult.SkippedNoFeatureLines();
            }

            StyleSet styles = StyleResolver.Resolve(
                gateway,
                request.StyleNames,
                request.Settings,
                log);
            // An incomplete style set stops the run before any surface exists, returning the
            // resolver's failure.
            if (!styles.IsComplete)
            {
                return SurfaceCreationResult.FailedStyleResolution(styles.Failure.Value);
            }

            // Limit-of-grade handles are excluded from labeling before any label pass runs; the
            // value is null when BlockLots is null.
            gateway.ExcludeFromLabeling(request.BlockLots?.LimitOfGradeHandles);

            // ---- MAIN SURFACE ----
            SurfaceHandle mainHandle = SurfaceHandle.Null;
            if (hasFeatureLines)
            {
                log.Info($"\nSurface step: main-surface-create-start.");
                mainHandle = gateway.CreateSurface(request.MainSurfaceName, styles.Surface);
                // A null main handle aborts the whole run, so no zone surfaces or holes are built.
                // A null zone handle, by contrast, only skips that zone.
                if (mainHandle.IsNull)
                {
                    return SurfaceCreationResult.FailedMainSurfaceCreation();
                }

                log.Info($"\nSurface step: main-surface-create-complete.");

                // Road tie-in breaklines go in before the main-surface
                // breaklines and the surface boundary.
                List<ZonePoint> mainSurfaceBoundary = ToOuterRing(request.LotSetBoundary);
                // ToOuterRing returns an empty list when LotSetBoundary is null, when GetRings
                // throws, or when no ring has more than two points; the tie-in is then skipped
                // because it needs a footprint.
                bool runRoadTieIn = hasRoadStructures && mainSurfaceBoundary.Count > 0;
                if (hasRoadStructures && !runRoadTieIn)
                {
                    log.Info("\nRoad tie-in skipped for the main surface — no LotSetPolygon footprint to classify road rings against.");
                }
                if (runRoadTieIn)
                {
                    log.Info($"\nSurface step: main-road-tie-in-breaklines-start.");
                    gateway.AddRoadTieInBreaklines(mainHandle, request.RoadSurfaceHandles, mainSurfaceBoundary, request.FeatureLines, request.BlockLots?.LimitOfGradeHandles);
                    log.Info($"\nSurface step: main-road-tie-in-breaklines-complete.");
                }

                // FeatureLines is known to be non-null and non-empty here because hasFeatureLines
                // is true.
                log.Info($"\nSurface step: main-breaklines-start. Count: {request.FeatureLines.Count}.");
                gateway.AddBreaklines(mainHandle, request.FeatureLines);
                log.Info($"\nSurface step: main-breaklines-complete.");
                log.Info($"\nSurface step: main-limit-of-grade-breaklines-start.");
                gateway.AddLimitOfGradeBreaklines(mainHandle, request.BlockLots?.LimitOfGradeHandles, request.FeatureLines);
                log.Info($"\nSurface step: main-limit-of-grade-breaklines-complete.");

                // The boundary is optional; without it the main surface keeps its breaklines but
                // gets no outer boundary.
                if (request.LotSetBoundary != null)
                {
                    log.Info($"\nSurface step: main-boundary-start.");
                    gateway.AddSurfaceBoundary(mainHandle, request.LotSetBoundary);
                    log.Info($"\nSurface step: main-boundary-complete.");
                }

                // The road tie-in hide boundary is added after the surface boundary.
                if (runRoadTieIn)
                {
                    log.Info($"\nSurface step: main-road-tie-in-hide-boundary-start.");
                    gateway.AddRoadTieInHideBoundary(mainHandle, request.RoadSurfaceHandles, mainSurfaceBoundary, request.FeatureLines);
                    log.Info($"\nSurface step: main-road-tie-in-hide-boundary-complete.");
                }
            }
            else
            {
                log.Info("\nNo main feature lines provided — skipping main surface creation (zone-only export).");
            }

            // ---- STANDARD C3D STYLE EDITS ----
            try
            {
                log.Info($"\nSurface step: style-edits-start.");
                gateway.ApplyStandardStyleEdits(request.StyleNames);
                log.Info($"\nSurface step: style-edits-complete.");
            }
            catch (Exception ex)
            {
                log.Info($"\nApplyStandardStyleEdits failed (non-fatal, continuing): {ex.Message}");
            }

            // ---- ZONE SURFACES ----
            // Each non-pond zone boundary polygon gets its own TIN surface, so
            // no triangles connect edges across zones. Each surface gets a
            // unique name built from the zone type, a counter and, for nested
            // zones, the parent zone's surface name.
            var createdZoneSurfaces = new List<(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> zoneClosedRings)>();
            // Maps a zone's LotSetId to its surface so holes can find their target; the first
            // surface for a uuid wins.
            var zoneSurfacesByUuid = new Dictionary<string, SurfaceHandle>();
            List<ZoneBoundaryEntry> pondBoundaries = new List<ZoneBoundaryEntry>();
            // Holds hole entries as well as zones, so the ancestor walk can pass through nested
            // ponds; a later duplicate uuid overwrites the earlier entry here.
            var entriesByUuid = new Dictionary<string, ZoneBoundaryEntry>();

            if (hasBlockLots)
            {
                List<ZoneBoundaryEntry> rawBoundaries = request.BlockLots.ZoneBoundaries;
                // Deduplicating before the split keeps a repeated zone from getting two surfaces,
                // and a repeated pond from being cut twice.
                List<ZoneBoundaryEntry> boundaries = DeduplicateBoundaries(rawBoundaries);
                foreach (ZoneBoundaryEntry b in boundaries)
                {
                    string uid = b.LotSetId ?? string.Empty;
                    // Entries with no LotSetId are not indexed, so nothing can name them as a
                    // parent.
                    if (!string.IsNullOrEmpty(uid)) entriesByUuid[uid] = b;
                }

                List<ZoneBoundaryEntry> nonPondBoundaries = boundaries.Where(b => !IsHoleType(b)).ToList();
                pondBoundaries = boundaries.Where(IsHoleType).ToList();
                // All names are built before creation, so a child's name can embed its parent's
                // name whatever the creation order.
                Dictionary<string, string> zoneSurfaceNames = BuildZoneSurfaceNames(
                    nonPondBoundaries,
                    request.ZoneSurfaceName);

                log.Info($"\nZone boundaries found: {rawBoundaries.Count}, " +
                    $"after dedup: {boundaries.Count} ({nonPondBoundaries.Count} zones, {pondBoundaries.Count} ponds/exclusions). Creating one surface per unique zone.");

                for (int i = 0; i < nonPondBoundaries.Count; i++)
                {
                    string currentBoundaryUuid = nonPondBoundaries[i].LotSetId ?? string.Empty;
                    // Falls back to the base name plus the one-based position, e.g. "Zone_3" for
                    // index 2, when the boundary has no uuid.
                    string surfaceName = !string.IsNullOrEmpty(currentBoundaryUuid) && zoneSurfaceNames.TryGetValue(currentBoundaryUuid, out string assignedName)
                        ? assignedName
                        : $"{request.ZoneSurfaceName}_{i + 1}";
                    log.Info($"\nCreating zone surface: {surfaceName} (boundary {i + 1} of {nonPondBoundaries.Count})");

                    // The per-zone copy carries only this boundary and the high central points
                    // whose LotSetId matches it, while limit-of-grade handles are shared. A
                    // boundary with a null LotSetId matches points whose LotSetId is null.
                    var blockLotsForZone = new BlockLots
                    {
                        ZoneBoundaries = new List<ZoneBoundaryEntry> { nonPondBoundaries[i] },
                        ZoneHighCentralPoints = request.BlockLots.ZoneHighCentralPoints
                            ?.Where(point => point?.LotSetId == nonPondBoundaries[i].LotSetId)
                            .ToList(),
                        LimitOfGradeHandles = request.BlockLots.LimitOfGradeHandles
                    };
                    log.Info($"\nZone geometry prepared: BoundaryId: {currentBoundaryUuid}, " +
                        $"HighCentralPoints: {blockLotsForZone.ZoneHighCentralPoints?.Count ?? 0}.");

                    SurfaceHandle zoneHandle = gateway.CreateSurface(surfaceName, styles.Surface);
                    log.Info($"\nZone surface created: {!zoneHandle.IsNull} for {surfaceName}");
                    // A skipped zone never enters zoneSurfacesByUuid, so its ponds resolve past it
                    // to the main surface.
                    if (zoneHandle.IsNull)
                    {
                        log.Info($"\nSkipping zone surface {surfaceName} — creation returned null.");
                        continue;
                    }

                    // Road tie-in breaklines go in before the zone strategy;
                    // the road tie-in hide boundary is added after it.
                    List<ZonePoint> zoneBoundaryRing = hasRoadStructures
                        ? ToZonePoints(nonPondBoundaries[i].Points)
                        : null;
                    if (hasRoadStructures)
                    {
                        log.Info($"\nSurface step: zone-road-tie-in-breaklines-start. Zone: {surfaceName}.");
                        gateway.AddRoadTieInBreaklines(zoneHandle, request.RoadSurfaceHandles, zoneBoundaryRing, null,
                            blockLotsForZone.LimitOfGradeHandles);
                        log.Info($"\nSurface step: zone-road-tie-in-breaklines-complete. Zone: {surfaceName}.");
                    }

                    // RunZoneStrategy sits between the tie-in breaklines and the tie-in hide
                    // boundary, matching the order used for the main surface.
                    gateway.RunZoneStrategy(
                        zoneHandle,
                        blockLotsForZone,
                        request.ExportName,
                        request.UseZoneHighCentralPoints,
                        request.AddZoneCogoPoints);

                    if (hasRoadStructures)
                    {
                        log.Info($"\nSurface step: zone-road-tie-in-hide-boundary-start. Zone: {surfaceName}.");
                        gateway.AddRoadTieInHideBoundary(zoneHandle, request.RoadSurfaceHandles, zoneBoundaryRing, null);
                        log.Info($"\nSurface step: zone-road-tie-in-hide-boundary-complete. Zone: {surfaceName}.");
                    }

                    // Convert to closed ring form
                    var zoneClosedRings = ZoneGeometryBuilder.GetClosedBoundaries(blockLotsForZone)
                        .Select(r => (IReadOnlyList<ZonePoint>)r)
                        .ToList();
                    log.Info($"\nZone strategy complete for {surfaceName}; {zoneClosedRings.Count} boundary ring(s) for labeling.");
                    createdZoneSurfaces.Add((zoneHandle, zoneClosedRings));
                    if (!string.IsNullOrEmpty(currentBoundaryUuid))
                    {
                        // Because of the deduplication above, this branch is reached only when two
                        // boundaries share a uuid but have different geometry.
                        if (zoneSurfacesByUuid.ContainsKey(currentBoundaryUuid))
                        {
                            log.Info($"\nWARNING: duplicate zone boundary uuid {currentBoundaryUuid} — keeping the first surface for pond targeting.");
                        }
                        else
                        {
                            zoneSurfacesByUuid[currentBoundaryUuid] = zoneHandle;
                        }
                    }
                }

                log.Info($"\nZone surfaces complete. Total zone pairs: {createdZoneSurfaces.Count}");
            }
            else
            {
                log.Info("\nNo zone boundaries — skipping zone surface creation.");
            }

            // Groups holes by target surface so each target gets one batched call per gateway step
            // instead of one per pond.
            var createdPondTargetSurfaces = new List<(SurfaceHandle targetSurface, List<IReadOnlyList<ZonePoint>> pondHoles)>();

            foreach (ZoneBoundaryEntry pond in pondBoundaries)
            {
                string holeType = IsExclusion(pond) ? "exclusion" : "pond";
                SurfaceHandle target = ResolvePondTargetSurface(pond, entriesByUuid, zoneSurfacesByUuid, mainHandle);
                // The target is null only when no ancestor zone surface exists and the main
                // surface was never created (zone-only export).
                if (target.IsNull)
                {
                    log.Info($"\nSkipping {holeType} hole for {pond.LotSetId} — no target surface available.");
                    continue;
                }

                List<ZonePoint> pondHole = ToZonePoints(pond.Points);
                // Empty when every point has fewer than two coordinates.
                if (pondHole.Count == 0)
                {
                    log.Info($"\nSkipping {holeType} hole for {pond.LotSetId} — no boundary points.");
                    continue;
                }

                // Groups are matched by handle equality with a linear search.
                int groupIndex = createdPondTargetSurfaces.FindIndex(g => g.targetSurface.Equals(target));
                if (groupIndex < 0)
                {
                    createdPondTargetSurfaces.Add((target, new List<IReadOnlyList<ZonePoint>>()));
                    groupIndex = createdPondTargetSurfaces.Count - 1;
                }

                createdPondTargetSurfaces[groupIndex].pondHoles.Add(pondHole);
                log.Info($"\nQueued {holeType} hole for {pond.LotSetId}.");
            }

            // For each target, hole outlines are added as breaklines first, then cut as holes,
            // then breaklines are normalized ahead of the boundaries.
            foreach ((SurfaceHandle targetSurface, List<IReadOnlyList<ZonePoint>> pondHoles) in createdPondTargetSurfaces)
            {
                log.Info($"\nAdding pond/exclusion breakline(s) for {pondHoles.Count} hole(s).");
                gateway.AddPointBreaklines(targetSurface, pondHoles);
                log.Info($"\nCutting {pondHoles.Count} pond/exclusion hole(s) into target surface.");
                gateway.AddSurfaceHole(targetSurface, pondHoles);
                gateway.NormalizeBreaklinesBeforeBoundaries(targetSurface);
            }

            // ---- LABELS ----
            var mainFeatureLines = new List<FeatureLineHandle>(request.FeatureLines ?? new List<FeatureLineHandle>());
            // When zone labeling is off, the zone surfaces still exist but an empty list is handed
            // to the label pass.
            var labelZones = request.LabelZoneSurfaces
                ? createdZoneSurfaces
                : new List<(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> zoneClosedRings)>();
            var labelInputs = new LabelOrchestrator.Inputs(
                MainSurface: mainHandle,
                MainFeatureLines: mainFeatureLines,
                CreatedZoneSurfaces: labelZones,
                Styles: styles,
                Settings: request.Settings);

            log.Info("\nSurface step: labels-start.");
            LabelOrchestrator.ApplyLabels(labelInputs, gateway);
            log.Info("\nSurface step: labels-complete.");

            // Grading-limit spot and slope labels are placed only on the main surface, clipped by
            // LotSetBoundary; zone-only runs get none.
            if (!mainHandle.IsNull && request.Settings.SurfaceElevationPoints)
            {
                log.Info("\nSurface step: labels-spot-grading-limit-start.");
                gateway.AddSpotElevationLabelsForHandles(mainHandle, request.BlockLots?.LimitOfGradeHandles, styles.SpotLabel, styles.Marker, request.LotSetBoundary, null);
                log.Info("\nSurface step: labels-spot-grading-limit-complete.");
            }

            if (!mainHandle.IsNull && request.Settings.SurfaceSlopeLabels)
            {
                log.Info("\nSurface step: labels-slope-grading-limit-start.");
                gateway.AddSurfaceSlopeLabelsForHandles(mainHandle, request.BlockLots?.LimitOfGradeHandles, styles.SlopeLabel, request.LotSetBoundary, null);
                log.Info("\nSurface step: labels-slope-grading-limit-complete.");
            }

            // Return success if any surface/feature-line output was produced. A
            // zone-only export still has valid DWG output even though there was
            // no main polyline surface to create.
            return hasFeatureLines
                ? SurfaceCreationResult.Ok(mainHandle)
                : SurfaceCreationResult.OkZoneOnly();
        }

        /// <summary>
        /// Example with base "Zone": A (no parent, type "road") gives "Zone_road1"; B (no parent,
        /// no type) gives "Zone_2"; C (parent A, no type) gives "Zone_road1_sub1"; D (parent A,
        /// type "lot") gives "Zone_road1_lot2". A parent must appear earlier in the list, or the
        /// child is counted as top level.
        /// </summary>
        private static Dictionary<string, string> BuildZoneSurfaceNames(
            List<ZoneBoundaryEntry> boundaries,
            string baseName)
        {
            var result = new Dictionary<string, string>();
            var perParentCount = new Dictionary<string, int>();
            int topLevelCount = 0;

            foreach (ZoneBoundaryEntry boundary in boundaries)
            {
                string uuid = boundary.LotSetId ?? string.Empty;
                string parentUuid = boundary.ParentZoneUuid;

                // A parent that is unknown or listed later falls into the top-level branch and
                // takes the next top-level number.
                if (string.IsNullOrEmpty(parentUuid) || !result.TryGetValue(parentUuid, out string parentName))
                {
                    topLevelCount++;
                    result[uuid] = string.IsNullOrWhiteSpace(boundary.ZoneType)
                        ? $"{baseName}_{topLevelCount}"
                        : $"{baseName}_{boundary.ZoneType}{topLevelCount}";
                }
                else
                {
                    // The child counter is kept per parent and shared across child types, so
                    // siblings of different types number 1, 2, 3 in list order.
                    perParentCount.TryGetValue(parentUuid, out int childIndex);
                    childIndex++;
                    perParentCount[parentUuid] = childIndex;
                    string childType = string.IsNullOrWhiteSpace(boundary.ZoneType) ? "sub" : boundary.ZoneType;
                    result[uuid] = $"{parentName}_{childType}{childIndex}";
                }
            }

            return result;
        }

        // Drops boundaries without points and boundaries whose points match an
        // earlier one (rounded to 4 decimals), keeping the first in source order.
        private static List<ZoneBoundaryEntry> DeduplicateBoundaries(List<ZoneBoundaryEntry> source)
        {
            var result = new List<ZoneBoundaryEntry>();
            var seen = new HashSet<string>();

            foreach (ZoneBoundaryEntry entry in source)
            {
                if (entry?.Points == null || entry.Points.Count == 0)
                {
                    continue;
                }

                string signature = BuildBoundarySignature(entry.Points);
                // HashSet.Add returns false for a signature already seen, so later copies are
                // dropped.
                if (seen.Add(signature))
                {
                    result.Add(entry);
                }
            }

            return result;
        }

        /// <summary>
        /// Example: [1.23456, 2, 3.00004] becomes "1.2346,2,3;". The signature is order-sensitive,
        /// so the same ring started at another vertex counts as different; [1,2] ("1,2,;") and
        /// [1,2,0] ("1,2,0;") also differ. Points with fewer than two values add nothing.
        /// </summary>
        private static string BuildBoundarySignature(List<List<double>> points)
        {
            var builder = new StringBuilder();
            foreach (List<double> point in points)
            {
                if (point == null || point.Count < 2)
                {
                    continue;
                }

                builder.Append(Math.Round(point[0], 4)).Append(',');
                builder.Append(Math.Round(point[1], 4)).Append(',');
                if (point.Count > 2)
                {
                    builder.Append(Math.Round(point[2], 4));
                }

                builder.Append(';');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the owner ids of manifest entries whose project GUID equals projectId, compared
        /// case-insensitively. A projectId that is not a GUID yields an empty set, and unparsable
        /// entries are ignored.
        /// </summary>
        internal static HashSet<string> GetOwnedSurfaceIds(string projectId, IEnumerable<string> manifestEntries)
        {
            if (!Guid.TryParse(projectId, out Guid projectGuid))
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            // The "D" form (hyphenated, no braces) makes a braced or upper-case projectId match
            // the normalized entries.
            string projectKey = projectGuid.ToString("D");
            return new HashSet<string>(
                (manifestEntries ?? Enumerable.Empty<string>())
                    .Select(entry =>
                    {
                        return TryParseSurfaceManifestEntry(entry, out string parsedProjectId, out string parsedOwnerId)
                            ? new { ProjectId = parsedProjectId, OwnerId = parsedOwnerId }
                            : null;
                    })
                    .Where(entry => entry != null && entry.ProjectId.Equals(projectKey, StringComparison.OrdinalIgnoreCase))
                    .Select(entry => entry.OwnerId),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts exactly one '|' with a GUID on each side; both outputs are rewritten in
        /// lower-case "D" form, and both are null when parsing fails.
        /// </summary>
        internal static bool TryParseSurfaceManifestEntry(string entry, out string projectId, out string ownerId)
        {
            string[] parts = (entry ?? string.Empty).Split('|');
            if (parts.Length == 2
                && Guid.TryParse(parts[0], out Guid parsedProjectId)
                && Guid.TryParse(parts[1], out Guid parsedOwnerId))
            {
                projectId = parsedProjectId.ToString("D");
                ownerId = parsedOwnerId.ToString("D");
                return true;
            }

            projectId = null;
            ownerId = null;
            return false;
        }

        private static bool HasZoneBoundaries(BlockLots blockLots)
        {
            return blockLots?.ZoneBoundaries != null && blockLots.ZoneBoundaries.Count > 0;
        }

        private static bool IsPond(ZoneBoundaryEntry entry)
        {
            // The type match ignores case; a null entry or a null ZoneType is not a pond.
            return string.Equals(entry?.ZoneType, "pond", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsExclusion(ZoneBoundaryEntry entry)
        {
            return string.Equals(entry?.ZoneType, "exclusion", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsHoleType(ZoneBoundaryEntry entry)
        {
            return IsPond(entry) || IsExclusion(entry);
        }

        /// <summary>
        /// Walks up the parent chain until it finds a zone with a surface. For example, pond P with
        /// parent Q (a pond), whose parent Z has a surface, returns Z's surface. The result can be
        /// a null handle when the main surface was not created.
        /// </summary>
        private static SurfaceHandle ResolvePondTargetSurface(
            ZoneBoundaryEntry pond,
            Dictionary<string, ZoneBoundaryEntry> entriesByUuid,
            Dictionary<string, SurfaceHandle> zoneSurfacesByUuid,
            SurfaceHandle mainSurface)
        {
            string parentUuid = pond?.ParentZoneUuid;
            for (int hops = 0; hops < MaxPondAncestorWalk && !string.IsNullOrEmpty(parentUuid); hops++)
            {
                if (zoneSurfacesByUuid.TryGetValue(parentUuid, out SurfaceHandle zoneSurface))
                {
                    return zoneSurface;
                }

                // The walk stops at an unknown parent or at a non-hole zone without a surface,
                // falling back to the main surface instead of skipping that ancestor.
                if (!entriesByUuid.TryGetValue(parentUuid, out ZoneBoundaryEntry parentEntry) || !IsHoleType(parentEntry))
                {
                    break;
                }

                parentUuid = parentEntry.ParentZoneUuid;
            }

            return mainSurface;
        }

        // Build a closed 2D ring for the main surface boundary from the ring
        // with the largest absolute area.
        private static List<ZonePoint> ToOuterRing(IRingSource ringSource)
        {
            var result = new List<ZonePoint>();
            if (ringSource == null)
            {
                return result;
            }

            IReadOnlyList<IReadOnlyList<Point2dDto>> rings;
            try
            {
                rings = ringSource.GetRings();
            }
            catch (Exception)
            {
                return result;
            }

            if (rings == null || rings.Count == 0)
            {
                return result;
            }

            // Rings with fewer than three points are ignored, z is forced to 0, and the ring with
            // the largest absolute 2D area is chosen.
            List<ZonePoint> outer = rings
                .Where(r => r != null && r.Count > 2)
                .Select(r => r.Select(p => new ZonePoint(p.X, p.Y, 0.0)).ToList() as List<ZonePoint>)
                .OrderByDescending(RoadBorderRingSelector.AbsoluteArea2D)
                .FirstOrDefault();

            if (outer == null)
            {
                return result;
            }

            // The ring is closed by repeating its first point when the last differs.
            if (!outer[0].Equals(outer[outer.Count - 1]))
            {
                outer.Add(outer[0]);
            }

            return outer;
        }

        /// <summary>
        /// Converts raw coordinate lists to ZonePoints: z defaults to 0 when absent, entries with
        /// fewer than two values are skipped, and the ring is closed. A null input yields an empty
        /// list.
        /// </summary>
        private static List<ZonePoint> ToZonePoints(List<List<double>> points)
        {
            var result = new List<ZonePoint>();
            if (points == null)
            {
                return result;
            }

            foreach (List<double> point in points)
            {
                if (point == null || point.Count < 2)
                {
                    continue;
                }

                result.Add(new ZonePoint(
                    point[0],
                    point[1],
                    point.Count > 2 ? point[2] : 0.0));
            }

            if (result.Count > 0 && !result[0].Equals(result[result.Count - 1]))
            {
                result.Add(result[0]);
            }

            return result;
        }

    }
}
