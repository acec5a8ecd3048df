using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Saves the page's drainage-check points into the drawing as COGO points, one per point, when
    /// the export settings ask for drainage labels. The points of an export carry a description
    /// naming it, so a rerun replaces them instead of adding a second set; their ids are kept in
    /// GradingStateManager.DrainagePoints under the export name.
    /// </summary>
    internal static class DrainageManager
    {
        internal const string DescriptionPrefix = "drtwrk_drainage_";

        /// <summary>
        /// Returns the ids of the COGO points created, empty when drainage labels are off or there
        /// are no drainage points.
        /// </summary>
        internal static List<ObjectId> SaveDrainagePoints(string exportName, BlockLots blockLots)
        {
            var created = new List<ObjectId>();
            List<ElevationPoint> points = blockLots?.DrainageCheck?.Where(p => p != null).ToList() ?? new List<ElevationPoint>();
            if (blockLots?.ExportSettings?.DrainageLabels != true || points.Count == 0)
            {
                return created;
            }

            var document = DocumentManager.ActiveDocument;
            var civilDocument = CivilApplication.ActiveDocument;
            if (document == null || civilDocument == null)
            {
                return created;
            }

            string description = DescriptionPrefix + exportName;
            using (document.LockDocument())
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Points left by an earlier run of this export are erased first.
                foreach (ObjectId id in civilDocument.CogoPoints.ToList())
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is CogoPoint existing
                        && string.Equals(existing.RawDescription, description, StringComparison.OrdinalIgnoreCase))
                    {
                        existing.UpgradeOpen();
                        existing.Erase();
                    }
                }

                foreach (ElevationPoint point in points)
                {
                    try
                    {
                        created.Add(civilDocument.CogoPoints.Add(new Point3d(point.X, point.Y, point.Z), description, true));
                    }
                    catch (Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\n[DrainageManager] Failed to add drainage point ({point.X}, {point.Y}, {point.Z}): {ex.Message}");
                    }
                }

                transaction.Commit();
            }

            global::Commands.Production.GradingStateManager.DrainagePoints[exportName] = created.ToList();
            return created;
        }
    }
}
