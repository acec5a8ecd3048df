using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Xunit;

namespace EVMENIX.Civil3D.Tests.TypedCommands;

/// <summary>
/// CHECK_NODES cannot run here: its [CommandMethod] shows the WPF progress palette; its Run gives
/// CheckNodesGradingCommand.InitializeValues, whose layer check
/// (GradingFeatureLinesLayerManager.CheckForLayerValidity) names WPF, so here it fails inside a
/// task nobody awaits and Run returns having checked nothing; and the check's ExecuteAction stops
/// at the geometry wrapping (BlockLotElementsInitializationService, ProgressUiHelper.YieldToUi names
/// WindowsBase). Below it, ProcessSplits' split steps run, but its node step
/// (NodeAdjacencyHandler.ExecuteAction) and the node flags (HighlightErrorHandler.ExecuteAction)
/// run under the WPF progress meter, so those two are run through their Execute() in the
/// check's order.
/// </summary>
public class CheckNodesTests
{
    [Fact]
    public void ALotLineEndMeetingNoOtherLineIsFlaggedWhileACrossingIsSplitIntoAConnectedNode()
    {
        // A closed triangle, and a line crossing its bottom side at (5, 0) whose ends meet nothing.
        var doc = Drawings.Open("""{ "name": "C-LL" }""",
            """
            { "type": "Line", "handle": "100", "layer": "C-LL", "start": [0, 0, 0], "end": [10, 0, 0] },
            { "type": "Line", "handle": "101", "layer": "C-LL", "start": [10, 0, 0], "end": [10, 10, 0] },
            { "type": "Line", "handle": "102", "layer": "C-LL", "start": [10, 10, 0], "end": [0, 0, 0] },
            { "type": "Line", "handle": "103", "layer": "C-LL", "start": [5, -8, 0], "end": [5, 3, 0] }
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

        // The crossing splits 100 and 103 at (5, 0); the triangle's corners join two sides each,
        // so only 103 is reported, with a flag at each of its ends.
        var reported = flags.GeometryBase.OfType<EdgeWrapperBase>()
            .Where(e => e.Attributes.NodesResult.ActionResultType == ActionResultType.Invalid)
            .Select(e => (e.HandleId, e.Attributes.NodesResult.Error));
        Assert.Equal(new[] { ("103", "Both ends are not connected") }, reported);
        Assert.Equal(new[] { (5.0, -8.0), (5.0, 3.0) },
            FlagsOn(doc, LayerManager.InvalidAdjacentLayerName).Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))).OrderBy(p => p.Item2));
    }

    /// <summary>The lot lines wrapped as the check's geometry processing wraps them.</summary>
    private static BlockLotElements WrapLotLines(Autodesk.AutoCAD.ApplicationServices.Document doc, string layer)
    {
        var layers = new Dictionary<string, List<LayerModel>>
        {
            [LayerManager.LOTLINE_JSON_NAME] = new() { new LayerModel(LayerManager.LOTLINE_JSON_NAME, layer) }
        };
        var edges = new Dictionary<string, List<GeometryWrapperBase>>();
        var curves = new CurveProcessor();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
            foreach (ObjectId id in modelSpace)
            {
                curves.ProcessCurve((Curve)tr.GetObject(id, OpenMode.ForRead), edges, true, LayerManager.LOTLINE_JSON_NAME);
            }

            tr.Commit();
        }

        var categories = new List<Dictionary<string, List<string>>>
        {
            new LayerTableModel().TryGetLayerPatternsByElementType(layers, LayerManager.LOTLINE_JSON_NAME)
        };
        return new BlockLotElements(edges, categories);
    }

    /// <summary>The centres of the entities drawn on the layer.</summary>
    private static List<Autodesk.AutoCAD.Geometry.Point3d> FlagsOn(Autodesk.AutoCAD.ApplicationServices.Document doc, string layer)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
        return modelSpace.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
            .Where(e => e.Layer == layer)
            .Select(e => { var b = e.GeometricExtents; return new Autodesk.AutoCAD.Geometry.Point3d((b.MinPoint.X + b.MaxPoint.X) / 2, (b.MinPoint.Y + b.MaxPoint.Y) / 2, 0); })
            .ToList();
    }
}
