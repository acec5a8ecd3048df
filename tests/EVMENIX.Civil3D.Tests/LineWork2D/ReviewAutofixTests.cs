using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Services.Autofix;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Resolvers;
using Utils.CurveUtils;
using Xunit;

namespace EVMENIX.Civil3D.Tests.LineWork2D;

/// <summary>
/// The rules the review's Dismiss and AutoFix rest on, below the review view model, which
/// lives in a WebView and cannot run here.
/// </summary>
[Collection(LineWork2DCollection.Name)]
public class ReviewAutofixTests
{
    [Fact]
    public void DismissingAnIssueResolvesItAndErasesItsFlagEvenAfterItsLineWasSplit()
    {
        var doc = Drawings.Open(string.Join(",",
            Drawings.Line("100", 0, 0, 0, 40),
            Drawings.Line("101", 10, 20, 0.5, 20)));
        var flags = new FlagManager();
        var issues = new IssueStateManager();
        var flag = flags.CreateFlag("1", "1", new Point3d(0.5, 20, 0), "101");
        Assert.True(flag.Success);
        Assert.True(ObjectHelpers.TryGetObjectIdFromHandle(flag.FlagId, out ObjectId flagId, null, null, null));
        string issueId = issues.AddOrUpdateIssue("101", flag.FlagId, "Node", "Underhang error for this lot line", "");
        Assert.Equal("1", issueId);

        // The review's dismiss: erase the issue's managed flag, then resolve the issue. The line
        // was split meanwhile, so the issue is resolved under the new line's id and its flag.
        Assert.True(flags.RemoveFlagInline(issueId));
        Assert.True(issues.ResolveIssue("1A0", flag.FlagId, "Node", "Manually resolved"));

        Assert.Empty(issues.GetActiveIssues());
        Assert.Null(flags.GetFlag(issueId));
        using var tr = doc.Database.TransactionManager.StartTransaction();
        Assert.True(tr.GetObject(flagId, OpenMode.ForRead, true).IsErased);
        // An issue that was never raised is not resolved.
        Assert.False(issues.ResolveIssue("101", "FFFF", "Overlap"));

        // Undo brings the dismissed issue back once, under the split line's id.
        Assert.True(issues.RestoreIssue("1A0", flag.FlagId, "Node"));
        Assert.Equal(new[] { ("1", "1A0") }, issues.GetActiveIssues().Select(i => (i.IssueId, i.LineId)));
    }

    [Fact]
    public void ClearingTheReviewsFlagsErasesSeparateFlagsButNotALotLineThatIsItsOwnFlag()
    {
        var doc = Drawings.Open(string.Join(",",
            Drawings.Line("100", 0, 0, 0, 40),
            Drawings.Line("101", 10, 20, 0.5, 20)));
        var flags = new FlagManager();
        var flag = flags.CreateFlag("2", "2", new Point3d(0.5, 20, 0), "101");
        Assert.True(flag.Success);
        // As the review registers a site or feature line failure: the issue points at the edge itself.
        Assert.True(flags.RegisterExistingFlag("1", "100", Point3d.Origin, "100"));

        Assert.Equal(2, flags.ClearAllFlagsInline());

        Assert.NotNull(doc.Ends("100"));
        Assert.True(ObjectHelpers.TryGetObjectIdFromHandle(flag.FlagId, out ObjectId flagId, null, null, null));
        using var tr = doc.Database.TransactionManager.StartTransaction();
        Assert.True(tr.GetObject(flagId, OpenMode.ForRead, true).IsErased);
    }

    [Fact]
    public void HangingEndAutofixExtendsAnUnderhangTrimsAnOverhangAndLeavesCurvesThatNeverMeet()
    {
        var doc = Drawings.Open(string.Join(",",
            Drawings.Line("100", 0, 0, 0, 40),
            Drawings.Line("101", 10, 20, 0.5, 20),
            Drawings.Line("102", 10, 30, -0.5, 30),
            Drawings.Line("103", 10, 10, 10, 5)));

        HangingIssueAutofixServiceResult(doc, "101", "underhang error for this lot line");
        HangingIssueAutofixServiceResult(doc, "102", "overhang error for this lot line");
        Assert.Equal((new Point3d(10, 20, 0), new Point3d(0, 20, 0)), doc.Ends("101"));
        Assert.Equal((new Point3d(10, 30, 0), new Point3d(0, 30, 0)), doc.Ends("102"));

        // A line parallel to the boundary has nothing to extend to: the fix fails and the
        // transaction is rolled back, so the line is as it was.
        var parallel = HangingIssueAutofixService.RunPromoteAndTrimExtend(
            new List<ObjectId> { doc.Id("103"), doc.Id("100") }, null, null, null, "underhang error for this lot line");
        Assert.False(parallel.Success);
        Assert.Equal((new Point3d(10, 10, 0), new Point3d(10, 5, 0)), doc.Ends("103"));
        // The failure carries its reason, and the review's verdict on it keeps the issue open.
        Assert.Equal((PromptStatus.Error, "No intersection found between the curves."), (parallel.Status, parallel.ErrorMessage));
        var verdict = TrimExtendResolutionVerdict.Decide(new TrimExtendVerdictInput
        {
            CommandSuccessful = parallel.Success && parallel.Status == PromptStatus.OK
        });
        Assert.False(verdict.Resolved);
        Assert.Equal(TrimExtendResolutionVerdict.ReasonCommandFailed, verdict.Reason);
    }

