/*
 * Tests whether geometry overlaps within a threshold: extents by comparing padded boxes in plan,
 * and curves by how far each endpoint of one lies from the other.
 */
using System.Collections.Concurrent;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Extensions;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    internal class Overlapper
    {
        private static bool CurvesOverlapByEndpointCheck(Curve curveA, Curve curveB, double threshold)
        {
            if (curveA == null || curveB == null)
                return false;
            
            // Check if any endpoint of one curve is within threshold distance of the other curve
            
            // Check curveA endpoints vs curveB
            if (GetDistanceToClosestPoint(curveA.StartPoint, curveB) <= threshold)
                return true;
            if (GetDistanceToClosestPoint(curveA.EndPoint, curveB) <= threshold)
                return true;
                
            // Check curveB endpoints vs curveA
            if (GetDistanceToClosestPoint(curveB.StartPoint, curveA) <= threshold)
                return true;
            if (GetDistanceToClosestPoint(curveB.EndPoint, curveA) <= threshold)
                return true;
                
            // Reached only if all four endpoints lie beyond threshold, so curves that meet only
            // away from their endpoints return false.
            return false;
        }
        
        private static double GetDistanceToClosestPoint(Point3d referencePoint, Curve curve)
        {
            try
            {
                // Passing true measures against the curve extended past its ends.
                var closestPoint = curve.GetClosestPointTo(referencePoint, true);
                return referencePoint.DistanceTo(closestPoint);
            }
            catch
            {
                // The largest distance exceeds any ordinary threshold, so a failed query leaves
                // that endpoint unmatched.
                return double.MaxValue; // Return large distance if calculation fails
            }
        }
        


        /// <summary>
        /// Checks if two extents overlap in plan (X and Y), with optional threshold tolerance. 
        /// </summary>
        internal static bool OverlapsWith(Extents3d ext1, Extents3d ext2, double threshold = 0)
        {
            // Both boxes grow by threshold on each side, so gaps up to twice it count: X ranges
            // 0..10 and 12..20 with threshold 1 become 0..11 and 11..21, and 11 > 11 is false, so
            // they overlap.
            Point3d min1 = new Point3d(ext1.MinPoint.X - threshold, ext1.MinPoint.Y - threshold, ext1.MinPoint.Z - threshold);
            Point3d max1 = new Point3d(ext1.MaxPoint.X + threshold, ext1.MaxPoint.Y + threshold, ext1.MaxPoint.Z + threshold);
            
            Point3d min2 = new Point3d(ext2.MinPoint.X - threshold, ext2.MinPoint.Y - threshold, ext2.MinPoint.Z - threshold);
            Point3d max2 = new Point3d(ext2.MaxPoint.X + threshold, ext2.MaxPoint.Y + threshold, ext2.MaxPoint.Z + threshold);

            // Z is padded but not compared, and touching boxes overlap because the tests are
            // strict.
            if (min1.X > max2.X || min2.X > max1.X)
                return false;
            if (min1.Y > max2.Y || min2.Y > max1.Y)
                return false;
                
            return true;
        }
    }
}
