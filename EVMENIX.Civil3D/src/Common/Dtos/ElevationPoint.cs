/*
 * Holds a single 3D point whose coordinates serialize to JSON under the lowercase keys x, y and z.
 */
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class ElevationPoint
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

    }
}
