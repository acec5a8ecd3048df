using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A point of a sampled curve in the graph visualisation.
    /// </summary>
    public class GraphPointDto
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }
    }
}
