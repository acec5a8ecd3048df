using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// An overlap between two edges drawn over the graph, as pushed in
    /// <see cref="GraphVisualizationData.OverlapHighlights"/>: its sampled path and, for arcs and
    /// circles, the exact arc.
    /// </summary>
    public class GraphOverlapHighlightDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("current_handle")]
        public string CurrentHandleId { get; set; }

        [JsonProperty("testing_handle")]
        public string TestingHandleId { get; set; }

        [JsonProperty("current_layer_name")]
        public string CurrentLayerName { get; set; }

        [JsonProperty("testing_layer_name")]
        public string TestingLayerName { get; set; }

        [JsonProperty("overlap_length")]
        public double OverlapLength { get; set; }

        /// <summary>
        /// The overlap sampled as a polyline.
        /// </summary>
        [JsonProperty("points")]
        public List<GraphPointDto> Points { get; set; } = new List<GraphPointDto>();

        /// <summary>
        /// Set only for arc and circle overlaps, like the other arc fields below; left out of the
        /// JSON otherwise.
        /// </summary>
        [JsonProperty("radius", NullValueHandling = NullValueHandling.Ignore)]
        public double? Radius { get; set; }

        [JsonProperty("center_x", NullValueHandling = NullValueHandling.Ignore)]
        public double? CenterX { get; set; }

        [JsonProperty("center_y", NullValueHandling = NullValueHandling.Ignore)]
        public double? CenterY { get; set; }

        [JsonProperty("start_angle", NullValueHandling = NullValueHandling.Ignore)]
        public double? StartAngle { get; set; }

        [JsonProperty("end_angle", NullValueHandling = NullValueHandling.Ignore)]
        public double? EndAngle { get; set; }

        [JsonProperty("is_clockwise", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsClockwise { get; set; }
    }
}
