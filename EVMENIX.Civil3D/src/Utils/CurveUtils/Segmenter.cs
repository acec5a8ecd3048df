/*
 * Finds the index i of the polyline segment from vertex i to i+1 whose endpoints match the given
 * pair in either direction. Returns -1 when no segment matches.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Utils.CurveUtils;

public class Segmenter
{
    public static int FindSegmentIndex(Polyline polyline, Point3d start, Point3d end)
    {
        // The loop stops before the last vertex, so the closing segment of a closed polyline is
        // never tested.
        for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
        {
            Point3d p1 = polyline.GetPoint3dAt(i);
            Point3d p2 = polyline.GetPoint3dAt(i + 1);

            if ((start == p1 && end == p2) || (start == p2 && end == p1))
            {
                return i;
            }
        }
        return -1; // Return -1 if the segment is not found
    }

}
