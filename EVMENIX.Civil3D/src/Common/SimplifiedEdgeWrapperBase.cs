using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Models.Edges.Simplified;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Edge as written to and read back from the drawing's JSON file: handles, layer, nodes,
    /// curve data and results, without any live drawing object.
    /// </summary>
    public class SimplifiedEdgeWrapperBase
    {
        /// <summary>
        /// ObjectId of the edge's drawing object, as text.
        /// </summary>
        public string CurveId { get; set; }

        /// <summary>
        /// Handle of the edge's drawing object.
        /// </summary>
        public string Handle { get; set; }

        public string LayerName { get; set; }
        public string LayerColor { get; set; }
        public string CodeName { get; set; }

        public SimplifiedNodeWrapper StartNode { get; set; }
        public SimplifiedNodeWrapper EndNode { get; set; }

        /// <summary>
        /// Nodes along the edge, in order.
        /// </summary>
        public List<SimplifiedNodeWrapper> Nodes { get; set; }

        public double Length { get; set; }

        /// <summary>
        /// ObjectId (as text) and handle of the feature line made for the edge, if any.
        /// </summary>
        public string FeatureLineReferenceObjectId { get; set; }
        public string FeatureLineReferenceHandle { get; set; }

        /// <summary>
        /// Results of the checks run on the edge.
        /// </summary>
        public SimplifiedEdgeAttributes Attributes { get; set; }

        public List<SimplifiedExtensionInfo> EdgeOfPavementExtensionInfo { get; set; }
        public List<SimplifiedExtensionInfo> RightOfWaysExtensionInfo { get; set; }
        public List<SimplifiedExtensionInfo> SidewalkExtensionInfo { get; set; }
        public List<SimplifiedExtensionInfo> CurbExtensionInfo { get; set; }
        public List<SimplifiedExtensionInfo> PropertyLineExtensionInfo { get; set; }
        public List<SimplifiedExtensionInfo> PondTopOfBankExtensionInfo { get; set; }
        public List<SimplifiedExtensionInfo> LimitOfGradeExtensionInfo { get; set; }
        public List<SimplifiedExtensionInfo> LimitOfExclusionExtensionInfo { get; set; }
        public List<SimplifiedExtensionInfo> BasinExtensionInfo { get; set; }
        public List<SimplifiedExtensionInfo> CLExtensionInfo { get; set; }

        /// <summary>
        /// Arc and circle data: centre, radius, angles (radians), direction and the point halfway
        /// along.
        /// </summary>
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public bool IsClockwise { get; set; }
        public Point3d Midpoint { get; set; }

        /// <summary>
        /// True for closed rings and circles.
        /// </summary>
        public bool IsClosed { get; set; }

        /// <summary>
        /// Spans of a polyline or feature line edge; null for single-span edges.
        /// </summary>
        public List<SimplifiedEdgeWrapperBase> SubEdgeWrappers { get; set; }
    }
}
