using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Coordinates the graph steps on the lot lines. Handle picks the step by GraphActionType;
    /// ExecuteAction runs it under its progress meter, after which GraphNetwork holds the graph the
    /// step built.
    /// </summary>
    public class NodeAdjacencyHandler : GeometryHandlerBase
    {
        private readonly Dictionary<GraphActionType, INodeAdjacencyHandler> _handlers;
        private GraphActionType _graphActionType = GraphActionType.ComputeNodeAdjacency;

        public NodeAdjacencyHandler(BlockLotElements blockLotElements)
            : base(blockLotElements)
        {
            _handlers = new Dictionary<GraphActionType, INodeAdjacencyHandler>
            {
                { GraphActionType.ComputeNodeAdjacency, new ComputeNodeAdjacencyHandler(blockLotElements) }
            };
        }

        /// <summary>
        /// The graph of the last step run; null before any step has run.
        /// </summary>
        public GraphWrapper GraphNetwork { get; private set; }

        /// <summary>
        /// Selects the step; nothing runs until ExecuteAction. obj is a GraphActionType.
        /// </summary>
        public override void Handle(object obj = null)
        {
            if (obj is GraphActionType graphActionType)
            {
                _graphActionType = graphActionType;
            }
        }

        public override void ExecuteAction()
        {
            if (!_handlers.TryGetValue(_graphActionType, out var handler))
            {
                GradingFeatureLinesLogger.Debug($"[ERROR] No graph handler for: {_graphActionType}\n");
                return;
            }

            handler.BlockLotElements = _blockLotElements;
            handler.ExecuteAction();
            GraphNetwork = handler.GraphNetwork;
            _blockLotElements = handler.BlockLotElements;
        }

        /// <summary>
        /// The lot line geometry of type T.
        /// </summary>
        public override List<T> GetGeometry<T>()
        {
            return _blockLotElements?.LotLines?.Item1?.OfType<T>().ToList() ?? new List<T>();
        }
    }
}
