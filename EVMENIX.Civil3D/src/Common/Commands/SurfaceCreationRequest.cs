using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Everything SurfaceManagerCore needs to build the main and zone surfaces of one export and
    /// label them.
    /// </summary>
    public sealed class SurfaceCreationRequest
    {
        public SurfaceCreationRequest(
            string exportName,
            IReadOnlyList<FeatureLineHandle> featureLines,
            BlockLots blockLots,
            StyleNames styleNames,
            LabelSettings settings,
            string mainSurfaceName,
            string zoneSurfaceName,
            IRingSource lotSetBoundary,
            bool labelZoneSurfaces,
            bool useZoneHighCentralPoints,
            bool addZoneCogoPoints,
            IReadOnlyList<string> roadSurfaceHandles)
        {
            ExportName = exportName;
            FeatureLines = featureLines;
            BlockLots = blockLots;
            StyleNames = styleNames;
            Settings = settings;
            MainSurfaceName = mainSurfaceName;
            ZoneSurfaceName = zoneSurfaceName;
            LotSetBoundary = lotSetBoundary;
            LabelZoneSurfaces = labelZoneSurfaces;
            UseZoneHighCentralPoints = useZoneHighCentralPoints;
            AddZoneCogoPoints = addZoneCogoPoints;
            RoadSurfaceHandles = roadSurfaceHandles ?? new List<string>();
        }

        public string ExportName { get; }

        public IReadOnlyList<FeatureLineHandle> FeatureLines { get; }

        public BlockLots BlockLots { get; }

        public StyleNames StyleNames { get; }

        public LabelSettings Settings { get; }

        public string MainSurfaceName { get; }

        public string ZoneSurfaceName { get; }

        /// <summary>
        /// The lot-set footprint; used as the main surface's outer boundary and to classify road
        /// rings for the tie-in. May be null.
        /// </summary>
        public IRingSource LotSetBoundary { get; }

        public bool LabelZoneSurfaces { get; }

        public bool UseZoneHighCentralPoints { get; }

        public bool AddZoneCogoPoints { get; }

        /// <summary>
        /// Handles of the road surfaces selected for the project; empty when none was selected.
        /// </summary>
        public IReadOnlyList<string> RoadSurfaceHandles { get; }
    }
}
