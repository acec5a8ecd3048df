using EVMENIX.Civil3D.Common.Types;
using Newtonsoft.Json;
using NodeWrapper = EVMENIX.Civil3D.Common.NodeWrapper;
using Point3dWrapper = EVMENIX.Civil3D.Common.Wrappers.Point3dWrapper;

namespace Dtos
{
    /// <summary>
    /// A node hang found between two curves: where it is, how far the end overruns or falls short,
    /// which kind it is and which two edges (and element types) it lies between. ErrorType None
    /// with no point is the "nothing found" result the hang checkers return.
    /// </summary>
    public struct PointDistanceError
    {
        /// <summary>
        /// Where the hang is; null when no hang was found.
        /// </summary>
        public Point3dWrapper Point { get; set; }

        /// <summary>
        /// Length of the overhang or underhang.
        /// </summary>
        public double Distance { get; set; }

        /// <summary>
        /// Overhang, Underhang or None.
        /// </summary>
        public NodeErrorType ErrorType { get; set; }

        /// <summary>
        /// Handle of the edge whose end hangs.
        /// </summary>
        public string CurrentCurveHandleId { get; set; }

        /// <summary>
        /// Handle of the edge it hangs against.
        /// </summary>
        public string TestingCurveHandleId { get; set; }

        /// <summary>
        /// Element type of the edge whose end hangs.
        /// </summary>
        public ElementType CurrentElement { get; set; }

        /// <summary>
        /// Element type of the edge it hangs against.
        /// </summary>
        public ElementType TestingElement { get; set; }

        /// <summary>
        /// The dangling node the hang was measured from, when there is one. The drawing's JSON
        /// holds only its position (NakedNodePosition), not the node graph it belongs to.
        /// </summary>
        [JsonIgnore]
        public NodeWrapper NakedNode { get; set; }

        /// <summary>
        /// The naked node's position as the drawing's JSON holds it; read back as a node at that
        /// position, with no edges, for the review's hang fixes.
        /// </summary>
        [JsonProperty]
        private Point3dWrapper NakedNodePosition
        {
            get => NakedNode?.OriginalPosition;
            set => NakedNode = value == null ? null : new NodeWrapper(value);
        }
    }
}
