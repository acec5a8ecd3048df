using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Utils.CurveUtils;

/// <summary>
/// Builds lightweight polylines from simple curves; every returned polyline is new and the caller
/// must dispose it.
/// </summary>
public static class Converter
{
    public static double BulgeFromArc(Arc arc)
    {
        if (arc == null)
            return 0;

        // Calculate the angular distance of the arc
        double totalAngle = arc.EndAngle - arc.StartAngle;
        // AutoCAD angles run counterclockwise, so an arc from 350° to 10° gives -340° and becomes
        // 20° after adding 2π.
        if (totalAngle < 0)
            totalAngle += 2 * Math.PI; // normalize to 0 - 2PI

        // A negative normal flips the bulge sign so the arc's direction matches the polyline's
        // default plane.
        if (arc.Normal.Z < 0)
            totalAngle = -totalAngle;

        // The bulge is the tangent of 1/4 of the total angle
        return Math.Tan(totalAngle / 4);
    }


    // Generic converter to Polyline
    public static Polyline? ConvertToPolyline(this Entity entity)
    {
        if (entity == null) return null;

        Polyline? poly = null; // Declare outside try for cleanup in catch

        try
        {
            // Create a simple Polyline
            poly = new Polyline();

            // Handles all simple types that map cleanly to a single segment
            if (entity is Line line)
            {
                // Only X and Y are kept; the line's Z values and normal are dropped and the
                // polyline stays at elevation 0.
                poly.AddVertexAt(0, new Point2d(line.StartPoint.X, line.StartPoint.Y), 0, 0, 0);
                poly.AddVertexAt(1, new Point2d(line.EndPoint.X, line.EndPoint.Y), 0, 0, 0);
            }
            else if (entity is Arc arc)
            {
                Point2d startPt = new Point2d(arc.StartPoint.X, arc.StartPoint.Y);
                Point2d endPt = new Point2d(arc.EndPoint.X, arc.EndPoint.Y);
                double bulge = BulgeFromArc(arc);
                // The bulge goes on the first vertex because it shapes the segment leading to the
                // next one; e.g. a 90° arc gives tan(π/8) ≈ 0.414.
                poly.AddVertexAt(0, startPt, bulge, 0, 0);
                poly.AddVertexAt(1, endPt, 0, 0, 0);
            }
            else if (entity is Circle circle)
            {
                // Represent a circle by using a bulge between two points
                // The two vertices are the start and 180-degree points.
                Point3d startPt = circle.StartPoint;
                // Half the circumference along the circle lands on the point diametrically
                // opposite the start.
                Point3d oppositePt = circle.GetPointAtDist(Math.PI * circle.Radius); // Half circumference

                // Use a bulge of 1.0 (180-degree arc) or -1.0 (180-degree arc, clockwise)
                double bulge = circle.Normal.Z < 0 ? -1.0 : 1.0;

                // Normal and elevation are set before vertices are added so the 2D vertex
                // coordinates are read in the circle's plane.
                poly.Normal = circle.Normal; // Inherit the circle's plane
                Matrix3d toPlane = Matrix3d.WorldToPlane(circle.Normal);
                Point3d startOcs = startPt.TransformBy(toPlane);
                Point3d oppositeOcs = oppositePt.TransformBy(toPlane);
                poly.Elevation = startOcs.Z;  // Inherit the circle's elevation point

                // Vertex 1 (Start)
                poly.AddVertexAt(0, new Point2d(startOcs.X, startOcs.Y), bulge, 0, 0);

                // Vertex 2 (Opposite)
                poly.AddVertexAt(1, new Point2d(oppositeOcs.X, oppositeOcs.Y), bulge, 0, 0);

                // Closing adds the second semicircle from the opposite point back to the start,
                // using the bulge on vertex 1.
                poly.Closed = true; // Close the polygon
            }
            else if (entity is Polyline existingPoly)
            {
                // If it's already a polyline
                // Dispose of the temporary polyline to prevent a memory leak
                poly?.Dispose();
                // Return a clone. The caller is responsible for disposing this clone.
                poly = (Polyline)existingPoly.Clone();
            }
            else
            {
                // Unsupported entity type for conversion
                poly?.Dispose();
                // Any type other than Line, Arc, Circle or Polyline returns null, including
                // Polyline2d and Polyline3d.
                return null;
            }

            return poly;
        }
        catch (Exception)
        {
            // Clean up any partially created polyline
            poly?.Dispose();
            return null;
        }
    }

}
