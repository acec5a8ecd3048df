namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Which surface labels an export places: spot elevations, drainage markers and slope labels.
    /// </summary>
    public sealed class LabelSettings
    {
        public LabelSettings(bool surfaceElevationPoints, bool drainageLabels, bool surfaceSlopeLabels)
        {
            SurfaceElevationPoints = surfaceElevationPoints;
            DrainageLabels = drainageLabels;
            SurfaceSlopeLabels = surfaceSlopeLabels;
        }

        public bool SurfaceElevationPoints { get; }

        public bool DrainageLabels { get; }

        public bool SurfaceSlopeLabels { get; }
    }
}
