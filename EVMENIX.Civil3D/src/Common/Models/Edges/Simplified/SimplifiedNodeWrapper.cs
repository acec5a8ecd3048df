using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Models.Edges.Simplified
{
    /// <summary>
    /// Graph node as written to the drawing's JSON file.
    /// </summary>
    public class SimplifiedNodeWrapper
    {
        public Point3dWrapper Position { get; set; }
        public double Elevation { get; set; }

        /// <summary>
        /// True when only one edge meets at the node.
        /// </summary>
        public bool IsNaked { get; set; }

        /// <summary>
        /// ObjectIds (as text) of the edges meeting at the node.
        /// </summary>
        public List<string> AdjacentBoundaryIds { get; set; }
    }
}
