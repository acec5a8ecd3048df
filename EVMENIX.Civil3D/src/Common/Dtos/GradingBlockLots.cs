using Newtonsoft.Json;

using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// JSON-serializable data structure containing all grading edges organized by category.
    /// This is the primary data model used for JSON export/import of grading information.
    /// </summary>
    public class GradingBlockLots
    {
        /// <summary>
        /// Curb edges - road/lot curbs
        /// </summary>
        [JsonProperty("curb")]
        public List<GradingEdgeWrapper> Curb { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Lot line edges - property boundaries
        /// </summary>
        [JsonProperty("lot_line")]
        public List<GradingEdgeWrapper> LotLine { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Right of way edges - public land boundaries
        /// </summary>
        [JsonProperty("right_of_way")]
        public List<GradingEdgeWrapper> RightOfWay { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Edge of pavement (road) edges
        /// </summary>
        [JsonProperty("edge_of_pavement")]
        public List<GradingEdgeWrapper> EdgeOfPavement { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Edge of swale edges - drainage feature boundaries
        /// </summary>
        [JsonProperty("edge_of_swale")]
        public List<GradingEdgeWrapper> EdgeOfSwale { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Road center line edges
        /// </summary>
        [JsonProperty("road_center_line")]
        public List<GradingEdgeWrapper> RoadCenterLine { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Stormwater pond top of bank edges
        /// </summary>
        [JsonProperty("pond_top_of_bank")]
        public List<GradingEdgeWrapper> PondTopOfBank { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Stormwater basin edges
        /// </summary>
        [JsonProperty("basin")]
        public List<GradingEdgeWrapper> Basin { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Sidewalk edges
        /// </summary>
        [JsonProperty("sidewalk")]
        public List<GradingEdgeWrapper> Sidewalk { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Property line edges
        /// </summary>
        [JsonProperty("property_line")]
        public List<GradingEdgeWrapper> PropertyLine { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Limit of grade feature lines
        /// </summary>
        [JsonProperty("limit_of_grade")]
        public List<GradingEdgeWrapper> LimitOfGrade { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Limit of exclusion feature lines
        /// </summary>
        [JsonProperty("limit_of_exclusion")]
        public List<GradingEdgeWrapper> LimitOfExclusion { get; set; } = new List<GradingEdgeWrapper>();

        /// <summary>
        /// Wetland buffer edges
        /// </summary>
        [JsonProperty("wetland_buffer_line")]
        public List<GradingEdgeWrapper> WetlandBuffer { get; set; } = new List<GradingEdgeWrapper>();
    }
}
