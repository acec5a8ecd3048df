using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// The high central point (x, y, z) of the zone whose id is LotSetId.
    /// </summary>
    public class ZoneHighCentralPointEntry
    {
        [JsonProperty("lotSetId")]
        public string? LotSetId { get; set; }

        [JsonProperty("point")]
        public List<double> Point { get; set; } = new List<double>();
    }
}
