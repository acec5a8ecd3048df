using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A wall of a zone as kept in the page's zone wall store: type, location, height, metadata and
    /// geometry.
    /// </summary>
    public class ZoneWall
    {
        [JsonProperty("zoneId")]
        public string? ZoneId { get; set; }

        [JsonProperty("wallType")]
        public string? WallType { get; set; }

        [JsonProperty("wallLocation")]
        public string? WallLocation { get; set; }

        [JsonProperty("wallHeight")]
        public double WallHeight { get; set; }

        [JsonProperty("metadata")]
        public ZoneWallMetadata? Metadata { get; set; }

        [JsonProperty("geometry")]
        public ZoneWallGeometry? Geometry { get; set; }
    }
}
