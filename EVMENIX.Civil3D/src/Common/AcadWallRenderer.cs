/*
 * Draws wall geometry into the active drawing inside one transaction that lasts across several
 * wall calls. Begin opens the transaction and model space and starts a fresh set of used label
 * positions. Each RenderWall call then builds its own block definition and inserts one reference
 * to it into model space. The block holds a closed 3D polyline and, for each kept vertex, a
 * leader, a marker circle and an MText label. Commit or Rollback ends and clears the transaction,
 * so Begin must run again before the next batch. Label positions are shared by all walls of a
 * batch, so labels from different walls avoid each other.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Core;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Contracts;
using Commands.Production;
using System;
using System.Collections.Generic;


namespace EVMENIX.Civil3D.Common
{
    public class AcadWallRenderer : IAcadWallRenderer
    {
        /// <summary>
        /// Set by Begin and cleared by Commit or Rollback. Other members use these fields without a
        /// null check, so Begin must come first.
        /// </summary>
        private Transaction? _tr;
        private BlockTableRecord? _ms;
        private Database? _db;
        /// <summary>
        /// Holds the rounded X|Y keys of label spots already taken in the current batch; only Begin
        /// resets it.
        /// </summary>
        private HashSet<string>? _occupiedLabelPositions;

        /// <summary>
        /// The name argument is not read here. The transaction stays open, and nothing is saved
        /// until Commit.
        /// </summary>
        public void Begin(string name)
        {
            var doc = DocumentManager.ActiveDocument;
            _db = doc.Database;
            _tr = _db.TransactionManager.StartTransaction();
            var bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForWrite);
            _ms = (BlockTableRecord)_tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            _occupiedLabelPositions = new HashSet<string>();
        }

        public void RenderWall(List<List<double>> points, string wallType, double bow, double tow, string name, WallLabelDomain domain, WallLabelTypes labelTypes = WallLabelTypes.All)
        {
            // A null or empty point list, or a wall type the domain filters out, returns before
            // any block definition is created, so nothing is drawn or recorded under that name.
            if (points == null || points.Count == 0) return;
            
            // Check if this wall type should be rendered
            if (!domain.ShouldRenderWall(wallType, labelTypes)) return;

            // rendered drops repeated vertices within this wall, and drawingId counts how many
            // labels already sit on each plan position.
            var rendered = new HashSet<string>();
            var drawingId = new Dictionary<string, int>();

            var blockTable = (BlockTable)_tr!.GetObject(_db!.BlockTableId, OpenMode.ForWrite);
            var blockDef = new BlockTableRecord();
            // A GUID-based name makes each call's block definition unique, so repeated calls with
            // the same wall name never collide in the block table.
            blockDef.Name = $"WALL_BLOCK_{Guid.NewGuid()}";
            var wallDef = blockDef;
            blockTable.Add(wallDef);
            _tr.AddNewlyCreatedDBObject(wallDef, true);

            // The polyline is closed (third argument true) and starts empty. It must be in the
            // block and the transaction before AppendVertex can add vertices to it.
            var poly3d = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(), true)
            {
                Color = Color.FromColorIndex(ColorMethod.ByAci, domain.GetWallColorIndex(wallType))
            };
            wallDef.AppendEntity(poly3d);
            _tr.AddNewlyCreatedDBObject(poly3d, true);

            short labelColor = domain.GetLabelColorIndex(wallType);
            foreach (var p in points)
            {
                // Each point needs at least three values. Coordinates are rounded to three
                // decimals, so 1.0001 and 1.0004 give the same key and the second point is skipped
                // entirely, with no vertex and no label.
                var key = $"{p[0]:0.###}|{p[1]:0.###}|{p[2]:0.###}";
                if (rendered.Contains(key)) continue;
                rendered.Add(key);

                // Only the elevation against bow and tow decides the classification. The vertex
                // joins the polyline whatever label comes back; only the label is filtered next.
                var label = domain.GetPointClassification(p[2], bow, tow);

                var pt3d = new Point3d(p[0], p[1], p[2]);
                var vtx = new PolylineVertex3d(pt3d);
                poly3d.AppendVertex(vtx);
                _tr.AddNewlyCreatedDBObject(vtx, true);

                // Check if this vertex type should have a label
                bool shouldAdd = (label != "BOW" || domain.ShouldRenderBow(wallType, labelTypes)) &&
                                (label != "TOW" || domain.ShouldRenderTow(wallType, labelTypes)) &&
                                (label != "MID" || domain.ShouldRenderMid(wallType, labelTypes));

                if (!shouldAdd) continue;

                var key2d = $"{p[0]:0.###}|{p[1]:0.###}";
                if (!drawingId.ContainsKey(key2d)) drawingId[key2d] = 0;
                // Labels that share a plan position cycle through four offset and attachment
                // slots. The first point at a given X,Y gets slot 0, and the fifth gets slot 0
                // again.
                int idx = drawingId[key2d] % 4;
                drawingId[key2d]++;

                var (offsetX, offsetY) = domain.GetOffset(idx);
                var attach = domain.GetAttachment(idx);

                // Every label sits at tow + 1.5 whatever the vertex elevation, and
                // GetFreeLabelLocation may then shift it in X and Y by multiples of 3.0.
                var labelPt = new Point3d(p[0] + offsetX, p[1] + offsetY, tow + 1.5);
                labelPt = GetFreeLabelLocation(labelPt, 3.0);

                // The leader runs from the vertex to the final label spot, so it still reaches the
                // label after a shift.
                var line = new Line(pt3d, labelPt)
                {
                    Color = Color.FromColorIndex(ColorMethod.ByAci, labelColor)
                };
                wallDef.AppendEntity(line);
                _tr.AddNewlyCreatedDBObject(line, true);

                var circle = new Circle(pt3d, Vector3d.ZAxis, 0.1)
                {
                    Color = Color.FromColorIndex(ColorMethod.ByAci, labelColor)
                };
                wallDef.AppendEntity(circle);
                _tr.AddNewlyCreatedDBObject(circle, true);

                var mtx = new MText
                {
                    Contents = domain.BuildLabelText(label, p[2], wallType, labelTypes),
                    TextHeight = 1.0,
                    Location = labelPt,
                    Attachment = MapAttachment(attach),
                    Color = Color.FromColorIndex(ColorMethod.ByAci, labelColor)
                };
                wallDef.AppendEntity(mtx);
                _tr.AddNewlyCreatedDBObject(mtx, true);
            }

            // The reference is inserted at the origin, so the absolute coordinates in the block
            // definition land unchanged in model space.
            var br = new BlockReference(Point3d.Origin, wallDef.ObjectId)
            {
                Color = Color.FromColorIndex(ColorMethod.ByBlock, 256)
            };
            _ms!.AppendEntity(br);
            _tr.AddNewlyCreatedDBObject(br, true);

            // The reference id is appended under the wall name, so repeated calls with one name
            // add ids rather than replace them.
            if (!GradingStateManager.WallLabels.ContainsKey(name))
                GradingStateManager.WallLabels[name] = new List<ObjectId>();
            GradingStateManager.WallLabels[name].Add(br.ObjectId);
        }

        /// <summary>
        /// Rounds the candidate to three decimals and steps away while its key is taken, each step
        /// starting from the last candidate. With offset 3 from (0,0), attempt 1 adds (-3,+3),
        /// attempt 2 adds (+6,-6) and attempt 3 adds (-9,-9). The chosen key is then recorded, so
        /// no later label reuses it.
        /// </summary>
        private Point3d GetFreeLabelLocation(Point3d candidate, double offset)
        {
            var key = $"{candidate.X:0.###}|{candidate.Y:0.###}";
            int attempt = 0;
            while (_occupiedLabelPositions!.Contains(key))
            {
                attempt++;
                // Spiral outward: alternate between X and Y offsets
                var dx = (attempt % 2 == 0 ? 1 : -1) * offset * attempt;
                var dy = (attempt % 4 < 2 ? 1 : -1) * offset * attempt;
                candidate = new Point3d(candidate.X + dx, candidate.Y + dy, candidate.Z);
                key = $"{candidate.X:0.###}|{candidate.Y:0.###}";
            }
            _occupiedLabelPositions!.Add(key);
            return candidate;
        }

        /// <summary>
        /// Any value other than the four named corners falls back to bottom-left.
        /// </summary>
        private AttachmentPoint MapAttachment(WallAttachment att) => att switch
        {
            WallAttachment.BottomLeft => AttachmentPoint.BottomLeft,
            WallAttachment.BottomRight => AttachmentPoint.BottomRight,
            WallAttachment.TopLeft => AttachmentPoint.TopLeft,
            WallAttachment.TopRight => AttachmentPoint.TopRight,
            _ => AttachmentPoint.BottomLeft
        };

        /// <summary>
        /// Does nothing when no transaction is open. If Commit throws, the finally block still
        /// disposes and clears the transaction before the exception propagates.
        /// </summary>
        public void Commit()
        {
            if (_tr == null || _tr.IsDisposed)
            {
                return;
            }

            try
            {
                _tr.Commit();
            }
            finally
            {
                DisposeOpenTransaction();
            }
        }

        /// <summary>
        /// Abort failures of the two caught kinds are ignored, so Rollback does not throw them, and
        /// the transaction is cleared either way.
        /// </summary>
        public void Rollback()
        {
            if (_tr == null || _tr.IsDisposed)
            {
                return;
            }

            try
            {
                _tr.Abort();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                DisposeOpenTransaction();
            }
        }

        /// <summary>
        /// Leaves _tr null on every path, which turns a second Commit or Rollback into a no-op.
        /// </summary>
        private void DisposeOpenTransaction()
        {
            if (_tr == null || _tr.IsDisposed)
            {
                _tr = null;
                return;
            }

            try
            {
                _tr.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            _tr = null;
        }
    }
}
