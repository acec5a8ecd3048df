using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// The graded zone a lot belongs to, as sent by the web grading page: its id, parent zone and
    /// type, its boundary ring (x, y, z points) and its high central point.
    /// </summary>
    public class GradedZoneElement
    {
        [JsonProperty("uuid")]
        public string? Uuid { get; set; }

        [JsonProperty("parent_zone_uuid")]
        public string? ParentZoneUuid { get; set; }

        [JsonProperty("zone_type")]
        public string? ZoneType { get; set; }

        [JsonProperty("boundary")]
        public List<List<double>> Boundary { get; set; } = new List<List<double>>();

        /// <summary>
        /// Null when the zone has no high central point.
        /// </summary>
        [JsonProperty("high_central_point")]
        public List<double>? HighCentralPoint { get; set; }
    }
}