    [Fact]
    public void OverhangAutofixOnA3DPolylineDropsTheVerticesPastTheBoundary()
    {
        var doc = Drawings.Open(string.Join(",",
            Drawings.Line("100", 0, 0, 0, 40),
            """{ "type": "Polyline3d", "handle": "101", "layer": "LOT LINES", "vertices": [ [10, 30, 0], [-1, 30, 0], [-1, 32, 0] ] }"""));

        HangingIssueAutofixServiceResult(doc, "101", "overhang error for this lot line");

        using var tr = doc.Database.TransactionManager.StartTransaction();
        var pl3 = (Polyline3d)tr.GetObject(doc.Id("101"), OpenMode.ForRead);
        var kept = pl3.Cast<ObjectId>().Select(id => ((PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead)).Position).ToList();
        Assert.Equal(new[] { new Point3d(10, 30, 0), new Point3d(0, 30, 0) }, kept);
    }

    /// <summary>
    /// The review's overlap autofix (InvokeOverlapResolution) hands the issue to
    /// OverlapIssueResolver.TryResolveOverlapIssue. After erasing a fully enclosed edge the
    /// resolver runs its collection and label work through ApplicationThreadExecutor.ExecuteAsync,
    /// whose body names the WPF Dispatcher, so here it stops right after the erase, before the issue
    /// status is set (and before the view model resolves the issue in IssueStateManager).
    /// </summary>
    [Fact]
    public async Task OverlapAutofixErasesTheEnclosedEdgeAndKeepsIssuesItCannotFixWithTheirReason()
    {
        var doc = Drawings.Open(string.Join(",",
            Drawings.Line("100", 0, 0, 30, 0),
            Drawings.Line("101", 20, 0, 50, 0),
            Drawings.Line("102", 5, 0, 15, 0),
            Drawings.Line("104", 60, 0, 90, 0),
            Drawings.Line("105", 65, 0, 75, 0)));
        var issues = new IssueStateManager();
        var lotLines = new List<GeometryWrapperBase>();
        var removed = new List<string>();
        GradingElementPreparationStatus Flagged(string line, string partner, string flag)
        {
            // As the overlap check leaves it: the DTO on the flagged edge, under the flag's handle.
            using var tr = doc.Database.TransactionManager.StartTransaction();
            Curve Curve(string handle) => (Curve)tr.GetObject(doc.Id(handle), OpenMode.ForRead);
            var edge = new LineEdgeWrapper(Curve(line), false, "lot_line");
            var overlap = OverlapDetector.CheckForOverlappingSegments(Curve(line), Curve(partner), 0.01);
            edge.Attributes.OverlapResult.Value = new List<OperationResult>
            {
                new(ProcessType.Overlaps) { FlagHandleId = flag, Value = overlap }
            };
            lotLines.Add(edge);
            issues.AddOrUpdateIssue(line, flag, "Overlap", "Overlap", "");
            return new GradingElementPreparationStatus { LineId = line, FlagId = flag, LotLineIssueType = "Overlap" };
        }
        Task<OverlapIssueResolver.OverlapResolutionResult> Resolve(GradingElementPreparationStatus issue) =>
            OverlapIssueResolver.TryResolveOverlapIssue(issue, lotLines, issues, e => removed.Add(e.HandleId),
                CadCommandGate.GetSession(doc));

        var partial = Flagged("101", "100", "F1");
        var enclosed = Flagged("102", "100", "F2");
        var orphan = Flagged("105", "104", "F3");
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            tr.GetObject(doc.Id("104"), OpenMode.ForWrite).Erase();
            tr.Commit();
        }

        // A partial overlap is not fixed: the issue stays, marked as not implemented.
        var kept = await Resolve(partial);
        Assert.Equal((false, "Partial overlap - not yet implemented"), (kept.EdgeErased, kept.ErrorMessage));
        Assert.Equal("Not Implemented", issues.GetIssue("101", "F1", "Overlap")!.CommandStatus);

        // An enclosed edge whose partner is gone is the last copy: it is kept, with the reason.
        var preserved = await Resolve(orphan);
        Assert.False(preserved.Success);
        Assert.Contains("no longer exists", preserved.EdgeEraseError);
        Assert.Equal("Error", issues.GetIssue("105", "F3", "Overlap")!.CommandStatus);
        Assert.NotNull(doc.Ends("105"));

