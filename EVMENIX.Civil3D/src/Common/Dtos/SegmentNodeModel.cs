using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// One end of a curb or setback segment as sent by the web grading page; a node without a
    /// position carries no rendered geometry.
    /// </summary>
    public class SegmentNodeModel
    {
        [JsonProperty("position")]
        public Position3D? Position { get; set; }
    }
}
