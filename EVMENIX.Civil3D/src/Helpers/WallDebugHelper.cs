/*
 * Collects zone walls and wall segment models in two static lists and writes them out as debug log
 * lines. Callers add objects with AddZoneWall and AddWallSegment, call PrintWalls to log every
 * stored wall, and call Clear to empty both lists, which every caller in the process shares.
 * PrintWalls logs all zone walls first, then all segment models, each under a numbered banner,
 * handing point lists to the two private helpers. All output goes through
 * GradingFeatureLinesLogger.Debug, and a null Editor makes PrintWalls log nothing.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Helpers
{
    // Helper class to store wall info for debugging and later printing
    // Yes I know it's not the best name..
    internal static class WallDebugHelper
    {
        /// <summary>
        /// Both lists are static and grow until Clear is called, so without it walls from earlier
        /// runs are printed again.
        /// </summary>
        private static List<ZoneWall> zoneWalls = new List<ZoneWall>();
        private static List<WallSegmentModel> wallSegmentModels = new List<WallSegmentModel>();

        // --- Management Methods ---

        public static void Clear()
        {
            zoneWalls.Clear();
            wallSegmentModels.Clear();
        }

        /// <summary>
        /// Null walls are dropped silently, so fewer walls may print than were added.
        /// </summary>
        public static void AddZoneWall(ZoneWall wall)
        {
            if (wall != null)
                zoneWalls.Add(wall);
        }

        public static void AddWallSegment(WallSegmentModel wall)
        {
            if (wall != null)
                wallSegmentModels.Add(wall);
        }

        // --- Print Logic ---

        public static void PrintWalls(Editor ed)
        {
            if (ed == null) return;

            // Only when both lists are empty is the single placeholder message logged.
            if ((zoneWalls == null || zoneWalls.Count == 0) &&
                (wallSegmentModels == null || wallSegmentModels.Count == 0))
            {
                GradingFeatureLinesLogger.Debug("\nNo walls stored in WallDebugHelper.");
                return;
            }

            // One counter runs across both loops, so two zone walls and one segment model give
            // headers Zone Wall 1, Zone Wall 2 and WallSegmentModel 3.
            int index = 1;

            // --- Print ZoneWalls FIRST ---
            foreach (var wall in zoneWalls)
            {
                GradingFeatureLinesLogger.Debug("\n==================================================");
                GradingFeatureLinesLogger.Debug($"\nZone Wall {index++}");
                GradingFeatureLinesLogger.Debug("\n==================================================");

                GradingFeatureLinesLogger.Debug($"\nZone ID: {wall.ZoneId}");
                GradingFeatureLinesLogger.Debug($"\nType: {wall.WallType}");
                GradingFeatureLinesLogger.Debug($"\nLocation: {wall.WallLocation}");
                // The 0.### format shows up to three decimals and drops trailing zeros: 2.5 prints
                // as 2.5, 1.23456 as 1.235.
                GradingFeatureLinesLogger.Debug($"\nHeight: {wall.WallHeight:0.###}");
                // A missing Metadata prints these two lines with an empty value instead of
                // throwing.
                GradingFeatureLinesLogger.Debug($"\nRequires Easement: {wall.Metadata?.RequiresEasement}");
                GradingFeatureLinesLogger.Debug($"\nAllowed: {wall.Metadata?.Allowed}");

                // Without geometry only the scalar properties are logged; each helper below also
                // skips a null or empty list.
                if (wall.Geometry != null)
                {
                    PrintPoints(ed, "Bottom Points", wall.Geometry.BottomPoints);
                    PrintPoints(ed, "Top Points", wall.Geometry.TopPoints);
                    PrintSegments(ed, wall.Geometry.WallSegments);
                }
            }

            // --- THEN print WallSegmentModels ---
            foreach (var wall in wallSegmentModels)
            {
                GradingFeatureLinesLogger.Debug("\n==================================================");
                GradingFeatureLinesLogger.Debug($"\nWallSegmentModel {index++}");
                GradingFeatureLinesLogger.Debug("\n==================================================");

                GradingFeatureLinesLogger.Debug($"\nType: {wall.Type}");
                GradingFeatureLinesLogger.Debug($"\nLocation: {wall.Location}");
                GradingFeatureLinesLogger.Debug($"\nHeight: {wall.Height:0.###}");
                GradingFeatureLinesLogger.Debug($"\nRequired: {wall.Required}");
                GradingFeatureLinesLogger.Debug($"\nTop Wall: {wall.TopWall:0.###}");
                GradingFeatureLinesLogger.Debug($"\nBottom Wall: {wall.BottomWall:0.###}");
                GradingFeatureLinesLogger.Debug($"\nStem Wall Allowed: {wall.StemWallAllowed}");
                GradingFeatureLinesLogger.Debug($"\nRetaining Wall Side Allowed: {wall.RetainingWallSideAllowed}");
                GradingFeatureLinesLogger.Debug($"\nRetaining Wall Rear Allowed: {wall.RetainingWallRearAllowed}");

                // Print Points collection
                if (wall.Points != null && wall.Points.Count > 0)
                {
                    GradingFeatureLinesLogger.Debug("\nWall Polygon Points:");
                    int p = 1;
                    foreach (var point in wall.Points)
                    {
                        // Each point is read by index as X and Y, and Z is added only when it
                        // holds more than two entries, so a two-value point prints no Z.
                        GradingFeatureLinesLogger.Debug(
                            $"\n Point {p++}: " +
                            $"X={point[0]:0.###}, Y={point[1]:0.###}" +
                            (point.Count > 2 ? $", Z={point[2]:0.###}" : ""));
                    }
                }
            }
        }

        /// <summary>
        /// Logs the label, then each point numbered from 1 with coordinates at up to three
        /// decimals.
        /// </summary>
        private static void PrintPoints(Editor ed, string label, List<Point3D> points)
        {
            if (points == null || points.Count == 0)
                return;

            GradingFeatureLinesLogger.Debug("\n" + label + ":");

            int i = 1;
            foreach (var p in points)
            {
                GradingFeatureLinesLogger.Debug(
                    $"\n Point {i++}: X={p.X:0.###}, Y={p.Y:0.###}, Z={p.Z:0.###}");
            }
        }

        /// <summary>
        /// Segments are numbered from 1 and their points renumbered from 1 within each segment,
        /// indented one level deeper than the segment header.
        /// </summary>
        private static void PrintSegments(
            Editor ed,
            List<List<Point3D>> segments)
        {
            if (segments == null || segments.Count == 0)
                return;

            GradingFeatureLinesLogger.Debug("\nWall Segments:");

            int segIndex = 1;
            foreach (var segment in segments)
            {
                GradingFeatureLinesLogger.Debug($"\n Segment {segIndex++}:");

                int pointIndex = 1;
                foreach (var pt in segment)
                {
                    GradingFeatureLinesLogger.Debug(
                        $"\n  Point {pointIndex++}: " +
                        $"X={pt.X:0.###}, Y={pt.Y:0.###}, Z={pt.Z:0.###}");
                }
            }
        }
    }
}
