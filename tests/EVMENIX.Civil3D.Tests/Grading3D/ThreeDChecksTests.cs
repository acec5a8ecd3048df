using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Commands.Standalone;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Grading3D;

/// <summary>
/// 3D checks: lot line elevations from the road surface (through the curb), from the
/// boundary they meet, and the flag for a lot line end no surface reaches.
/// GradingFeatureLines3DWork cannot run here: its geometry processing
/// (GeometryObjectsProcessor.Execute) pumps a WPF dispatcher frame and every handler's
/// ExecuteAction opens the WPF progress meter, so the steps of its ProcessBlockLotElements are run
/// through their Execute() in the work's order.
/// </summary>
public class ThreeDChecksTests
{
    /// <summary>
    /// Lot lines in a U over a curb on y = 0: the two legs stop 5 units short of the curb at x = 0
    /// and x = 20. The road surface is given by its points.
    /// </summary>
    private static Document CurbDrawing(string surfacePoints) => Drawings.Open($$"""
        {
          "layers": [ { "name": "C-LL" }, { "name": "C-curb" }, { "name": "C-road_combo" } ],
          "entities": [
            { "type": "Site", "name": "GradingSite" },
            { "type": "Line", "handle": "100", "layer": "C-LL", "start": [0, 5, 0], "end": [0, 40, 0] },
            { "type": "Line", "handle": "101", "layer": "C-LL", "start": [0, 40, 0], "end": [20, 40, 0] },
            { "type": "Line", "handle": "102", "layer": "C-LL", "start": [20, 40, 0], "end": [20, 5, 0] },
            { "type": "Polyline3d", "handle": "103", "layer": "C-curb", "vertices": [[-30, 0, 0], [30, 0, 0]] },
            { "type": "TinSurface", "handle": "104", "layer": "C-road_combo", "name": "Roads", "points": {{surfacePoints}} }
          ]
        }
        """);

    private static readonly Dictionary<string, string> CurbRoles = new()
    {
        [LayerManager.LOTLINE_JSON_NAME] = "C-LL",
        [LayerManager.CURB_JSON_NAME] = "C-curb",
        [LayerManager.ROAD_COMBO_JSON_NAME] = "Roads",
    };

    /// <summary>
    /// The elevation steps of ProcessBlockLotElements in its order: combine road surfaces, node
    /// adjacency, lot line feature lines, Step 6b (road line elevations), Step 6 (average,
    /// extension data, extend and elevate), Step 8 (PI points, with a road surface), then the
    /// boundary connection sync of SyncAllBoundaryConnectionElevations for each boundary profile
    /// that has edges, and its node refresh.
    /// </summary>
    private static BlockLotElements RunElevationSteps(Document doc, Dictionary<string, string> roles)
    {
        var (elements, roads) = Drawings.Wrap(doc, roles);
        var siteManager = new SiteManager();
        var site = siteManager.GetSite("GradingSite");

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
        elements = extend.BlockLotElements;

        var roadSurface = roads.Roads.Item1?.OfType<SurfaceWrapper>().FirstOrDefault(s => !s.ObjectId.IsNull);
        if (roadSurface != null)
        {
            var piPoints = new FeatureLinesHandler(elements, roadSurface, site, true);
            piPoints.Handle(FeatureLineProcessType.AddPiPoints);
            piPoints.Execute();
            elements = piPoints.BlockLotElements;
        }

        foreach (var profile in BoundaryLayer3DProfiles.All.Where(p => (p.GetEdges(elements)?.Count ?? 0) > 0))
        {
            var sync = new SyncBoundaryConnectionElevationsHandler(elements, profile);
            sync.Execute();
            elements = sync.BlockLotElements;
        }
        PropertyLineRemediationService.RefreshAllBoundaryNodesFromFeatureLines(ref elements);
        PropertyLineRemediationService.RefreshAllLotLineNodesFromFeatureLines(ref elements);
        PropertyLineRemediationService.PropagateAllLotLineSubEdgeElevations(elements);
        return elements;
    }

    private static Dictionary<string, EdgeWrapperBase> LotLines(BlockLotElements elements) =>
        elements.LotLines!.Value.Item1.OfType<EdgeWrapperBase>().ToDictionary(e => e.HandleId);

