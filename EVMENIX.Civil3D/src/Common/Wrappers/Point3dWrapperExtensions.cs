using Autodesk.AutoCAD.Geometry;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Conversions from host points to the project's point wrappers.
    /// </summary>
    public static class Point3dWrapperExtensions
    {
        /// <summary>
        /// Same as <see cref="Point3dWrapper.ToPoint3dWrapper(Point3d)"/>, callable on the point.
        /// </summary>
        public static Point3dWrapper ToPoint3dWrapper(this Point3d point)
        {
            return Point3dWrapper.ToPoint3dWrapper(point);
        }
    }
}
