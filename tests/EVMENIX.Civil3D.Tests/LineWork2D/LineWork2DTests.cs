using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Commands.Production;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using Xunit;
using GradingStateManager = Commands.Production.GradingStateManager;

namespace EVMENIX.Civil3D.Tests.LineWork2D;

/// <summary>
/// 2D checks. The command's own entry, ExecuteGradingFeatureLinesCommand, goes through
/// BaseCommand.ExecuteCommand, whose body names System.Windows.MessageBox, so the tests start at
/// the command's Run (the web <c>Run2D</c> direct path); only the entry's pre-file-check gate, which
/// returns before ExecuteCommand, is driven through the entry itself. Below it, the work's layer check
/// (GradingFeatureLinesLayerManager.CheckForObjectsLayerValidity names Web2ViewControl) and the
/// work's geometry wrapping (GeometryObjectsProcessor.DoWork runs through the WPF
/// ProcessingProgressMeter) do not run headless, so the overlap rule the checks rest on is tested
/// on its own.
/// </summary>
[Collection(LineWork2DCollection.Name)]
public class LineWork2DTests
{
    /// <summary>Opens Run to the test, as the host's command dispatch would reach it.</summary>
    private sealed class Run2DCommand : GradingFeatureLines2DWorkCommand
    {
        public void RunDirect(Document doc) => Run(doc);
    }

    [Fact]
    public void Run2DDirectPathHandsTheWizardPayloadToTheWorkAndClearsTheOneShotFlags()
    {
        var doc = Drawings.Open(string.Join(",",
            Drawings.Line("100", 0, 0, 30, 0),
            Drawings.Line("101", 20, 0, 50, 0),
            Drawings.Line("102", 50, 0, 50, 40, "RIGHT OF WAY")));
        WizardStateService.SetPendingWizard2DPayload(doc, new LayerConfiguration
        {
            Layers = { ["lot_line"] = new() { "LOT LINES" }, ["right_of_way"] = new() { "RIGHT OF WAY" } },
            ProjectName = "Lots 2D"
        });
        WizardStateService.SetPendingProjectName(doc, "Other name");
        GradingFeatureLines2DWorkCommand.SkipValidation = true;
        GradingFeatureLines2DWorkCommand.RunWorkOnly = true;
        DocumentActivationManager.Disable();
        try
        {
            new Run2DCommand().RunDirect(doc);
            // The run waits for the host's idle moment; here its layer check fails (it names WPF),
            // and document activation, off for the web send, is back on all the same.
            Assert.False(Application.DocumentManager.DocumentActivationEnabled);
            Application.RaiseIdle();
            Assert.True(Application.DocumentManager.DocumentActivationEnabled);

            var work = GradingStateManager.GradingFeatureLines2DWorkInstance;
            Assert.NotNull(work);
            Assert.Equal(doc.Name, work.DocumentName);
            // The payload's name wins; the pending name is consumed without overwriting it.
            Assert.Equal("Lots 2D", work.ProjectName);
            Assert.Null(WizardStateService.GetAndClearPendingProjectName(doc));
            Assert.Equal("2DLINEWORK", GradingStateManager.GetFormParameter(doc));
            Assert.False(GradingFeatureLines2DWorkCommand.SkipValidation);
            Assert.False(GradingFeatureLines2DWorkCommand.RunWorkOnly);
        }
        finally
        {
            GradingFeatureLines2DWorkCommand.SkipValidation = false;
            GradingFeatureLines2DWorkCommand.RunWorkOnly = false;
            GradingStateManager.GradingFeatureLines2DWorkInstance = null;
        }
    }

