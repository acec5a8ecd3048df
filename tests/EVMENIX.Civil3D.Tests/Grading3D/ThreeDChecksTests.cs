using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Commands.Standalone;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Grading3D;

/// <summary>
/// Job 7, 3D checks: the naked lot line ends take their elevations from the curb, whose
/// elevations come from the road surface. GradingFeatureLines3DWork cannot run here: its
/// geometry processing (GeometryObjectsProcessor.Execute) pumps a WPF dispatcher frame and every
/// handler's ExecuteAction opens the WPF progress meter, so the steps of its
/// ProcessBlockLotElements are run through their Execute() in the work's order.
/// </summary>
public class ThreeDChecksTests
{
    [Fact]
    public void NakedLotLineEndsTakeTheCurbElevationOnTheirNodesAndFeatureLines()
    {
        // Road surface: z = 100 + 0.01 (x + 30), so the curb is at 100.3 under x = 0 and 100.6
        // under x = 30. The lot lines hang 5 units above the curb at both ends.
        var doc = Drawings.Open("""
        {
          "layers": [ { "name": "C-LL" }, { "name": "C-curb" }, { "name": "C-road_combo" } ],
          "entities": [
            { "type": "Site", "name": "GradingSite" },
            { "type": "Line", "handle": "100", "layer": "C-LL", "start": [0, 5, 0], "end": [0, 40, 0] },
            { "type": "Line", "handle": "101", "layer": "C-LL", "start": [0, 40, 0], "end": [30, 40, 0] },
            { "type": "Line", "handle": "102", "layer": "C-LL", "start": [30, 40, 0], "end": [30, 5, 0] },
            { "type": "Polyline3d", "handle": "103", "layer": "C-curb", "vertices": [[-20, 0, 0], [50, 0, 0]] },
            { "type": "TinSurface", "handle": "104", "layer": "C-road_combo", "name": "Roads",
              "points": [[-30, -10, 100], [60, -10, 100.9], [60, 60, 100.9], [-30, 60, 100]] }
          ]
        }
        """);
        var (elements, roads) = Drawings.Wrap(doc, new()
        {
            [LayerManager.LOTLINE_JSON_NAME] = "C-LL",
            [LayerManager.CURB_JSON_NAME] = "C-curb",
            [LayerManager.ROAD_COMBO_JSON_NAME] = "Roads",
        });
        var siteManager = new SiteManager();
        var site = siteManager.GetSite("GradingSite");

        // The work's order: combine road surfaces, node adjacency, lot line feature lines, then
        // Step 6b (curb elevations) and Step 6 (average, extension data, extend and elevate).
        CheckExtensionsElevationsGradingCommand.CombineRoadSurfacesInProjectionElements(roads);
        var adjacency = new ComputeNodeAdjacencyHandler(elements);
        adjacency.Execute();
        var featureLines = new FeatureLinesHandler(adjacency.BlockLotElements, site, siteManager);
        featureLines.Handle(FeatureLineProcessType.GetAllFeatureLines);
        featureLines.Execute();
        featureLines.Handle(FeatureLineProcessType.CreateFeatureLine);
        featureLines.Execute();
        elements = featureLines.BlockLotElements;

        new CollectCurbRwEopElevationsHandler(elements, roads, site, siteManager).Execute();
        ExtendAndGetElevationHandler.ClearPendingRoadElementSplits();
        var average = new ComputeExtensionAverageHandler(elements, roads);
        average.Execute();
        new CollectExtensionDataHandler(elements, roads, false) { ExtensionAverageLimit = average.ExtensionAverageLimit }.Execute();
        var extend = new ExtendAndGetElevationHandler(elements, roads, false) { ExtensionAverageLimit = average.ExtensionAverageLimit };
        extend.Execute();

        var curb = (EdgeWrapperBase)extend.BlockLotElements.Curbs!.Value.Item1.Single();
        Assert.Equal(new[] { 100.1, 100.8 }, new[] { curb.StartNode.OriginalPosition.Z, curb.EndNode.OriginalPosition.Z }.Select(z => Math.Round(z, 6)));

        var lotLines = extend.BlockLotElements.LotLines!.Value.Item1.OfType<EdgeWrapperBase>().ToDictionary(e => e.HandleId);
        Assert.Equal(100.3, lotLines["100"].StartNode.OriginalPosition.Z, 2);
        Assert.Equal(100.6, lotLines["102"].EndNode.OriginalPosition.Z, 2);
        Assert.Equal(0, lotLines["101"].StartNode.OriginalPosition.Z);

        using var tr = doc.Database.TransactionManager.StartTransaction();
        double[] FeatureLineZ(string handle) =>
            ((FeatureLine)tr.GetObject(lotLines[handle].FeatureLineObjectId!.Value, OpenMode.ForRead))
                .GetPoints(FeatureLinePointType.AllPoints).Cast<Autodesk.AutoCAD.Geometry.Point3d>().Select(p => p.Z).ToArray();
        Assert.Equal(100.3, FeatureLineZ("100")[0], 2);
        Assert.Equal(100.6, FeatureLineZ("102")[^1], 2);
        Assert.Equal(new[] { 0.0, 0.0 }, FeatureLineZ("101"));
    }
}
