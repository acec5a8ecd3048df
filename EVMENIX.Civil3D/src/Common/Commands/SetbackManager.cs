/*
 * Converts each lot's setback geometry into a Civil 3D feature line inside one transaction on the
 * active drawing. Segment data becomes a single 2D polyline at pad elevation, with arc bulges and
 * straight joins across gaps, while line data becomes a 3D polyline. Either temporary polyline is
 * handed to FeatureLineGeometryHelper.CreateOrReplace and then erased. The resulting ids are
 * returned and also stored in GradingStateManager under the given name.
 */
using EVMENIX.Civil3D.Common.Managers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    internal class SetbackManager
    {
        /// <summary>
        /// Lots with no usable source are skipped. A lot whose feature-line creation throws is
        /// logged and left out of the result without stopping the others.
        /// </summary>
        internal static List<ObjectId> GenerateSetbackFeaturelines(string name, EVMENIX.Civil3D.Common.Dtos.BlockLots blockLots, ObjectId siteId)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = DocumentManager.ActiveDocument;
            Database db = doc.Database;
            Editor ed = DocumentManager.DocumentEditor;
            List<ObjectId> idlist = new List<ObjectId>();
            // The lock lets the drawing be modified outside a command context; model space is then
            // opened for write because the temporary polylines are appended to it.
            using (doc.LockDocument())
            {
                // Only a finished loop reaches Commit; an exception escaping the per-lot try
                // blocks disposes the transaction uncommitted and discards every lot's changes.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable gT = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord bT = (BlockTableRecord)tr.GetObject(gT[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    foreach (var lot in blockLots.Lots)
                    {
                        switch (EVMENIX.Civil3D.Common.Commands.SetbackGeometryCore.ResolveSource(lot))
                        {
                            case EVMENIX.Civil3D.Common.Commands.SetbackGeometrySource.Segments:
                            {
                                // The polyline is created lazily, so a lot whose segments all
                                // break the run produces no polyline and no feature line.
                                Polyline polyline = null;
                                int vertexCount = 0;
                                // Each break joins the next run to the previous one with a
                                // straight edge, so the lot keeps a single polyline.
                                bool startNewPolyline = true;
                                foreach (var segment in lot.Elements.SetbackSegments)
                                {
                                    if (EVMENIX.Civil3D.Common.Commands.SetbackGeometryCore.BreaksRun(segment))
                                    {
                                        // Break run at segments with no rendered geometry
                                        startNewPolyline = true;
                                        continue;
                                    }

                                    var startPos = segment.StartNode.Position;
                                    var endPos = segment.EndNode.Position;

                                    // Runs only after a break. For segments A, gap, C, the start
                                    // of C is added with bulge 0 before C's own vertices, bridging
                                    // the gap inside the same polyline.
                                    if (startNewPolyline && polyline != null)
                                    {
                                        vertexCount = FeatureLineGeometryHelper.AddEndVertex(polyline, vertexCount, 0.0, startPos);
                                        startNewPolyline = false;
                                    }

                                    // Reached only for the first usable segment, since polyline
                                    // stays non-null afterwards; it gets the pad elevation and
                                    // joins model space and the transaction before any vertex is
                                    // written.
                                    if (startNewPolyline)
                                    {
                                        polyline = new Polyline();
                                        polyline.SetDatabaseDefaults();
                                        polyline.Elevation = lot.Pad;
                                        bT.AppendEntity(polyline);
                                        tr.AddNewlyCreatedDBObject(polyline, true);
                                        vertexCount = 0;
                                        startNewPolyline = false;
                                    }

                                    // Each helper takes the current vertex count and returns the
                                    // updated one, and that count is threaded through every call
                                    // for this lot.
                                    vertexCount = FeatureLineGeometryHelper.AddStartVertexIfFirst(polyline, vertexCount, startPos);

                                    // Calculate bulge for arc segments
                                    var bulge = EVMENIX.Civil3D.Common.Commands.SetbackGeometryCore.HasArc(segment)
                                        ? FeatureLineGeometryHelper.CalculateBulge(segment, startPos, endPos)
                                        : 0.0;

                                    // Segments without a radius and a valid center pass bulge 0
                                    // and stay straight.
                                    vertexCount = FeatureLineGeometryHelper.AddEndVertex(polyline, vertexCount, bulge, endPos);
                                }
                                
                                if (polyline != null)
                                {
                                    // Close the polyline if first and last points don't match
                                    if (EVMENIX.Civil3D.Common.Commands.SetbackGeometryCore.HasClosableVertexCount(polyline.NumberOfVertices))
                                    {
                                        // The closing vertex has zero bulge, so the edge back to
                                        // the start is straight; endpoints already equal within
                                        // the default tolerance are left as they are.
                                        Point2d firstPt = polyline.GetPoint2dAt(0);
                                        Point2d lastPt = polyline.GetPoint2dAt(polyline.NumberOfVertices - 1);
                                        if (!firstPt.IsEqualTo(lastPt))
                                        {
                                            polyline.AddVertexAt(polyline.NumberOfVertices, firstPt, 0.0, 0.0, 0.0);
                                        }
                                    }

                                    try
                                    {
                                        // The name derives from lot.Uuid, so every run for the
                                        // same lot passes the same name along with the temporary
                                        // polyline as source.
                                        ObjectId flId = FeatureLineGeometryHelper.CreateOrReplace(
                                            EVMENIX.Civil3D.Common.Commands.SetbackGeometryCore.BuildFeatureLineName(lot.Uuid),
                                            polyline.ObjectId,
                                            siteId,
                                            tr);
                                        if (!flId.IsNull) idlist.Add(flId);
                                    }
                                    catch (Exception ex)
                                    {
                                        EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug($"\n[SetbackManager] Failed to create feature line for Lot {lot.Id}: {ex.Message}");
                                    }
                                    finally
                                    {
                                        // The temporary polyline is erased whether creation
                                        // succeeded or failed. It is upgraded to write first if
                                        // needed, and erase errors are swallowed so the loop
                                        // continues.
                                        try { if (!polyline.IsWriteEnabled) polyline.UpgradeOpen(); polyline.Erase(); } catch { }
                                    }
                                }
                                break;
                            }
                            case EVMENIX.Civil3D.Common.Commands.SetbackGeometrySource.Lines:
                            {
                                // Created open and empty, then added to model space and the
                                // transaction before any vertex, because vertices can only be
                                // appended to a database-resident Polyline3d.
                                var pline3d = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(), false);
                                pline3d.SetDatabaseDefaults();
                                bT.AppendEntity(pline3d);
                                tr.AddNewlyCreatedDBObject(pline3d, true);

                                foreach (var line in lot.Elements.SetbackLines)
                                {
                                    foreach (var point in line)
                                    {
                                        // Skip NaN separators and points with missing coordinates
                                        if (!EVMENIX.Civil3D.Common.Commands.SetbackGeometryCore.IsUsableLinePoint(point)) continue;
                                        // Points from every line go into this one polyline in
                                        // order, so separate lines are joined end to start; the
                                        // input Z must be a number but is replaced by the pad.
                                        var vertex = new PolylineVertex3d(new Point3d(point[0], point[1], lot.Pad));
                                        pline3d.AppendVertex(vertex);
                                        tr.AddNewlyCreatedDBObject(vertex, true);
                                    }
                                }

                                try
                                {
                                    ObjectId flId = FeatureLineGeometryHelper.CreateOrReplace(
                                        EVMENIX.Civil3D.Common.Commands.SetbackGeometryCore.BuildFeatureLineName(lot.Uuid),
                                        pline3d.ObjectId,
                                        siteId,
                                        tr);
                                    if (!flId.IsNull) idlist.Add(flId);
                                }
                                catch (Exception ex)
                                {
                                    EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug($"\n[SetbackManager] Failed to create feature line (lines) for Lot {lot.Id}: {ex.Message}");
                                }
                                finally
                                {
                                    try { if (!pline3d.IsWriteEnabled) pline3d.UpgradeOpen(); pline3d.Erase(); } catch { }
                                }
                                break;
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            // The registry is pruned after Commit, and then this call's ids, possibly an empty
            // list, are assigned under name.
            global::Commands.Production.GradingStateManager.PruneErasedFeatureLineGroups(global::Commands.Production.GradingStateManager.SetbackFeatureline);
            global::Commands.Production.GradingStateManager.SetbackFeatureline[name] = idlist;
            return idlist;
        }
    }
}
