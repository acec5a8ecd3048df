/*
 * Represents a node in a network of edges: a 3D position, the edges and half-edges that meet at
 * it, state flags, and an elevation that can be read from a surface. Callers fill AdjacentEdges,
 * and the edge count decides whether a node is naked, with one edge, or shared by more. A surface
 * elevation is accepted only when it is finite, and UpdateNakedNodeElevation restricts the lookup
 * to naked nodes.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common
{
    public class NodeWrapper : INodeServices, IDisposable
    {
        public Point2dWrapper Node2D => OriginalPosition.Convert2d();

        public double Elevation { get; set; }
        public Point3dWrapper OriginalPosition { get; set; }
        /// <summary>
        /// Recomputed from OriginalPosition on every read, through Point3dUtils with a precision
        /// argument of 2.
        /// </summary>
        public Point3dWrapper RoundedPosition =>
            Point3dUtils.RoundPointCoordinates(OriginalPosition, 2);
        /// <summary>
        /// The set uses a comparer built from the global point tolerance, so positions the comparer
        /// treats as equal are stored once; each constructor seeds it with the starting position.
        /// </summary>
        public HashSet<Point3dWrapper> OriginalPositions { get; set; } =
            new HashSet<Point3dWrapper>(
                new CustomPoint3dComparer(
                    DocumentManager.GlobalEqualPointTolerance,
                    enforceTight: false
                )
            );
        public List<EdgeWrapperBase> AdjacentEdges { get; set; } = new List<EdgeWrapperBase>();
        public List<HalfEdgeWrapper> HalfEdges { get; set; } = new List<HalfEdgeWrapper>();

        /// <summary>
        /// A node with zero edges is neither naked nor HasAdjacent; one edge makes it naked, and
        /// two or more make it HasAdjacent.
        /// </summary>
        public bool IsNaked => AdjacentEdges.Count == 1;
        public bool IsMissed { get; internal set; }
        public bool IsOverlapping { get; internal set; }
        public bool HasAdjacent => AdjacentEdges.Count > 1;
        public bool IsErased { get; set; }

        public NodeWrapper(Point3dWrapper position)
        {
            OriginalPosition = position;
            AdjacentEdges = new List<EdgeWrapperBase>();
            OriginalPositions.Add(OriginalPosition);
        }

        /// <summary>
        /// With flatten set to true the Z coordinate becomes 0, so (5, 7, 12) is stored as (5, 7,
        /// 0).
        /// </summary>
        public NodeWrapper(Point3dWrapper position, bool flatten)
        {
            OriginalPosition = new Point3dWrapper(
                position.X,
                position.Y,
                flatten ? 0 : position.Z
            );
            AdjacentEdges = new List<EdgeWrapperBase>();
            OriginalPositions.Add(OriginalPosition);
        }

        /// <summary>
        /// Returns success and a message, and sets Elevation only on success. NaN is reported as a
        /// point outside the surface, infinity or MaxValue as an invalid value, and an exception
        /// gives false with its message.
        /// </summary>
        public (bool, string) TryGetElevationAtSurface(
            ObjectId surfaceId,
            Point3dWrapper testPoint,
            out double elevation
        )
        {
            elevation = 0;
            try
            {
                if (DocumentManager.EnableDebugLogging)
                {
                    var p = testPoint.GetAutocadPoint3d();
                    Loggers.GradingFeatureLinesLogger.Instance.LogOperation(
                        nameof(TryGetElevationAtSurface),
                        $"Trying to elevate point ({p.X}, {p.Y}, {p.Z})"
                    );
                }
                elevation = SurfaceUtils.GetSurfaceElevationAtPoint(
                    surfaceId,
                    testPoint.GetAutocadPoint3d()
                );
                if (DocumentManager.EnableDebugLogging)
                {
                    var p = testPoint.GetAutocadPoint3d();
                    Loggers.GradingFeatureLinesLogger.Instance.LogOperation(
                        nameof(TryGetElevationAtSurface),
                        $"Elevation at ({p.X}, {p.Y}, {p.Z}): {elevation}"
                    );
                }
                bool isValid =
                    !double.IsNaN(elevation)
                    && !double.IsInfinity(elevation)
                    && elevation < double.MaxValue;

                if (isValid)
                {
                    Elevation = elevation;
                }

                string msg = isValid
                    ? string.Empty
                    : (double.IsNaN(elevation) ? "Point outside surface." : "Invalid elevation value.");

                return (isValid, msg);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Queries the surface only for a naked node; any other node returns false with an empty
        /// message and elevation 0, leaving Elevation unchanged.
        /// </summary>
        public (bool, string) UpdateNakedNodeElevation(
            ObjectId surfaceId,
            Point3dWrapper testPoint,
            out double elevation
        )
        {
            elevation = 0;

            bool isValid = false;
            string message = string.Empty;

            if (IsNaked)
            {
                var result = TryGetElevationAtSurface(surfaceId, testPoint, out double elev);
                isValid = result.Item1;
                message = result.Item2;
                elevation = elev;
            }

            return (isValid, message);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
