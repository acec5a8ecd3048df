using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Managers;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Grading3D;

/// <summary>
/// Rules the 3D checks rest on: the extension limit and the split data of ProcessSplits (Step 1).
/// </summary>
public class ThreeDRuleTests
{
    [Fact]
    public void ExtensionAverageLimitLeavesOutAFarOutlier()
    {
        // Four lot lines stop 10, 10, 11 and 12 short of the road center line; a fifth stops 100
        // short. The limit is 2.5 × the average of the main cluster, the outlier left out.
        var doc = Drawings.Open("""
        {
          "layers": [ { "name": "C-LL" }, { "name": "C-CL" } ],
          "entities": [
            { "type": "Line", "handle": "100", "layer": "C-LL", "start": [0, 10, 0], "end": [0, 30, 0] },
            { "type": "Line", "handle": "101", "layer": "C-LL", "start": [10, 10, 0], "end": [10, 30, 0] },
            { "type": "Line", "handle": "102", "layer": "C-LL", "start": [20, 11, 0], "end": [20, 31, 0] },
            { "type": "Line", "handle": "103", "layer": "C-LL", "start": [30, 12, 0], "end": [30, 32, 0] },
            { "type": "Line", "handle": "104", "layer": "C-LL", "start": [40, 100, 0], "end": [40, 120, 0] },
            { "type": "Line", "handle": "105", "layer": "C-CL", "start": [-50, 0, 0], "end": [100, 0, 0] }
          ]
        }
        """);
        // Only the lot line and road center line roles are wrapped, and the road surface elements
        // are discarded, since this handler is built from the elements alone.
        var (elements, _) = Drawings.Wrap(doc, new()
        {
            [LayerManager.LOTLINE_JSON_NAME] = "C-LL",
            [LayerManager.ROAD_CENTER_LINE_JSON_NAME] = "C-CL",
        });

        var average = new ComputeExtensionAverageHandler(elements);
        average.Execute();

        // Worked: (10 + 10 + 11 + 12) / 4 = 10.75, times 2.5 gives 26.875. With the 100 gap
        // included the average would be 143 / 5 = 28.6, so equality shows the outlier was left
        // out.
        Assert.Equal(2.5 * (10 + 10 + 11 + 12) / 4.0, average.ExtensionAverageLimit, 6);
    }

    [Fact]
    public void SplitDataOfCrossingLotLinesIsCollectedInAReadOnlyTransaction()
    {
        var doc = Drawings.Open("""
        {
          "layers": [ { "name": "C-LL" } ],
          "entities": [
            { "type": "Line", "handle": "100", "layer": "C-LL", "start": [0, 0, 0], "end": [20, 0, 0] },
            { "type": "Line", "handle": "101", "layer": "C-LL", "start": [10, -10, 0], "end": [10, 10, 0] }
          ]
        }
        """);
        var (elements, _) = Drawings.Wrap(doc, new() { [LayerManager.LOTLINE_JSON_NAME] = "C-LL" });

        var splits = new CollectSplitDataHandler(elements);
        splits.Execute();

        // The one crossing at (10, 0) is expected to give two split infos.
        Assert.Equal(2, splits.SplitInfos.Count);
        // No transaction may be left open once Execute returns.
        Assert.Equal(0, doc.Database.TransactionManager.NumberOfActiveTransactions);
    }
}
