/*
 * Moves lines, arcs and lightweight polylines onto the Z = 0 plane in place. Flatten upgrades a
 * read-only curve to write mode, rewrites its coordinates, then downgrades it in a finally block,
 * so the caller's open mode is kept even if an edit throws. Curves that CanFlatten rejects pass
 * through unchanged.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Managers;

namespace Utils.CurveUtils
{
    public class Flattener
    {
        // Flatten Z axis to 0 for curve.
        public static bool CanFlatten(Curve curve)
        {
            // Any other curve type returns false, and Flatten makes no edits to it.
            return curve is Line || curve is Arc || curve is Polyline;
        }

        /// <summary>
        /// The curve must already be open in a transaction so UpgradeOpen can work; ref hands the
        /// same object back to the caller's variable.
        /// </summary>
        public static void Flatten(ref Curve curve)
        {
            Database db = DocumentManager.ActiveDocument.Database;

            // Store the original open mode to restore if needed
            bool wasWriteEnabled = curve.IsWriteEnabled;

            // Upgrade to write mode if it's only open for read
            if (!wasWriteEnabled)
            {
                curve.UpgradeOpen();
            }

            try
            {
                // Flatten Line
                if (curve is Line line)
                {
                    Point3d startPoint = line.StartPoint;
                    Point3d endPoint = line.EndPoint;

                    startPoint = new Point3d(startPoint.X, startPoint.Y, 0);
                    endPoint = new Point3d(endPoint.X, endPoint.Y, 0);

                    line.StartPoint = startPoint;
                    line.EndPoint = endPoint;

                    curve = line;
                }

                // Flatten Arc
                else if (curve is Arc arc)
                {
                    // Only the center's Z is reset; radius, angles and normal keep their current
                    // values.
                    Point3d center = arc.Center;
                    center = new Point3d(center.X, center.Y, 0);
                    arc.Center = center;

                    curve = arc;
                }

                // Flatten Polyline
                else if (curve is Polyline polyline)
                {
                    // For polylines, flatten all vertices
                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        // SetPointAt takes a 2D point, so each vertex keeps only X and Y; a
                        // lightweight polyline's shared Z lives in Elevation, which is zeroed
                        // after the loop.
                        Point3d pt = polyline.GetPoint3dAt(i);
                        Point2d point2D = new Point2d(pt.X, pt.Y);
                        polyline.SetPointAt(i, point2D);
                    }

                    polyline.Elevation = 0;
                    curve = polyline;
                }
            }
            finally
            {
                // Restore original open mode
                if (!wasWriteEnabled)
                {
                    curve.DowngradeOpen();
                }
            }
        }
    }
}
