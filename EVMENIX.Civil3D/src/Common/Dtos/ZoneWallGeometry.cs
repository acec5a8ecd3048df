using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// The bottom and top points of a zone wall and its segments (each a list of points).
    /// </summary>
    public class ZoneWallGeometry
    {
        [JsonProperty("bottomPoints")]
        public List<Point3D> BottomPoints { get; set; } = new List<Point3D>();

        [JsonProperty("topPoints")]
        public List<Point3D> TopPoints { get; set; } = new List<Point3D>();

        [JsonProperty("wallSegments")]
        public List<List<Point3D>> WallSegments { get; set; } = new List<List<Point3D>>();
    }
}
