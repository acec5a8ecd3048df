using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Acadex = Autodesk.AutoCAD.Runtime.Exception;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Loggers = EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Review / focus re-hosting for block and external-reference (xref) network geometry so orbit,
    /// Alt+drag grip moves, and curve edits can reuse one path. Xref definition curves live in the
    /// xref database; grips and object id events need curves in the host drawing (current space).
    /// </summary>
    public static class BlockExtractReviewGeometryHelper
    {
        /// <returns>
        /// <c>false</c> when a host-space copy was required but could not be created (caller should cancel);
        /// <paramref name="errorMessage"/> then describes the failure. <c>true</c> otherwise.
        /// </returns>
        public static bool TryEnsureEditableCurrentSpaceCurve(
            Transaction tr,
            Database db,
            EdgeWrapperBase edgeWrapper,
            ref ObjectId curveId,
            out string? errorMessage)
        {
            errorMessage = null;
            if (edgeWrapper == null) return true;
            if (!curveId.IsValid || curveId.IsNull) return true;
            if (!curveId.Equals(edgeWrapper.ObjectId)) return true;

            if (db == null)
            {
                errorMessage = "Database is not available.";
                return false;
            }

            // A curve already in the host's current space is edited in place. If opening it for
            // write throws, no copy is made yet; flow falls through to the copy path below.
            if (IsCurveInHostCurrentSpace(tr, db, curveId))
            {
                try
                {
                    tr.GetObject(curveId, OpenMode.ForWrite, false);
                    return true;
                }
                catch (Acadex)
                {
                }
            }

            try
            {
                if (!(tr.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead) is Curve definitionSource))
                {
                    errorMessage = "Could not read block/xref definition curve for editing.";
                    return false;
                }

                // Curves owned by another (xref) database are left to the caller.
                if (!ReferenceEquals(definitionSource.Database, db)) return true;

                // The clone keeps block-definition coordinates until TransformBy maps it into
                // world space through the edge's insert transform.
                var cloned = (Curve)definitionSource.Clone();
                cloned.SetPropertiesFrom(definitionSource);
                cloned.TransformBy(edgeWrapper.BlockDefinitionToWorld);
                // The layer is set again after SetPropertiesFrom so the copy always lands on the
                // definition curve's layer name.
                cloned.Layer = definitionSource.Layer;

                // The copy goes into the current space, not always model space.
                // IsCurveInHostCurrentSpace compares against this same id, so a second call finds
                // the copy and does not clone again.
                var modelSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                modelSpace.AppendEntity(cloned);
                tr.AddNewlyCreatedDBObject(cloned, true);
                // The caller's id is replaced so its later edits and grip handling act on the
                // copy, not the definition curve.
                curveId = cloned.ObjectId;
                // The edge is rebound only after AddNewlyCreatedDBObject, so it is never pointed
                // at an id with no database object behind it.
                RebindEdgeToModelSpaceCurve(edgeWrapper, cloned.ObjectId, cloned);
                return true;
            }
            catch (System.Exception ex)
            {
                errorMessage = "Failed to copy block definition curve into the host drawing for host-space editing. " +
                               $"CurveId={curveId}, " +
                               $"HasCurveDatabase={curveId.Database != null}, " +
                               $"ExceptionType={ex.GetType().Name}, " +
                               $"Message={ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Copies an xref definition curve into <paramref name="hostDb"/> model space (WblockClone),
        /// transforms it by <paramref name="definitionToWorld"/>, and returns hosted clone id.
        /// Falls back to rebuilding the curve from transformed geometry.
        /// Caller must rebind <see cref="EdgeWrapperBase"/> and edit the host clone.
        /// </summary>
        public static bool TryAppendXrefDefinitionCurveCloneToHost(
            Transaction hostTr,
            Database hostDb,
            ObjectId xrefDefinitionCurveId,
            Matrix3d definitionToWorld,
            out ObjectId hostCloneId,
            out string? errorMessage)
        {
            hostCloneId = ObjectId.Null;
            errorMessage = null;
            if (hostTr == null || hostDb == null || !xrefDefinitionCurveId.IsValid || xrefDefinitionCurveId.IsNull)
            {
                errorMessage = "Host transaction or xref curve id is not valid.";
                return false;
            }

            try
            {
                using var srcIds = new ObjectIdCollection();
                using var mapping = new IdMapping();
                srcIds.Add(xrefDefinitionCurveId);
                // The clone is written into the host's current space.
                // DuplicateRecordCloning.Ignore keeps host symbol records that already exist and
                // does not overwrite them.
                hostDb.WblockCloneObjects(srcIds, hostDb.CurrentSpaceId, mapping, DuplicateRecordCloning.Ignore, false);
                // If the id was not cloned, no error is set and control falls to the geometry
                // rebuild below.
                if (mapping[xrefDefinitionCurveId].IsCloned && !mapping[xrefDefinitionCurveId].Value.IsNull)
                {
                    hostCloneId = mapping[xrefDefinitionCurveId].Value;
                    if (hostTr.GetObject(hostCloneId, OpenMode.ForWrite, false) is Entity cloneEnt)
                    {
                        // WblockClone copies definition coordinates unchanged, so the clone still
                        // needs the definition-to-world transform.
                        cloneEnt.TransformBy(definitionToWorld);
                    }

                    return true;
                }
            }
            catch (System.Exception ex)
            {
                string failure =
                    "Failed to copy xref definition curve into the host drawing using WblockCloneObjects: " +
                    ex.Message;
                errorMessage = string.IsNullOrEmpty(errorMessage)
                    ? failure
                    : errorMessage + Environment.NewLine + failure;
            }

            // The fallback's out parameter replaces errorMessage. After this call, only the
            // fallback's message or the generic one below can be returned.
            if (TryAppendHostCurveFromXrefDefinitionGeometry(
                    hostTr,
                    hostDb,
                    xrefDefinitionCurveId,
                    definitionToWorld,
                    out hostCloneId,
                    out errorMessage))
            {
                return true;
            }

            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = "Could not copy xref definition curve into the host drawing (WblockClone and geometry fallback both failed).";
            }

            return false;
        }

        /// <summary>
        /// Builds a new host-space curve from the xref definition curve by applying block-to-world
        /// transform to its geometry, without using WblockCloneObjects.
        /// </summary>
        private static bool TryAppendHostCurveFromXrefDefinitionGeometry(
            Transaction hostTr,
            Database hostDb,
            ObjectId xrefDefinitionCurveId,
            Matrix3d definitionToWorld,
            out ObjectId hostCloneId,
            out string? errorMessage)
        {
            hostCloneId = ObjectId.Null;
            errorMessage = null;

            Database? xrefDb = xrefDefinitionCurveId.Database;
            try
            {
                Entity? hostEnt;
                // The source is read through the xref database's own transaction. The host
                // transaction cannot open objects owned by another database.
                using (Transaction xrefTr = xrefDb.TransactionManager.StartTransaction())
                {
                    if (xrefTr.GetObject(xrefDefinitionCurveId, OpenMode.ForRead, false) is not Curve srcCurve)
                    {
                        errorMessage = "Could not read xref definition curve for geometry copy.";
                        return false;
                    }

                    // The entity is built detached, with no owner or database, so it can be
                    // appended to the host after the xref transaction ends.
                    hostEnt = BuildDetachedHostEntityFromXrefCurve(
                        srcCurve,
                        xrefTr,
                        definitionToWorld,
                        out errorMessage);
                    if (hostEnt == null)
                    {
                        errorMessage ??= "Could not build host curve from xref geometry.";
                        return false;
                    }

                    // Commit only ends the read. Nothing in the xref database was opened for
                    // write.
                    xrefTr.Commit();
                }

                // Layer ids from the xref database are not valid in the host. The copy therefore
                // goes on the host's current layer with colour ByLayer (index 256).
                hostEnt.LayerId = hostDb.Clayer;
                hostEnt.ColorIndex = 256;

                var modelSpace = (BlockTableRecord)hostTr.GetObject(hostDb.CurrentSpaceId, OpenMode.ForWrite);
                modelSpace.AppendEntity(hostEnt);
                hostTr.AddNewlyCreatedDBObject(hostEnt, true);
                hostCloneId = hostEnt.ObjectId;
                return true;
            }
            catch (System.Exception ex)
            {
                errorMessage =
                    "Failed to copy xref definition curve into the host drawing using transformed geometry fallback. " +
                    $"XrefDefinitionCurveId={xrefDefinitionCurveId}, " +
                    $"HasXrefDatabase={xrefDb != null}, " +
                    $"ExceptionType={ex.GetType().Name}, " +
                    $"Message={ex.Message}";
                return false;
            }
        }

        private static Entity? BuildDetachedHostEntityFromXrefCurve(
            Curve c,
            Transaction xrefTr,
            Matrix3d definitionToWorld,
            out string? errorMessage)
        {
            errorMessage = null;

            if (c is Line line)
            {
                Point3d p0 = line.StartPoint.TransformBy(definitionToWorld);
                Point3d p1 = line.EndPoint.TransformBy(definitionToWorld);
                return new Line(p0, p1);
            }

            if (c is Polyline srcPl)
            {
                var dst = new Polyline();
                // Lightweight polyline vertices are 2D points in the polyline's own plane. Normal
                // and elevation are copied first so the points keep their 3D placement before the
                // single transform.
                dst.Normal = srcPl.Normal;
                dst.Elevation = srcPl.Elevation;
                int n = srcPl.NumberOfVertices;
                for (int i = 0; i < n; i++)
                {
                    // Bulges and widths are carried over per vertex. The bulge keeps each arc
                    // segment's sweep, because a transform applied to the whole polyline preserves
                    // it.
                    dst.AddVertexAt(i, srcPl.GetPoint2dAt(i), srcPl.GetBulgeAt(i), srcPl.GetStartWidthAt(i), srcPl.GetEndWidthAt(i));
                }

                // Transforming the whole polyline lets the bulges, normal and elevation follow the
                // insert transform together.
                dst.Closed = srcPl.Closed;
                dst.TransformBy(definitionToWorld);
                return dst;
            }

            if (c is Polyline3d p3d)
            {
                var verts = new Point3dCollection();
                foreach (ObjectId vid in p3d)
                {
                    // Vertex subentities that do not open as PolylineVertex3d are skipped. That
                    // can leave zero points, which is rejected below.
                    if (xrefTr.GetObject(vid, OpenMode.ForRead, false) is PolylineVertex3d pv)
                    {
                        verts.Add(pv.Position.TransformBy(definitionToWorld));
                    }
                }

                if (verts.Count == 0)
                {
                    errorMessage = "Polyline3d has no vertices to copy.";
                    return null;
                }

                // The rebuilt 3D polyline is simple and keeps the source's closure. Spline fit is
                // not copied from the source.
                return new Polyline3d(Poly3dType.SimplePoly, verts, p3d.Closed);
            }

            if (c is Arc arc)
            {
                Point3d xrefCenter = arc.Center;
                Point3d hostCenter = xrefCenter.TransformBy(definitionToWorld);
                Vector3d n0 = arc.Normal;
                Vector3d srcNormal = n0.TransformBy(definitionToWorld);
                // A transform that collapses the normal to near zero length falls back to world Z.
                // That keeps the new Arc constructor from getting a zero normal.
                if (srcNormal.Length < 1e-12) srcNormal = Vector3d.ZAxis;
                else srcNormal = srcNormal.GetNormal();
                // A mirroring transform reverses the arc's sweep direction, so the normal is flipped to keep the same span.
                if (Vector3d.XAxis.TransformBy(definitionToWorld).CrossProduct(Vector3d.YAxis.TransformBy(definitionToWorld))
                        .DotProduct(Vector3d.ZAxis.TransformBy(definitionToWorld)) < 0) srcNormal = srcNormal.Negate();

                // This vector lies in the arc's plane, perpendicular to its normal. Crossing with
                // Z fails when the normal is parallel to Z, so Y is used instead.
                var helper = arc.Normal.CrossProduct(Vector3d.ZAxis);
                if (helper.Length < 1e-12) helper = arc.Normal.CrossProduct(Vector3d.YAxis);
                helper = helper.GetNormal() * arc.Radius;

                // The host radius is measured after the transform, so a scaled insert changes it.
                // For example, radius 5 under a uniform scale of 2 gives a center-to-point
                // distance of 10.
                var xrefStart = (arc.Center + helper).TransformBy(definitionToWorld);
                var hostRadius = hostCenter.DistanceTo(xrefStart);

                try
                {
                    // Start and end angles are recomputed from the transformed end points.
                    // Rotation or mirroring in the insert changes which angles they fall at in the
                    // new plane.
                    var startPt = arc.GetPointAtParameter(arc.StartParam).TransformBy(definitionToWorld);
                    var endPt = arc.GetPointAtParameter(arc.EndParam).TransformBy(definitionToWorld);
                    // The angles must be measured in the same OCS frame that the Arc constructor
                    // derives from the normal. Otherwise the arc would be rotated about its
                    // center.
                    GetArcOcsAxesFromNormal(srcNormal, out var xAxis, out var yAxis);
                    var startAngle = AngleInOcsPlane(hostCenter, xAxis, yAxis, startPt);
                    var endAngle = AngleInOcsPlane(hostCenter, xAxis, yAxis, endPt);
                    return new Arc(hostCenter, srcNormal, hostRadius, startAngle, endAngle);
                }
                catch (System.Exception ex)
                {
                    errorMessage = "Arc copy failed: " + ex.Message;
                    return null;
                }
            }

            // Only Line, Polyline, Polyline3d and Arc are rebuilt. Any other curve type makes the
            // fallback fail with this message.
            errorMessage = "Unsupported curve type for geometry copy: " + c.GetType().Name;
            return null;
        }

        public static void RebindEdgeToModelSpaceCurve(EdgeWrapperBase edge, ObjectId modelSpaceCurveId, Curve? curve)
        {
            if (edge == null) return;

            // The edge now refers to a host-space entity in world coordinates. Insert data and the
            // block transform are cleared so that transform is not applied a second time.
            edge.ObjectId = modelSpaceCurveId;
            edge.IsGeometryFromBlockInsert = false;
            edge.BlockTopInsertObjectId = ObjectId.Null;
            edge.BlockDefinitionToWorld = Matrix3d.Identity;
            // Clone is not the document CurveBase instance - do not skip event subscription.
            edge.SkipDatabaseCurveEventSubscription = false;
            // With a null curve, the previously cached Curve on the edge is kept.
            if (curve != null) edge.Curve = curve;
        }

        public static bool IsXrefDefinitionCurve(ObjectId curveObjectId, Database? hostDocumentDatabase)
        {
            // An id is treated as an xref definition curve whenever its owning database differs
            // from the host document's database.
            return curveObjectId.IsValid
                   && !curveObjectId.IsNull
                   && hostDocumentDatabase != null
                   && !ReferenceEquals(curveObjectId.Database, hostDocumentDatabase);
        }

        public static bool IsCurveInHostCurrentSpace(Transaction tr, Database hostDb, ObjectId curveObjectId)
        {
            if (tr == null || hostDb == null || !curveObjectId.IsValid || curveObjectId.IsNull) return false;
            if (!ReferenceEquals(curveObjectId.Database, hostDb)) return false;
            try
            {
                var obj = tr.GetObject(curveObjectId, OpenMode.ForRead, false);
                // Erased objects, and objects owned by a block definition or another layout, count
                // as not in current space.
                return obj != null && !obj.IsErased && obj.OwnerId == hostDb.CurrentSpaceId;
            }
            catch (Acadex)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs <paramref name="edit"/> while AutoCAD holds a working-database lock on an xref definition.
        /// Required before persist saves so <see cref="Database.SaveAs(string, bool, DwgVersion, SecurityParameters)"/>
        /// can succeed while the xref is attached in the host drawing.
        /// </summary>
        public static T ExecuteWithXrefFileLock<T>(Database xrefDb, Func<T> edit)
        {
            if (xrefDb == null) throw new ArgumentNullException(nameof(xrefDb));
            if (edit == null) throw new ArgumentNullException(nameof(edit));

            // A database with no xref block id is not an attached xref. The edit runs with no file
            // lock or symbol swap.
            if (!xrefDb.XrefBlockId.IsValid || xrefDb.XrefBlockId.IsNull)
            {
                return edit();
            }

            using XrefFileLock _ = XrefFileLock.LockFile(xrefDb.XrefBlockId);
            // Forwarding xref symbol tables are read-only for new symbols (for example Edge#1 when a
            // focus-copy clone is appended). Restore local symbols for the edit, then re-project.
            xrefDb.RestoreOriginalXrefSymbols();
            try
            {
                // The working database is switched so that code inside the edit resolving symbols
                // or defaults targets the xref database. It is restored before the forwarding
                // symbols are, in the reverse of setup order.
                Database? previousWorking = HostApplicationServices.WorkingDatabase;
                try
                {
                    HostApplicationServices.WorkingDatabase = xrefDb;
                    return edit();
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = previousWorking;
                }
            }
            finally
            {
                // Forwarding symbols are restored even when the edit throws, so the host sees the
                // projected xref symbols again.
                xrefDb.RestoreForwardingXrefSymbols();
            }
        }

        public static bool IsExternalXrefSourceDatabase(Database xrefDb, Database hostDocumentDatabase)
        {
            return xrefDb != null && hostDocumentDatabase != null && !ReferenceEquals(xrefDb, hostDocumentDatabase);
        }

        /// <summary>
        /// Tries to write the xref <paramref name="xrefDb"/> to its source file after a geometry commit on
        /// that database (so the host drawing view matches disk).
        /// Runs in-place save under <see cref="ExecuteWithXrefFileLock{T}"/> (required while the xref is attached).
        /// No file dialog. Returns false if the host has no user document for the source database, or saves fail.
        /// Callers run this only after a successful xref grip/AltDrag command end (not for review-only clones).
        /// </summary>
        public static (bool attempted, bool savedToSource, string? emergencyBackupPath) TryPersistXrefSourceToDiskAfterGeometryCommit(
            Database xrefDb)
        {
            try
            {
                if (xrefDb == null)
                {
                    return (false, false, null);
                }

                // A save is attempted only when the xref database is also open as a document.
                // Otherwise the result reports that no attempt was made.
                Document? doc = FindOpenDocumentForDatabase(xrefDb);
                if (doc == null)
                {
                    return (false, false, null);
                }

                var saveResult = ExecuteWithXrefFileLock(
                    xrefDb,
                    () => TrySaveXrefSourceDrawing(xrefDb));
                return (true, saveResult.savedToSource, saveResult.emergencyBackupPath);
            }
            catch (System.Exception ex)
            {
                _ = Application.DocumentManager.MdiActiveDocument;
                Loggers.GradingFeatureLinesLogger.Debug(
                    "\n[BlockExtractReviewGeometryHelper] TryPersistXrefSourceToDiskAfterGeometryCommit failed: {0}",
                    ex.Message);
                return (false, false, null);
            }
        }

        /// <summary>
        /// After successful commit on an xref simulation clone database, tries to persist to the xref source DWG
        /// and logs the outcome message. No-op for host geometry or null/invalid dbs.
        /// </summary>
        /// <param name="editor">May be null (e.g. background block extract has no Editor).</param>
        public static void TryWriteXrefPersistCommandLineMessage(
            Editor? editor,
            Database? xrefDb,
            Database hostDocumentDatabase,
            string verbPast)
        {
            // A null editor returns here, so a caller with no Editor never triggers a save.
            if (editor == null || string.IsNullOrWhiteSpace(verbPast))
                return;
            if (!IsExternalXrefSourceDatabase(xrefDb, hostDocumentDatabase))
                return;

            var persist = TryPersistXrefSourceToDiskAfterGeometryCommit(xrefDb);
            // When no attempt was made, nothing is logged.
            if (!persist.attempted)
                return;

            string? msg = FormatXrefPersistCommandLineMessage(
                persist.savedToSource,
                persist.emergencyBackupPath,
                verbPast);
            if (!string.IsNullOrEmpty(msg))
            {
                Loggers.GradingFeatureLinesLogger.Debug(msg);
            }
        }

        /// <summary>
        /// Tries an in-place DWG write to the xref source, then (if that fails) a DWG write into the
        /// system temp folder only; the <see cref="Database.Filename"/> setter is never used.
        /// </summary>
        /// <returns>
        /// <c>savedToSource</c>: source file updated in place. Otherwise
        /// <c>emergencyBackupPath</c> is an existing .dwg only if the %TEMP% write succeeded
        /// (both empty when save failed entirely and temp path could not be determined/written).
        /// </returns>
        public static (bool savedToSource, string? emergencyBackupPath) TrySaveXrefSourceDrawing(Database xrefDb)
        {
            if (xrefDb == null || string.IsNullOrWhiteSpace(xrefDb.Filename))
            {
                return (false, null);
            }

            string fullPath;
            try
            {
                // An invalid path string falls back to the raw filename rather than aborting the
                // save.
                fullPath = System.IO.Path.GetFullPath(xrefDb.Filename);
            }
            catch
            {
                fullPath = xrefDb.Filename;
            }

            Document? doc = FindOpenDocumentForDatabase(xrefDb);
            bool inPlaceOk = false;
            if (doc != null)
            {
                try
                {
                    // The save runs under a document lock. If taking the lock throws, the same
                    // attempts run once more without it.
                    using (doc.LockDocument())
                    {
                        inPlaceOk = TryInPlaceSaveAttempts(xrefDb, fullPath);
                    }
                }
                catch (System.Exception ex)
                {
                    _ = Application.DocumentManager.MdiActiveDocument;
                    Loggers.GradingFeatureLinesLogger.Debug(
                        "\n[BlockExtractReviewGeometryHelper] LockDocument failed before in-place save for \"{0}\": {1}",
                        fullPath,
                        ex.Message);
                    inPlaceOk = TryInPlaceSaveAttempts(xrefDb, fullPath);
                }
            }

            if (inPlaceOk)
            {
                return (true, null);
            }

            // With no open document, no temp backup is written and the result is (false, null).
            if (doc == null)
            {
                return (false, null);
            }

            string? backupPath = TryEmergencyBackupToTempFile(xrefDb, fullPath);
            return (false, backupPath);
        }

        private static bool TryInPlaceSaveAttempts(Database xrefDb, string path)
        {
            // Attempts run in order and the first one that does not throw wins. Each failure is
            // logged and the next is tried.
            foreach (System.Action<Database> attempt in BuildXrefSaveAttempts(path))
            {
                try
                {
                    attempt(xrefDb);
                    return true;
                }
                catch (System.Exception ex)
                {
                    _ = Application.DocumentManager.MdiActiveDocument;
                    Loggers.GradingFeatureLinesLogger.Debug(
                        "\n[BlockExtractReviewGeometryHelper] Failed in-place save attempt for \"{0}\": {1}",
                        path,
                        ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Writes <paramref name="xrefDb"/> (the attached xref memory) to
        /// %TEMP%\DRTWRK_xref_…dwg. Always uses an absolute path. Never performs filename-only saves or
        /// <see cref="Database.Filename"/> setter migration. Never touches the source DWG.
        /// </summary>
        private static string? TryEmergencyBackupToTempFile(Database xrefDb, string originalPath)
        {
            string leaf = System.IO.Path.GetFileNameWithoutExtension(originalPath);
            if (string.IsNullOrEmpty(leaf))
            {
                leaf = "xref_source";
            }

            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                leaf = leaf.Replace(c, '_');
            }

            // A GUID (format N, 32 hex digits) makes each backup name unique, so earlier backups
            // are never overwritten.
            string fileName = "DRTWRK_xref_" + leaf + "_" + Guid.NewGuid().ToString("N") + ".dwg";
            fileName = System.IO.Path.GetFileName(fileName);
            // Separators are replaced so the name cannot point into a subfolder of the temp path.
            foreach (char sep in new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar })
            {
                fileName = fileName.Replace(sep, '_');
            }

            string tempFolder = System.IO.Path.GetTempPath();
            if (string.IsNullOrEmpty(tempFolder))
            {
                return null;
            }

            // A separator is appended only when the temp path lacks a trailing one, which avoids a
            // doubled separator.
            char last = tempFolder[tempFolder.Length - 1];
            string fullPath = last == System.IO.Path.DirectorySeparatorChar || last == System.IO.Path.AltDirectorySeparatorChar
                ? tempFolder + fileName
                : tempFolder + System.IO.Path.DirectorySeparatorChar + fileName;

            foreach (System.Action<Database> attempt in BuildXrefSaveAttempts(fullPath))
            {
                try
                {
                    attempt(xrefDb);
                    return fullPath;
                }
                catch (System.Exception ex)
                {
                    _ = Application.DocumentManager.MdiActiveDocument;
                    Loggers.GradingFeatureLinesLogger.Debug(
                        "\n[BlockExtractReviewGeometryHelper] Failed temp-file save attempt for \"{0}\": {1}",
                        fullPath,
                        ex.Message);
                }
            }

            return null;
        }

        private static IEnumerable<System.Action<Database>> BuildXrefSaveAttempts(string fullPath)
        {
            // The final attempt passes true for the bak-and-rename flag of SaveAs. The earlier
            // ones pass false or use the overload without it.
            yield return db => db.SaveAs(fullPath, DwgVersion.Current);
            yield return db => db.SaveAs(fullPath, DwgVersion.Current);
            yield return db => db.SaveAs(fullPath, false, DwgVersion.Current, db.SecurityParameters);
            yield return db => db.SaveAs(fullPath, false, DwgVersion.Current, db.SecurityParameters);
            yield return db => db.SaveAs(fullPath, true, DwgVersion.Current, db.SecurityParameters);
        }

        /// <summary>
        /// Human-readable outcome when this editor session produced clone geometry in an xref database:
        /// verb is e.g. <see cref="ObjectGripOperations.MoveCurvesVerbPast"/> or Alt+drag "copied".
        /// </summary>
        public static string? FormatXrefPersistCommandLineMessage(
            bool savedToSource,
            string? emergencyBackupPath,
            string verbPast)
        {
            if (savedToSource)
            {
                return "\nCurve " + verbPast + " in xref source drawing; file saved.";
            }

            // The backup message is chosen only when a temp file was actually written. An empty
            // path means the full failure text below.
            if (!string.IsNullOrEmpty(emergencyBackupPath))
            {
                return $"\nCurve {verbPast} in xref memory; the source DWG on disk could not be overwritten " +
                       $"(often locked while attached as an xref). Your edits were saved to:\n{emergencyBackupPath}\n" +
                       "When the file is not in use, replace the xref DWG with that file, or open the xref source " +
                       "drawing and use SAVE.";
            }

            return "\nCurve " + verbPast + " in the xref in this session, but the source DWG could not be written " +
                   "(file in use, read-only, cloud sync, or another AutoCAD tab has that DWG open). " +
                   "Close the xref source if it is open elsewhere, fix permissions, then reload xrefs or save manually.";
        }

        /// <summary>Finds the open document whose database is <paramref name="db"/>.</summary>
        private static Document? FindOpenDocumentForDatabase(Database? db)
        {
            if (db == null)
            {
                return null;
            }

            foreach (Document d in Application.DocumentManager)
            {
                if (d?.Database != null && ReferenceEquals(d.Database, db))
                {
                    return d;
                }
            }

            return null;
        }

        /// <summary>Builds a normalized OCS basis from an arc plane normal (AutoCAD-compatible arbitrary axis frame).</summary>
        private static void GetArcOcsAxesFromNormal(Vector3d normal, out Vector3d xAxis, out Vector3d yAxis)
        {
            normal = normal.GetNormal();
            // When both X and Y of the normal are below 1/64, world Y is crossed with the normal.
            // Otherwise world Z is used, as in the standard arbitrary axis algorithm.
            const double settingsExtrusionThreshold = 1.0 / 64.0;
            if (Math.Abs(normal.X) < settingsExtrusionThreshold && Math.Abs(normal.Y) < settingsExtrusionThreshold)
            {
                var tmp = Vector3d.YAxis.CrossProduct(normal);
                xAxis = tmp.GetNormal();
            }
            else
            {
                var tmp = Vector3d.ZAxis.CrossProduct(normal);
                xAxis = tmp.GetNormal();
            }

            var yRaw = normal.CrossProduct(xAxis);
            yAxis = yRaw.GetNormal();
        }

        private static double NormalizeAngle0To2Pi(double radians)
        {
            // The % operator keeps the sign of its operand, so negative results are shifted up.
            // For example, -π/2 becomes 3π/2.
            radians %= 2.0 * Math.PI;
            if (radians < 0) radians += 2.0 * Math.PI;
            return radians;
        }

        /// <summary>Angle from positive X axis in the OCS plane (xAxis, yAxis) from circle center to a point on the circle edge.</summary>
        private static double AngleInOcsPlane(Point3d center, Vector3d xAxis, Vector3d yAxis, Point3d onArc)
        {
            var r = onArc - center;
            // Atan2 takes the y component first. A point one unit along yAxis from the center
            // gives π/2.
            return NormalizeAngle0To2Pi(Math.Atan2(r.DotProduct(yAxis), r.DotProduct(xAxis)));
        }
    }
}
