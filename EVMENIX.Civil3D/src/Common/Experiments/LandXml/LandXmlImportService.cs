using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Experiments.LandXml.Builders;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Experiments.LandXml
{
    /// <summary>
    /// Experimental import of the LandXML viewer's JSON exports (<c>*-data.json</c>) kept in the
    /// LORDETEC Civil3D Data folder. Each export holds a <c>roads</c> array; each road names its
    /// alignment and gives its plan points and its profile's (station, elevation) points, from
    /// which the road is rebuilt in the drawing.
    /// </summary>
    public static class LandXmlImportService
    {
        /// <summary>
        /// The file pattern of the viewer's exports; other JSON files of the Data folder are the
        /// plug-in's own drawing data and are not listed.
        /// </summary>
        private const string DataFilePattern = "*-data.json";

        /// <summary>
        /// The LORDETEC Civil3D Data folder, where the plug-in keeps its drawing data.
        /// </summary>
        private static string DataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LORDETEC", "Civil3D", "Data");

        /// <summary>
        /// Writes the exports of the Data folder to the command line, each with its road count.
        /// Changes nothing in the drawing.
        /// </summary>
        public static void ListDataFiles(Document doc)
        {
            var files = Directory.Exists(DataFolder)
                ? Directory.GetFiles(DataFolder, DataFilePattern).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
            if (files.Count == 0)
            {
                doc.Editor.WriteMessage($"\nNo corridor exports ({DataFilePattern}) in {DataFolder}.\n");
                return;
            }

            doc.Editor.WriteMessage($"\nCorridor exports in {DataFolder}:\n");
            foreach (var file in files)
            {
                var roads = ReadRoads(file);
                var count = roads == null ? "unreadable" : $"{roads.Count} road(s)";
                doc.Editor.WriteMessage($"  {Path.GetFileName(file)}: {count}\n");
            }
        }

        /// <summary>
        /// Asks for an export (the file dialog opens on the Data folder) and rebuilds each of its
        /// roads' alignment, profile, assembly and corridor in one transaction.
        /// </summary>
        public static void ImportFromUserSelection(Document doc)
        {
            var options = new PromptOpenFileOptions("\nSelect a corridor export")
            {
                Filter = $"Corridor export ({DataFilePattern})|{DataFilePattern}",
                InitialDirectory = DataFolder
            };
            var result = doc.Editor.GetFileNameForOpen(options);
            if (result.Status != PromptStatus.OK || string.IsNullOrEmpty(result.StringResult))
            {
                return;
            }

            var roads = ReadRoads(result.StringResult);
            if (roads == null || roads.Count == 0)
            {
                doc.Editor.WriteMessage($"\n{Path.GetFileName(result.StringResult)} holds no roads.\n");
                return;
            }

            var civilDoc = CivilApplication.ActiveDocument;
            int built = 0;
            using (var context = TransactionContext.StartTransaction(doc, "LandXmlImportService.ImportFromUserSelection"))
            {
                foreach (var road in roads.OfType<JObject>())
                {
                    var name = (string?)road["alignment"]?["name"] ?? (string?)road["name"];
                    var points = ReadPoints(road["alignment"]?["points"]);
                    var elevations = ReadPoints(road["profile"]?["points"]);
                    if (string.IsNullOrWhiteSpace(name) || points.Count < 2 || elevations.Count < 2)
                    {
                        doc.Editor.WriteMessage($"\nSkipped road '{name}': it has no alignment and profile with two or more points each.\n");
                        continue;
                    }

                    try
                    {
                        var alignmentId = BuildAlignment(doc, civilDoc, context.Transaction, name, points);
                        var profileId = ProfileBuilder.Build(context.Transaction, name, alignmentId, doc.Database.Clayer, elevations);
                        var assemblyId = civilDoc.AssemblyCollection.Add(name, AssemblyType.UndividedCrownedRoad, new Point3d(points[0].X, points[0].Y, 0));
                        var corridorId = BuildCorridor(civilDoc, context.Transaction, name, alignmentId, profileId, assemblyId);
                        doc.Editor.WriteMessage($"\nRoad '{name}' built: alignment {alignmentId.Handle}, corridor {corridorId.Handle}.\n");
                        built++;
                    }
                    catch (Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\nLandXML import: road '{name}' failed: {ex.Message}\n");
                        doc.Editor.WriteMessage($"\nRoad '{name}' could not be built: {ex.Message}\n");
                    }
                }

                context.Complete();
            }

            doc.Editor.WriteMessage($"\n{built} of {roads.Count} road(s) imported from {Path.GetFileName(result.StringResult)}.\n");
        }

        /// <summary>
        /// Draws the road's plan points as a polyline on the current layer and makes the alignment
        /// from it, erasing the polyline.
        /// </summary>
        private static ObjectId BuildAlignment(Document doc, CivilDocument civilDoc, Transaction transaction, string name, List<Point2d> points)
        {
            var polyline = new Polyline();
            polyline.SetDatabaseDefaults(doc.Database);
            for (int i = 0; i < points.Count; i++)
            {
                polyline.AddVertexAt(i, points[i], 0, 0, 0);
            }

            var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
            var polylineId = modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);

            var polylineOptions = new PolylineOptions
            {
                PlineId = polylineId,
                AddCurvesBetweenTangents = false,
                EraseExistingEntities = true
            };
            return Alignment.Create(civilDoc, polylineOptions, name, doc.Database.Clayer, ObjectId.Null, ObjectId.Null);
        }

        /// <summary>
        /// Makes the road's corridor: one baseline on the alignment and profile, with one region
        /// that applies the assembly, and rebuilds it.
        /// </summary>
        private static ObjectId BuildCorridor(CivilDocument civilDoc, Transaction transaction, string name, ObjectId alignmentId, ObjectId profileId, ObjectId assemblyId)
        {
            var corridorId = civilDoc.CorridorCollection.Add(name);
            var corridor = (Corridor)transaction.GetObject(corridorId, OpenMode.ForWrite);
            var baseline = corridor.Baselines.Add(name, alignmentId, profileId);
            baseline.BaselineRegions.Add(name, assemblyId);
            corridor.Rebuild();
            return corridorId;
        }

        /// <summary>
        /// The export's roads, or null when the file cannot be read as an export.
        /// </summary>
        private static JArray? ReadRoads(string path)
        {
            try
            {
                return JObject.Parse(File.ReadAllText(path))["roads"] as JArray ?? new JArray();
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nLandXML export {path} could not be read: {ex.Message}\n");
                return null;
            }
        }

        private static List<Point2d> ReadPoints(JToken? token)
        {
            return (token as JArray ?? new JArray())
                .OfType<JArray>()
                .Where(p => p.Count >= 2)
                .Select(p => new Point2d((double)p[0], (double)p[1]))
                .ToList();
        }
    }
}
