/*
 * Groups the JSON parts of one lot: a graded zone, side and central lot lines, curbs, swales,
 * setback lines and segments, road boundary segments and wall segments. Every list starts empty,
 * so a lot whose JSON lacks a key deserializes with an empty list rather than null. Zone alone can
 * stay null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class LotModelElement
    {
        [JsonProperty("zone")]
        public GradedZoneElement Zone { get; set; }

        [JsonProperty("lot_lines_side")]
        public List<LotLineSide> LotLinesSide { get; set; } = new List<LotLineSide>();

        [JsonProperty("lot_lines_central")]
        public List<SegmentModel> LotLinesCentral { get; set; } = new List<SegmentModel>();

        /// <summary>
        /// Curbs and SetbackLines are untyped nested number lists, unlike the typed segment lists
        /// beside them.
        /// </summary>
        [JsonProperty("curbs")]
        public List<List<double>> Curbs { get; set; } = new List<List<double>>();

        [JsonProperty("swales")]
        public List<SwaleSegmentModel> Swales { get; set; } = new List<SwaleSegmentModel>();

        [JsonProperty("setback_lines")]
        public List<List<List<double>>> SetbackLines { get; set; } = new List<List<List<double>>>();

        [JsonProperty("setback_segments")]
        public List<SetbackSegmentModel> SetbackSegments { get; set; } = new List<SetbackSegmentModel>();

        [JsonProperty("road_boundary_segments")]
        public List<CurbSegmentModel> RoadBoundarySegments { get; set; } = new List<CurbSegmentModel>();

        [JsonProperty("wall")]
        public List<WallSegmentModel> Wall { get; set; } = new List<WallSegmentModel>();

    }
}
