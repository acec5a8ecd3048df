using System;
using Autodesk.AutoCAD.Geometry;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Plain 3D point of the project's geometry model. Unlike the host's Point3d it is a reference
    /// type that can be stored on nodes, serialised and compared with a tolerance comparer.
    /// </summary>
    public class Point3dWrapper : IDisposable
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3dWrapper()
        {
        }

        public Point3dWrapper(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Copies the host point's coordinates into a new wrapper.
        /// </summary>
        public static Point3dWrapper ToPoint3dWrapper(Point3d point)
        {
            return new Point3dWrapper(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// The host point at the same coordinates.
        /// </summary>
        public Point3d GetAutocadPoint3d()
        {
            return new Point3d(X, Y, Z);
        }

        /// <summary>
        /// The host point at the same coordinates.
        /// </summary>
        public Point3d Origin => GetAutocadPoint3d();

        /// <summary>
        /// The plan position of this point; Z is dropped.
        /// </summary>
        public Point2dWrapper Convert2d()
        {
            return new Point2dWrapper(X, Y);
        }

        /// <summary>
        /// Holds no host resources, so nothing is released and the coordinates stay readable;
        /// callers that dispose a wrapper may go on using it.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Coordinates as "(X, Y, Z)".
        /// </summary>
        public override string ToString()
        {
            return $"({X}, {Y}, {Z})";
        }
    }
}
