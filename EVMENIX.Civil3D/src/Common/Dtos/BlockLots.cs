/*
 * Carries one block-lot export payload as a JSON document: Newtonsoft maps each property to the
 * key in its JsonProperty attribute, and the "elements" array goes through
 * BlockLotsElementsConverter to become the Lot list. Most keys are snake_case, but the three zone
 * snapshot lists use camelCase keys. Every list and ExportSettings starts as a new empty instance,
 * so a freshly constructed object serializes them as empty values rather than null.
 */
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Serializers;
using EVMENIX.Civil3D.Common.Wrappers;

using Newtonsoft.Json;

using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class BlockLots
    {
        [JsonProperty("type")]
        public string? Type { get; set; }
        [JsonProperty("uuid")]
        public string? Uuid { get; set; }
        [JsonProperty("version")]
        public string? Version { get; set; }

        [JsonProperty("project_id")]
        public string? ProjectId { get; set; }

        [JsonProperty("lot_set_id")]
        public string? LotSetId { get; set; }

        [JsonProperty("solution_id")]
        public string? SolutionId { get; set; }

        [JsonProperty("job_id")]
        public string? JobId { get; set; }

        /// <summary>
        /// Unlike the other identifiers this is a nullable int, so a missing or null key leaves it
        /// null.
        /// </summary>
        [JsonProperty("export_session_id")]
        public int? ExportSessionId { get; set; }

        [JsonProperty("area_id")]
        public string? AreaId { get; set; }

        [JsonProperty("export_item_type")]
        public string? ExportItemType { get; set; }

        [JsonProperty("testing_file_id")]
        public string? TestingFileId { get; set; }

        [JsonProperty("testing_file_version_id")]
        public string? TestingFileVersionId { get; set; }

        /// <summary>
        /// Typed as object, so Newtonsoft keeps whatever JSON shape arrives (a JObject or JArray
        /// for structured values) and writes it back as is, without a fixed schema.
        /// </summary>
        [JsonProperty("lotset_polygon")]
        public object? LotSetPolygon { get; set; }

        [JsonProperty("active_project_export_ids")]
        public List<string> ActiveProjectExportIds { get; set; } = new List<string>();

        /// <summary>
        /// The JSON key is "elements", not "lots". The attached converter alone decides how each
        /// entry is read and written.
        /// </summary>
        [JsonProperty("elements")]
        [JsonConverter(typeof(BlockLotsElementsConverter))]
        public List<Lot> Lots { get; set; } = new List<Lot>();

        /// <summary>
        /// Holds curb handles as strings under the "curb_handles" key, whatever the property name
        /// suggests.
        /// </summary>
        [JsonProperty("curb_handles")]
        public List<string> CurbsIds { get; set; } = new List<string>();

        /// <summary>
        /// Declared nullable but initialized to an empty list, so it is null only if a deserialized
        /// document or a caller sets it to null.
        /// </summary>
        [JsonProperty("limit_of_grade_handles")]
        public List<string>? LimitOfGradeHandles { get; set; } = new List<string>();

        [JsonProperty("grade_issue")]
        public List<GradeIssue>? GradeIssue { get; set; } = new List<GradeIssue>();

        [JsonProperty("drainage_check")]
        public List<ElevationPoint>? DrainageCheck { get; set; } = new List<ElevationPoint>();

        /// <summary>
        /// Starts as a default ExportSettings, so a new instance never serializes this key as null
        /// unless it is set so.
        /// </summary>
        [JsonProperty("export_settings")]
        public ExportSettings? ExportSettings { get; set; } = new ExportSettings();

        /// <summary>
        /// Snapshot of block-lot zone walls harvested at export time.
        /// </summary>
        [JsonProperty("zoneWallStore")]
        public List<ZoneWall> ZoneWallStore { get; set; } = new List<ZoneWall>();

        /// <summary>
        /// Snapshot of zone boundaries exported with the block lots.
        /// </summary>
        [JsonProperty("zoneBoundaries")]
        public List<ZoneBoundaryEntry> ZoneBoundaries { get; set; } = new List<ZoneBoundaryEntry>();

        /// <summary>
        /// Snapshot of zone high central points exported with the block lots.
        /// </summary>
        [JsonProperty("zoneHighCentralPoints")]
        public List<ZoneHighCentralPointEntry> ZoneHighCentralPoints { get; set; } = new List<ZoneHighCentralPointEntry>();
    }
}
