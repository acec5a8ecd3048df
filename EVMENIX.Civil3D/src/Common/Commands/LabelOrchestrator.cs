using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Places the surface labels of one export: spot elevation, drainage and slope labels on the
    /// main surface along its feature lines, then on each zone surface along its boundary rings,
    /// sharing one dedup context so no position is labelled twice.
    /// </summary>
    public static class LabelOrchestrator
    {
        /// <summary>
        /// The surfaces, feature lines, styles and settings a label pass works from.
        /// </summary>
        public sealed record Inputs(
            SurfaceHandle MainSurface,
            IReadOnlyList<FeatureLineHandle> MainFeatureLines,
            IReadOnlyList<(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> zoneClosedRings)> CreatedZoneSurfaces,
            StyleSet Styles,
            LabelSettings Settings);

        public static void ApplyLabels(Inputs inputs, ISurfaceGateway gateway)
        {
            if (inputs == null || gateway == null || inputs.Settings == null || inputs.Styles == null)
            {
                return;
            }

            bool spot = inputs.Settings.SurfaceElevationPoints;
            bool drainage = inputs.Settings.DrainageLabels;
            bool slope = inputs.Settings.SurfaceSlopeLabels;
            if (!spot && !drainage && !slope)
            {
                return;
            }

            ILabelDedupContext dedup = gateway.CreateDedupContext();
            StyleSet styles = inputs.Styles;

            if (!inputs.MainSurface.IsNull)
            {
                IReadOnlyList<FeatureLineHandle> featureLines = inputs.MainFeatureLines ?? new List<FeatureLineHandle>();
                if (spot || drainage)
                {
                    gateway.AddSpotElevationLabels(inputs.MainSurface, featureLines,
                        styles.SpotLabel, styles.Marker, styles.DrainageMarker, spot, drainage, dedup);
                }

                if (slope)
                {
                    gateway.AddSurfaceSlopeLabels(inputs.MainSurface, featureLines, styles.SlopeLabel, dedup);
                }
            }

            foreach ((SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> rings) in
                inputs.CreatedZoneSurfaces ?? new List<(SurfaceHandle, IReadOnlyList<IReadOnlyList<ZonePoint>>)>())
            {
                if (surface.IsNull || rings == null || rings.Count == 0)
                {
                    continue;
                }

                if (spot || drainage)
                {
                    gateway.AddSpotElevationLabelsForZoneBoundary(surface, rings,
                        styles.SpotLabel, styles.Marker, styles.DrainageMarker, spot, drainage, dedup);
                }

                if (slope)
                {
                    gateway.AddSurfaceSlopeLabelsForZoneBoundary(surface, rings, styles.SlopeLabel, dedup);
                }
            }
        }
    }
}
