using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Whether a zone wall needs an easement and whether it is allowed.
    /// </summary>
    public class ZoneWallMetadata
    {
        [JsonProperty("requiresEasement")]
        public bool RequiresEasement { get; set; }

        [JsonProperty("allowed")]
        public bool Allowed { get; set; }
    }
}
