namespace EVMENIX.Civil3D.Common.Types
{
    public enum EdgeModificationType
    {
        /// <summary>
        /// Unknown is the first member and therefore the default value.
        /// </summary>
        Unknown,
        Properties,
        Nodes,
        Geometry,
        Modified,
        Erased,
        Extended,
        Filleted,
        Trimmed,
        EndpointsChanged,
        Deleted,
        Undo,
        Redo
    }

    public enum ElementType
    {
        /// <summary>
        /// Each value is a linework role taken from the drawing.
        /// </summary>
        LotLine,
        RightOfWay,
        Curb,
        EdgeOfPavement,
        EdgeOfSwale,
        RoadCenterLine,
        RoadSurface,
        CorridorCurb,
        CorridorEdgeOfPavement,

        PropertyLine,
        PondTopOfBank,
        LimitOfGrade,
        LimitOfExclusion,

        Basin,

        // INFO ERRORS
        InvalidExtension
            ,
        InvalidSplits,
        InvalidAdjacent,
        InvalidFeatureline,

        // Boundary roles the hang analysis tests against (HangAnalysisHelper.IsBoundaryTestingElement).
        PropertyROW,
        RoadExtension,
        RightOfWayExtension,
        PropertyLineExtension,
        Drainage,
        Channel
    }

    public enum ExtensionProcessType
    {
        /// <summary>
        /// 3D and 2D gather variants feed the same averaging step.
        /// </summary>
        GatherExtensionData3d,
        GatherExtensionData2d,
        ComputeExtensionAverage,
        ExtendAndGetElevation
    }

    public enum FeatureLineProcessType
    {
        GetAllFeatureLines,
        CreateFeatureLine,
        AddPiPoints,
        GetFeatureLinesFromSite,
        DeleteFeatureLines
    }

    /// <summary>
    /// Grading errors type
    /// </summary>
    public enum GradingErrorType
    {
        /// <summary>
        /// Unknown is the last member, so it is not the default value.
        /// </summary>
        NodeOverhang,
        NodeUnderhang,
        OverlapGeneric,
        OverlapFullyEnclosed,
        OverlapPartial,
        OverlapGeometricalError,
        ExtensionFailed,
        ElevationFailed,
        FeatureLineFailed,
        SplitFailed,
        SiteFailed,
        PiPointFailed,
        NakedNode,
        DisconnectedRoadSpine,
        OpenBoundary,
        MissingBoundaryLayer,
        NotFeatureLineBoundary,
        ZeroElevationBoundary,
        DegenerateGraphEdge,
        Unknown
    }

    public enum GraphActionType
    {
        JoinGraphContinuousLines,
        ComputeNodeAdjacency,
        FilterNoneNakedNodes,
        FilterNakedNodes
    }

    public enum JsonServiceProcessType { Serialize, Deserialize }

    public enum LabelType
    {
        FeatureLine,
        Split,
        Extend,
        Adjacency
    }

    public enum LengthUnitType
    {
        /// <summary>
        /// The explicit values start at 1, so 0 is not a defined member.
        /// </summary>
        Scientific = 1,
        Decimal = 2,
        Engineering = 3,
        Architectural = 4,
        Fractional = 5
    }

    public enum LotGradeStatusType
    {
        /// <summary>
        /// None is the default, meaning not graded.
        /// </summary>
        None,
        Graded
    }

    public enum LotLineType
    {
        Central,
        Side,
        None
    }

    public enum LotType
    {
        A,
        B,
        C,
        AB,
        AC,
        BC
    }

    public enum NodeAdjacentType
    {
        Missed,
        Naked,
        Adjacent
    }

    public enum NodeErrorType
    {
        Overhang,
        Underhang,
        None
    }

    public enum ObjectDetectionType
    {
        None,
        Detected
    }

    public enum OverlapErrorType
    {
        Overlap,
        FullyEnclosed,
        PartialOverlap,
        /// <summary>
        /// The member name is spelled as shown; renaming it changes any serialized or string form.
        /// </summary>
        GeomtricalError
    }

    public enum OverlapGeometryType
    {
        LineToLine,   // Dtos.Line vs Dtos.Line
        LineToArc,    // Dtos.Line vs Dtos.Arc
        LineToPolyline, // Dtos.Line vs Dtos.Polyline2d (still treated as Line)
        LineToCircle, // Dtos.Line vs Dtos.Circle (Civil3D always produces Circle, not PolyOpenCurve.Circle)
        ArcToArc,     // Dtos.Arc vs Dtos.Arc
        ArcToPolyline, // Dtos.Arc vs Dtos.Polyline2d (still treated as Arc)
        ArcToCircle,  // Dtos.Arc vs Dtos.Circle (Civil3D always produces Circle, not PolyOpenCurve.Circle)
        PolylineToPolyline, // Dtos.Polyline2d vs Dtos.Polyline2d (still treated as Polylines)
        PolylineToCircle, // Dtos.Polyline2d vs Dtos.Circle (Civil3D always produces Circle, not PolyOpenCurve.Circle)
        CircleToCircle, // Dtos.Circle vs Dtos.Circle
        /// <summary>
        /// Mixed is used when one edge is a Line and the other an Arc.
        /// </summary>
        Mixed,        // One is Dtos.Line, other is Dtos.Arc
        Unknown
    }

    public enum PointType
    {
        OnCurve,
        OnExtendedCurve
    }

    public enum ProcessType
    {
        /// <summary>
        /// All runs every process.
        /// </summary>
        All,
        LineWork2D,
        LineWork3D,
        FeatureLines,
        Extensions,
        Splits,
        Nodes,
        Remove,
        AddAttributes,
        Elevations,
        Overlaps,
        RightOfWaysOverlaps,
        PiPoints,
        Site,
        Grading,
        /// <summary>
        /// No process: a label drawn with None is not tied to an edge attribute.
        /// </summary>
        None,
        /// <summary>
        /// Alignment and corridor extraction results (lists of named values), as read back by
        /// ProcessResultConverter.
        /// </summary>
        AlignmentExtract,
        CorridorExtract
    }

    public enum SplitProcessType { CollectSplitData, ConstructSubEdges }
}
