/*
 * Records an arc's geometry for an edge, after the base constructor has handled the curve, the
 * flatten flag and the layer name. Only an Arc fills the properties; any other Curve leaves them
 * at their defaults, such as zero radius and false IsClockwise. Points go through the base
 * ProjectCopiedPoint, while scalar values are copied as they are.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace EVMENIX.Civil3D.Common
{
    public class ArcEdgeWrapper : EdgeWrapperBase
    {
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double StartParam { get; set; }
        public double EndParam { get; set; }
        public Point3d Center { get; set; }
        public bool IsClockwise { get; set; }
        public double ArcLength { get; set; }
        public Point3d ArcMidpoint { get; set; }

        public ArcEdgeWrapper(Curve curve, bool flatten, string jsonLayerName) : base(curve, flatten, jsonLayerName)
        {
            if (curve is Arc a)
            {
                Center = ProjectCopiedPoint(a.Center);
                Radius = a.Radius;
                StartAngle = a.StartAngle;
                EndAngle = a.EndAngle;
                StartParam = curve.StartParam;
                EndParam = curve.EndParam;
                IsClockwise = global::Utils.AngleUtils.IsClockwise(a);
                ArcLength = a.Length;

                var arcLength = ArcLength;
                // The midpoint lies half the length along the curve, e.g. a distance of 5 for a
                // length of 10. At or below 1e-9 the start point is used instead.
                ArcMidpoint = ProjectCopiedPoint(arcLength > 1e-9
                                ? curve.GetPointAtDist(arcLength / 2.0)
                                : curve.StartPoint);
            }
        }
    }
}
