using EVMENIX.Civil3D.Common.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// One defect emitted by a file-check rule. <c>(X, Y)</c> is always populated
    /// (never 0,0) so <c>DbMarkerWriter.TryWriteBrowserSelectMarker</c> stays
    /// eligible for every emitted marker (docs-defining, § Shared marker mechanism).
    /// </summary>
    public sealed class FileCheckDefect
    {
        /// <summary>
        /// Machine rule identifier (e.g. <c>"NakedNode"</c>, <c>"ClosedOpenStatus"</c>,
        /// <c>"BoundaryLinesOverlap"</c>).
        /// </summary>
        [JsonProperty("ruleId")]
        public string RuleId { get; set; }

        /// <summary>Whether this defect blocks (<see cref="FileCheckSeverity.Hard"/>) or warns (<see cref="FileCheckSeverity.Soft"/>).</summary>
        [JsonProperty("severity")]
        [JsonConverter(typeof(StringEnumConverter))]
        public FileCheckSeverity Severity { get; set; }

        /// <summary>
        /// AutoCAD handle hex of the offending object, or an empty string for a
        /// type-only defect. Used for list-row identity AND <c>window.location.hash
        /// = '#sel=' + handle</c> row-to-viewer focus (FILECHECK-001 gap 3a-5).
        /// </summary>
        [JsonProperty("handle")]
        public string Handle { get; set; }

        /// <summary>
        /// Model-space X of the offending geometry — the object's midpoint for curve
        /// defects (the same convention <c>GetClosedCurveStatusErrorsTask</c> already
        /// uses). Never written as a literal 0,0 (docs-defining,
        /// DRTWRK-FILECHECK-001 § Shared marker mechanism).
        /// </summary>
        [JsonProperty("x")]
        public double X { get; set; }

        /// <summary>
        /// Model-space Y of the offending geometry. Never written as a literal 0,0
        /// (docs-defining, DRTWRK-FILECHECK-001 § Shared marker mechanism).
        /// </summary>
        [JsonProperty("y")]
        public double Y { get; set; }

        /// <summary>Human-readable defect description.</summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// The marker category this defect already uses in
        /// <c>GradingErrorMarkerEntry.ErrorType</c> (gap 3b-M): <c>BoundaryEdgeError</c>
        /// for the two overlap rules, <c>TypedCurveError</c> for the closed-status and
        /// intersection rules. Backs the SELECT MARKER button's existing per-type
        /// colour palette for each FileCheck defect type.
        /// </summary>
        [JsonProperty("errorType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public GradingErrorType ErrorType { get; set; }

        /// <summary>
        /// The offending object's own layer name — human-readable, e.g.
        /// <c>EVMENIX-LINEDEFLOTLN</c> (gap 3b-V2). The Type column shows
        /// <c>Rule (Layer)</c> instead of the category constant; the selection
        /// switch still reads this row's <c>ErrorType</c> for the palette.
        /// </summary>
        [JsonProperty("layerName")]
        public string LayerName { get; set; }
    }
}
