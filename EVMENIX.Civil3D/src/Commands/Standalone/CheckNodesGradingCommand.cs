using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Commands.Standalone;

/// <summary>
/// Standalone check of the lot line nodes: splits the lot lines where they cross, builds the node
/// graph and flags split failures and ends that stop short of or run past another line. Its
/// ProcessSplits step is also run by the 2D and 3D line work.
/// </summary>
internal class CheckNodesGradingCommand : BaseGradingCheckCommand
{
    private static readonly GradingFeatureLinesLogger _stepLogger = GradingFeatureLinesLogger.Instance;

    public CheckNodesGradingCommand(Document doc)
    {
        _document = doc;
    }

    public override ProcessType[] ProcessTypes => new[]
    {
        ProcessType.Splits,
        ProcessType.Nodes
    };

    public override void ExecuteAction()
    {
        try
        {
            SendProgress("Starting Node Check", 0);

            var (blockLotElements, blockLotObjectsDict, _, _) = InitializeBlockLotElementsWithAttributes();
            if (blockLotElements == null || blockLotObjectsDict == null)
            {
                _document?.Editor?.WriteMessage("\nFailed to initialize block lot elements. Cannot proceed with node check.\n");
                SendProgress("Initialization Failed", 100);
                return;
            }

            SendProgress("Elements Initialized", 20);

            // Splitting builds the graph itself, so the node flags below see the split lines.
            ProcessSplits(ref blockLotElements, isRunCheckNodes: false, computeNodes: true);
            if (ProgressCancellationHelper.IsCancellationRequested())
            {
                ProgressCancellationHelper.HandleCancellation(_document);
                return;
            }

            SendProgress("Splits Processed", 50);

            var lots = blockLotElements.LotLines.Value;
            HighlightErrors(ref lots, ProcessType.Splits);
            blockLotElements.LotLines = lots;

            lots = blockLotElements.LotLines.Value;
            HighlightErrors(ref lots, ProcessType.Nodes);
            blockLotElements.LotLines = lots;

            SendProgress("Node Errors Highlighted", 85);

            SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, blockLotObjectsDict);

            var total = blockLotElements?.LotLines?.Item1?.Count ?? 0;
            SendProgress("Node Check Complete", 100, new Dictionary<string, object> { { "status", "Done" }, { "totalLotLines", total }, { "youAreIn", GetType().Name } });
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\nError during node check: {ex.Message}\n");
            SendProgress("Node Check Failed", 100);
            throw;
        }
    }

    /// <summary>
    /// Splits the lot lines at the points where they cross each other (and, with
    /// allowCrossLayerSplit, where the other layer groups cross them) and puts the split lines
    /// back in LotLines. With computeNodes or isRunCheckNodes the node graph is then built on the
    /// split lines, and with isRunCheckNodes the ends that stop short of or run past another line
    /// are flagged.
    /// </summary>
    public static void ProcessSplits(
        ref BlockLotElements blockLotElements,
        bool isRunCheckNodes = true,
        bool isPrepareLayers = false,
        bool isRun3DCheck = false,
        bool allowCrossLayerSplit = false,
        bool computeNodes = false,
        bool validateNodeCoincidence = false,
        bool expandEdges = false)
    {
        if (blockLotElements?.LotLines?.Item1 == null)
        {
            _stepLogger.LogOperation("CheckNodes.ProcessSplits", "No lot lines to split");
            return;
        }

        _stepLogger.LogOperation("CheckNodes.ProcessSplits", "Splitting lot lines at crossings", new Dictionary<string, object>
        {
            ["LotLines"] = blockLotElements.LotLines.Value.Item1.Count,
            ["IsRunCheckNodes"] = isRunCheckNodes,
            ["IsPrepareLayers"] = isPrepareLayers,
            ["IsRun3DCheck"] = isRun3DCheck,
            ["AllowCrossLayerSplit"] = allowCrossLayerSplit,
            ["ComputeNodes"] = computeNodes,
            ["ValidateNodeCoincidence"] = validateNodeCoincidence,
            ["ExpandEdges"] = expandEdges
        });

        var collectHandler = new CollectSplitDataHandler(blockLotElements);
        if (allowCrossLayerSplit)
        {
            collectHandler = new CrossLayerCollectSplitDataHandler(blockLotElements);
        }

        collectHandler.ExecuteAction();
        if (ProgressCancellationHelper.IsCancellationRequested())
            return;

        var constructHandler = new ConstructSubEdgesHandler(blockLotElements)
        {
            SplitInfos = collectHandler.SplitInfos
        };
        constructHandler.ExecuteAction();

        if (collectHandler.SplitInfos.Count > 0)
        {
            var lots = blockLotElements.LotLines.Value;
            lots.SetGeometry(constructHandler.SubEdges.ToList());
            blockLotElements.LotLines = lots;
        }

        if (ProgressCancellationHelper.IsCancellationRequested())
            return;

        if (computeNodes || isRunCheckNodes)
        {
            var nodeHandler = new NodeAdjacencyHandler(blockLotElements);
            nodeHandler.Handle(GraphActionType.ComputeNodeAdjacency);
            nodeHandler.ExecuteAction();
        }

        if (isRunCheckNodes)
        {
            var document = DocumentManager.ActiveDocument;
            var errorHandler = new GradingFeatureLinesErrorHandler(document.Editor, document.Database);
            var lots = blockLotElements.LotLines.Value;
            errorHandler.HighlightErrorsByType(ref lots, true, ProcessType.Nodes);
            blockLotElements.LotLines = lots;
        }
    }

    /// <summary>
    /// Split data step that also splits the lot lines where lines of the other layer groups
    /// cross them.
    /// </summary>
    private sealed class CrossLayerCollectSplitDataHandler : CollectSplitDataHandler
    {
        public CrossLayerCollectSplitDataHandler(BlockLotElements blockLotElements) : base(blockLotElements)
        {
        }

        protected override bool ShouldCancel => ProgressCancellationHelper.IsCancellationRequested();

        protected override List<GeometryWrapperBase> GetEdgesToSplitWith()
        {
            return _blockLotElements.GetAllLayerElements()
                .Where(entry => entry.Value?.Item1 != null)
                .SelectMany(entry => entry.Value.Value.Item1)
                .Distinct()
                .ToList();
        }
    }
}
