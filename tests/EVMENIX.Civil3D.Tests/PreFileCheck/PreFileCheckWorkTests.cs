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
/// The gate that reads the pre file check's recorded verdict before 2D work (job 2), and the rules
/// the check rests on (job 1). The run itself cannot go past collecting the line work here: that
/// goes through the WPF progress window.
/// </summary>
public class PreFileCheckWorkTests
{
    /// <summary>A drawing of the layers C-LOT, C-LOE and C-LOG with the entities given.</summary>
    private static Document OpenDrawing(string entities)
    {
        string path = Path.Combine(TestMachine.LocalApplicationData, "pfc-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path,
            $$"""
            { "layers": [ { "name": "C-LOT" }, { "name": "C-LOE" }, { "name": "C-LOG" } ],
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
            var id = doc.Database.GetObjectId(false, new Handle(handle), 0);
            processor.ProcessCurve((Curve)transaction.GetObject(id, OpenMode.ForRead), wrapped, true, jsonLayer);
        }

        return wrapped;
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
    /// Below the headless limit of the run: two overlapping lot lines and an open limit of
    /// exclusion, wrapped from the drawing's curves, give an overlap defect naming both lot lines
    /// and an open-boundary defect naming the polyline.
    /// </summary>
    [Fact]
    public void OverlapAndOpenBoundaryRulesNameTheCurvesAndTheirLayers()
    {
        var doc = OpenDrawing(
            """
            { "type": "Line", "handle": "A0", "layer": "C-LOT", "start": [0, 0, 0], "end": [100, 0, 0] },
            { "type": "Line", "handle": "A1", "layer": "C-LOT", "start": [50, 0, 0], "end": [150, 0, 0] },
            { "type": "Polyline", "handle": "B0", "layer": "C-LOE", "closed": false,
              "vertices": [[0, 50, 0], [40, 50, 0], [40, 90, 0], [0, 90, 0]] }
            """);
        using var transaction = doc.Database.TransactionManager.StartTransaction();
        var wrapped = Wrap(doc, transaction, (0xA0, "lot_line"), (0xA1, "lot_line"), (0xB0, "limit_of_exclusion"));
        var elements = new BlockLotElements(wrapped, new List<Dictionary<string, List<string>>>());
        // As the run records the overlaps before the rules.
        var lots = wrapped["lot_line"].OfType<EdgeWrapperBase>().ToList();
        var overlap = global::Utils.CurveUtils.OverlapDetector.CheckForOverlappingSegments(lots[0], lots[1], 1e-6);
        Assert.NotNull(overlap);
        if (!lots[0].HasOverlapWith(lots[1]))
        {
            lots[0].AddOverlapSegment(overlap);
            lots[1].AddOverlapSegment(overlap);
        }
        var context = new PreFileCheckContext { Elements = elements, Tolerance = 1e-6 };

        var overlapDefect = Assert.Single(new OverlapRule().Detect(context));
        var open = Assert.Single(new ClosedBoundaryRule("limit_of_exclusion").Detect(context));

        Assert.Equal(("overlap", "lot_line"), (overlapDefect.RuleId, overlapDefect.LayerName));
        Assert.Equal(new[] { "A0", "A1" }, new[] { overlapDefect.Handle, overlapDefect.PartnerHandle }.Order());
        Assert.Equal(("closed-boundary/limit_of_exclusion", "B0", GradingErrorType.OpenBoundary, "limit_of_exclusion"),
            (open.RuleId, open.Handle, open.ErrorType, open.LayerName));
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
