using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Edge over a full circle: its centre and radius next to the start and end point that
    /// EdgeWrapperBase reads from the curve (both at the circle's seam).
    /// </summary>
    public class CircleEdgeWrapper : EdgeWrapperBase
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }

        public CircleEdgeWrapper(Circle circle, bool flatten, string jsonLayerName) : base(circle, flatten, jsonLayerName)
        {
            // The centre follows the same elevation policy as the copied end points.
            Center = ProjectCopiedPoint(circle.Center);
            Radius = circle.Radius;
        }
    }
}
