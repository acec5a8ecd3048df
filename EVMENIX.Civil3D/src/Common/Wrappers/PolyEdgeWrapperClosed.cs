using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Poly edge whose line work is a closed ring (closed flag set, or first and last vertex
    /// coincide); callers tell closed boundaries apart by this type.
    /// </summary>
    public class PolyEdgeWrapperClosed : PolyEdgeWrapper
    {
        public PolyEdgeWrapperClosed(Curve curve, bool flatten, string jsonLayerName)
            : base(curve, flatten, jsonLayerName)
        {
        }

        /// <summary>
        /// Builds the ring from its first and last distinct nodes instead of reading them from a
        /// curve.
        /// </summary>
        public PolyEdgeWrapperClosed(
            NodeWrapper startNode,
            NodeWrapper endNode,
            ObjectId objectId,
            string layerName,
            string jsonLayerName,
            string codeName
        )
            : base(startNode, endNode, objectId, layerName, jsonLayerName, codeName)
        {
        }
    }
}
