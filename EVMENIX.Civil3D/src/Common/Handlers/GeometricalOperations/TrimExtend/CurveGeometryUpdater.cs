using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Keeps edge wrappers and xref definition curves in step after a trim or extend: refreshes a
    /// wrapper's end points and caches from the changed curve, snapshots a trimmed host clone as a
    /// detached copy, and writes that world-space result back into an xref definition curve.
    /// </summary>
    public static class CurveGeometryUpdater
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Refreshes the wrapper from a curve that was shortened or extended in place: its start and
        /// end points follow the curve, and its cached polyline and length are dropped. A wrapper
        /// whose end points were flattened keeps Z at 0.
        /// </summary>
        public static void UpdateEdgeWrapperAfterShortening(EdgeWrapperBase edgeWrapper, Curve shortenedCurve, Transaction tr)
        {
            if (edgeWrapper == null || shortenedCurve == null)
                return;

            try
            {
                ApplyEndPoints(edgeWrapper, shortenedCurve.StartPoint, shortenedCurve.EndPoint);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening",
                    "Could not read the changed curve's end points", ex,
                    new Dictionary<string, object> { { "EdgeHandle", edgeWrapper.HandleId ?? string.Empty } });
            }
        }

        /// <summary>
        /// Refreshes the wrapper from an xref definition curve, mapping its end points to world
        /// coordinates through <paramref name="defToWorld"/>.
        /// </summary>
        public static void UpdateEdgeWrapperFromXrefDefinitionCurve(EdgeWrapperBase edgeWrapper, Curve definitionCurve, Matrix3d defToWorld)
        {
            if (edgeWrapper == null || definitionCurve == null)
                return;

            try
            {
                ApplyEndPoints(
                    edgeWrapper,
                    definitionCurve.StartPoint.TransformBy(defToWorld),
                    definitionCurve.EndPoint.TransformBy(defToWorld));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError("CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve",
                    "Could not read the xref definition curve's end points", ex,
                    new Dictionary<string, object> { { "EdgeHandle", edgeWrapper.HandleId ?? string.Empty } });
            }
        }

        /// <summary>
        /// Makes a copy of <paramref name="curve"/> that belongs to no database, so it outlives the
        /// erase of the original. For a 3D polyline the vertex positions are read through
        /// <paramref name="tr"/> into <paramref name="polyline3dWcsVertices"/> as well, because the
        /// detached copy does not carry its vertex objects. Returns null when the copy fails.
        /// </summary>
        public static Curve TryCreateDetachedCurveCopy(Curve curve, Transaction tr, out List<Point3d> polyline3dWcsVertices)
        {
            polyline3dWcsVertices = null;
            if (curve == null)
                return null;

            try
            {
                if (curve is Polyline3d polyline3d && tr != null)
                {
                    polyline3dWcsVertices = ReadPolyline3dVertices(polyline3d, tr);
                }

                return curve.Clone() as Curve;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError("CurveGeometryUpdater.TryCreateDetachedCurveCopy", "Could not copy the curve", ex);
                polyline3dWcsVertices = null;
                return null;
            }
        }

        /// <summary>
        /// Writes the geometry of a world-space curve into the xref definition curve (opened for
        /// write in <paramref name="xrefTr"/>), mapped through <paramref name="worldToDef"/>. Lines,
        /// arcs, lightweight polylines and 3D polylines are supported; the two curves must be of the
        /// same type. For a 3D polyline the vertex snapshot is used when given, otherwise the world
        /// copy's vertices are read through <paramref name="hostTr"/>. Returns false when nothing was
        /// written.
        /// </summary>
        public static bool TryReplaceDefinitionCurveFromWorldClone(
            Curve definitionCurve,
            Curve worldCurve,
            Matrix3d worldToDef,
            Transaction xrefTr,
            Transaction hostTr,
            List<Point3d> polyline3dWcsVertices)
        {
            if (definitionCurve == null || worldCurve == null)
                return false;

            try
            {
                if (definitionCurve is Polyline3d definitionPolyline3d && worldCurve is Polyline3d worldPolyline3d)
                {
                    var worldVertices = polyline3dWcsVertices != null && polyline3dWcsVertices.Count >= 2
                        ? polyline3dWcsVertices
                        : ReadPolyline3dVertices(worldPolyline3d, hostTr);
                    if (worldVertices == null || worldVertices.Count < 2)
                        return false;

                    return ReplacePolyline3dVertices(
                        definitionPolyline3d,
                        worldVertices.Select(p => p.TransformBy(worldToDef)).ToList(),
                        xrefTr);
                }

                using (var mapped = worldCurve.Clone() as Curve)
                {
                    if (mapped == null)
                        return false;

                    mapped.TransformBy(worldToDef);

                    switch (definitionCurve)
                    {
                        case Line definitionLine when mapped is Line mappedLine:
                            definitionLine.StartPoint = mappedLine.StartPoint;
                            definitionLine.EndPoint = mappedLine.EndPoint;
                            break;

                        case Arc definitionArc when mapped is Arc mappedArc:
                            definitionArc.Center = mappedArc.Center;
                            definitionArc.Radius = mappedArc.Radius;
                            definitionArc.StartAngle = mappedArc.StartAngle;
                            definitionArc.EndAngle = mappedArc.EndAngle;
                            break;

                        case Polyline definitionPolyline when mapped is Polyline mappedPolyline:
                            ReplacePolylineVertices(definitionPolyline, mappedPolyline);
                            break;

                        default:
                            _logger.LogError("CurveGeometryUpdater.TryReplaceDefinitionCurveFromWorldClone",
                                "Unsupported curve type for xref write-back", null,
                                new Dictionary<string, object>
                                {
                                    { "DefinitionCurveType", definitionCurve.GetType().Name },
                                    { "WorldCurveType", worldCurve.GetType().Name }
                                });
                            return false;
                    }
                }

                definitionCurve.RecordGraphicsModified(true);
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError("CurveGeometryUpdater.TryReplaceDefinitionCurveFromWorldClone",
                    "Could not write the trimmed geometry into the xref definition curve", ex);
                return false;
            }
        }

        private static void ApplyEndPoints(EdgeWrapperBase edgeWrapper, Point3d start, Point3d end)
        {
            // Wrappers built from flattened copies carry Z = 0 at both ends; that stays so.
            bool flattened = edgeWrapper.StartPoint != null && edgeWrapper.EndPoint != null
                && edgeWrapper.StartPoint.Z == 0.0 && edgeWrapper.EndPoint.Z == 0.0;

            edgeWrapper.StartPoint = new Point3dWrapper(start.X, start.Y, flattened ? 0.0 : start.Z);
            edgeWrapper.EndPoint = new Point3dWrapper(end.X, end.Y, flattened ? 0.0 : end.Z);
            edgeWrapper.InvalidatePolylineCache();
        }

        private static List<Point3d> ReadPolyline3dVertices(Polyline3d polyline3d, Transaction tr)
        {
            var points = new List<Point3d>();
            if (polyline3d == null)
                return points;

            foreach (ObjectId vertexId in polyline3d)
            {
                if (vertexId.IsNull || !vertexId.IsValid || vertexId.IsErased || tr == null)
                    continue;

                if (tr.GetObject(vertexId, OpenMode.ForRead, false) is PolylineVertex3d vertex)
                    points.Add(vertex.Position);
            }

            // A copy that is not in a database has no vertex ids; its shape still gives the ends.
            if (points.Count == 0 && polyline3d.ObjectId.IsNull)
            {
                points.Add(polyline3d.StartPoint);
                points.Add(polyline3d.EndPoint);
            }

            return points;
        }

        private static bool ReplacePolyline3dVertices(Polyline3d target, List<Point3d> positions, Transaction tr)
        {
            if (tr == null)
                return false;

            var vertexIds = new List<ObjectId>();
            foreach (ObjectId vertexId in target)
            {
                if (!vertexId.IsNull && vertexId.IsValid && !vertexId.IsErased)
                    vertexIds.Add(vertexId);
            }

            // Existing vertices are moved; surplus ones are erased and missing ones appended.
            for (int i = 0; i < positions.Count; i++)
            {
                if (i < vertexIds.Count)
                {
                    if (tr.GetObject(vertexIds[i], OpenMode.ForWrite, false) is PolylineVertex3d vertex)
                        vertex.Position = positions[i];
                }
                else
                {
                    var vertex = new PolylineVertex3d(positions[i]);
                    target.AppendVertex(vertex);
                    tr.AddNewlyCreatedDBObject(vertex, true);
                }
            }

            for (int i = vertexIds.Count - 1; i >= positions.Count; i--)
            {
                tr.GetObject(vertexIds[i], OpenMode.ForWrite, false)?.Erase();
            }

            target.RecordGraphicsModified(true);
            return true;
        }

        private static void ReplacePolylineVertices(Polyline target, Polyline source)
        {
            // A lightweight polyline always keeps at least one vertex, so vertex 0 is overwritten
            // and the others are removed and appended again.
            while (target.NumberOfVertices > 1)
            {
                target.RemoveVertexAt(target.NumberOfVertices - 1);
            }

            target.Elevation = source.Elevation;
            target.SetPointAt(0, source.GetPoint2dAt(0));
            target.SetBulgeAt(0, source.GetBulgeAt(0));
            target.SetStartWidthAt(0, source.GetStartWidthAt(0));
            target.SetEndWidthAt(0, source.GetEndWidthAt(0));
            for (int i = 1; i < source.NumberOfVertices; i++)
            {
                target.AddVertexAt(i,
                    source.GetPoint2dAt(i),
                    source.GetBulgeAt(i),
                    source.GetStartWidthAt(i),
                    source.GetEndWidthAt(i));
            }
        }
    }
}
