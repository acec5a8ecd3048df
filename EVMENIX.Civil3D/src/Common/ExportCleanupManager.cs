/*
 * Erases objects that were exported earlier and are grouped under a zone name in dictionaries the
 * caller owns. Each method locks the active document, works in its own transaction, logs and skips
 * failures for single objects, and commits. Feature lines and labels are found by stored
 * ObjectIds, while Cogo points are found by matching coordinates. Feature-line and Cogo groups
 * lose their dictionary entry only after the erase pass, while labels lose theirs before any
 * erasing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Handles erase/delete logic for exported zone objects: Feature Lines, Cogo Points, and Labels.
    /// </summary>
    internal static class ExportCleanupManager
    {
        internal static void DeleteFeatureLines(string name, Dictionary<string, List<ObjectId>> featureLineGroups)
        {
            // A missing key or an empty list only logs, and an empty list stays in the dictionary.
            if (!featureLineGroups.ContainsKey(name) || featureLineGroups[name].Count == 0)
            {
                GradingFeatureLinesLogger.Debug($"\nNo feature lines found for '{name}' to delete.");
                return;
            }

            var db = DocumentManager.ActiveDocument.Database;
            using (DocumentManager.ActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var oid in featureLineGroups[name])
                {
                    try
                    {
                        // Null, invalid or already erased ids are skipped. An id whose object is
                        // not a FeatureLine is opened but left untouched.
                        if (!oid.IsNull && oid.IsValid && !oid.IsErased)
                        {
                            FeatureLine? fl = tr.GetObject(oid, OpenMode.ForWrite, false) as FeatureLine;
                            fl?.Erase();
                        }
                    }
                    catch (Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\nFailed to erase feature line: {ex.Message}");
                    }
                }
                tr.Commit();
            }

            // The entry is removed after commit even when some erases failed, so those objects are
            // no longer tracked.
            featureLineGroups.Remove(name);
        }

        internal static void DeleteCogoPoints(string name, Dictionary<string, List<ZonePoint>> cogoPointsGroups)
        {
            if (!cogoPointsGroups.ContainsKey(name) || cogoPointsGroups[name].Count == 0)
            {
                GradingFeatureLinesLogger.Debug($"\nNo Cogo points found for '{name}' to delete.");
                return;
            }

            var db = DocumentManager.ActiveDocument.Database;
            using (DocumentManager.ActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var zp in cogoPointsGroups[name])
                {
                    try
                    {
                        // Scans every Cogo point in the drawing for each stored zone point, so the
                        // work grows with stored points times drawing points. Every point within
                        // 1e-6 on all three axes is erased, not just the first match. A throw
                        // stops the scan for that zone point only.
                        foreach (ObjectId oid in CivilApplication.ActiveDocument.CogoPoints)
                        {
                            CogoPoint? cp = oid.GetObject(OpenMode.ForWrite) as CogoPoint;
                            if (cp != null &&
                                Math.Abs(cp.Location.X - zp.X) < 1e-6 &&
                                Math.Abs(cp.Location.Y - zp.Y) < 1e-6 &&
                                Math.Abs(cp.Location.Z - zp.Z) < 1e-6)
                            {
                                cp.Erase();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\nFailed to erase Cogo point: {ex.Message}");
                    }
                }
                tr.Commit();
            }

            cogoPointsGroups.Remove(name);
        }

        internal static void DeleteLabels(string name, Dictionary<string, List<ObjectId>> labelsDictionary)
        {
            // The entry is removed before any erasing, so the ids are dropped from the dictionary
            // even if every erase fails.
            if (!labelsDictionary.ContainsKey(name))
                return;

            var labels = labelsDictionary[name];
            labelsDictionary.Remove(name);

            if (labels.Count == 0)
                return;

            // Filtering first lets the method return without locking the document or starting a
            // transaction when no usable id remains.
            var finalObjectIds = labels.Where(id => !id.IsNull && id.IsValid && !id.IsErased).ToList();
            if (finalObjectIds.Count == 0)
                return;

            var db = DocumentManager.ActiveDocument.Database;

            using (DocumentManager.ActiveDocument.LockDocument())
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Failures on single ids are logged and skipped. The outer catch covers Commit,
                // whose failure is logged rather than thrown.
                try
                {
                    foreach (var objId in finalObjectIds)
                    {
                        try
                        {
                            Autodesk.AutoCAD.DatabaseServices.DBObject obj = tr.GetObject(objId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false);
                            if (obj != null && !obj.IsErased)
                            {
                                obj.Erase();
                            }
                        }
                        catch (System.Exception ex)
                        {
                            GradingFeatureLinesLogger.Debug($"\n[ExportManager] Failed to erase label {objId.Handle}: {ex.Message}");
                        }
                    }

                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\n[ExportManager] Failed to delete labels for '{name}': {ex.Message}");
                }
            }
        }
    }
}
