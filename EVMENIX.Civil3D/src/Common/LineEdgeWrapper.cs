/*
 * Provides a straight-line edge type that only forwards its two kinds of construction, from a
 * curve or from two nodes with identifiers and names, to EdgeWrapperBase.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common
{
    public class LineEdgeWrapper : EdgeWrapperBase
    {
        public LineEdgeWrapper(Curve curve, bool flatten, string jsonLayerName)
            : base(curve, flatten, jsonLayerName) { }

        public LineEdgeWrapper(
            NodeWrapper nodeA,
            NodeWrapper nodeB,
            ObjectId objectId,
            string layerName,
            string jsonLayerName,
            string codeName
        )
            : base(nodeA, nodeB, objectId, layerName, jsonLayerName, codeName) { }
    }
}
