/*
 * Builds Civil 3D curb feature lines for one group of lots, using one of three modes, and records
 * their ids in shared grading state under a caller-chosen name. GenerateCurbsFeaturelines locks
 * the active document, opens one transaction on model space and branches on the mode. Entities
 * mode hands stored entity handles to CreateFeatureLinesFromCurbs, which filters them with
 * IsEntitySupported and converts them. It then assigns each new line to every given surface and
 * erases a per-document temporary surface. The point and segment modes each build a temporary
 * polyline per lot, convert it with FeatureLineGeometryHelper.CreateOrReplace and erase the
 * polyline in the same transaction. After commit, groups of erased feature lines are pruned from
 * GradingStateManager.CurbsFeatureline and the new list replaces any earlier entry under the same
 * name.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Commands
{
    internal class CurbManager
    {
        /// <summary>
        /// Returns the feature line ids that were created, or an empty list when the mode's input
        /// is missing or every lot fails; failures are logged per line or per lot and never stop
        /// the transaction from committing. siteId is used only by the two polyline modes.
        /// </summary>
        internal static List<ObjectId> GenerateCurbsFeaturelines(string name, BlockLots blockLots, IEnumerable<ObjectId> surfaceIds, ObjectId siteId, CurbMode mode = CurbMode.RoadBoundarySegments)
        {
            Database doc = DocumentManager.ActiveDocument.Database;
            List<ObjectId> resultIds = new List<ObjectId>();

            // The document lock must be taken before the transaction, and both are released in
            // reverse order, so every database write below happens under the lock.
            using (DocumentManager.ActiveDocument.LockDocument())
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                Editor ed = DocumentManager.DocumentEditor;
                BlockTable table = tr.GetObject(doc.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Model space is opened for write because both polyline modes append their
                // temporary polylines to it.
                BlockTableRecord space = tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                switch (mode)
                {
                    // Needs both stored curb handles and at least one surface; either one missing
                    // breaks out early, which also skips the temporary surface cleanup at the end
                    // of this case.
                    case CurbMode.Entities:
                        // Entity-based workflow using persisted curb entities
                        GradingFeatureLinesLogger.Debug($"\n[CurbManager] Entities mode — CurbsIds: {blockLots.CurbsIds?.Count ?? 0}, hasSurfaceIds: {surfaceIds != null && surfaceIds.Any()}");

                        if (blockLots.CurbsIds == null || !blockLots.CurbsIds.Any())
                        {
                            GradingFeatureLinesLogger.Debug("\n[CurbManager] Skipping: no CurbsIds on BlockLots.");
                            break;
                        }

                        if (surfaceIds == null || !surfaceIds.Any())
                        {
                            GradingFeatureLinesLogger.Debug("\n[CurbManager] Skipping: no surface IDs provided.");
                            break;
                        }

                        // The conversion looks up its own site by name, so the siteId argument
                        // plays no part in this mode.
                        List<ObjectId> curbFeatureLineIds = CreateFeatureLinesFromCurbs(blockLots.CurbsIds);

                        if (curbFeatureLineIds != null && curbFeatureLineIds.Count > 0)
                        {
                            foreach (var feId in curbFeatureLineIds)
                            {
                                // ObjectId.GetObject with no transaction argument opens through
                                // the top transaction, which is the one started above.
                                FeatureLine curbFeatureLine = feId.GetObject(OpenMode.ForRead) as FeatureLine;
                                if (curbFeatureLine == null) continue;
                                // Null surface ids are filtered out. A failure on one surface is
                                // reported to the command line and to the log, and then the
                                // remaining surfaces are still tried.
                                foreach (var surfaceId in surfaceIds.Where(id => !id.IsNull))
                                {
                                    try
                                    {
                                        SurfaceUtils.AssignFeatureLineAtElevation(surfaceId, curbFeatureLine, true);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        DocumentManager.ActiveDocument?.Editor?.WriteMessage($"\nFailed to assign feature line to surface {surfaceId}: {ex.Message}\n");
                                        GradingFeatureLinesLogger.Debug($"\nFailed to assign feature line to surface {surfaceId}: {ex.Message}");
                                    }
                                }
                                // The id is returned even when every surface assignment for it
                                // threw.
                                resultIds.Add(feId);
                            }
                            GradingFeatureLinesLogger.Debug($"\nTotal Curb FeatureLines added from entities: {curbFeatureLineIds.Count}");
                        }
                        else
                        {
                            GradingFeatureLinesLogger.Debug("\nNo valid curb feature lines were created from entities.");
                        }

                        // Clean up the temp combined surface created specifically for curb feature line elevation assignment.
                        try
                        {
                            // The temporary surface is keyed by document name. It is erased and
                            // its entry removed only when an entry exists and holds a non-null id;
                            // a failure here is only logged.
                            string? docName = DocumentManager.ActiveDocument?.Name;
                            if (!string.IsNullOrEmpty(docName)
                                && global::Commands.Production.GradingStateManager.CombinedTempSurfaceIds.TryGetValue(docName, out ObjectId tempSurfaceId)
                                && !tempSurfaceId.IsNull)
                            {
                                SurfaceUtils.EraseSurface(tempSurfaceId);
                                global::Commands.Production.GradingStateManager.CombinedTempSurfaceIds.Remove(docName);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            GradingFeatureLinesLogger.Debug($"\nFailed to erase temporary combined surface: {ex.Message}");
                        }
                        break;

                    // Each lot with curb points gets one Polyline3d. A lot with a null or empty
                    // point list adds nothing.
                    case CurbMode.LegacyPoints:
                        // Legacy coordinate-based creation
                        foreach (Lot lot in blockLots.Lots)
                        {
                            if (lot.Elements?.Curbs != null && lot.Elements.Curbs.Count > 0)
                            {
                                GradingFeatureLinesLogger.Debug("\nCurbs:");

                                var curbPolyline = new Polyline3d(
                                    Poly3dType.SimplePoly,
                                    new Point3dCollection(),
                                    false);
                                curbPolyline.SetDatabaseDefaults();
                                // The polyline is made database-resident before any vertex is
                                // appended, so that each new vertex can then be registered with
                                // the same transaction.
                                space.AppendEntity(curbPolyline);
                                tr.AddNewlyCreatedDBObject(curbPolyline, true);

                                foreach (var pt in lot.Elements.Curbs)
                                {
                                    // Points with fewer than three coordinates are skipped
                                    // silently. Any entries past index 2 are ignored.
                                    if (pt.Count >= 3) // Ensure we have X, Y, Z
                                    {
                                        var vertex = new PolylineVertex3d(new Point3d(pt[0], pt[1], pt[2]));
                                        curbPolyline.AppendVertex(vertex);
                                        tr.AddNewlyCreatedDBObject(vertex, true);
                                        GradingFeatureLinesLogger.Debug($"\n - X={pt[0]}, Y={pt[1]}, Z={pt[2]}");
                                    }
                                }

                                try
                                {
                                    // A name longer than 32 characters is cut to its first 32. For
                                    // example, a 36-character Uuid makes a 41-character name that
                                    // keeps only 27 of the Uuid's characters.
                                    string curbName = $"Curb_{lot.Uuid}";
                                    if (curbName.Length > 32)
                                    {
                                        curbName = curbName.Substring(0, 32);
                                    }

                                    // The id is kept only when it is not null. An exception skips
                                    // this lot and logs its Id.
                                    ObjectId featureLineId = FeatureLineGeometryHelper.CreateOrReplace(curbName, curbPolyline.ObjectId, siteId, tr);

                                    if (!featureLineId.IsNull)
                                    {
                                        resultIds.Add(featureLineId);
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    GradingFeatureLinesLogger.Debug($"\nFailed to create curb feature line for Lot {lot.Id}: {ex.Message}");
                                }
                                finally
                                {
                                    // The temporary polyline is erased whether or not conversion
                                    // worked, so only the feature line outlives the commit. Any
                                    // failure while erasing is swallowed.
                                    try
                                    {
                                        if (!curbPolyline.IsWriteEnabled)
                                            curbPolyline.UpgradeOpen();
                                        curbPolyline.Erase();
                                    }
                                    catch { }
                                }
                            }
                        }
                        break;

                    // Each lot's road boundary segments are chained into one planar Polyline,
                    // which gets arcs where a segment has a radius and a center. The per-vertex Z
                    // values are then copied onto the converted feature line.
                    case CurbMode.RoadBoundarySegments:

                        // Segment-based line generation
                        foreach (Lot lot in blockLots.Lots)
                        {
                            if (lot.Elements?.RoadBoundarySegments == null || lot.Elements.RoadBoundarySegments.Count == 0)
                                continue;

                            // Per-lot state: the polyline is created lazily on the first valid
                            // segment, vertexIndex is the running vertex count returned by the
                            // helper calls, and afterGap marks that one or more invalid segments
                            // came since the last valid one.
                            Polyline? boundaryLine = null;
                            int vertexIndex = 0;
                            bool needsNewLine = true;
                            bool afterGap = false;
                            // The node elevation of each vertex of boundaryLine, in vertex order.
                            var vertexElevations = new List<double>();

                            foreach (CurbSegmentModel segment in lot.Elements.RoadBoundarySegments)
                            {
                                Position3D? start = segment.StartNode?.Position;
                                Position3D? end = segment.EndNode?.Position;

                                if (start == null || end == null)
                                {
                                    // afterGap is set only once a polyline exists, and by then at
                                    // least one valid segment has added vertices. This keeps the
                                    // check on the previous vertex from reading before the first
                                    // one, and invalid segments at the start of a lot produce no
                                    // gap edge.
                                    afterGap = boundaryLine != null;
                                    continue;
                                }

                                // A segment with a missing start or end node is skipped, and the
                                // next valid segment continues the same polyline from a straight
                                // edge to its start, so every valid segment of the lot ends up in
                                // the one converted line.
                                if (needsNewLine)
                                {
                                    // needsNewLine is never set back to true inside the lot, so
                                    // each lot gets at most one polyline.
                                    boundaryLine = new Polyline();
                                    boundaryLine.SetDatabaseDefaults();
                                    // Planar elevation = lot.FinishedFloor (set at build time).
                                    boundaryLine.Elevation = lot.FinishedFloor;

                                    space.AppendEntity(boundaryLine);
                                    tr.AddNewlyCreatedDBObject(boundaryLine, true);
                                    vertexIndex = 0;
                                    needsNewLine = false;
                                }

                                // After skipped segments a straight edge leads to this segment's
                                // start, unless that start is already the last vertex.
                                if (afterGap && !boundaryLine.GetPoint2dAt(vertexIndex - 1).IsEqualTo(new Point2d(start.X, start.Y)))
                                {
                                    // The gap edge is straight (bulge 0.0), and its end takes
                                    // start.Z so that vertexElevations stays in step with the
                                    // vertices.
                                    vertexIndex = FeatureLineGeometryHelper.AddEndVertex(boundaryLine, vertexIndex, 0.0, start);
                                    vertexElevations.Add(start.Z);
                                }
                                afterGap = false;

                                // start.Z is recorded only while vertexIndex is 0. This pairs the
                                // first elevation with the first vertex; later segments reuse the
                                // previous end vertex as their start.
                                if (vertexIndex == 0)
                                    vertexElevations.Add(start.Z);
                                vertexIndex = FeatureLineGeometryHelper.AddStartVertexIfFirst(boundaryLine, vertexIndex, start);

                                // The bulge stays 0.0, giving a straight edge, unless the segment
                                // has a radius and a center whose X and Y are both numbers.
                                double bulge = 0.0;
                                if (segment.Radius.HasValue && segment.Center != null &&
                                    !double.IsNaN(segment.Center.X) && !double.IsNaN(segment.Center.Y))
                                {
                                    bulge = FeatureLineGeometryHelper.CalculateBulge(segment, start, end);
                                }

                                // Add segment end vertex with appropriate bulge
                                vertexIndex = FeatureLineGeometryHelper.AddEndVertex(boundaryLine, vertexIndex, bulge, end);
                                // Example: valid segments A→B and C→D, with an invalid one between
                                // them and B ≠ C. This gives vertices A, B, C, D, recorded as
                                // elevations A.Z, B.Z, C.Z, D.Z.
                                vertexElevations.Add(end.Z);
                            }

                            // --- LOT COMPLETE: ADD A SINGLE, STANDALONE FEATURELINE ---
                            if (boundaryLine != null)
                            {
                                try
                                {
                                    // Same 32-character cut as in the point mode. Two lots whose
                                    // names agree in the first 32 characters resolve to the same
                                    // name in CreateOrReplace.
                                    string fullLineName = $"Curb_{lot.Uuid}";
                                    // Hard limit safety against CIVIL 3D OBJECT NAMING SYSTEM VARIABLE
                                    if (fullLineName.Length > 32)
                                    {
                                        fullLineName = fullLineName.Substring(0, 32);
                                    }

                                    ObjectId featureLineId = FeatureLineGeometryHelper.CreateOrReplace(fullLineName, boundaryLine.ObjectId, siteId, tr);

                                    if (!featureLineId.IsNull)
                                    {
                                        var fLine = featureLineId.GetObject(OpenMode.ForRead) as FeatureLine;
                                        // Assign the segment node elevations to the feature line vertices.
                                        if (fLine != null)
                                        {
                                            try
                                            {
                                                // Opened for write because SetPointElevation changes
                                                // the feature line.
                                                fLine.UpgradeOpen();

                                                // Vertex i gets the node elevation recorded for
                                                // it when the polyline was built, so the skipped
                                                // segments and the edges across their gaps are
                                                // matched. A throw is caught below and the feature
                                                // line is still returned.
                                                for (int i = 0; i < vertexElevations.Count; i++)
                                                {
                                                    // A NaN elevation leaves that vertex at the
                                                    // elevation it had after conversion, which comes
                                                    // from the polyline's planar elevation,
                                                    // lot.FinishedFloor.
                                                    if (!double.IsNaN(vertexElevations[i]))
                                                        fLine.SetPointElevation(i, vertexElevations[i]);
                                                }
                                            }
                                            catch (System.Exception ex)
                                            {
                                                GradingFeatureLinesLogger.Debug($"\n[CurbManager] Failed to assign elevations for Lot {lot.Id}: {ex.Message}");
                                            }

                                            // Added even when setting the elevations failed. The
                                            // id is not added when the created object cannot be
                                            // read as a FeatureLine.
                                            resultIds.Add(featureLineId);
                                        }
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    GradingFeatureLinesLogger.Debug($"\nFailed to create curb feature line for Lot {lot.Id}: {ex.Message}");
                                }
                                finally
                                {
                                    // Clean up the temporary polyline
                                    try
                                    {
                                        // This is reached only when boundaryLine is not null. The
                                        // lot's single polyline is erased here.
                                        if (!boundaryLine.IsWriteEnabled)
                                            boundaryLine.UpgradeOpen();
                                        // Erased inside the open transaction, so the commit
                                        // removes the temporary polyline while the feature line
                                        // stays.
                                        boundaryLine.Erase();
                                    }
                                    catch { }
                                }
                            }
                        }
                        break;
                }

                // A single commit covers all three modes, including lots that failed and were only
                // logged.
                tr.Commit();
            }

            // Entries whose feature lines have been erased are pruned from the shared dictionary
            // before the new group is stored.
            global::Commands.Production.GradingStateManager.PruneErasedFeatureLineGroups(global::Commands.Production.GradingStateManager.CurbsFeatureline);
            // The new list, even if empty, overwrites any earlier group stored under the same
            // name.
            global::Commands.Production.GradingStateManager.CurbsFeatureline[name] = resultIds;
            return resultIds;
        }

        /// <summary>
        /// Creates FeatureLines directly from a list of entity handles (as strings) using FeatureLine.Create.
        /// </summary>
        internal static List<ObjectId> CreateFeatureLinesFromCurbs(List<string> curbIds)
        {
            // An empty list is returned when the site is missing. Otherwise it holds one id for
            // each handle that resolves to a supported entity and converts without error.
            List<ObjectId> featureLineIds = new List<ObjectId>();

            // The site is looked up by this fixed name, independent of any site passed to
            // GenerateCurbsFeaturelines.
            Site? site = SiteManager.GetStaticSite("drtwrk_Setback_Site");

            // Validate
            if (site == null)
            {
                GradingFeatureLinesLogger.Debug("\nERROR: Site not found.");
                return featureLineIds;
            }

            ObjectId siteId = site.ObjectId;

            // The handles are processed in list order. Unresolvable, unsupported or failing
            // handles are skipped, so the output can be shorter than the input and its order
            // follows the input order.
            foreach (string handle in curbIds)
            {

                ObjectId entityId;

                // The return value of the lookup is ignored. Only an id that comes back null
                // causes a skip.
                ObjectHelpers.TryGetObjectIdFromHandle(handle, out entityId);

                if (entityId == ObjectId.Null) continue;

                // Get and cast
                Entity entity = entityId.GetObject(OpenMode.ForRead) as Entity;
                if (entity == null) continue;

                if (!IsEntitySupported(entity))
                {
                    GradingFeatureLinesLogger.Debug($"\nSkipping unsupported or closed entity: {entity.GetType().Name}, Handle: {entity.Handle}");
                    continue;
                }

                // Use GUID to guarantee uniqueness per call
                string flName = $"Curb_{entity.Handle}_{Guid.NewGuid():N}";

                // Hard limit safety against CIVIL 3D OBJECT NAMING SYSTEM VARIABLE
                if (flName.Length > 32)
                {
                    // Example: handle "2A3F" gives "Curb_2A3F_" plus 32 hex digits, which is 42
                    // characters, and cutting to 32 keeps 22 of the GUID's digits. A longer handle
                    // keeps fewer, so uniqueness depends on what is left after the cut.
                    flName = flName.Substring(0, 32);
                }

                try
                {
                    // FeatureLine.Create builds the line from the source entity on the site. A
                    // throw is logged with the handle, and the loop moves on.
                    ObjectId flId = FeatureLine.Create(flName, entityId, siteId);
                    if (!flId.IsNull)
                    {
                        featureLineIds.Add(flId);
                    }
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nFailed to create feature line from entity {entity.Handle}: {ex.Message}");
                }

            }

            return featureLineIds;
        }

        /// <summary>
        /// Accepts Line and Arc entities always, and lightweight, 2D and 3D polylines only when
        /// they are open. Every other entity type, for example a circle or a spline, is rejected.
        /// </summary>
        private static bool IsEntitySupported(Entity ent)
        {
            if (ent is Autodesk.AutoCAD.DatabaseServices.Line ||
                ent is Autodesk.AutoCAD.DatabaseServices.Arc)
            {
                return true;
            }

            // For Polylines (2D or 3D)
            if (ent is Autodesk.AutoCAD.DatabaseServices.Polyline pline)
            {
                // A closed polyline returns false, so CreateFeatureLinesFromCurbs logs it and
                // skips it.
                return !pline.Closed; // Return true if NOT closed
            }
            if (ent is Autodesk.AutoCAD.DatabaseServices.Polyline2d pline2d)
            {
                return !pline2d.Closed;
            }
            if (ent is Autodesk.AutoCAD.DatabaseServices.Polyline3d pline3d)
            {
                return !pline3d.Closed;
            }

            return false;
        }
    }
}
