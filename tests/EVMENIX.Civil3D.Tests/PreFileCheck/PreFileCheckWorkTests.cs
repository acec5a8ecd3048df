using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Core.PreFileCheck.Rules;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Xunit;

namespace EVMENIX.Civil3D.Tests.PreFileCheck;

/// <summary>
/// The pre file check from the collected line work on, and the gate that reads its recorded
/// verdict before 2D work. Collecting the line work goes through the WPF progress window.
/// </summary>
public class PreFileCheckWorkTests
{
    /// <summary>A drawing of the layers C-LOT, C-ROAD and C-LOG with the entities given.</summary>
    private static Document OpenDrawing(string entities)
    {
        string path = Path.Combine(TestMachine.LocalApplicationData, "pfc-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path,
            $$"""
            { "layers": [ { "name": "C-LOT" }, { "name": "C-ROAD" }, { "name": "C-LOG" } ],
              "entities": [ {{entities}} ] }
            """);
        return Application.DocumentManager.Open(path);
    }

    /// <summary>The drawing's curves wrapped under their chosen layers, as the run's collection does.</summary>
    private static Dictionary<string, List<GeometryWrapperBase>> Wrap(Document doc, Transaction transaction, params (long Handle, string JsonLayer)[] curves)
    {
        var wrapped = new Dictionary<string, List<GeometryWrapperBase>>();
        var processor = new EVMENIX.Civil3D.Common.Processors.CurveProcessor();
        foreach (var (handle, jsonLayer) in curves)
        {
            var entity = transaction.GetObject(doc.Database.GetObjectId(false, new Handle(handle), 0), OpenMode.ForRead);
            if (entity is Autodesk.Civil.DatabaseServices.FeatureLine featureLine)
            {
                processor.ProcessBoundaryFeatureLine(featureLine, wrapped, jsonLayer);
            }
            else
            {
                processor.ProcessCurve((Curve)entity, wrapped, true, jsonLayer);
            }
        }

        return wrapped;
    }

    /// <summary>Runs the check on the drawing's curves, wrapped as the run collects them.</summary>
    private static void Check(Document doc, params (long Handle, string JsonLayer)[] curves)
    {
        BlockLotElements elements;
        using (var transaction = doc.Database.TransactionManager.StartTransaction())
        {
            elements = new BlockLotElements(Wrap(doc, transaction, curves), new List<Dictionary<string, List<string>>>());
        }

        new PreFileCheckWork(doc, null).CheckCollected(elements, new List<string> { "C-LOT", "C-ROAD", "C-LOG" });
    }

    [Fact]
    public void GateDecidesEachOutcomeFromTheRecordAndTheDrawingState()
    {
        static PreFileCheckResultSummary Checked(bool passed) => new()
        {
            Passed = passed,
            ContentHash = "ab12",
            HandseedAtCheck = "1F",
            HardDefectCount = passed ? 0 : 2,
            HardDefectsByRule = passed ? new() : new() { ["overlap"] = 2 },
            CheckedLayers = new List<string> { "C-LOT", "C-LOE" }
        };
        static PreFileCheckGateStatus Decide(PreFileCheckResultSummary record, string handseed, params string[] pending) =>
            PreFileCheckGateCore.Decide(record, handseed, pending).Status;

        Assert.Equal(PreFileCheckGateStatus.Allowed, Decide(Checked(true), "1f", "c-lot", "C-LOE"));
        Assert.Equal(PreFileCheckGateStatus.NeverRun, Decide(null, "1F"));
        Assert.Equal(PreFileCheckGateStatus.NeverRun, Decide(new PreFileCheckResultSummary { Passed = true, HandseedAtCheck = "1F" }, "1F"));
        Assert.Equal(PreFileCheckGateStatus.Stale, Decide(Checked(true), "2A", "C-LOT"));
        Assert.Equal(PreFileCheckGateStatus.ScopeExpanded, Decide(Checked(true), "1F", "C-LOT", "C-CURB"));

        var blocked = PreFileCheckGateCore.Decide(Checked(false), "2A", new[] { "C-CURB" });
        Assert.Equal(PreFileCheckGateStatus.Blocked, blocked.Status);
        Assert.False(blocked.IsAllowed);
        Assert.Equal(2, blocked.HardDefectCount);
        Assert.Contains("overlap × 2", blocked.Message);
    }

