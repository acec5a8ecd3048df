/*
 * Declares elevation lookups of a test point on a surface. Each returns a data flag with boundary
 * JSON and outputs the elevation.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    public interface INodeServices
    {
        (bool HasData, string BoundaryJson) TryGetElevationAtSurface(ObjectId surfaceId, Point3dWrapper testPoint, out double elevation);
        (bool HasData, string BoundaryJson) UpdateNakedNodeElevation(ObjectId surfaceId, Point3dWrapper testPoint, out double elevation);
    }
}
