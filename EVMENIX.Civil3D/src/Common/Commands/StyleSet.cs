namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// The style handles resolved for one export. Styles of label kinds that are turned off stay
    /// null; Failure names the first style that could not be resolved.
    /// </summary>
    public sealed class StyleSet
    {
        public StyleHandle Surface { get; init; }

        public StyleHandle SpotLabel { get; init; }

        public StyleHandle Marker { get; init; }

        public StyleHandle DrainageMarker { get; init; }

        public StyleHandle SlopeLabel { get; init; }

        public StyleKind? Failure { get; init; }

        public bool IsComplete => Failure == null;
    }
}
