using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;


namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Tells EnsureStyle which style collection to look up or create the named style in.
    /// </summary>
    public enum StyleKind { Surface, SpotElevationLabel, SpotElevationMarker, DrainageElevationMarker, SlopeLabel }

    /// <summary>
    /// Every method that touches the drawing assumes a Civil 3D transaction is already open on the
    /// CAD thread.
    /// </summary>
    public interface ISurfaceGateway
    {
        /// <summary>
        /// Ensures a drawing-level default style exists and returns its handle.
        /// IMPORTANT: This method is expected to be executed INSIDE an active Civil3D transaction.
        /// </summary>
        StyleHandle EnsureStyle(string styleName, StyleKind kind);
        /// <summary>
        /// Applies the project's standard overrides for a set of existing preset-derived styles
        /// (direction-aware slope arrow, menu-height marker geometry).
        /// The caller is responsible for the surrounding transaction.
        /// </summary>
        void ApplyStandardStyleEdits(StyleNames names);
        /// <summary>
        /// The style handle should come from EnsureStyle(StyleKind.Surface) inside the same
        /// transaction.
        /// </summary>
        SurfaceHandle CreateSurface(string surfaceName, StyleHandle styleHandle);
        /// <summary>
        /// The feature lines become surface breaklines; their vertex elevations shape the
        /// triangulation.
        /// </summary>
        void AddBreaklines(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines);
        /// <summary>
        /// Adds a lowest-priority boundary from the given source. Callers pass a
        /// ring source that already carries any coordinate transform (e.g. origin
        /// shift) they need, so the gateway sees plain source rings.
        /// </summary>
        void AddSurfaceBoundary(SurfaceHandle surface, IRingSource rings);
        /// <summary>
        /// alreadyAddedFeatureLines is passed so a limit-of-grade line that is already a breakline
        /// is not added a second time.
        /// </summary>
        void AddLimitOfGradeBreaklines(SurfaceHandle surface, IEnumerable<string> limitOfGradeHandles, IReadOnlyList<FeatureLineHandle> alreadyAddedFeatureLines);
        /// <summary>
        /// Each inner ring outlines one hole that is cut out of the surface.
        /// </summary>
        void AddSurfaceHole(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> rings);
        /// <summary>
        /// Run this before any boundary is added, so that the breaklines are settled first.
        /// </summary>
        void NormalizeBreaklinesBeforeBoundaries(SurfaceHandle surface);
        /// <summary>
        /// Returns the feature lines it creates, so the caller can track them under exportName for
        /// cleanup.
        /// </summary>
        IReadOnlyList<FeatureLineHandle> AddBoundaryFeatureLineBreaklines(SurfaceHandle surface,
            IReadOnlyList<IReadOnlyList<ZonePoint>> rings, string exportName);
        /// <summary>
        /// Adds the ring vertices as point-based breaklines, without creating feature lines.
        /// </summary>
        void AddPointBreaklines(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> rings);
        /// <summary>
        /// existingFeatureLines and the limit-of-grade handles are passed so tie-in lines do not
        /// duplicate what the surface already holds.
        /// </summary>
        void AddRoadTieInBreaklines(SurfaceHandle surface, IEnumerable<string> roadSurfaceHandles,
            IReadOnlyList<ZonePoint> targetFootprint, IReadOnlyList<FeatureLineHandle> existingFeatureLines,
            IReadOnlyList<string> limitOfGradeHandles);
        /// <summary>
        /// Feature lines in protectedFeatureLines are kept outside the hide area.
        /// </summary>
        void AddRoadTieInHideBoundary(SurfaceHandle surface, IEnumerable<string> roadSurfaceHandles,
            IReadOnlyList<ZonePoint> targetFootprint, IReadOnlyList<FeatureLineHandle> protectedFeatureLines);
        /// <summary>
        /// Both flags default to false, so zone COGO points and high central points are added only
        /// on request.
        /// </summary>
        IReadOnlyList<FeatureLineHandle> RunZoneStrategy(
            SurfaceHandle zoneSurface,
            BlockLots blockLots,
            string exportName,
            bool useZoneHighCentralPoints = false,
            bool addZoneCogoPoints = false);

        /// <summary>
        /// Share one context across all the label calls in a run, so a point is labelled only once.
        /// </summary>
        ILabelDedupContext CreateDedupContext();
        /// <summary>
        /// The two bool flags let spot labels and drainage labels be turned on separately.
        /// </summary>
        void AddSpotElevationLabels(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines,
            StyleHandle labelStyle, StyleHandle markerStyle, StyleHandle drainageMarkerStyle,
            bool addSpotLabels, bool addDrainageLabels, ILabelDedupContext dedup);
        /// <summary>
        /// Uses the shared dedup context so slope labels already placed by earlier calls are
        /// skipped.
        /// </summary>
        void AddSurfaceSlopeLabels(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines,
            StyleHandle slopeLabelStyle, ILabelDedupContext dedup);
        /// <summary>
        /// Same as AddSpotElevationLabels, but it labels along the zone boundary rings instead of
        /// feature lines.
        /// </summary>
        void AddSpotElevationLabelsForZoneBoundary(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> boundaryRings,
            StyleHandle labelStyle, StyleHandle markerStyle, StyleHandle drainageMarkerStyle,
            bool addSpotLabels, bool addDrainageLabels, ILabelDedupContext dedup);
        /// <summary>
        /// Same as AddSurfaceSlopeLabels, but it follows the zone boundary rings.
        /// </summary>
        void AddSurfaceSlopeLabelsForZoneBoundary(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> boundaryRings,
            StyleHandle slopeLabelStyle, ILabelDedupContext dedup);

        /// <summary>
        /// Mark given FeatureLine handles as excluded from labeling (e.g. Lot Line FLs).
        /// </summary>
        void ExcludeFromLabeling(IEnumerable<string> handles);
        /// <summary>
        /// The boundary ring source limits where labels are placed for the listed handles.
        /// </summary>
        void AddSpotElevationLabelsForHandles(SurfaceHandle surface, IEnumerable<string> handles,
            StyleHandle labelStyle, StyleHandle markerStyle, IRingSource boundary, ILabelDedupContext dedup);
        /// <summary>
        /// The boundary ring source limits where slope labels are placed for the listed handles.
        /// </summary>
        void AddSurfaceSlopeLabelsForHandles(SurfaceHandle surface, IEnumerable<string> handles,
            StyleHandle slopeLabelStyle, IRingSource boundary, ILabelDedupContext dedup);
    }
}
