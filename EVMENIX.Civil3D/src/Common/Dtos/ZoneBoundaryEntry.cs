using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A zone boundary of the block-lot snapshot: the zone's id (LotSetId), its parent zone, its
    /// type ("pond" and "exclusion" are cut as holes) and its ring of x, y[, z] points.
    /// </summary>
    public class ZoneBoundaryEntry
    {
        [JsonProperty("lotSetId")]
        public string? LotSetId { get; set; }

        [JsonProperty("parentZoneUuid")]
        public string? ParentZoneUuid { get; set; }

        [JsonProperty("zoneType")]
        public string? ZoneType { get; set; }

        [JsonProperty("points")]
        public List<List<double>> Points { get; set; } = new List<List<double>>();
    }
}
