using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A validated overhang or underhang at a graph node, as pushed in
    /// <see cref="GraphVisualizationData.NodeHangs"/>.
    /// </summary>
    public class GraphNodeHangDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// "overhang" or "underhang".
        /// </summary>
        [JsonProperty("hang_type")]
        public string HangType { get; set; }

        /// <summary>
        /// Id of the graph node at the hang; null when no node lies within tolerance.
        /// </summary>
        [JsonProperty("node_id")]
        public string NodeId { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        [JsonProperty("distance")]
        public double Distance { get; set; }

        [JsonProperty("current_handle")]
        public string CurrentHandleId { get; set; }

        [JsonProperty("testing_handle")]
        public string TestingHandleId { get; set; }
    }
}
