/*
 * Turns point boundaries into Civil 3D feature lines tied to one site, working inside the caller's
 * open transaction. For each boundary it adds a temporary open 3D polyline to model space, creates
 * a feature line from it under a unique name, and then erases the polyline. Nothing is committed
 * here, so the caller's transaction decides whether the feature lines persist.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Commands;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Creates Civil 3D FeatureLine entities in the open AutoCAD document.
    /// </summary>
    public class CivilFeatureLineFactory : IFeatureLineFactory
    {
        private readonly ObjectId _siteId;

        public CivilFeatureLineFactory(ObjectId siteId)
        {
            _siteId = siteId;
        }

        public IEnumerable<FeatureLineHandle> CreateFromBoundaries(
            IEnumerable<IEnumerable<ZonePoint>> boundaries)
        {
            var created = new List<FeatureLineHandle>();
            var doc = DocumentManager.ActiveDocument;
            var db = doc.Database;
            // Throws when no transaction is open, because the objects added below need one.
            var tr = db.TransactionManager.TopTransaction
                ?? throw new InvalidOperationException(
                    "Zone feature-line creation requires an active CAD transaction.");
            var ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            foreach (var boundary in boundaries)
            {
                var pts = boundary.Select(p =>
                    new Point3d(p.X, p.Y, p.Z)).ToArray();

                var tempPoly = new Polyline3d(
                    Poly3dType.SimplePoly, new Point3dCollection(pts), false);
                ms.AppendEntity(tempPoly);
                tr.AddNewlyCreatedDBObject(tempPoly, true);

                // A failed or null create skips that boundary without raising an error, so the
                // returned list can be shorter than the input. The temporary polyline is erased in
                // every case.
                try
                {
                    var name = $"ZoneFL_{Guid.NewGuid():N}";
                    var oid = FeatureLine.Create(name, tempPoly.ObjectId, _siteId);
                    if (!oid.IsNull)
                    {
                        created.Add(new FeatureLineHandle(oid));
                    }
                }
                catch
                {
                    // Skip boundary if FeatureLine.Create fails.
                }

                try { tempPoly.Erase(); } catch { }
            }

            return created;
        }
    }
}
