using Autodesk.AutoCAD.DatabaseServices;
using Dtos;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Xunit;

namespace EVMENIX.Civil3D.Tests.TypedCommands;

/// <summary>
/// CHECK_NODES cannot run here: its [CommandMethod] shows the WPF progress palette; its Run gives
/// CheckNodesGradingCommand.InitializeValues, whose layer check
/// (GradingFeatureLinesLayerManager.CheckForLayerValidity) names WPF, waits for the host's idle
/// moment and fails there, so Run returns having checked nothing; and the check's ExecuteAction stops
/// at the geometry wrapping (BlockLotElementsInitializationService, ProgressUiHelper.YieldToUi names
/// WindowsBase). Below it, ProcessSplits' split steps run, but its node step
/// (NodeAdjacencyHandler.ExecuteAction) and the node flags (HighlightErrorHandler.ExecuteAction)
/// run under the WPF progress meter, so those two are run through their Execute() in the
/// check's order.
/// </summary>
public class CheckNodesTests
{
    [Fact]
    public void LotLineEndsStoppingShortOfOrRunningPastALineAreFlaggedHangsWhileAJoinedCornerIsNot()
    {
        // 100 and 103 join at (0, 0); 101 stops 0.5 short of 100, 102 runs 0.5 past it.
        var doc = Drawings.Open("""{ "name": "C-LL" }""",
            """
            { "type": "Line", "handle": "100", "layer": "C-LL", "start": [0, 0, 0], "end": [0, 40, 0] },
            { "type": "Line", "handle": "101", "layer": "C-LL", "start": [10, 20, 0], "end": [0.5, 20, 0] },
            { "type": "Line", "handle": "102", "layer": "C-LL", "start": [10, 30, 0], "end": [-0.5, 30, 0] },
            { "type": "Line", "handle": "103", "layer": "C-LL", "start": [0, 0, 0], "end": [10, 0, 0] }
            """);
        var elements = WrapLotLines(doc, "C-LL");

        var collect = new CollectSplitDataHandler(elements);
        collect.ExecuteAction();
        Assert.Equal(2, collect.SplitInfos.Count);
        var construct = new ConstructSubEdgesHandler(elements) { SplitInfos = collect.SplitInfos };
        construct.ExecuteAction();
        var lots = elements.LotLines!.Value;
        lots.SetGeometry(construct.SubEdges.ToList());
        elements.LotLines = lots;
        var adjacency = new ComputeNodeAdjacencyHandler(elements);
        adjacency.Execute();
        var lotLines = adjacency.BlockLotElements.LotLines!.Value.Item1;
        var flags = new HighlightErrorHandler(doc.Editor, new LayerManager(doc.Database, doc.Editor),
            new LabelManager(doc.Database, doc.Editor), lotLines, displayFlags: true);
        flags.Handle(ProcessType.Nodes);
        flags.Execute();

        // Each hanging line holds its hang as the review reads it; the joined corner holds none.
        var hangs = flags.GeometryBase.OfType<EdgeWrapperBase>()
            .Where(e => e.Attributes.NodesResult.ActionResultType == ActionResultType.Invalid)
            .SelectMany(e => ((List<OperationResult>)e.Attributes.NodesResult.Value).Select(r => (e.HandleId, r)))
            .Select(h => (h.HandleId, Hang: (PointDistanceError)h.r.Value, h.r.FlagHandleId))
            .ToList();
        Assert.Equal(new[] { ("101", NodeErrorType.Underhang, "100"), ("102", NodeErrorType.Overhang, "100") },
            hangs.Select(h => (h.HandleId, h.Hang.ErrorType, h.Hang.TestingCurveHandleId)));
        Assert.All(hangs, h => Assert.Equal(0.5, h.Hang.Distance, 6));
        // The flag handles name the circles drawn at the hangs.
        Assert.Equal(new[] { (LayerManager.InvalidAdjacentLayerName, 0.5, 20.0), (LayerManager.InvalidAdjacentLayerName, 0.0, 30.0) },
            hangs.Select(h => Flag(doc, h.FlagHandleId)));
    }

