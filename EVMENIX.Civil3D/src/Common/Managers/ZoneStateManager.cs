using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Commands;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Zone objects created by the CAD export, grouped by export name: the zone surfaces, the
    /// feature lines and COGO points the zone strategy added, and the per-export adjustment of the
    /// expected zone object count. The export reads these to clean up a rerun and to verify and
    /// zoom to what it built.
    /// </summary>
    internal static class ZoneStateManager
    {
        internal static Dictionary<string, List<FeatureLineHandle>> ZoneFeaturelines { get; } = new Dictionary<string, List<FeatureLineHandle>>();

        internal static Dictionary<string, List<ZonePoint>> ZoneCogoPoints { get; } = new Dictionary<string, List<ZonePoint>>();

        internal static Dictionary<string, int> ZoneExpectedCountAdjustments { get; } = new Dictionary<string, int>();

        internal static Dictionary<string, List<SurfaceHandle>> ZoneSurfaces { get; } = new Dictionary<string, List<SurfaceHandle>>();

        /// <summary>
        /// Forgets every zone object recorded under the export name; other exports keep theirs.
        /// The drawing objects themselves are not touched.
        /// </summary>
        internal static void ClearForExport(string exportName)
        {
            if (exportName == null)
            {
                return;
            }

            ZoneFeaturelines.Remove(exportName);
            ZoneCogoPoints.Remove(exportName);
            ZoneExpectedCountAdjustments.Remove(exportName);
            ZoneSurfaces.Remove(exportName);
        }

        internal static void AddZoneSurface(string exportName, SurfaceHandle surface)
        {
            if (exportName == null || surface.IsNull)
            {
                return;
            }

            if (!ZoneSurfaces.TryGetValue(exportName, out List<SurfaceHandle>? surfaces))
            {
                surfaces = new List<SurfaceHandle>();
                ZoneSurfaces[exportName] = surfaces;
            }

            if (!surfaces.Contains(surface))
            {
                surfaces.Add(surface);
            }
        }

        internal static void AddZoneFeatureLine(string exportName, FeatureLineHandle featureLine)
        {
            if (exportName == null || featureLine.IsNull)
            {
                return;
            }

            if (!ZoneFeaturelines.TryGetValue(exportName, out List<FeatureLineHandle>? featureLines))
            {
                featureLines = new List<FeatureLineHandle>();
                ZoneFeaturelines[exportName] = featureLines;
            }

            featureLines.Add(featureLine);
        }

        internal static void AddZoneCogoPoint(string exportName, ZonePoint point)
        {
            if (exportName == null || point == null)
            {
                return;
            }

            if (!ZoneCogoPoints.TryGetValue(exportName, out List<ZonePoint>? points))
            {
                points = new List<ZonePoint>();
                ZoneCogoPoints[exportName] = points;
            }

            points.Add(point);
        }
    }
}
