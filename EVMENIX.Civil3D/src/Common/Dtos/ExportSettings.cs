using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// What the page asks the CAD export to draw: setbacks, surface labels, drainage labels, lot
    /// label fields and wall label fields. Every option is off unless the page sets it.
    /// </summary>
    public class ExportSettings
    {
        [JsonProperty("setbacks_in_2d")]
        public bool SetbacksIn2d { get; set; }

        [JsonProperty("surface_elevation_points")]
        public bool SurfaceElevationPoints { get; set; }

        [JsonProperty("surface_slope_labels")]
        public bool SurfaceSlopeLabels { get; set; }

        [JsonProperty("drainage_labels")]
        public bool DrainageLabels { get; set; }

        [JsonProperty("lot_type")]
        public bool LotType { get; set; }

        [JsonProperty("finished_floor")]
        public bool FinishedFloor { get; set; }

        [JsonProperty("pad_labels")]
        public bool PadLabels { get; set; }

        [JsonProperty("wall_labels")]
        public bool WallLabels { get; set; }

        [JsonProperty("retaining_bottom_of_wall")]
        public bool RetainingBottomOfWall { get; set; }

        [JsonProperty("retaining_top_of_wall")]
        public bool RetainingTopOfWall { get; set; }

        [JsonProperty("retaining_wall_type")]
        public bool RetainingWallType { get; set; }

        [JsonProperty("stem_bottom_of_wall")]
        public bool StemBottomOfWall { get; set; }

        [JsonProperty("stem_top_of_wall")]
        public bool StemTopOfWall { get; set; }

        [JsonProperty("stem_wall_type")]
        public bool StemWallType { get; set; }
    }
}
