using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Helpers;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Plugin;

/// <summary>
/// The command gate runs work for a drawing's session when the host is idle, and drops work
/// whose session went stale (its drawing closed or another became active); a blank command is
/// refused as a failed dispatch.
/// </summary>
[Collection(StandInHostCollection.Name)]
public class CadCommandGateTests
{
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task WorkAndTypedCommandsForTheCurrentSessionRunWhenTheHostIsIdle()
    {
        Document document = Application.DocumentManager.Add(new Database());
        Document? ranOn = null;

        Task<CadWorkOutcome> work = CadCommandGate.EnqueueAsync(CadCommandGate.GetSession(document), null, d => ranOn = d);
        CadCommandGate.Dispatch(document, "2DLINEWORK ", "test");
        Assert.Equal(CadDispatchOutcome.Failed, await CadCommandGate.DispatchAsync(CadCommandGate.GetSession(document), " ", "test").WaitAsync(Bound));
        Assert.Null(ranOn);
        Assert.Empty(document.PendingInput);

        Application.RaiseIdle();

        Assert.Equal(CadWorkOutcome.Executed, await work.WaitAsync(Bound));
        Assert.Same(document, ranOn);
        Assert.Equal(new[] { "2DLINEWORK " }, document.PendingInput);
    }

    [Fact]
    public async Task WorkForASessionWhoseDrawingClosedOrLostFocusIsDroppedUnrun()
    {
        Document first = Application.DocumentManager.Add(new Database());
        bool ran = false;

        // An open transaction holds the work back, so only the change of drawing settles it.
        Task<CadWorkOutcome> waiting;
        using (first.Database.TransactionManager.StartTransaction())
        {
            waiting = CadCommandGate.EnqueueAsync(CadCommandGate.GetSession(first), null, _ => ran = true);
            Application.RaiseIdle();
            Assert.False(waiting.IsCompleted);

            Application.DocumentManager.Add(new Database());
            Application.RaiseIdle();
        }

        Assert.Equal(CadWorkOutcome.DocumentChanged, await waiting.WaitAsync(Bound));

        Document closing = Application.DocumentManager.Add(new Database());
        CadDocumentSession? closedSession = CadCommandGate.GetSession(closing);
        Application.DocumentManager.Close(closing);
        var dispatchFailed = new TaskCompletionSource();

        Assert.Null(CadCommandGate.GetSession(closing));
        Assert.Equal(CadWorkOutcome.DocumentChanged, await CadCommandGate.EnqueueAsync(closedSession, null, _ => ran = true).WaitAsync(Bound));
        CadCommandGate.Dispatch(closing, "2DLINEWORK ", "test", onFailed: () => dispatchFailed.TrySetResult());
        await dispatchFailed.Task.WaitAsync(Bound);
        Assert.Empty(closing.PendingInput);
        Assert.False(ran);
    }
}
