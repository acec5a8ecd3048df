using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Closed ring drawn as a 3D polyline.
    /// </summary>
    public class PolyEdgeWrapperClosedPolyline3d : PolyEdgeWrapperClosed
    {
        public PolyEdgeWrapperClosedPolyline3d(Polyline3d polyline3d, bool flatten, string jsonLayerName)
            : base(polyline3d, flatten, jsonLayerName)
        {
        }
    }
}