        // The enclosed edge itself is erased, its partner kept; then the post-erase work stops at WPF.
        var stop = await Record.ExceptionAsync(() => Resolve(enclosed));
        Assert.Contains("WindowsBase", Assert.IsType<FileNotFoundException>(stop).FileName);
        Assert.Null(doc.Ends("102"));
        Assert.NotNull(doc.Ends("100"));
        Assert.Empty(removed);
        Assert.Equal(new[] { "101", "102", "105" }, issues.GetActiveIssues().Select(i => i.LineId).Order());
    }

    private static void HangingIssueAutofixServiceResult(Autodesk.AutoCAD.ApplicationServices.Document doc, string hanging, string description)
    {
        var result = HangingIssueAutofixService.RunPromoteAndTrimExtend(
            new List<ObjectId> { doc.Id(hanging), doc.Id("100") }, null, null, null, description);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(PromptStatus.OK, result.Status);
    }

    /// <summary>
    /// An undone edit of a lot line reaches the review as an undo; the next ordinary edit of the
    /// line reaches it as a modification again, so its stale flags are cleaned up.
    /// </summary>
    [Fact]
    public void AnEditAfterAnUndoneEditReachesTheReviewAsAModification()
    {
        var doc = Drawings.Open(Drawings.Line("100", 0, 0, 0, 40));
        LineEdgeWrapper edge;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            edge = new LineEdgeWrapper((Curve)tr.GetObject(doc.Id("100"), OpenMode.ForRead), false, "lot_line");
            tr.Commit();
        }

        void Edit(double endY, bool keep)
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            ((Line)tr.GetObject(doc.Id("100"), OpenMode.ForWrite)).EndPoint = new Point3d(0, endY, 0);
            if (keep) tr.Commit(); else tr.Abort();
        }

        var types = new List<string>();
        EventHandler<EdgeModifiedEventArgs> record = (_, e) => types.Add(e.ModificationType);
        EVMENIX.Civil3D.Common.Handlers.EdgeEventMonitor.RegisterEdge(edge);
        EVMENIX.Civil3D.Common.Handlers.EdgeEventMonitor.EdgeModified += record;
        try
        {
            Edit(50, keep: false);
            Edit(60, keep: true);
        }
        finally
        {
            EVMENIX.Civil3D.Common.Handlers.EdgeEventMonitor.EdgeModified -= record;
            EVMENIX.Civil3D.Common.Handlers.EdgeEventMonitor.UnregisterEdge(edge);
        }

        Assert.Equal(new[] { "Undo", "Modified" }, types);
    }

    [Fact]
    public void BulkAutofixPlanDismissesUnfixableTypesSkipsOutOfRangeAndUnsupportedAndChunksTrimExtends()
    {
        static BulkAutofixCandidate Issue(string id, string type, string description, GradingErrorType error,
            double? hang = null, string line = "L", bool block = false) =>
            new() { IssueId = id, LineId = line, LotLineIssueType = type, Description = description,
                    GradingErrorType = error, FlaggedHangDistance = hang, IsBlockOrXrefGeometry = block };

        var plan = BulkAutofixPlanner.Build(new[]
        {
            Issue("7", "Node", "Underhang error", GradingErrorType.NodeUnderhang, 0.5, "L1", block: true),
            Issue("6", "Node", "Overhang error", GradingErrorType.NodeOverhang, 0.5),
            Issue("5", "Node", "Crossing", GradingErrorType.Unknown, 0.5),
            Issue("4", "Node", "Overhang error", GradingErrorType.Unknown, 9.0),
            Issue("3", "Overhang", "Overhang error", GradingErrorType.Unknown, 0.4, "L1"),
            Issue("2", "Node", "Underhang error", GradingErrorType.NodeUnderhang, 0.5, "L2"),
            Issue("1", "Overlap", "Overlap", GradingErrorType.OverlapFullyEnclosed, 50.0),
            Issue("8", "Node", "Crossing", GradingErrorType.Unknown, 0.01),
            null!
        }, new BulkAutofixPlanOptions { MinHangLength = 0.1, MaxHangLength = 2.0, ChunkSize = 1 });

        Assert.Equal(new[] { "6" }, plan.Dismissals.Select(w => w.Candidate.IssueId));
        Assert.Equal(new[] { "1" }, plan.Overlaps.Select(w => w.Candidate.IssueId));
        Assert.Equal(new[] { ("4", BulkAutofixPlanner.SkipHangLengthOutOfRange), ("5", BulkAutofixPlanner.SkipUnsupportedCommand), ("8", BulkAutofixPlanner.SkipHangLengthOutOfRange) },
            plan.Skipped.Select(w => (w.Candidate.IssueId, w.SkipReason!)));
        // Line-only work first, grouped by line, each chunk of one; block geometry in its own chunk.
        Assert.Equal(new[] { new[] { "3:_TRIM" }, new[] { "2:_EXTEND" }, new[] { "7:_EXTEND" } },
            plan.TrimExtendChunks.Select(chunk => chunk.Select(w => $"{w.Candidate.IssueId}:{w.Command}").ToArray()));
        Assert.Equal(8, plan.TotalCount);
    }
}
