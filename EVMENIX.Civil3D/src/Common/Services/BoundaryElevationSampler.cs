/*
 * Estimates the elevation of a site boundary or lot edge at a plan XY. It projects the point onto
 * each polyline segment in plan, keeps the nearest segment, and interpolates Z linearly along it.
 * BoundaryElevationSampler only forwards to PropertyLineElevationSampler, so both names give the
 * same results. TrySampleElevationAtXY tries Civil feature-line points read through a transaction
 * first, then the edge's cached nodes, then a feature line held by the wrapper, and returns on the
 * first usable result. A result counts only when the nearest segment lies within 0.05 drawing
 * units in plan and the interpolated Z is neither NaN nor near zero.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Public name used by grading and other code paths; behavior matches <see cref="PropertyLineElevationSampler"/>.
    /// </summary>
    public static class BoundaryElevationSampler
    {
        /// <summary>
        /// Plan tolerance that callers may pass to IsPointOnEdgeInPlan. It is much tighter than the
        /// 0.05 limit used for elevation sampling, so a point can yield an elevation and still fail
        /// this on-edge test.
        /// </summary>
        public const double OnEdgePlanTolerance = 0.001;

        /// <inheritdoc cref="PropertyLineElevationSampler.TrySampleElevationAtXY"/>
        public static bool TrySampleElevationAtXY(
            EdgeWrapperBase boundaryEdge,
            Point2dWrapper xy,
            Transaction tr,
            out double elevation)
        {
            return PropertyLineElevationSampler.TrySampleElevationAtXY(boundaryEdge, xy, tr, out elevation);
        }

        public static bool TrySampleFromCivilFeatureLine(
            FeatureLine featureLine,
            double x,
            double y,
            bool includeClosingSegment,
            out double elevation)
        {
            return PropertyLineElevationSampler.TrySampleFromCivilFeatureLine(featureLine, x, y, includeClosingSegment, out elevation);
        }

        /// <summary>
        /// This overload samples an open chain only, so the segment from the last node back to the
        /// first is never considered.
        /// </summary>
        public static bool TryInterpolateZFromNodes(List<NodeWrapper> nodes, double x, double y, out double elevation)
        {
            return PropertyLineElevationSampler.TryInterpolateZFromNodes(nodes, x, y, out elevation);
        }

        public static bool TryInterpolateZFromNodes(
            List<NodeWrapper> nodes,
            double x,
            double y,
            bool includeClosingSegment,
            out double elevation)
        {
            return PropertyLineElevationSampler.TryInterpolateZFromNodes(nodes, x, y, includeClosingSegment, out elevation);
        }

        public static bool IsPointOnEdgeInPlan(
            EdgeWrapperBase boundaryEdge,
            Point2dWrapper xy,
            double tolerance)
        {
            return PropertyLineElevationSampler.IsPointOnEdgeInPlan(boundaryEdge, xy, tolerance);
        }
    }

    /// <summary>
    /// Samples Z on a site boundary line (property line feature line) at a plan XY.
    /// Matches the Angular UI / chosen lots: <see cref="EdgeWrapperBase"/> from <see cref="EVMENIX.Civil3D.Common.Managers.SiteManager.GetBoundaryEdges"/>
    /// or <see cref="EVMENIX.Civil3D.Common.Wrappers.FeatureLineWrapper"/> from feature-line chosen lots.
    /// </summary>
    public static class PropertyLineElevationSampler
    {
        /// <summary>
        /// Maximum plan distance (in drawing units) between <paramref name="xy"/> and the nearest
        /// point on the boundary polyline.
        /// </summary>
        private const double MaxPlanSampleDistance = 0.05;

        /// <param name="propertyEdge">Edge from site boundary or chosen lot (open polyline or closed polyline fallback).</param>
        /// <param name="xy">Plan position (lot handle, original position, or road X,Z).</param>
        /// <param name="tr">Optional transaction for Civil <see cref="FeatureLine.GetPoints"/> sampling.</param>
        /// <param name="elevation">Interpolated Z when true.</param>
        public static bool TrySampleElevationAtXY(
            EdgeWrapperBase propertyEdge,
            Point2dWrapper xy,
            Transaction tr,
            out double elevation)
        {
            // Each later attempt overwrites elevation, and a failed attempt can leave a candidate
            // value in it, so read elevation only when true is returned.
            elevation = 0;
            if (propertyEdge == null || xy == null) return false;

            // Only a closed polyline edge adds the last-to-first segment; every other edge type is
            // sampled as an open chain.
            bool includeClose = propertyEdge is PolyEdgeWrapperClosed;

            // Both attempts that open database objects need a transaction. With tr null, sampling
            // goes straight to the cached nodes and the wrapper's own feature line. An id that is
            // invalid, erased or not a FeatureLine simply moves on to the next source.
            if (tr != null && propertyEdge.FeatureLineObjectId.HasValue &&
                propertyEdge.FeatureLineObjectId.Value.IsValid && !propertyEdge.FeatureLineObjectId.Value.IsErased)
            {
                var fl = tr.GetObject(propertyEdge.FeatureLineObjectId.Value, OpenMode.ForRead) as FeatureLine;
                if (fl != null && TrySampleFromCivilFeatureLine(fl, xy.X, xy.Y, includeClose, out elevation))
                {
                    return true;
                }
            }

            // Still try ObjectId when FeatureLineObjectId was not set (e.g. mocks or edge built without grips).
            if (tr != null && propertyEdge.ObjectId.IsValid && !propertyEdge.ObjectId.IsErased)
            {
                // The cast yields null when this id refers to something other than a FeatureLine,
                // and that case falls through to node interpolation.
                var fl = tr.GetObject(propertyEdge.ObjectId, OpenMode.ForRead) as FeatureLine;
                if (fl != null && TrySampleFromCivilFeatureLine(fl, xy.X, xy.Y, includeClose, out elevation))
                {
                    return true;
                }
            }

            // Cached node positions are used when no database feature line gave a usable Z. That
            // includes a point lying more than 0.05 off the feature line, or a feature line whose
            // Z is near zero.
            if (propertyEdge.Nodes != null && propertyEdge.Nodes.Count >= 2 &&
                TryInterpolateZFromNodes(propertyEdge.Nodes, xy.X, xy.Y, includeClose, out elevation))
            {
                return true;
            }

            // Last resort: a FeatureLineWrapper's own FeatureLine object, which needs no
            // transaction.
            if (propertyEdge is FeatureLineWrapper boundFl && boundFl.FeatureLine != null &&
                TrySampleFromCivilFeatureLine(boundFl.FeatureLine, xy.X, xy.Y, includeClose, out elevation))
            {
                return true;
            }

            return false;
        }

        public static bool TrySampleFromCivilFeatureLine(
            FeatureLine featureLine,
            double x,
            double y,
            bool includeClosingSegment,
            out double elevation)
        {
            elevation = 0;
            if (featureLine == null) return false;

            // Only the four listed exception types become a false result; any other exception
            // still propagates to the caller.
            try
            {
                // AllPoints asks for both PI and elevation points, so grade breaks between PIs
                // take part in the interpolation.
                var pts = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                if (pts == null || pts.Count < 2) return false;

                // The points are copied into a List so the shared interpolation can index them by
                // position.
                var list = new List<Point3d>(pts.Count);
                foreach (Point3d p in pts)
                {
                    list.Add(p);
                }

                return TryInterpolateZFromPoint3dList(list, x, y, includeClosingSegment, out elevation);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
            catch (AccessViolationException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Points are walked in stored order as consecutive segments. Each segment is scored by
        /// plan distance alone, and Z comes only from the winning segment.
        /// </summary>
        private static bool TryInterpolateZFromPoint3dList(
            List<Point3d> points,
            double x,
            double y,
            bool includeClosingSegment,
            out double elevation)
        {
            elevation = 0;
            if (points == null || points.Count < 2) return false;

            // Starting at MaxValue guarantees the first segment examined becomes the initial best.
            double bestDistSq = double.MaxValue;
            bool found = false;

            int lastOpenEdge = points.Count - 1;
            for (int i = 0; i < lastOpenEdge; i++)
            {
                TryUpdateBestSegment(points[i], points[i + 1], x, y, ref bestDistSq, ref elevation, ref found);
            }

            // Needs at least three points, because with two the closing segment would repeat the
            // only open one.
            if (includeClosingSegment && points.Count >= 3)
            {
                TryUpdateBestSegment(points[points.Count - 1], points[0], x, y, ref bestDistSq, ref elevation, ref found);
            }

            // Squared distances are compared against 0.05² = 0.0025. A point 0.03 off the line
            // (0.0009) is accepted; one 0.06 off (0.0036) is rejected even though a nearest
            // segment was found.
            if (!found || bestDistSq > MaxPlanSampleDistance * MaxPlanSampleDistance)
            {
                return false;
            }

            return IsUsableElevation(elevation);
        }

        /// <summary>
        /// Returns false for invalid Z. Treats near-zero Z as invalid: real feature-line / corridor
        /// vertices are at terrain elevations ≫ 0, so Z ≈ 0 indicates an uninitialized vertex
        /// (Civil 3D can fail to populate Z on freshly imported property lines).
        /// </summary>
        private static bool IsUsableElevation(double elevation)
        {
            if (double.IsNaN(elevation)) return false;
            return Math.Abs(elevation) > 1e-6;
        }


        public static bool TryInterpolateZFromNodes(List<NodeWrapper> nodes, double x, double y, out double elevation)
        {
            return TryInterpolateZFromNodes(nodes, x, y, false, out elevation);
        }

        /// <summary>
        /// Uses the same nearest-segment rule as the Point3d path but reads each node's
        /// OriginalPosition, so the result reflects those stored positions rather than a live
        /// feature line.
        /// </summary>
        public static bool TryInterpolateZFromNodes(
            List<NodeWrapper> nodes,
            double x,
            double y,
            bool includeClosingSegment,
            out double elevation)
        {
            elevation = 0;
            if (nodes == null || nodes.Count < 2) return false;

            double bestDistSq = double.MaxValue;
            bool found = false;

            int lastOpenEdge = nodes.Count - 1;
            for (int i = 0; i < lastOpenEdge; i++)
            {
                Point3dWrapper a = nodes[i].OriginalPosition;
                Point3dWrapper b = nodes[i + 1].OriginalPosition;
                TryUpdateBestSegment(a.X, a.Y, a.Z, b.X, b.Y, b.Z, x, y, ref bestDistSq, ref elevation, ref found);
            }

            if (includeClosingSegment && nodes.Count >= 3)
            {
                Point3dWrapper a = nodes[0].OriginalPosition;
                Point3dWrapper b = nodes[nodes.Count - 1].OriginalPosition;
                // Arguments are passed last-to-first, so t runs from the last node toward the
                // first, matching the closing segment of the Point3d path.
                TryUpdateBestSegment(b.X, b.Y, b.Z, a.X, a.Y, a.Z, x, y, ref bestDistSq, ref elevation, ref found);
            }

            if (!found || bestDistSq > MaxPlanSampleDistance * MaxPlanSampleDistance)
            {
                return false;
            }

            return IsUsableElevation(elevation);
        }

        private static void TryUpdateBestSegment(
            Point3d a,
            Point3d b,
            double x,
            double y,
            ref double bestDistSq,
            ref double elevation,
            ref bool found)
        {
            TryUpdateBestSegment(a.X, a.Y, a.Z, b.X, b.Y, b.Z, x, y, ref bestDistSq, ref elevation, ref found);
        }

        /// <summary>
        /// The running best is replaced only on a strictly smaller distance, so on a tie the
        /// earlier segment keeps the result. At a shared vertex both segments give that vertex's Z
        /// anyway.
        /// </summary>
        private static void TryUpdateBestSegment(
            double ax, double ay, double az,
            double bx, double by, double bz,
            double x,
            double y,
            ref double bestDistSq,
            ref double elevation,
            ref bool found)
        {
            Point2d closest = ClosestPointOnSegment2d(x, y, ax, ay, bx, by, out double t);
            double dx = x - closest.X;
            double dy = y - closest.Y;
            double distSq = dx * dx + dy * dy;

            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                // Example: for segment (0,0,100) to (10,0,110) and point (4,0.03), t = 0.4 and
                // distSq = 0.0009, so elevation = 100 + 0.4 × 10 = 104.
                elevation = az + t * (bz - az);
                found = true;
            }
        }

        /// <summary>
        /// True when plan XY lies on the boundary polyline within <paramref name="tolerance"/>.
        /// Used to reject chosen lots / feature lines that do not match the selected lot handle.
        /// </summary>
        public static bool IsPointOnEdgeInPlan(
            EdgeWrapperBase propertyEdge,
            Point2dWrapper xy,
            double tolerance)
        {
            // Checks only the cached nodes, never a database feature line, so it needs no
            // transaction.
            if (propertyEdge?.Nodes == null || propertyEdge.Nodes.Count < 2 || xy == null)
            {
                return false;
            }

            bool includeClose = propertyEdge is PolyEdgeWrapperClosed;
            // Comparing squares makes the test include a distance exactly equal to tolerance, and
            // a negative tolerance acts like its positive value.
            double tolSq = tolerance * tolerance;
            int lastOpenEdge = propertyEdge.Nodes.Count - 1;

            for (int i = 0; i < lastOpenEdge; i++)
            {
                Point3dWrapper a = propertyEdge.Nodes[i].OriginalPosition;
                Point3dWrapper b = propertyEdge.Nodes[i + 1].OriginalPosition;
                Point2d closest = ClosestPointOnSegment2d(xy.X, xy.Y, a.X, a.Y, b.X, b.Y, out _);
                double dx = xy.X - closest.X;
                double dy = xy.Y - closest.Y;
                // Returns on the first segment within tolerance, without looking for the nearest
                // one.
                if ((dx * dx) + (dy * dy) <= tolSq)
                {
                    return true;
                }
            }

            if (includeClose && propertyEdge.Nodes.Count >= 3)
            {
                Point3dWrapper a = propertyEdge.Nodes[0].OriginalPosition;
                Point3dWrapper b = propertyEdge.Nodes[propertyEdge.Nodes.Count - 1].OriginalPosition;
                Point2d closest = ClosestPointOnSegment2d(xy.X, xy.Y, b.X, b.Y, a.X, a.Y, out _);
                double dx = xy.X - closest.X;
                double dy = xy.Y - closest.Y;
                if ((dx * dx) + (dy * dy) <= tolSq)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Closest plan point to (px, py) on the segment from (ax, ay) to (bx, by).
        /// </summary>
        public static Autodesk.AutoCAD.Geometry.Point2d ClosestOnSeg2d(double px, double py, double ax, double ay, double bx, double by)
        {
            return ClosestPointOnSegment2d(px, py, ax, ay, bx, by, out _);
        }

        /// <summary>
        /// Projects P onto line AB as t = (AP·AB)/|AB|², then clamps t to [0,1] so the result stays
        /// on the segment. For example, A=(0,0), B=(10,0), P=(-3,2) gives t = -0.3, which is
        /// clamped to 0, so A is returned.
        /// </summary>
        private static Point2d ClosestPointOnSegment2d(
            double px,
            double py,
            double ax,
            double ay,
            double bx,
            double by,
            out double t)
        {
            double abx = bx - ax;
            double aby = by - ay;
            double denom = abx * abx + aby * aby;
            // A segment whose squared length is below 1e-12 (length under about 1e-6) is treated
            // as the point A with t = 0. This avoids dividing by a near-zero length, and the
            // interpolated Z is then A's Z.
            if (denom < 1e-12)
            {
                t = 0;
                return new Point2d(ax, ay);
            }

            double apx = px - ax;
            double apy = py - ay;
            t = (apx * abx + apy * aby) / denom;
            if (t < 0) t = 0;
            else if (t > 1) t = 1;

            return new Point2d(ax + t * abx, ay + t * aby);
        }
    }
}