    [Fact]
    public void TwoDCommandIsStoppedByThePreFileCheckGateWhenTheDrawingWasNeverChecked()
    {
        var doc = Drawings.Open(Drawings.Line("100", 0, 0, 30, 0));
        // Off by default: the gate lets the unchecked drawing through.
        Assert.True(GradingCommandValidationHelper.ValidatePreFileCheckPrerequisite(doc, GatedCommand.LineWork2D).IsValid);

        PreFileCheckGateCore.EnforceOnGatedCommands = true;
        GradingFeatureLines2DWorkCommand.SkipValidation = true;
        GradingFeatureLines2DWorkCommand.RunWorkOnly = true;
        try
        {
            var gate = GradingCommandValidationHelper.ValidatePreFileCheckPrerequisite(doc, GatedCommand.LineWork2D);
            Assert.False(gate.IsValid);
            Assert.Equal(PreFileCheckGateStatus.NeverRun, gate.PreFileCheckDecision.Status);
            Assert.Equal(ModalManager.Pre2DHoldUp.Path, gate.HoldUpModal?.Path);

            // The command acts on it: it clears the one-shot flags and returns before the work
            // (ExecuteCommand, which would run the wizard payload's work, is never reached). The
            // hold-up screen (Web2ViewControl, WPF) fails to load and LaunchHoldUpModal logs it.
            GradingStateManager.GradingFeatureLines2DWorkInstance = null;
            new GradingFeatureLines2DWorkCommand().ExecuteGradingFeatureLinesCommand();
            Assert.Null(GradingStateManager.GradingFeatureLines2DWorkInstance);
            Assert.False(GradingFeatureLines2DWorkCommand.SkipValidation);
            Assert.False(GradingFeatureLines2DWorkCommand.RunWorkOnly);
        }
        finally
        {
            PreFileCheckGateCore.EnforceOnGatedCommands = false;
            GradingFeatureLines2DWorkCommand.SkipValidation = false;
            GradingFeatureLines2DWorkCommand.RunWorkOnly = false;
        }
    }

    [Fact]
    public void OverlappingLotLinesReportTheSharedSegmentWhileLinesThatOnlyMeetDoNot()
    {
        var doc = Drawings.Open(string.Join(",",
            Drawings.Line("100", 0, 0, 30, 0),
            Drawings.Line("101", 20, 0, 50, 0),
            Drawings.Line("102", 5, 0, 15, 0),
            Drawings.Line("103", 50, 0, 50, 40)));
        using var tr = doc.Database.TransactionManager.StartTransaction();
        Curve Curve(string handle) => (Curve)tr.GetObject(doc.Id(handle), OpenMode.ForRead);

        var partial = OverlapDetector.CheckForOverlappingSegments(Curve("100"), Curve("101"), 0.01);
        Assert.NotNull(partial);
        Assert.Equal(10, partial.OverlapLength, 6);
        Assert.Equal(("100", "101"), (partial.CurrentCurveHandleId, partial.TestingCurveHandleId));
        Assert.Equal(20, partial.OverlapCurve.StartPoint.X, 6);
        Assert.Equal(30, partial.OverlapCurve.EndPoint.X, 6);

        var enclosed = OverlapDetector.CheckForOverlappingSegments(Curve("100"), Curve("102"), 0.01);
        Assert.NotNull(enclosed);
        Assert.Equal(10, enclosed.OverlapLength, 6);

        Assert.Null(OverlapDetector.CheckForOverlappingSegments(Curve("101"), Curve("103"), 0.01));
    }

