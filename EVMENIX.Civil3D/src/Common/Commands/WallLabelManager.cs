using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Contracts;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Draws the walls of an export with their labels: each lot wall with points, and each
    /// non-empty segment of each zone wall, in one renderer session that is committed at the end
    /// or rolled back on failure. The renderer records what it draws under the export name.
    /// </summary>
    internal sealed class WallLabelManager
    {
        private readonly WallLabelDomain _domain;
        private readonly IAcadWallRenderer _renderer;

        internal WallLabelManager(WallLabelDomain domain, IAcadWallRenderer renderer)
        {
            _domain = domain ?? throw new ArgumentNullException(nameof(domain));
            _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        }

        /// <summary>
        /// Returns the number of walls handed to the renderer.
        /// </summary>
        internal int PlaceWallLabels(string exportName, BlockLots blockLots, LotLabelOptions options, WallLabelTypes wallLabelTypes)
        {
            if (blockLots == null || wallLabelTypes == WallLabelTypes.None)
            {
                return 0;
            }

            int rendered = 0;
            _renderer.Begin(exportName);
            try
            {
                foreach (Lot lot in blockLots.Lots ?? new List<Lot>())
                {
                    foreach (WallSegmentModel wall in lot?.Elements?.Wall ?? new List<WallSegmentModel>())
                    {
                        if (wall?.Points == null || wall.Points.Count == 0 || !_domain.ShouldRenderWall(wall.Type, wallLabelTypes))
                        {
                            continue;
                        }

                        List<List<double>> points = wall.Points.Where(p => p != null && p.Count >= 3).ToList();
                        _renderer.RenderWall(points, wall.Type, wall.BottomWall, wall.TopWall, exportName, _domain, wallLabelTypes);
                        rendered++;
                    }
                }

                foreach (ZoneWall zoneWall in blockLots.ZoneWallStore ?? new List<ZoneWall>())
                {
                    if (zoneWall?.Geometry?.WallSegments == null || !_domain.ShouldRenderWall(zoneWall.WallType, wallLabelTypes))
                    {
                        continue;
                    }

                    // Bottom and top of wall come from the wall's bottom and top points; a wall
                    // without them uses its segment's lowest point and that plus the wall height.
                    foreach (List<Point3D> segment in zoneWall.Geometry.WallSegments)
                    {
                        if (segment == null || segment.Count == 0)
                        {
                            continue;
                        }

                        List<List<double>> points = segment.Where(p => p != null).Select(p => new List<double> { p.X, p.Y, p.Z }).ToList();
                        double bow = zoneWall.Geometry.BottomPoints?.Count > 0
                            ? zoneWall.Geometry.BottomPoints.Min(p => p.Z)
                            : segment.Min(p => p.Z);
                        double tow = zoneWall.Geometry.TopPoints?.Count > 0
                            ? zoneWall.Geometry.TopPoints.Max(p => p.Z)
                            : bow + zoneWall.WallHeight;
                        _renderer.RenderWall(points, zoneWall.WallType, bow, tow, exportName, _domain, wallLabelTypes);
                        rendered++;
                    }
                }

                _renderer.Commit();
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[WallLabelManager] Wall labels of '{exportName}' failed: {ex.Message}");
                _renderer.Rollback();
                throw;
            }

            return rendered;
        }
    }
}
