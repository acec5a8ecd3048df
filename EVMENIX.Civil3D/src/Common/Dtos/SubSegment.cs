using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A branch of a segment as sent by the web grading page: its graded points (x, y, z) and its
    /// grade.
    /// </summary>
    public class SubSegment
    {
        [JsonProperty("segment")]
        public List<List<double>> Segment { get; set; } = new List<List<double>>();

        [JsonProperty("grade")]
        public double Grade { get; set; }
    }
}