    [Fact]
    public void AnUnderhangOnTheRightOfWayStaysReportedBesideAFarOverhangAndTheSavedResultsReadBack()
    {
        // 101 stops 0.5 short of the right of way 200; 480 units away 102 runs 0.5 past it.
        var doc = Drawings.Open("""{ "name": "C-LL" }, { "name": "C-ROW" }""",
            """
            { "type": "Line", "handle": "200", "layer": "C-ROW", "start": [0, 0, 0], "end": [0, 600, 0] },
            { "type": "Line", "handle": "101", "layer": "C-LL", "start": [10, 20, 0], "end": [0.5, 20, 0] },
            { "type": "Line", "handle": "102", "layer": "C-LL", "start": [10, 500, 0], "end": [-0.5, 500, 0] }
            """);
        var elements = WrapLotLines(doc, "C-LL", "C-ROW");
        new ComputeNodeAdjacencyHandler(elements).Execute();
        // The 2D work's naked node extension (ExtendNakedNodesHelper), step by step.
        var average = new ComputeExtensionAverageHandler(elements, null);
        average.Execute();
        new CollectExtensionDataHandler(elements, null, is2D: true) { ExtensionAverageLimit = average.ExtensionAverageLimit }.Execute();
        new ExtendAndGetElevationHandler(elements, null, is2D: true) { ExtensionAverageLimit = average.ExtensionAverageLimit }.Execute();
        var flags = new HighlightErrorHandler(doc.Editor, new LayerManager(doc.Database, doc.Editor),
            new LabelManager(doc.Database, doc.Editor), elements.LotLines!.Value.Item1, displayFlags: true);
        flags.Handle(ProcessType.Nodes);
        flags.Execute();

        // Each line keeps its own hang: the far overhang does not take the underhang's place.
        var hangs = flags.GeometryBase.OfType<EdgeWrapperBase>()
            .SelectMany(e => ((List<OperationResult>)e.Attributes.NodesResult.Value).Select(r => (e.HandleId, Hang: (PointDistanceError)r.Value)))
            .Select(h => (h.HandleId, h.Hang.ErrorType, h.Hang.TestingCurveHandleId));
        Assert.Equal(new[] { ("101", NodeErrorType.Underhang, "200"), ("102", NodeErrorType.Overhang, "200") }, hangs);

        // The drawing's JSON, as the 2D work exports it, reads back with the hangs and their naked ends.
        PersistentFileIdService.SetPersistentFileId(doc, Guid.NewGuid().ToString());
        var saved = new Dictionary<string, List<GeometryWrapperBase>>();
        new EventSetupService(null, null).SetupLotLinesEventsAndUpdateDictionary(ref elements, saved);
        var files = new GradingFeatureLineFilesOperations(doc);
        files.ExportToJson(saved);
        var readBack = files.ReadFromJson()!.LotBlockElements[LayerManager.LOTLINE_JSON_NAME]
            .SelectMany(e => ((List<OperationResult>)e.Attributes.NodesResult.Value).Select(r => (e.Handle, Hang: (PointDistanceError)r.Value)))
            .Select(h => (h.Handle, h.Hang.ErrorType, h.Hang.NakedNode.OriginalPosition.X));
        Assert.Equal(new[] { ("101", NodeErrorType.Underhang, 0.5), ("102", NodeErrorType.Overhang, -0.5) }, readBack);
    }

    /// <summary>The lot lines (and right of way) wrapped as the check's geometry processing wraps them.</summary>
    private static BlockLotElements WrapLotLines(Autodesk.AutoCAD.ApplicationServices.Document doc, string layer, string? rightOfWay = null)
    {
        var layers = new Dictionary<string, List<LayerModel>>
        {
            [LayerManager.LOTLINE_JSON_NAME] = new() { new LayerModel(LayerManager.LOTLINE_JSON_NAME, layer) }
        };
        if (rightOfWay != null)
        {
            layers[LayerManager.RIGHT_OF_WAY_JSON_NAME] = new() { new LayerModel(LayerManager.RIGHT_OF_WAY_JSON_NAME, rightOfWay) };
        }

        var edges = new Dictionary<string, List<GeometryWrapperBase>>();
        var curves = new CurveProcessor();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
            foreach (ObjectId id in modelSpace)
            {
                var curve = (Curve)tr.GetObject(id, OpenMode.ForRead);
                curves.ProcessCurve(curve, edges, true, curve.Layer == rightOfWay ? LayerManager.RIGHT_OF_WAY_JSON_NAME : LayerManager.LOTLINE_JSON_NAME);
            }

            tr.Commit();
        }

        var categories = new List<Dictionary<string, List<string>>>
        {
            new LayerTableModel().TryGetLayerPatternsByElementType(layers, LayerManager.LOTLINE_JSON_NAME),
            new LayerTableModel().TryGetLayerPatternsByElementType(layers, LayerManager.RIGHT_OF_WAY_JSON_NAME)
        };
        return new BlockLotElements(edges, categories);
    }

    /// <summary>The layer and centre of the flag with the given handle.</summary>
    private static (string Layer, double X, double Y) Flag(Autodesk.AutoCAD.ApplicationServices.Document doc, string handle)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var flag = (Entity)tr.GetObject(doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0), OpenMode.ForRead);
        var b = flag.GeometricExtents;
        return (flag.Layer, Math.Round((b.MinPoint.X + b.MaxPoint.X) / 2, 6), Math.Round((b.MinPoint.Y + b.MaxPoint.Y) / 2, 6));
    }
}
