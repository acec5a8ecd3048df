/*
 * Defines the JSON contract for publishing a 2D graph debug view: a top-level snapshot with stage,
 * tolerance and tallies, plus lists of node, edge, hang, overlap and issue records. Every property
 * carries an explicit snake_case JsonProperty name, so renaming a C# property leaves the wire
 * format unchanged, while changing a key string alters it. Collection properties start as empty
 * lists, so a freshly built snapshot sends [] rather than null. The count fields are plain
 * integers set independently of the lists beside them, and nothing here keeps them in step.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Minimal wire contract for graph2d debug publish.
    /// </summary>
    public class GraphVisualizationData
    {
        /// <summary>Present on graph2d envelope pushes; optional on legacy initial_data replies.</summary>
        [JsonProperty("document_session_id")]
        public string DocumentSessionId { get; set; }

        [JsonProperty("stage")]
        public string Stage { get; set; }

        [JsonProperty("line_work_type")]
        public string LineWorkType { get; set; }

        /// <summary>
        /// A snapshot built without setting this sends 0.
        /// </summary>
        [JsonProperty("tolerance")]
        public double Tolerance { get; set; }

        [JsonProperty("nodes")]
        public List<GraphNodeDto> Nodes { get; set; } = new List<GraphNodeDto>();

        [JsonProperty("edges")]
        public List<GraphEdgeDto> Edges { get; set; } = new List<GraphEdgeDto>();

        [JsonProperty("close_hangs")]
        public List<CloseHangDto> CloseHangs { get; set; } = new List<CloseHangDto>();

        /// <summary>
        /// Set separately from OverlapHighlights, and likewise the overhang, underhang and
        /// node-error tallies are not computed from NodeHangs here.
        /// </summary>
        [JsonProperty("overlap_count")]
        public int OverlapCount { get; set; }

        [JsonProperty("overlap_highlights")]
        public List<GraphOverlapHighlightDto> OverlapHighlights { get; set; }
            = new List<GraphOverlapHighlightDto>();

        [JsonProperty("overhang_count")]
        public int OverhangCount { get; set; }

        [JsonProperty("underhang_count")]
        public int UnderhangCount { get; set; }

        [JsonProperty("node_error_count")]
        public int NodeErrorCount { get; set; }

        [JsonProperty("node_hangs")]
        public List<GraphNodeHangDto> NodeHangs { get; set; } = new List<GraphNodeHangDto>();

        [JsonProperty("previous_steps")]
        public List<string> PreviousSteps { get; set; } = new List<string>();

        [JsonProperty("issues")]
        public List<GraphIssueDto> Issues { get; set; } = new List<GraphIssueDto>();
    }

    /// <summary>
    /// Uniform envelope for a pre-file-check defect, as pushed in
    /// <see cref="GraphVisualizationData.Issues"/>.
    /// </summary>
    public class GraphIssueDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Rule identifier; useful as a filterable category.
        /// </summary>
        [JsonProperty("rule_id")]
        public string RuleId { get; set; }

        /// <summary>
        /// "hard" or "soft".
        /// </summary>
        [JsonProperty("severity")]
        public string Severity { get; set; }

        /// <summary>
        /// The GradingErrorType string (e.g. "GraphSplitError").
        /// </summary>
        [JsonProperty("error_type")]
        public string ErrorType { get; set; }

        [JsonProperty("handle")]
        public string Handle { get; set; }

        /// <summary>
        /// X and Y are non-nullable, so an issue without a location still sends 0 and 0.
        /// </summary>
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("layer_name")]
        public string LayerName { get; set; }

        /// <summary>
        /// Stable per-defect identity that dismissals key off.
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// True when the user has dismissed this defect from the active results.
        /// </summary>
        [JsonProperty("dismissed")]
        public bool Dismissed { get; set; }
    }

    /// <summary>
    /// Describes one graph vertex by its position, an adjacency count and boolean flags. Every
    /// field is always serialized, so unset flags go out as false and unset numbers as 0.
    /// </summary>
    public class GraphNodeDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        [JsonProperty("adjacency")]
        public int Adjacency { get; set; }

        [JsonProperty("is_naked")]
        public bool IsNaked { get; set; }

        [JsonProperty("is_isolated")]
        public bool IsIsolated { get; set; }

        [JsonProperty("merged_count")]
        public int MergedCount { get; set; }

        [JsonProperty("is_overlapping")]
        public bool IsOverlapping { get; set; }

        [JsonProperty("is_overhang")]
        public bool IsOverhang { get; set; }

        [JsonProperty("is_underhang")]
        public bool IsUnderhang { get; set; }
    }

    /// <summary>
    /// Describes one graph edge by its endpoint coordinates plus optional arc and midpoint fields.
    /// HandleId is written under the key handle, and FromId and ToId under from and to, so the JSON
    /// keys differ from the property names.
    /// </summary>
    public class GraphEdgeDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("handle")]
        public string HandleId { get; set; }

        [JsonProperty("from")]
        public string FromId { get; set; }

        [JsonProperty("to")]
        public string ToId { get; set; }

        [JsonProperty("type")]
        public string EdgeType { get; set; }

        [JsonProperty("layer_name")]
        public string LayerName { get; set; }

        /// <summary>
        /// Omitted from the JSON when null, so a consumer must treat a missing sub_index as absent
        /// rather than as 0.
        /// </summary>
        [JsonProperty("sub_index", NullValueHandling = NullValueHandling.Ignore)]
        public int? SubIndex { get; set; }

        [JsonProperty("start_x")]
        public double StartX { get; set; }

        [JsonProperty("start_y")]
        public double StartY { get; set; }

        [JsonProperty("start_z")]
        public double StartZ { get; set; }

        [JsonProperty("end_x")]
        public double EndX { get; set; }

        [JsonProperty("end_y")]
        public double EndY { get; set; }

        [JsonProperty("end_z")]
        public double EndZ { get; set; }

        /// <summary>
        /// Radius through IsClockwise are nullable and dropped from the JSON when null. An edge
        /// that leaves them unset carries none of these keys, while its start and end coordinates
        /// are always written.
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

        /// <summary>
        /// Midpoint X; gives hit-testing a single point to anchor on.
        /// </summary>
        [JsonProperty("mid_x", NullValueHandling = NullValueHandling.Ignore)]
        public double? MidX { get; set; }

        /// <summary>
        /// Paired with MidX, and like it omitted when null.
        /// </summary>
        [JsonProperty("mid_y", NullValueHandling = NullValueHandling.Ignore)]
        public double? MidY { get; set; }

        /// <summary>
        /// Unlike the optional fields above, these three are always written, defaulting to false, 0
        /// and false.
        /// </summary>
        [JsonProperty("is_overlapping")]
        public bool IsOverlapping { get; set; }

        [JsonProperty("segment_length")]
        public double SegmentLength { get; set; }

        [JsonProperty("is_degenerate")]
        public bool IsDegenerate { get; set; }
    }
}
