namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// The names of the drawing styles an export uses for the surface, spot labels, their markers,
    /// drainage markers and slope labels.
    /// </summary>
    public sealed class StyleNames
    {
        public StyleNames(string surface, string spotLabel, string marker, string drainageMarker, string slopeLabel)
        {
            Surface = surface;
            SpotLabel = spotLabel;
            Marker = marker;
            DrainageMarker = drainageMarker;
            SlopeLabel = slopeLabel;
        }

        public string Surface { get; }

        public string SpotLabel { get; }

        public string Marker { get; }

        public string DrainageMarker { get; }

        public string SlopeLabel { get; }
    }
}
