using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Two graph nodes lying close together in plan, as pushed in
    /// <see cref="GraphVisualizationData.CloseHangs"/>.
    /// </summary>
    public class CloseHangDto
    {
        [JsonProperty("node_a")]
        public string NodeAId { get; set; }

        [JsonProperty("node_b")]
        public string NodeBId { get; set; }

        /// <summary>
        /// Plan distance between the two nodes.
        /// </summary>
        [JsonProperty("distance")]
        public double Distance { get; set; }

        /// <summary>
        /// True when the nodes are within the point tolerance (and so count as one point).
        /// </summary>
        [JsonProperty("within_tolerance")]
        public bool WithinTolerance { get; set; }
    }
}
