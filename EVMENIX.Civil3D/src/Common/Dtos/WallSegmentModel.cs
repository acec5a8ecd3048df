using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A wall of a lot as sent by the web grading page: its polygon points (x, y, z), type and
    /// location, and its top and bottom elevations.
    /// </summary>
    public class WallSegmentModel
    {
        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("location")]
        public string? Location { get; set; }

        [JsonProperty("height")]
        public double Height { get; set; }

        [JsonProperty("required")]
        public bool Required { get; set; }

        [JsonProperty("top_wall")]
        public double TopWall { get; set; }

        [JsonProperty("bottom_wall")]
        public double BottomWall { get; set; }

        [JsonProperty("stem_wall_allowed")]
        public bool StemWallAllowed { get; set; }

        [JsonProperty("retaining_wall_side_allowed")]
        public bool RetainingWallSideAllowed { get; set; }

        [JsonProperty("retaining_wall_rear_allowed")]
        public bool RetainingWallRearAllowed { get; set; }

        [JsonProperty("points")]
        public List<List<double>> Points { get; set; } = new List<List<double>>();
    }
}
