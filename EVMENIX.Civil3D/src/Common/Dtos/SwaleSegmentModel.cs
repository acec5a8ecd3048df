using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A swale of a lot: the base segment fields (main segment, grade, branch sub-segments) plus
    /// the swale type.
    /// </summary>
    public class SwaleSegmentModel : SegmentModel
    {
        [JsonProperty("type")]
        public string? Type { get; set; }
    }
}