    /// <summary>
    /// The run from the collected line work on (collecting goes through the WPF progress window):
    /// overlapping lot lines, overlapping road centre lines and an open limit of grade are each
    /// named with their layer and handles and recorded; in a new session (no project id yet) the
    /// gate reads the record back and holds 2D work up, while a clean drawing is let through.
    /// </summary>
    [Fact]
    public void RunRecordsEachDefectAndTheGateReadsTheRecordBackAfterARestart()
    {
        var doc = OpenDrawing(
            """
            { "type": "Line", "handle": "A0", "layer": "C-LOT", "start": [0, 0, 0], "end": [100, 0, 0] },
            { "type": "Line", "handle": "A1", "layer": "C-LOT", "start": [50, 0, 0], "end": [150, 0, 0] },
            { "type": "Line", "handle": "C0", "layer": "C-ROAD", "start": [0, 200, 0], "end": [100, 200, 0] },
            { "type": "Line", "handle": "C1", "layer": "C-ROAD", "start": [100, 200, 0], "end": [50, 200, 0] },
            { "type": "FeatureLine", "handle": "B0", "layer": "C-LOG", "name": "LOG",
              "points": [[-10, -10, 5], [200, -10, 5], [200, 300, 5], [-10, 300, 5]] }
            """);
        Check(doc, (0xA0, "lot_line"), (0xA1, "lot_line"), (0xC0, "road_center_line"), (0xC1, "road_center_line"), (0xB0, "limit_of_grade"));

        Assert.True(PreFileCheckWork.TryGetLastRun(doc, out var result, out _));
        Assert.Equal(new[]
            {
                ("overlap", "lot_line", "A0", "A1"),
                ("overlap", "road_center_line", "C0", "C1"),
                ("closed-boundary/limit_of_grade", "limit_of_grade", "B0", (string)null)
            },
            result.Defects.Where(d => d.Severity == PreFileCheckSeverity.Hard)
                .Select(d => (d.RuleId, d.LayerName, d.Handle, d.PartnerHandle)));
        Assert.Equal(GradingErrorType.OpenBoundary, result.Defects.Last().ErrorType);

        PersistentFileIdService.CurrentProjectId = null;
        var decision = PreFileCheckGate.Evaluate(doc, GatedCommand.LineWork2D);
        Assert.Equal((PreFileCheckGateStatus.Blocked, 3), (decision.Status, decision.HardDefectCount));

        var clean = OpenDrawing(
            """
            { "type": "Line", "handle": "C0", "layer": "C-ROAD", "start": [0, 200, 0], "end": [100, 200, 0] },
            { "type": "FeatureLine", "handle": "B0", "layer": "C-LOG", "name": "LOG",
              "points": [[-10, -10, 5], [200, -10, 5], [200, 300, 5], [-10, 300, 5], [-10, -10, 5]] }
            """);
        Check(clean, (0xC0, "road_center_line"), (0xB0, "limit_of_grade"));
        PersistentFileIdService.CurrentProjectId = null;
        Assert.True(PreFileCheckGate.Evaluate(clean, GatedCommand.LineWork2D).IsAllowed);
    }

    /// <summary>
    /// A lot line ending on a sloped 3D polyline in plan, though not at its elevation, touches it:
    /// the end is not an open end of the graph, while its other end is.
    /// </summary>
    [Fact]
    public void AnEndLyingOnASlopedCurveInPlanIsNotAnOpenEnd()
    {
        var doc = OpenDrawing(
            """
            { "type": "Polyline3d", "handle": "D0", "layer": "C-LOT", "vertices": [[0, 0, 0], [100, 0, 100]] },
            { "type": "Line", "handle": "E0", "layer": "C-LOT", "start": [50, 50, 0], "end": [50, 0, 0] }
            """);
        Check(doc, (0xD0, "lot_line"), (0xE0, "lot_line"));

        Assert.True(PreFileCheckWork.TryGetLastRun(doc, out _, out var graph));
        Assert.False(Assert.Single(graph.Nodes, node => node.X == 50 && node.Y == 0).IsNaked);
        Assert.True(Assert.Single(graph.Nodes, node => node.X == 50 && node.Y == 50).IsNaked);
    }

    /// <summary>
    /// The road spine rule counts its own components: a centre line apart from a connected
    /// chain of two is one disconnected section, reported on that line; the chain is the spine.
    /// </summary>
    [Fact]
    public void RoadSpineRuleReportsEachSectionApartFromTheMainSpine()
    {
        var doc = OpenDrawing(
            """
            { "type": "Line", "handle": "C0", "layer": "0", "start": [0, 0, 0], "end": [100, 0, 0] },
            { "type": "Line", "handle": "C1", "layer": "0", "start": [100, 0, 0], "end": [100, 100, 0] },
            { "type": "Line", "handle": "C2", "layer": "0", "start": [300, 0, 0], "end": [400, 0, 0] }
            """);
        using var transaction = doc.Database.TransactionManager.StartTransaction();
        var wrapped = Wrap(doc, transaction, (0xC0, "road_center_line"), (0xC1, "road_center_line"), (0xC2, "road_center_line"));

        var defects = new RoadSpineRule().Detect(new PreFileCheckContext { SubEdges = wrapped["road_center_line"] }).ToList();

        var apart = Assert.Single(defects);
        Assert.Equal((PreFileCheckSeverity.Hard, "C2", GradingErrorType.DisconnectedRoadSpine), (apart.Severity, apart.Handle, apart.ErrorType));
        Assert.Equal(PreFileCheckDefectMessages.DisconnectedSpine(2, 1), apart.Message);
    }
}
