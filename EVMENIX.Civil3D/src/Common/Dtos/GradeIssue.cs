/*
 * Carries one lot's grade value and a status string, serialized to JSON under the keys id_lot,
 * grade and status.
 */
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class GradeIssue
    {
        [JsonProperty("id_lot")]
        public int LotId { get; set; }

        [JsonProperty("grade")]
        public double Grade { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
