using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Tests.Grading3D;

/// <summary>
/// Opens stand-in drawings and wraps their entities into the work's block lot and surface
/// elements, entity by entity as GeometryObjectsProcessor's chunks do (its Execute pumps a WPF
/// dispatcher frame and cannot run here).
/// </summary>
internal static class Drawings
{
    internal static Document Open(string json)
    {
        var path = Path.Combine(Path.GetTempPath(), "grading3d-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        return Application.DocumentManager.Open(path);
    }

    /// <summary>
    /// The selected layers as the wizard payload gives them (role → layer, or surface name for
    /// the road surfaces), wrapped into BlockLotElements and the road SurfaceElements.
    /// </summary>
    internal static (BlockLotElements Elements, SurfaceElements Roads) Wrap(Document doc, Dictionary<string, string> roles)
    {
        var layers = roles.ToDictionary(r => r.Key, r => new List<LayerModel> { new LayerModel(r.Key, r.Value) });
        var edges = new Dictionary<string, List<GeometryWrapperBase>>();
        var surfaces = new Dictionary<string, List<GeometryWrapperBase>>();
        var curveProcessor = new CurveProcessor();
        var surfaceProcessor = new SurfaceProcessor();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
            foreach (ObjectId id in modelSpace)
            {
                var obj = tr.GetObject(id, OpenMode.ForRead);
                foreach (var jsonName in LayerManager.GetJsonLayerNamesForObject(layers, obj))
                {
                    if (obj is TinSurface surface)
                        surfaceProcessor.ProcessSurface(surface, surfaces, jsonName);
                    else if (obj is Curve curve)
                        curveProcessor.ProcessCurve(curve, edges, !BoundaryLayer3DProfiles.PreservesElevation(jsonName), jsonName);
                }
            }
            tr.Commit();
        }

        var table = new LayerTableModel();
        var categories = roles.Keys.Where(k => k != LayerManager.ROAD_COMBO_JSON_NAME)
            .Select(k => table.TryGetLayerPatternsByElementType(layers, k)).ToList();
        var roads = new SurfaceElements(surfaces, new List<Dictionary<string, List<string>>>
        {
            table.TryGetLayerPatternsByElementType(layers, LayerManager.ROAD_COMBO_JSON_NAME)
        });
        return (new BlockLotElements(edges, categories), roads);
    }
}
