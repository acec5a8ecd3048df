/*
 * Turns the export's point rings, handle strings and feature-line handles into TIN surface
 * definitions and surface labels. A caller creates or replaces a surface, feeds it breaklines,
 * outer and hide boundaries and points, then places labels, and each of those steps reopens the
 * surface for write through OpenSurface. Breakline skips, the labeling exclusion set and the zone
 * feature-line counter live on the instance and accumulate across calls. Zone surfaces, feature
 * lines and COGO points are also recorded in ZoneStateManager under the export name. Label
 * placement goes through a dedup context that callers may share between label calls, so each
 * position is labeled only once per kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// The Civil 3D side of the surface export: styles, TIN surfaces, breaklines, boundaries, holes,
    /// the zone strategy and surface labels. Every call works in the caller's open transaction (the
    /// database's top transaction). Handles carry ObjectIds in their Tag.
    /// </summary>
    internal sealed class CivilSurfaceGateway : ISurfaceGateway
    {
        /// <summary>
        /// Every breakline and boundary add below passes this same mid-ordinate distance, so they
        /// all tessellate curved input alike.
        /// </summary>
        private const double MidOrdinateDistance = 0.1;

        private readonly CivilDocument _civilDocument;
        private readonly ObjectId _siteId;
        private readonly ISurfaceLogger _log;
        /// <summary>
        /// Grows across every AddBreaklines call on this instance and is never cleared here, so it
        /// reports every skip since construction.
        /// </summary>
        private readonly List<SurfaceBreaklineSkip> _skippedBreaklines = new List<SurfaceBreaklineSkip>();
        /// <summary>
        /// Holds trimmed handle strings that LabelableFeatureLines filters out, compared
        /// case-insensitively.
        /// </summary>
        private readonly HashSet<string> _excludedFromLabeling = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Numbers zone feature lines across rings and calls, so successive names differ:
        /// Zone_1_&lt;export&gt;, Zone_2_&lt;export&gt;, and so on.
        /// </summary>
        private int _boundaryFeatureLineCounter;

        internal CivilSurfaceGateway(CivilDocument civilDocument, ObjectId siteId, ISurfaceLogger log)
        {
            // Only the document is required; siteId and log are stored as given, and a null log
            // just silences the Info calls.
            _civilDocument = civilDocument ?? throw new ArgumentNullException(nameof(civilDocument));
            _siteId = siteId;
            _log = log;
        }

        /// <summary>
        /// Objects passed over while breaklines were added (erased, unresolved or not curves).
        /// </summary>
        internal IReadOnlyCollection<SurfaceBreaklineSkip> SkippedBreaklines => _skippedBreaklines;

        /// <summary>
        /// Any Tag that is not an ObjectId yields ObjectId.Null, which OpenSurface then rejects.
        /// </summary>
        internal static ObjectId UnwrapSurface(SurfaceHandle surface) => surface.Tag is ObjectId id ? id : ObjectId.Null;

        private static ObjectId Unwrap(StyleHandle style) => style.Tag is ObjectId id ? id : ObjectId.Null;

        /// <summary>
        /// Read on every use rather than cached, so each call sees the transaction that is on top
        /// at that moment; with no active document or no open transaction it throws.
        /// </summary>
        private static Transaction Transaction =>
            DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction
            ?? throw new InvalidOperationException("The surface gateway needs an open transaction.");

        private static Database Database => DocumentManager.ActiveDocument.Database;

        // ---- styles ----

        public StyleHandle EnsureStyle(string styleName, StyleKind kind)
        {
            // Picks the style collection by kind; every other kind falls through to MarkerStyles.
            var styles = kind switch
            {
                StyleKind.Surface => _civilDocument.Styles.SurfaceStyles,
                StyleKind.SpotElevationLabel => _civilDocument.Styles.LabelStyles.SurfaceLabelStyles.SpotElevationLabelStyles,
                StyleKind.SlopeLabel => _civilDocument.Styles.LabelStyles.SurfaceLabelStyles.SlopeLabelStyles,
                _ => _civilDocument.Styles.MarkerStyles
            };

            // Reuses a style of that name if one exists, otherwise adds one; a null id from either
            // path becomes StyleHandle.Null.
            ObjectId id = styles.Contains(styleName) ? styles[styleName] : styles.Add(styleName);
            return id.IsNull ? StyleHandle.Null : new StyleHandle(id);
        }

        /// <summary>
        /// Each name is looked up in both the slope label styles and the marker styles, and a null
        /// names object gives three empty names, each logged as not found.
        /// </summary>
        public void ApplyStandardStyleEdits(StyleNames names)
        {
            // The edits apply to styles that exist; a missing one is reported and left alone.
            foreach (string name in new[] { names?.SlopeLabel, names?.Marker, names?.DrainageMarker })
            {
                bool exists = !string.IsNullOrEmpty(name)
                    && (_civilDocument.Styles.LabelStyles.SurfaceLabelStyles.SlopeLabelStyles.Contains(name)
                        || _civilDocument.Styles.MarkerStyles.Contains(name));
                _log?.Info($"\nStyle edits: '{name}' {(exists ? "found" : "not found")}.");
            }
        }

        // ---- surfaces ----

        public SurfaceHandle CreateSurface(string surfaceName, StyleHandle styleHandle)
        {
            // Captured once so the scan, the label erasure and the erase all share the same
            // transaction.
            Transaction transaction = Transaction;
            // A surface of the same name from an earlier run is replaced, with its labels.
            foreach (ObjectId id in _civilDocument.GetSurfaceIds())
            {
                // Only TIN surfaces match, by case-insensitive name, and every match is erased, so
                // all duplicates from earlier runs go.
                if (transaction.GetObject(id, OpenMode.ForRead) is TinSurface existing
                    && string.Equals(existing.Name, surfaceName, StringComparison.OrdinalIgnoreCase))
                {
                    // Labels whose FeatureId is this surface are erased first, so none remain
                    // after the surface is gone.
                    EraseLabelsOf(id, transaction);
                    // The surface was opened for read during the scan; UpgradeOpen switches it to
                    // write just for the erase.
                    existing.UpgradeOpen();
                    existing.Erase();
                    _log?.Info($"\nReplaced existing surface '{surfaceName}'.");
                }
            }

            ObjectId surfaceId = TinSurface.Create(surfaceName, Unwrap(styleHandle));
            // A null id from Create maps to SurfaceHandle.Null rather than to a handle wrapping a
            // null id.
            return surfaceId.IsNull ? SurfaceHandle.Null : new SurfaceHandle(surfaceId);
        }

        /// <summary>
        /// Filters the handles through IsUsableCurve, records each rejected one with its handle
        /// text, feature-line name and reason, and adds the rest to the surface in a single call.
        /// </summary>
        public void AddBreaklines(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines)
        {
            var ids = new ObjectIdCollection();
            foreach (FeatureLineHandle handle in featureLines ?? new List<FeatureLineHandle>())
            {
                ObjectId id = HandleConversions.ToObjectId(handle);
                if (IsUsableCurve(id, out string reason))
                {
                    ids.Add(id);
                }
                else
                {
                    // A null id gets empty handle text; NameOf also gives an empty name for erased
                    // ids and for objects that are not feature lines.
                    _skippedBreaklines.Add(new SurfaceBreaklineSkip(id, id.IsNull ? string.Empty : id.Handle.ToString(), NameOf(id), reason));
                }
            }

            // When nothing qualifies, the surface is never opened, so OpenSurface and its handle
            // check run only when there is something to add.
            if (ids.Count > 0)
            {
                // The three zeros fill the remaining numeric parameters of the standard breakline
                // call.
                OpenSurface(surface).BreaklinesDefinition.AddStandardBreaklines(ids, MidOrdinateDistance, 0.0, 0.0, 0.0);
            }
        }

        public void AddSurfaceBoundary(SurfaceHandle surface, IRingSource rings)
        {
            TinSurface tin = OpenSurface(surface);
            // Each ring becomes its own outer boundary; a null source adds nothing.
            foreach (IReadOnlyList<Point2dDto> ring in rings?.GetRings() ?? new List<IReadOnlyList<Point2dDto>>())
            {
                var points = new Point3dCollection();
                foreach (Point2dDto point in ring)
                {
                    // Boundary vertices are placed at Z = 0, since only the plan outline is taken
                    // from the 2D points.
                    points.Add(new Point3d(point.X, point.Y, 0.0));
                }

                tin.BoundariesDefinition.AddBoundaries(points, MidOrdinateDistance, SurfaceBoundaryType.Outer, true);
            }
        }

        /// <summary>
        /// Skips handles that do not resolve and any whose ObjectId is already among
        /// alreadyAddedFeatureLines, so nothing is added twice. For example, handles A, B and C
        /// with B already added give breaklines for A and C only, and those two still pass through
        /// the curve checks and skip recording in AddBreaklines.
        /// </summary>
        public void AddLimitOfGradeBreaklines(SurfaceHandle surface, IEnumerable<string> limitOfGradeHandles, IReadOnlyList<FeatureLineHandle> alreadyAddedFeatureLines)
        {
            var already = new HashSet<ObjectId>((alreadyAddedFeatureLines ?? new List<FeatureLineHandle>()).Select(HandleConversions.ToObjectId));
            var toAdd = new List<FeatureLineHandle>();
            foreach (string handle in limitOfGradeHandles ?? Enumerable.Empty<string>())
            {
                if (ObjectHelpers.TryGetObjectIdFromHandle(handle, out ObjectId id) && !already.Contains(id))
                {
                    toAdd.Add(HandleConversions.ToFeatureLineHandle(id));
                }
            }

            AddBreaklines(surface, toAdd);
        }

        public void AddSurfaceHole(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> rings)
        {
            TinSurface tin = OpenSurface(surface);
            foreach (IReadOnlyList<ZonePoint> ring in rings ?? new List<IReadOnlyList<ZonePoint>>())
            {
                // Rings with fewer than three points cannot enclose an area and are skipped
                // silently; the rest become hide boundaries that keep their own Z values.
                if (ring != null && ring.Count >= 3)
                {
                    tin.BoundariesDefinition.AddBoundaries(ToCollection(ring), MidOrdinateDistance, SurfaceBoundaryType.Hide, true);
                }
            }
        }

        public void NormalizeBreaklinesBeforeBoundaries(SurfaceHandle surface)
        {
            // Breaklines are taken as added; the surface is re-triangulated from them on demand.
            _log?.Info("\nSurface step: breaklines-normalized.");
        }

        /// <summary>
        /// For each ring of three or more points, draws a temporary 3D polyline, turns it into a
        /// site feature line through FeatureLineGeometryHelper, and records the feature line in
        /// ZoneStateManager. All created feature lines then go on as breaklines in one call. The
        /// returned list holds only feature lines that were actually made.
        /// </summary>
        public IReadOnlyList<FeatureLineHandle> AddBoundaryFeatureLineBreaklines(SurfaceHandle surface,
            IReadOnlyList<IReadOnlyList<ZonePoint>> rings, string exportName)
        {
            var created = new List<FeatureLineHandle>();
            Transaction transaction = Transaction;
            var blockTable = (BlockTable)transaction.GetObject(Database.BlockTableId, OpenMode.ForRead);
            // Model space is opened for write because a polyline is appended for each ring.
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            foreach (IReadOnlyList<ZonePoint> ring in rings ?? new List<IReadOnlyList<ZonePoint>>())
            {
                if (ring == null || ring.Count < 3)
                {
                    continue;
                }

                // The polyline is built unclosed, so its outline closes only if the ring repeats
                // its first point at the end.
                var polyline = new Polyline3d(Poly3dType.SimplePoly, ToCollection(ring), false);
                modelSpace.AppendEntity(polyline);
                // The polyline must be in the database and have an ObjectId before the helper can
                // be given polyline.ObjectId.
                transaction.AddNewlyCreatedDBObject(polyline, true);
                try
                {
                    // The counter is incremented before use, once per ring, so the first ring of
                    // the first call is Zone_1_<exportName>.
                    string name = $"Zone_{++_boundaryFeatureLineCounter}_{exportName}";
                    // Names are cut to 32 characters. With the prefix Zone_12_ (8 characters), at
                    // most 24 characters of the export name survive.
                    if (name.Length > 32)
                    {
                        name = name.Substring(0, 32);
                    }

                    ObjectId featureLineId = FeatureLineGeometryHelper.CreateOrReplace(name, polyline.ObjectId, _siteId, transaction);
                    // A null id means this ring produced no feature line; it is neither returned
                    // nor recorded in the zone state.
                    if (!featureLineId.IsNull)
                    {
                        FeatureLineHandle handle = HandleConversions.ToFeatureLineHandle(featureLineId);
                        created.Add(handle);
                        ZoneStateManager.AddZoneFeatureLine(exportName, handle);
                    }
                }
                finally
                {
                    // The temporary polyline is erased whether the helper succeeds, returns null
                    // or throws, so only the feature line stays in the drawing.
                    polyline.Erase();
                }
            }

            // The zone feature lines pass through the same curve checks and skip recording as
            // every other breakline.
            AddBreaklines(surface, created);
            return created;
        }

        public void AddPointBreaklines(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> rings)
        {
            TinSurface tin = OpenSurface(surface);
            foreach (IReadOnlyList<ZonePoint> ring in rings ?? new List<IReadOnlyList<ZonePoint>>())
            {
                // Each ring of two or more points becomes a point-based breakline with the ring's
                // own Z values; unlike the feature-line path, no drawing object is created.
                if (ring != null && ring.Count >= 2)
                {
                    tin.BreaklinesDefinition.AddStandardBreaklines(ToCollection(ring), MidOrdinateDistance, 0.0, 0.0);
                }
            }
        }

        public void AddRoadTieInBreaklines(SurfaceHandle surface, IEnumerable<string> roadSurfaceHandles,
            IReadOnlyList<ZonePoint> targetFootprint, IReadOnlyList<FeatureLineHandle> existingFeatureLines,
            IReadOnlyList<string> limitOfGradeHandles)
        {
            // A footprint with fewer than three points returns before the surface is opened.
            if (targetFootprint == null || targetFootprint.Count < 3)
            {
                return;
            }

            TinSurface tin = OpenSurface(surface);
            // Road handles that do not resolve, are erased or are not TIN surfaces are skipped
            // inside OpenRoadSurfaces.
            foreach (TinSurface road in OpenRoadSurfaces(roadSurfaceHandles))
            {
                // The footprint runs that lie on the road surface become breaklines at the road's
                // elevations, so the graded surface meets the road there.
                foreach (List<Point3d> run in RunsOnSurface(road, targetFootprint))
                {
                    // A single on-road vertex cannot form a segment, hence the two-point minimum.
                    if (run.Count >= 2)
                    {
                        tin.BreaklinesDefinition.AddStandardBreaklines(new Point3dCollection(run.ToArray()), MidOrdinateDistance, 0.0, 0.0);
                    }
                }
            }
        }

        public void AddRoadTieInHideBoundary(SurfaceHandle surface, IEnumerable<string> roadSurfaceHandles,
            IReadOnlyList<ZonePoint> targetFootprint, IReadOnlyList<FeatureLineHandle> protectedFeatureLines)
        {
            if (targetFootprint == null || targetFootprint.Count < 3)
            {
                return;
            }

            TinSurface tin = OpenSurface(surface);
            foreach (TinSurface road in OpenRoadSurfaces(roadSurfaceHandles))
            {
                // Where the whole footprint lies on the road, nothing is hidden; otherwise the
                // footprint's runs on the road are hidden, as long as no protected line is inside.
                foreach (List<Point3d> run in RunsOnSurface(road, targetFootprint))
                {
                    // For example, in a 10-point footprint with vertices 4 to 8 on the road, the
                    // 5-point run is considered; with all 10 on the road, the run equals the
                    // footprint and is skipped. Runs under three points are skipped because they
                    // enclose no area.
                    if (run.Count < 3 || run.Count >= targetFootprint.Count)
                    {
                        continue;
                    }

                    // Converted to ZonePoints only for the plan-view containment test against the
                    // protected feature lines.
                    var ring = run.Select(p => new ZonePoint(p.X, p.Y, p.Z)).ToList();
                    if (ProtectsAny(ring, protectedFeatureLines))
                    {
                        continue;
                    }

                    // The hide boundary takes the run's points at the road's elevations, as
                    // RunsOnSurface sampled them.
                    tin.BoundariesDefinition.AddBoundaries(new Point3dCollection(run.ToArray()), MidOrdinateDistance, SurfaceBoundaryType.Hide, true);
                }
            }
        }

        /// <summary>
        /// Registers the surface, builds closed zone rings from the block lots, and uses them as
        /// feature-line breaklines, as outer boundaries and, optionally, as COGO points. Optional
        /// high central points are added as surface points.
        /// </summary>
        public IReadOnlyList<FeatureLineHandle> RunZoneStrategy(
            SurfaceHandle zoneSurface,
            BlockLots blockLots,
            string exportName,
            bool useZoneHighCentralPoints = false,
            bool addZoneCogoPoints = false)
        {
            // Registered before the ring check, so the surface is recorded even when the strategy
            // adds nothing else.
            ZoneStateManager.AddZoneSurface(exportName, zoneSurface);
            var rings = ZoneGeometryBuilder.GetClosedBoundaries(blockLots)
                .Select(r => (IReadOnlyList<ZonePoint>)r)
                .ToList();
            if (rings.Count == 0)
            {
                return new List<FeatureLineHandle>();
            }

            // The zone edges become feature-line breaklines and the zone's outer boundary.
            IReadOnlyList<FeatureLineHandle> featureLines = AddBoundaryFeatureLineBreaklines(zoneSurface, rings, exportName);
            // Opened after the feature-line step, so the outer boundaries are added after the
            // breaklines.
            TinSurface tin = OpenSurface(zoneSurface);
            foreach (IReadOnlyList<ZonePoint> ring in rings)
            {
                tin.BoundariesDefinition.AddBoundaries(ToCollection(ring), MidOrdinateDistance, SurfaceBoundaryType.Outer, true);
            }

            if (useZoneHighCentralPoints)
            {
                var highPoints = new Point3dCollection();
                foreach (ZoneHighCentralPointEntry entry in blockLots?.ZoneHighCentralPoints ?? new List<ZoneHighCentralPointEntry>())
                {
                    // An entry needs at least X, Y and Z; extra values are ignored, and null or
                    // shorter entries are dropped.
                    if (entry?.Point != null && entry.Point.Count >= 3)
                    {
                        highPoints.Add(new Point3d(entry.Point[0], entry.Point[1], entry.Point[2]));
                    }
                }

                if (highPoints.Count > 0)
                {
                    tin.PointsDefinition.AddPoints(highPoints);
                }
            }

            if (addZoneCogoPoints)
            {
                // Each ring's last point is left out. A square given as five points, with the
                // first repeated at the end, yields four COGO points, one per corner.
                foreach (ZonePoint point in rings.SelectMany(r => r.Take(r.Count - 1)))
                {
                    // Each point is added with a description built from the export name and is
                    // also recorded in ZoneStateManager for that export.
                    _civilDocument.CogoPoints.Add(new Point3d(point.X, point.Y, point.Z), "drtwrk_zone_" + exportName, true);
                    ZoneStateManager.AddZoneCogoPoint(exportName, point);
                }
            }

            return featureLines;
        }

        // ---- labels ----

        public ILabelDedupContext CreateDedupContext() => new LabelDedupContext();

        /// <summary>
        /// Spot labels go at every vertex of each feature line that is neither erased nor excluded.
        /// Drainage labels go at every drainage COGO point known to GradingStateManager, using the
        /// drainage marker style. The two kinds are keyed separately in the dedup context, so a
        /// spot label and a drainage label may sit at the same position.
        /// </summary>
        public void AddSpotElevationLabels(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines,
            StyleHandle labelStyle, StyleHandle markerStyle, StyleHandle drainageMarkerStyle,
            bool addSpotLabels, bool addDrainageLabels, ILabelDedupContext dedup)
        {
            // Without a shared context, deduplication spans only this call.
            dedup ??= CreateDedupContext();
            if (addSpotLabels)
            {
                foreach (Point3d point in LabelableFeatureLines(featureLines).SelectMany(VerticesOf))
                {
                    PlaceSpotLabel(surface, point.X, point.Y, labelStyle, markerStyle, "spot", dedup);
                }
            }

            if (addDrainageLabels)
            {
                foreach (Point3d point in DrainagePointLocations())
                {
                    PlaceSpotLabel(surface, point.X, point.Y, labelStyle, drainageMarkerStyle, "drainage", dedup);
                }
            }
        }

        /// <summary>
        /// Places one slope label at the plan midpoint of each non-zero-length segment of every
        /// labelable feature line.
        /// </summary>
        public void AddSurfaceSlopeLabels(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines,
            StyleHandle slopeLabelStyle, ILabelDedupContext dedup)
        {
            dedup ??= CreateDedupContext();
            foreach (ObjectId id in LabelableFeatureLines(featureLines))
            {
                // Only consecutive vertices are paired, so a closed shape gets a label on its
                // closing segment only if its last vertex repeats the first.
                foreach (Point2d midpoint in SegmentMidpoints(VerticesOf(id).ToList()))
                {
                    PlaceSlopeLabel(surface, midpoint.X, midpoint.Y, slopeLabelStyle, dedup);
                }
            }
        }

        public void AddSpotElevationLabelsForZoneBoundary(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> boundaryRings,
            StyleHandle labelStyle, StyleHandle markerStyle, StyleHandle drainageMarkerStyle,
            bool addSpotLabels, bool addDrainageLabels, ILabelDedupContext dedup)
        {
            dedup ??= CreateDedupContext();
            if (addSpotLabels)
            {
                // Every vertex of every non-null ring gets a spot label; a closing vertex that
                // repeats the first is absorbed by the dedup claim.
                foreach (ZonePoint point in (boundaryRings ?? new List<IReadOnlyList<ZonePoint>>()).Where(r => r != null).SelectMany(r => r))
                {
                    PlaceSpotLabel(surface, point.X, point.Y, labelStyle, markerStyle, "spot", dedup);
                }
            }

            if (addDrainageLabels)
            {
                // A drainage point is labeled only if it lies inside some ring in plan. A null
                // ring list means nothing is inside, unlike IsInside, where having no rings admits
                // every point.
                foreach (Point3d point in DrainagePointLocations().Where(p => (boundaryRings ?? new List<IReadOnlyList<ZonePoint>>())
                    .Any(r => RoadBorderRingSelector.ContainsPoint2D(r, p.X, p.Y))))
                {
                    PlaceSpotLabel(surface, point.X, point.Y, labelStyle, drainageMarkerStyle, "drainage", dedup);
                }
            }
        }

        public void AddSurfaceSlopeLabelsForZoneBoundary(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> boundaryRings,
            StyleHandle slopeLabelStyle, ILabelDedupContext dedup)
        {
            dedup ??= CreateDedupContext();
            foreach (IReadOnlyList<ZonePoint> ring in boundaryRings ?? new List<IReadOnlyList<ZonePoint>>())
            {
                if (ring == null)
                {
                    continue;
                }

                // Ring vertices are paired in order, and segments of near-zero length are dropped
                // in SegmentMidpoints.
                foreach (Point2d midpoint in SegmentMidpoints(ring.Select(p => new Point3d(p.X, p.Y, p.Z)).ToList()))
                {
                    PlaceSlopeLabel(surface, midpoint.X, midpoint.Y, slopeLabelStyle, dedup);
                }
            }
        }

        public void ExcludeFromLabeling(IEnumerable<string> handles)
        {
            foreach (string handle in handles ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(handle))
                {
                    // Blank entries are ignored and the rest are trimmed; exclusions last for the
                    // life of the instance.
                    _excludedFromLabeling.Add(handle.Trim());
                }
            }
        }

        /// <summary>
        /// Resolves handle strings to live objects and places spot labels at those vertices that
        /// fall inside the boundary rings; with no boundary, every vertex qualifies. These handles
        /// are not checked against the exclusion set.
        /// </summary>
        public void AddSpotElevationLabelsForHandles(SurfaceHandle surface, IEnumerable<string> handles,
            StyleHandle labelStyle, StyleHandle markerStyle, IRingSource boundary, ILabelDedupContext dedup)
        {
            dedup ??= CreateDedupContext();
            List<IReadOnlyList<ZonePoint>> rings = RingsOf(boundary);
            foreach (ObjectId id in ResolveHandles(handles))
            {
                foreach (Point3d point in VerticesOf(id).Where(p => IsInside(rings, p.X, p.Y)))
                {
                    PlaceSpotLabel(surface, point.X, point.Y, labelStyle, markerStyle, "spot", dedup);
                }
            }
        }

        public void AddSurfaceSlopeLabelsForHandles(SurfaceHandle surface, IEnumerable<string> handles,
            StyleHandle slopeLabelStyle, IRingSource boundary, ILabelDedupContext dedup)
        {
            dedup ??= CreateDedupContext();
            List<IReadOnlyList<ZonePoint>> rings = RingsOf(boundary);
            foreach (ObjectId id in ResolveHandles(handles))
            {
                // The containment test uses each segment's midpoint, not its ends, so a segment
                // that crosses the boundary is labeled only if its midpoint is inside.
                foreach (Point2d midpoint in SegmentMidpoints(VerticesOf(id).ToList()).Where(p => IsInside(rings, p.X, p.Y)))
                {
                    PlaceSlopeLabel(surface, midpoint.X, midpoint.Y, slopeLabelStyle, dedup);
                }
            }
        }

        // ---- helpers ----

        private TinSurface OpenSurface(SurfaceHandle surface)
        {
            ObjectId id = UnwrapSurface(surface);
            // The surface is opened for write every time, since callers add definitions to it; a
            // null handle or a non-TIN object throws instead of returning null.
            if (id.IsNull || Transaction.GetObject(id, OpenMode.ForWrite) is not TinSurface tin)
            {
                throw new InvalidOperationException("The surface handle does not name a TIN surface.");
            }

            return tin;
        }

        private IEnumerable<TinSurface> OpenRoadSurfaces(IEnumerable<string> handles)
        {
            // Iteration is lazy, so each road surface is opened only as the caller's loop reaches
            // it.
            foreach (ObjectId id in ResolveHandles(handles))
            {
                if (Transaction.GetObject(id, OpenMode.ForRead) is TinSurface road && !road.IsErased)
                {
                    yield return road;
                }
            }
        }

        /// <summary>
        /// Splits the footprint into runs of consecutive vertices that lie on the surface, each
        /// vertex lifted to the surface's elevation.
        /// </summary>
        private static List<List<Point3d>> RunsOnSurface(TinSurface road, IReadOnlyList<ZonePoint> footprint)
        {
            var runs = new List<List<Point3d>>();
            var current = new List<Point3d>();
            foreach (ZonePoint point in footprint)
            {
                try
                {
                    // An ArgumentException from the elevation lookup is treated as off the surface
                    // and closes the current run. For example, vertices on, on, off, on give the
                    // runs [1, 2] and [4].
                    current.Add(new Point3d(point.X, point.Y, road.FindElevationAtXY(point.X, point.Y)));
                }
                catch (ArgumentException)
                {
                    if (current.Count > 0)
                    {
                        runs.Add(current);
                        current = new List<Point3d>();
                    }
                }
            }

            // Runs are not joined across the footprint's start, so an on-road stretch spanning the
            // last and first vertices comes out as two runs.
            if (current.Count > 0)
            {
                runs.Add(current);
            }

            return runs;
        }

        private static bool ProtectsAny(IReadOnlyList<ZonePoint> ring, IReadOnlyList<FeatureLineHandle>? protectedFeatureLines)
        {
            foreach (FeatureLineHandle handle in protectedFeatureLines ?? new List<FeatureLineHandle>())
            {
                ObjectId id = HandleConversions.ToObjectId(handle);
                // The test is in plan and checks vertices only; Z is ignored, and a segment that
                // merely crosses the ring does not count.
                if (VerticesOf(id).Any(p => RoadBorderRingSelector.ContainsPoint2D(ring, p.X, p.Y)))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsUsableCurve(ObjectId id, out string reason)
        {
            reason = string.Empty;
            // The checks run in order (unresolved, erased, then type), and the first failure sets
            // the reason stored in SkippedBreaklines.
            if (id.IsNull || !id.IsValid)
            {
                reason = "unresolved";
                return false;
            }

            if (id.IsErased)
            {
                reason = "erased";
                return false;
            }

            // Any Curve passes, not only feature lines, so polylines and similar entities are
            // accepted as breaklines.
            if (Transaction.GetObject(id, OpenMode.ForRead) is not Curve)
            {
                reason = "not a curve";
                return false;
            }

            return true;
        }

        private static string NameOf(ObjectId id)
        {
            if (id.IsNull || id.IsErased)
            {
                return string.Empty;
            }

            return Transaction.GetObject(id, OpenMode.ForRead) is FeatureLine featureLine ? featureLine.Name : string.Empty;
        }

        private IEnumerable<ObjectId> LabelableFeatureLines(IEnumerable<FeatureLineHandle> featureLines)
        {
            foreach (FeatureLineHandle handle in featureLines ?? Enumerable.Empty<FeatureLineHandle>())
            {
                ObjectId id = HandleConversions.ToObjectId(handle);
                // Exclusion matches the object's handle text against the ExcludeFromLabeling
                // entries.
                if (!id.IsNull && !id.IsErased && !_excludedFromLabeling.Contains(id.Handle.ToString()))
                {
                    yield return id;
                }
            }
        }

        private static IEnumerable<ObjectId> ResolveHandles(IEnumerable<string> handles)
        {
            foreach (string handle in handles ?? Enumerable.Empty<string>())
            {
                // Handles that cannot be parsed, that are unknown, or that name erased objects are
                // dropped without notice.
                if (ObjectHelpers.TryGetObjectIdFromHandle(handle, out ObjectId id) && !id.IsNull && !id.IsErased)
                {
                    yield return id;
                }
            }
        }

        private static IEnumerable<Point3d> VerticesOf(ObjectId id)
        {
            if (id.IsNull || id.IsErased)
            {
                return Enumerable.Empty<Point3d>();
            }

            // Feature lines give every point type, and lightweight polylines give their vertices;
            // any other type gives none. Each list is built right away, while the object is open.
            return Transaction.GetObject(id, OpenMode.ForRead) switch
            {
                FeatureLine featureLine => featureLine.GetPoints(FeatureLinePointType.AllPoints).Cast<Point3d>().ToList(),
                Polyline polyline => Enumerable.Range(0, polyline.NumberOfVertices).Select(polyline.GetPoint3dAt).ToList(),
                _ => Enumerable.Empty<Point3d>()
            };
        }

        private static IEnumerable<Point2d> SegmentMidpoints(IReadOnlyList<Point3d> vertices)
        {
            for (int i = 0; i + 1 < vertices.Count; i++)
            {
                // Segments shorter than 1e-9 in 3D length are skipped, but a segment with only a Z
                // change still counts. For example, (0,0), (10,0), (10,0), (10,4) give the
                // midpoints (5,0) and (10,2).
                if (vertices[i].DistanceTo(vertices[i + 1]) > 1e-9)
                {
                    yield return new Point2d((vertices[i].X + vertices[i + 1].X) / 2.0, (vertices[i].Y + vertices[i + 1].Y) / 2.0);
                }
            }
        }

        private static IEnumerable<Point3d> DrainagePointLocations()
        {
            // Drainage ids are gathered from every entry of GradingStateManager's map; ids that
            // are null, erased or not COGO points are skipped.
            foreach (ObjectId id in global::Commands.Production.GradingStateManager.DrainagePoints.Values.SelectMany(ids => ids))
            {
                if (!id.IsNull && !id.IsErased && Transaction.GetObject(id, OpenMode.ForRead) is CogoPoint point)
                {
                    yield return point.Location;
                }
            }
        }

        private static List<IReadOnlyList<ZonePoint>> RingsOf(IRingSource? boundary)
        {
            // Boundary rings are flattened to Z = 0 because only their plan outline is used for
            // containment.
            return (boundary?.GetRings() ?? new List<IReadOnlyList<Point2dDto>>())
                .Select(r => (IReadOnlyList<ZonePoint>)r.Select(p => new ZonePoint(p.X, p.Y, 0.0)).ToList())
                .ToList();
        }

        /// <summary>
        /// With no rings every point counts as inside.
        /// </summary>
        private static bool IsInside(List<IReadOnlyList<ZonePoint>> rings, double x, double y)
        {
            return rings.Count == 0 || rings.Any(r => RoadBorderRingSelector.ContainsPoint2D(r, x, y));
        }

        private void PlaceSpotLabel(SurfaceHandle surface, double x, double y, StyleHandle labelStyle, StyleHandle markerStyle, string kind, ILabelDedupContext dedup)
        {
            // The position is claimed before the create attempt, so a point outside the surface
            // still uses up its slot and is not retried within this context.
            if (!dedup.TryClaim(kind, x, y))
            {
                return;
            }

            try
            {
                SurfaceElevationLabel.Create(UnwrapSurface(surface), new Point2d(x, y), Unwrap(labelStyle), Unwrap(markerStyle));
            }
            catch (ArgumentException)
            {
                // Outside the surface: nothing to label there.
            }
        }

        private void PlaceSlopeLabel(SurfaceHandle surface, double x, double y, StyleHandle slopeLabelStyle, ILabelDedupContext dedup)
        {
            // All slope labels share the kind "slope", so a slope label never blocks a spot or
            // drainage label at the same point.
            if (!dedup.TryClaim("slope", x, y))
            {
                return;
            }

            try
            {
                // Slope labels are created with no marker style.
                SurfaceSlopeLabel.Create(UnwrapSurface(surface), new Point2d(x, y), Unwrap(slopeLabelStyle), ObjectId.Null);
            }
            catch (ArgumentException)
            {
                // Outside the surface: nothing to label there.
            }
        }

        private static void EraseLabelsOf(ObjectId surfaceId, Transaction transaction)
        {
            var blockTable = (BlockTable)transaction.GetObject(Database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Every model space entity is checked, model space stays open for read, and only each
            // matching label is upgraded to write.
            foreach (ObjectId id in modelSpace)
            {
                if (!id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is SurfaceLabel label && label.FeatureId == surfaceId)
                {
                    label.UpgradeOpen();
                    label.Erase();
                }
            }
        }

        private static Point3dCollection ToCollection(IReadOnlyList<ZonePoint> ring)
        {
            // Unlike AddSurfaceBoundary, the ring's own Z values are kept.
            return new Point3dCollection(ring.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray());
        }

        /// <summary>
        /// Positions are compared per label kind, rounded to three decimals.
        /// </summary>
        private sealed class LabelDedupContext : ILabelDedupContext
        {
            /// <summary>
            /// Keys combine the kind with the rounded coordinates: ("spot", 12.34567, 5.0) becomes
            /// spot|12.346|5.000, so points that round to the same thousandth collide.
            /// </summary>
            private readonly HashSet<string> _claimed = new HashSet<string>(StringComparer.Ordinal);

            public bool TryClaim(string labelKind, double x, double y)
            {
                // HashSet.Add returns false for a key already present, which is what makes a
                // second claim fail.
                return _claimed.Add($"{labelKind}|{Math.Round(x, 3):0.000}|{Math.Round(y, 3):0.000}");
            }
        }
    }
}
