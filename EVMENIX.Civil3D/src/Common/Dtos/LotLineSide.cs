/*
 * Extends SegmentModel with side-setback and driveway slope data. SideSetbackSlope is nullable,
 * DrivewaySlope defaults to 0, and SideSetbackElevation starts as an empty list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class LotLineSide : SegmentModel
    {
        [JsonProperty("side_setback_slope")]
        public double? SideSetbackSlope { get; set; }

        [JsonProperty("driveway_slope")]
        public double DrivewaySlope { get; set; }

        [JsonProperty("side_setback_elevation")]
        public List<double> SideSetbackElevation { get; set; }= new List<double>();
    }
}