    private static Point3d[] FeatureLinePoints(Document doc, EdgeWrapperBase edge)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        return ((FeatureLine)tr.GetObject(edge.FeatureLineObjectId!.Value, OpenMode.ForRead))
            .GetPoints(FeatureLinePointType.AllPoints).Cast<Point3d>().ToArray();
    }

    [Fact]
    public void NakedLotLineEndsTakeTheCurbElevationBetweenItsNeighbouringVertices()
    {
        // A road surface with a ridge at x = 0: z = 100 + 0.05 (x + 40) west of it, 102 - 0.03 x
        // east of it. The curb's vertices take 100.5 (x = -30) and 101.1 (x = 30) from it; the legs
        // meet the curb between them, where the curb is the mean of its vertices weighted by
        // distance (at x = 0, midway: their average 100.8) and the surface itself is higher.
        var doc = CurbDrawing("""
            [[-40, -10, 100], [0, -10, 102], [40, -10, 100.8], [-40, 60, 100], [0, 60, 102], [40, 60, 100.8]]
            """);

        var elements = RunElevationSteps(doc, CurbRoles);

        var curb = (EdgeWrapperBase)elements.Curbs!.Value.Item1.Single();
        Assert.Equal(new[] { 100.5, 101.1 }, new[] { curb.StartNode.OriginalPosition.Z, curb.EndNode.OriginalPosition.Z }.Select(z => Math.Round(z, 6)));

        var lotLines = LotLines(elements);
        Assert.Equal((100.5 + 101.1) / 2, lotLines["100"].StartNode.OriginalPosition.Z, 6);
        Assert.Equal(100.5 + 0.6 * 50 / 60, lotLines["102"].EndNode.OriginalPosition.Z, 6);
        Assert.Equal(0, lotLines["101"].StartNode.OriginalPosition.Z);

        Assert.Equal(100.8, FeatureLinePoints(doc, lotLines["100"])[0].Z, 6);
        Assert.Equal(101.0, FeatureLinePoints(doc, lotLines["102"])[^1].Z, 6);
        Assert.Equal(new[] { 0.0, 0.0 }, FeatureLinePoints(doc, lotLines["101"]).Select(p => p.Z));
    }

    [Fact]
    public void LotLinesMeetingThePondTopOfBankTakeItsElevationAtTheMeetingPoint()
    {
        // The pond's top edge runs from (-20, 0, 95) to (20, 0, 97). Lot lines 100 and 101 meet on
        // it at (0, 0), where it is at 96 (their shared end is not naked, so no extension elevates
        // it); lot line 102 crosses it at (-10, 0), where it is at 95.5.
        var doc = Drawings.Open("""
        {
          "layers": [ { "name": "C-LL" }, { "name": "C-POND" } ],
          "entities": [
            { "type": "Site", "name": "GradingSite" },
            { "type": "Line", "handle": "100", "layer": "C-LL", "start": [0, 40, 0], "end": [0, 0, 0] },
            { "type": "Line", "handle": "101", "layer": "C-LL", "start": [10, 30, 0], "end": [0, 0, 0] },
            { "type": "Line", "handle": "102", "layer": "C-LL", "start": [-10, 30, 0], "end": [-10, -10, 0] },
            { "type": "Polyline3d", "handle": "103", "layer": "C-POND", "closed": true,
              "vertices": [[-20, 0, 95], [20, 0, 97], [20, -30, 95], [-20, -30, 95]] }
          ]
        }
        """);

        var elements = RunElevationSteps(doc, new()
        {
            [LayerManager.LOTLINE_JSON_NAME] = "C-LL",
            [LayerManager.POND_TOP_OF_BANK_JSON_NAME] = "C-POND",
        });

        var lotLines = LotLines(elements);
        foreach (var handle in new[] { "100", "101" })
        {
            Assert.Equal(96, lotLines[handle].EndNode.OriginalPosition.Z, 6);
            Assert.Equal(96, FeatureLinePoints(doc, lotLines[handle])[^1].Z, 6);
            Assert.Equal(0, FeatureLinePoints(doc, lotLines[handle])[0].Z);
        }
        Assert.Contains(FeatureLinePoints(doc, lotLines["102"]), p => p.X == -10 && Math.Abs(p.Y) < 1e-9 && Math.Abs(p.Z - 95.5) < 1e-6);
    }

    [Fact]
    public void LotLineEndsWithNoSurfaceUnderTheirCurbKeepNoElevationAndAreFlagged()
    {
        // The road surface lies far off the curb, so neither the curb nor the extension points
        // can take an elevation.
        var doc = CurbDrawing("[[500, 500, 100], [600, 500, 100], [600, 600, 100], [500, 600, 100]]");

        var elements = RunElevationSteps(doc, CurbRoles);

        // Step 9.5's elevation pass, as HighlightAllErrors runs it after clearing the labels.
        var labels = new LabelManager(doc.Database, doc.Editor);
        labels.ClearLabels();
        var highlight = new HighlightErrorHandler(doc.Editor, new LayerManager(doc.Database, doc.Editor), labels,
            elements.LotLines!.Value.Item1, true);
        highlight.Handle(ProcessType.Elevations);
        highlight.Execute();

        var lotLines = LotLines(elements);
        foreach (var (handle, end) in new[] { ("100", 0), ("102", 1) })
        {
            var result = lotLines[handle].Attributes.ElevationResult;
            Assert.Equal(ActionResultType.Invalid, result.ActionResultType);
            var endResult = ((List<EdgeElevation>)result.Value)[end];
            Assert.Equal(ActionResultType.Invalid, endResult.ActionResultType);
            Assert.Equal("No elevation found at the extension point", endResult.Error);
            Assert.All(FeatureLinePoints(doc, lotLines[handle]), p => Assert.Equal(0, p.Z));
            Assert.NotNull(endResult.FlagHandleId);
        }

        using var tr = doc.Database.TransactionManager.StartTransaction();
        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
        var flags = modelSpace.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>()
            .Where(p => p.Layer == LayerManager.InvalidElevationLayerName).ToList();
        Assert.Equal(2, flags.Count);
        Assert.Contains(flags, f => f.GetPoint2dAt(0).GetDistanceTo(new Point2d(0, 5)) < 0.001);
        Assert.Contains(flags, f => f.GetPoint2dAt(0).GetDistanceTo(new Point2d(20, 5)) < 0.001);
    }
}
