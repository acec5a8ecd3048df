using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Experiments.LandXml.Builders
{
    /// <summary>
    /// Builds a road's layout profile on its alignment from the export's elevation points.
    /// </summary>
    public static class ProfileBuilder
    {
        /// <summary>
        /// Makes a layout profile of that name on the alignment and joins each two consecutive
        /// (station, elevation) points with a fixed tangent. Returns its id.
        /// </summary>
        public static ObjectId Build(Transaction transaction, string name, ObjectId alignmentId, ObjectId layerId, List<Point2d> points)
        {
            var profileId = Profile.CreateByLayout(name, alignmentId, layerId, ObjectId.Null, ObjectId.Null);
            var profile = (Profile)transaction.GetObject(profileId, OpenMode.ForWrite);
            for (int i = 1; i < points.Count; i++)
            {
                profile.Entities.AddFixedTangent(points[i - 1], points[i]);
            }

            return profileId;
        }
    }
}
