using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A segment of a lot's setback outline: a straight line between its two nodes, or an arc when
    /// a radius and a center are given. Angles are in degrees.
    /// </summary>
    public class SetbackSegmentModel
    {
        [JsonProperty("start_node")]
        public SegmentNodeModel? StartNode { get; set; }

        [JsonProperty("end_node")]
        public SegmentNodeModel? EndNode { get; set; }

        [JsonProperty("center")]
        public Position3D? Center { get; set; }

        [JsonProperty("radius")]
        public double? Radius { get; set; }

        [JsonProperty("start_angle")]
        public double? StartAngle { get; set; }

        [JsonProperty("end_angle")]
        public double? EndAngle { get; set; }
    }
}
