/*
 * Tests whether a point lies within DocumentManager.GlobalEqualPointTolerance, by 3D distance, of
 * any point in a List<Point3d> or a Point3dCollection. Any other type for T, or null, returns
 * false.
 */
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Managers;

namespace Utils.Node
{
    public class Checker
    {
        public static bool IsNodeInPoints<T>(Point3d node, T points)
        {
            if (points is List<Point3d> pointsList)
            {
                foreach (Point3d point in pointsList)
                {
                    if (node.DistanceTo(point) <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        return true;
                    }
                }
            }

            // A List<Point3d> that held no match falls through here, fails this type test and
            // returns false.
            if (points is Point3dCollection pointsCollection)
            {
                foreach (Point3d point in pointsCollection)
                {
                    if (node.DistanceTo(point) <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