    [Fact]
    public void TheOverlapCheckWithoutFlagsKeepsEveryOverlapOfTheShorterLine()
    {
        // 100 overlaps the longer 101 over 0..4 and the longer 102 over 6..10.
        var doc = Drawings.Open(string.Join(",",
            Drawings.Line("100", 0, 0, 10, 0),
            Drawings.Line("101", -10, 0, 4, 0),
            Drawings.Line("102", 6, 0, 20, 0)));
        var edges = new List<GeometryWrapperBase>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var handle in new[] { "100", "101", "102" })
                edges.Add(new LineEdgeWrapper((Curve)tr.GetObject(doc.Id(handle), OpenMode.ForRead), false, "lot_line"));
        }

        // As the 2D and 3D works run it: no flags drawn.
        var check = new HighlightErrorHandler(doc.Editor, new LayerManager(doc.Database, doc.Editor),
            new LabelManager(doc.Database, doc.Editor), edges, displayFlags: false);
        check.Handle(ProcessType.Overlaps);
        check.Execute();

        var shorter = check.GeometryBase.OfType<EdgeWrapperBase>().Single(e => e.HandleId == "100");
        var overlaps = ((List<OperationResult>)shorter.Attributes.OverlapResult.Value)
            .Select(r => ((global::Dtos.OverlapSegmentDto)r.Value).OverlapLength);
        Assert.Equal(new[] { 4.0, 4.0 }, overlaps.Select(l => Math.Round(l, 6)));
    }

    [Fact]
    public void AnOverlapOfOneHundredAndTwentyFeetIsLabelledWithItsWholeLength()
    {
        var doc = Drawings.Open(string.Join(",",
            Drawings.Line("100", 0, 0, 300, 0),
            Drawings.Line("101", 180, 0, 400, 0)));
        List<GeometryWrapperBase> edges;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
            edges = new() { new LineEdgeWrapper((Curve)tr.GetObject(doc.Id("100"), OpenMode.ForRead), false, "lot_line"),
                            new LineEdgeWrapper((Curve)tr.GetObject(doc.Id("101"), OpenMode.ForRead), false, "lot_line") };

        new OverlapErrorHandler(doc.Editor, new LayerManager(doc.Database, doc.Editor),
            new LabelManager(doc.Database, doc.Editor), edges, displayFlags: true).Execute();

        using var read = doc.Database.TransactionManager.StartTransaction();
        var modelSpace = (BlockTableRecord)read.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
        var label = Assert.Single(modelSpace.Cast<ObjectId>().Select(id => read.GetObject(id, OpenMode.ForRead)).OfType<MLeader>());
        Assert.EndsWith("\\P120 ft", label.MText!.Contents);
    }

    [Fact]
    public void AnArcOfMoreThanAHalfCircleKeepsItsSweepWhenRebuiltAsAPolyline()
    {
        var doc = Drawings.Open("""{ "type": "Arc", "handle": "100", "layer": "LOT LINES", "center": [0, 0, 0], "radius": 10, "startAngle": 0, "endAngle": 4.71238898038469 }""");
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var arc = (Curve)tr.GetObject(doc.Id("100"), OpenMode.ForRead);

        var points = new List<Point3dWrapper> { Point3dWrapper.ToPoint3dWrapper(arc.StartPoint), Point3dWrapper.ToPoint3dWrapper(arc.EndPoint) };
        using var polyline = PolyEdgeWrapperUtils.CreatePolylineFromPoints(points, arc, addToDatabase: false);

        // A 270° sweep has bulge tan(270° / 4).
        Assert.Equal(Math.Tan(3 * Math.PI / 8), polyline.GetBulgeAt(0), 6);
    }

    [Fact]
    public void AClockwiseHalfCircleSpanIsRebuiltOnItsOwnSideOfTheChord()
    {
        // Bulge -1 from (0, 0) to (10, 0) runs clockwise over the top of the chord.
        using var arc = CurveProcessor.CreateArcFromBulge(new Point2d(0, 0), new Point2d(10, 0), 0, 0, -1);
        Assert.Equal(0, arc.StartPoint.X, 6);
        Assert.Equal(5, arc.GetPointAtDist(arc.Length / 2).Y, 6);
    }

    [Fact]
    public void AnArcLotLineDrawnTwiceIsReportedAsAnOverlapOverItsWholeLength()
    {
        const string arc = """{ "type": "Arc", "handle": "HANDLE", "layer": "LOT LINES", "center": [0, 0, 0], "radius": 10, "startAngle": 0, "endAngle": 1.5 }""";
        var doc = Drawings.Open(string.Join(",", arc.Replace("HANDLE", "100"), arc.Replace("HANDLE", "101")));
        using var tr = doc.Database.TransactionManager.StartTransaction();
        Curve Curve(string handle) => (Curve)tr.GetObject(doc.Id(handle), OpenMode.ForRead);

        var duplicate = OverlapDetector.CheckForOverlappingSegments(Curve("100"), Curve("101"), 0.01);
        Assert.NotNull(duplicate);
        Assert.Equal(15, duplicate.OverlapLength, 6);
    }
}

[CollectionDefinition(Name)]
public class LineWork2DCollection
{
    public const string Name = "LineWork2D active document and 2D command state";
}
