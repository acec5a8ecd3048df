using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Builds the node adjacency graph of the lot lines: every valid edge is added to a new
    /// GraphWrapper, whose nodes then know the edges meeting at them.
    /// </summary>
    public class ComputeNodeAdjacencyHandler : BaseNodeAdjacencyHandler, IComputeNodeAdjacencyHandler
    {
        public override GraphActionType GraphActionType => GraphActionType.ComputeNodeAdjacency;

        public ComputeNodeAdjacencyHandler(BlockLotElements blockLotElements) : base(blockLotElements)
        {
        }

        public Dictionary<NodeWrapper, List<EdgeWrapperBase>> AdjacencyNodesDict => GraphNetwork?.AdjacencyList ?? new Dictionary<NodeWrapper, List<EdgeWrapperBase>>();

        public List<GeometryWrapperBase> GeometryBaseList => GetGeometryList();

        public override bool CanRun()
        {
            return _blockLotElements?.LotLines?.Item1?.Any() == true;
        }

        public override void Execute()
        {
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            var edges = GetGeometryList().OfType<EdgeWrapperBase>().Where(edge => edge.ObjectId.IsValid).ToList();
            OnProcessingStarted($"{_computingMessage} node adjacency", edges.Count, true);

            _logger.LogOperation("ComputeNodeAdjacency", "Building node adjacency graph",
                new Dictionary<string, object> { { "EdgeCount", edges.Count } });

            var graph = new GraphWrapper();
            // BuildGraph ends processing itself only when cancelled before the first edge.
            graph.BuildGraph(edges, OnProcessingEnded, UpdateProgressWithThrottling, _cancel);
            GraphNetwork = graph;

            OnProcessingEnded();
        }
    }
}
