using Newtonsoft.Json;

using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// JSON serialization wrapper for GradingEdge objects.
    /// Provides JSON-serializable properties with proper naming.
    /// </summary>
    public class GradingEdgeWrapper
    {
        /// <summary>
        /// Curve ID - ObjectId of the Feature Line in Civil 3D
        /// </summary>
        [JsonProperty("CurveId")]
        public string CurveId { get; set; }

        /// <summary>
        /// Database handle (hex string) for cross-document ObjectId resolution
        /// </summary>
        [JsonProperty("Handle")]
        public string Handle { get; set; }

        /// <summary>
        /// AutoCAD Layer Name
        /// </summary>
        [JsonProperty("LayerName")]
        public string LayerName { get; set; }

        /// <summary>
        /// Layer Color as hex string (e.g. "#FFFFFF")
        /// </summary>
        [JsonProperty("LayerColor")]
        public string LayerColor { get; set; }

        /// <summary>
        /// Code Name (e.g. Corridor Plus - MP01/MP02/MP03)
        /// </summary>
        [JsonProperty("CodeName")]
        public string CodeName { get; set; }

        /// <summary>
        /// Start node of the edge
        /// </summary>
        [JsonProperty("StartNode")]
        public GradingNode StartNode { get; set; }

        /// <summary>
        /// End node of the edge
        /// </summary>
        [JsonProperty("EndNode")]
        public GradingNode EndNode { get; set; }

        /// <summary>
        /// Array of nodes representing the edge geometry
        /// </summary>
        [JsonProperty("Nodes")]
        public List<GradingNode> Nodes { get; set; }

        /// <summary>
        /// Start angle for circular edges (in degrees)
        /// </summary>
        [JsonProperty("StartAngle")]
        public string StartAngle { get; set; }

        /// <summary>
        /// End angle for circular edges (in degrees)
        /// </summary>
        [JsonProperty("EndAngle")]
        public string EndAngle { get; set; }

        /// <summary>
        /// Center point for circular edges
        /// </summary>
        [JsonProperty("Center")]
        public GradingPoint3D Center { get; set; }

        /// <summary>
        /// Radius for circular edges
        /// </summary>
        [JsonProperty("Radius")]
        public string Radius { get; set; }

        /// <summary>
        /// Minimum elevation value (null for EdgeOfPavement types)
        /// </summary>
        [JsonProperty("MinimumElevation")]
        public string MinimumElevation { get; set; }

        /// <summary>
        /// Maximum elevation value (null for EdgeOfPavement types)
        /// </summary>
        [JsonProperty("MaximumElevation")]
        public string MaximumElevation { get; set; }

        /// <summary>
        /// Minimum grade value (null for EdgeOfPavement, never null for other types)
        /// </summary>
        [JsonProperty("MinimumGrade")]
        public string MinimumGrade { get; set; }

        /// <summary>
        /// Maximum grade value (null for EdgeOfPavement, never null for other types)
        /// </summary>
        [JsonProperty("MaximumGrade")]
        public string MaximumGrade { get; set; }

        /// <summary>
        /// Sub-edge wrappers for complex edges
        /// </summary>
        [JsonProperty("SubEdgeWrappers")]
        public object SubEdgeWrappers { get; set; }

        /// <summary>
        /// Start elevation curve name for StreetLine types (null for other types)
        /// </summary>
        [JsonProperty("StartElevationCurveName")]
        public string StartElevationCurveName { get; set; }

        /// <summary>
        /// Start elevation value (always present, -1 if not set)
        /// </summary>
        [JsonProperty("StartElevation")]
        public double StartElevation { get; set; }

        /// <summary>
        /// End elevation curve name for StreetLine types (null for other types)
        /// </summary>
        [JsonProperty("EndElevationCurveName")]
        public string EndElevationCurveName { get; set; }

        /// <summary>
        /// End elevation value (always present, -1 if not set)
        /// Note: Uses "EndElevation" (not "FinishElevation") for control point compatibility
        /// </summary>
        [JsonProperty("EndElevation")]
        public double EndElevation { get; set; }

        /// <summary>
        /// Feature line reference object ID
        /// </summary>
        [JsonProperty("FeatureLineReferenceObjectId")]
        public string FeatureLineReferenceObjectId { get; set; }

        /// <summary>
        /// Feature line reference handle
        /// </summary>
        [JsonProperty("FeatureLineReferenceHandle")]
        public string FeatureLineReferenceHandle { get; set; }

        /// <summary>
        /// Edge attributes with process results
        /// </summary>
        [JsonProperty("Attributes")]
        public GradingEdgeAttributes Attributes { get; set; }
    }

    /// <summary>
    /// Represents a 3D point for JSON serialization
    /// </summary>
    public class GradingNode
    {
        /// <summary>
        /// Position and Elevation are separate fields, and the code does not keep Elevation equal
        /// to Position.Z.
        /// </summary>
        [JsonProperty("Position")]
        public GradingPoint3D Position { get; set; }

        [JsonProperty("Elevation")]
        public double Elevation { get; set; }

        /// <summary>
        /// True if this endpoint has no ObjectIdHandle (unhandled edge).
        /// Unhandled edges (exclusion features) use their own endpoints as naked nodes.
        /// </summary>
        [JsonProperty("IsNaked")]
        public bool IsNaked { get; set; }

        /// <summary>
        /// IDs of other EdgeWrappers sharing this boundary (Line ObjectId)
        /// Used to track connected edges in the graph
        /// </summary>
        [JsonProperty("AdjacentBoundaryIds")]
        public List<string> AdjacentBoundaryIds { get; set; }
    }

    /// <summary>
    /// Simple 3D point representation for JSON
    /// </summary>
    public class GradingPoint3D
    {
        /// <summary>
        /// The X, Y and Z values are written as plain JSON numbers.
        /// </summary>
        [JsonProperty("X")]
        public double X { get; set; }

        [JsonProperty("Y")]
        public double Y { get; set; }

        [JsonProperty("Z")]
        public double Z { get; set; }
    }

    /// <summary>
    /// Serializable wrapper for GradingEdge attributes and processing results
    /// </summary>
    public class GradingEdgeAttributes
    {
        /// <summary>
        /// Result tracking how edge was split by surface/sites (Type 0)
        /// </summary>
        [JsonProperty("SplitResult")]
        public GradingProcessResult SplitResult { get; set; }

        /// <summary>
        /// ObjectId of the selection set entity this was extracted from
        /// </summary>
        [JsonProperty("ObjectId")]
        public dynamic ObjectId { get; set; }

        /// <summary>
        /// Result tracking extension operations (Type 1)
        /// </summary>
        [JsonProperty("ExtendResult")]
        public GradingProcessResult ExtendResult { get; set; }

        /// <summary>
        /// Result tracking feature line/site creation (Type 2)
        /// </summary>
        [JsonProperty("FeatureLineResult")]
        public GradingProcessResult FeatureLineResult { get; set; }

        /// <summary>
        /// Result tracking site creation (Type 2-3)
        /// </summary>
        [JsonProperty("SiteResult")]
        public GradingProcessResult SiteResult { get; set; }

        /// <summary>
        /// Result tracking PI point creation (Type 3)
        /// </summary>
        [JsonProperty("PiPointsResult")]
        public GradingProcessResult PiPointsResult { get; set; }

        /// <summary>
        /// Result tracking elevation application (Type 4)
        /// </summary>
        [JsonProperty("ElevationResult")]
        public GradingProcessResult ElevationResult { get; set; }

        /// <summary>
        /// Result tracking BaseElevationPoint node operations (Type 5)
        /// </summary>
        [JsonProperty("NodesResult")]
        public GradingProcessResult NodesResult { get; set; }

        /// <summary>
        /// List of all process results for complete workflow tracking
        /// </summary>
        [JsonProperty("ProcessAttributes")]
        public List<dynamic> ProcessAttributes { get; set; }

        /// <summary>
        /// Handle string of ObjectId (null-safe extraction for JSON)
        /// </summary>
        [JsonProperty("ObjectIdHandle")]
        public string ObjectIdHandle { get; set; }
    }

    /// <summary>
    /// Serializable wrapper for ProcessResult tracking
    /// </summary>
    public class GradingProcessResult
    {
        /// <summary>
        /// Type of processing operation (0-5)
        /// </summary>
        [JsonProperty("ProcessType")]
        public int ProcessType { get; set; }

        /// <summary>
        /// Result type of the operation
        /// </summary>
        [JsonProperty("ActionResultType")]
        public int ActionResultType { get; set; }

        /// <summary>
        /// Value returned by the operation
        /// </summary>
        [JsonProperty("Value")]
        public dynamic Value { get; set; }

        /// <summary>
        /// Optional error message if the operation failed
        /// </summary>
        [JsonProperty("Error")]
        public string Error { get; set; }

        /// <summary>
        /// True if the operation encountered an error
        /// </summary>
        [JsonProperty("HasError")]
        public bool HasError { get; set; }

        /// <summary>
        /// ObjectId handle if relevant (depends on process type)
        /// </summary>
        [JsonProperty("HandleId")]
        public string HandleId { get; set; }
    }
}
