using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Closed ring drawn as a lightweight polyline.
    /// </summary>
    public class PolyEdgeWrapperClosedPolyline2d : PolyEdgeWrapperClosed
    {
        public PolyEdgeWrapperClosedPolyline2d(Polyline polyline, bool flatten, string jsonLayerName)
            : base(polyline, flatten, jsonLayerName)
        {
        }
    }
}
