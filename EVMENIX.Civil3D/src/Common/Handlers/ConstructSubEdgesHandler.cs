/*
 * Splits lot-line edges at points gathered earlier. The SplitInfos set before the run are keyed by
 * their edge. Each edge to split is then either handed to Splitter with its SplitInfo or passed
 * through unchanged, so SubEdges holds one entry per input edge, in input order. The work runs
 * inside a transaction the handler opens only when no transaction is active. A failure on one edge
 * is logged and leaves that edge in place, and once cancellation is seen every remaining edge is
 * copied through unsplit.
 */
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Second split step: turns the SplitInfos found by CollectSplitDataHandler into split edges.
    /// SubEdges is the edge set after splitting: every edge to split, with each split one replaced
    /// by its wrapper of sub-edges.
    /// </summary>
    public class ConstructSubEdgesHandler : IConstructSubEdgesHandler
    {
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        protected BlockLotElements _blockLotElements;
        /// <summary>
        /// Rebuilt on each Execute and read by callers through SubEdges after the run.
        /// </summary>
        private readonly List<GeometryWrapperBase> _subEdges = new List<GeometryWrapperBase>();

        protected readonly bool _useIntersectionPoint;
        protected readonly bool _intersectInPlan;
        protected readonly bool _splitAtTouchingEndpoints;
        /// <summary>
        /// Whether the split pieces go to the drawing, where the user can undo them.
        /// </summary>
        protected readonly bool _enableUndo;

        public ConstructSubEdgesHandler(BlockLotElements blockLotElements, bool useIntersectionPoint = false, bool intersectInPlan = false, bool splitAtTouchingEndpoints = false, bool enableUndo = false)
        {
            _blockLotElements = blockLotElements;
            _useIntersectionPoint = useIntersectionPoint;
            _intersectInPlan = intersectInPlan;
            _splitAtTouchingEndpoints = splitAtTouchingEndpoints;
            _enableUndo = enableUndo;
        }

        public SplitProcessType SplitProcessType => SplitProcessType.ConstructSubEdges;

        public BlockLotElements BlockLotElements { get => _blockLotElements; set => _blockLotElements = value; }

        /// <summary>
        /// Set from the collect step's SplitInfos before execution.
        /// </summary>
        public List<SplitInfo> SplitInfos { get; set; } = new List<SplitInfo>();

        public List<GeometryWrapperBase> SubEdges => _subEdges;

        /// <summary>
        /// Checked before each edge; the run stops early when it turns true.
        /// </summary>
        protected virtual bool ShouldCancel => false;

        public virtual bool CanRun()
        {
            // A null BlockLotElements or LotLines yields an empty list here, so CanRun is false;
            // an override of GetEdgesToSplit changes this check too.
            return GetEdgesToSplit().Count > 0;
        }

        protected virtual List<GeometryWrapperBase> GetEdgesToSplit()
        {
            return _blockLotElements?.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
        }

        protected virtual List<GeometryWrapperBase> GetEdgesToSplitWith()
        {
            return _blockLotElements?.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
        }

        /// <summary>
        /// Runs the step at once; the split steps report no progress of their own.
        /// </summary>
        public void ExecuteAction()
        {
            // When there is nothing to split, the step returns without running, so SubEdges keeps
            // whatever the previous run left in it.
            if (!CanRun())
            {
                return;
            }

            Execute();
        }

        public void Execute()
        {
            // Cleared first so a second run does not append to the first run's result.
            _subEdges.Clear();

            // Split data keyed by the edge it belongs to.
            var splitByEdge = new Dictionary<EdgeWrapperBase, SplitInfo>();
            // A null SplitInfos counts as empty, and entries with no edge or that are not IsValid
            // are dropped. A later SplitInfo for the same edge overwrites an earlier one.
            foreach (var splitInfo in SplitInfos ?? new List<SplitInfo>())
            {
                if (splitInfo?.EdgeWrapperBase != null && splitInfo.IsValid)
                {
                    splitByEdge[splitInfo.EdgeWrapperBase] = splitInfo;
                }
            }

            var document = DocumentManager.ActiveDocument;
            // Inside a caller's transaction, TopTransaction is set and context stays null, so the
            // split joins that transaction. With none active, a new one is started here and
            // completed after the loop.
            bool ownsTransaction = document?.Database?.TransactionManager?.TopTransaction == null;
            using var context = ownsTransaction ? TransactionContext.StartTransaction(document, "ConstructSubEdges") : null;

            int splitCount = 0;
            int failures = 0;
            bool cancelled = false;
            foreach (var geometry in GetEdgesToSplit())
            {
                // The flag latches, so ShouldCancel is not asked again once it has turned true.
                if (!cancelled && ShouldCancel)
                {
                    cancelled = true;
                }

                // Non-edge geometry, edges without split data, and everything after cancellation
                // are kept as they are.
                if (cancelled || geometry is not EdgeWrapperBase edge || !splitByEdge.TryGetValue(edge, out var splitInfo))
                {
                    _subEdges.Add(geometry);
                    continue;
                }

                try
                {
                    // Splitter receives only the edge, so its split data is attached to it first.
                    edge.SplitInfo = splitInfo;
                    Splitter.ProcessSplitPoints(out var splitEdge, edge, _enableUndo);
                    // A null result means no split was produced: the original edge is kept and
                    // splitCount is not raised.
                    if (splitEdge != null)
                    {
                        _subEdges.Add(splitEdge);
                        splitCount++;
                    }
                    else
                    {
                        _subEdges.Add(edge);
                    }
                }
                catch (Exception ex)
                {
                    // One failing edge does not stop the loop; it is kept unsplit and counted.
                    failures++;
                    _subEdges.Add(edge);
                    _logger.LogError("ConstructSubEdges.Edge", $"Failed to construct sub-edges for edge {edge.ObjectId.Handle}", ex);
                }
            }

            context?.Complete();

            // Each edge adds exactly one entry, so ResultEdges equals the number of edges to
            // split. For example, 10 edges with 3 split log SplitEdges 3 and ResultEdges 10.
            _logger.LogOperation("ConstructSubEdges.Complete", "Sub-edges constructed", new Dictionary<string, object>
            {
                { "SplitEdges", splitCount },
                { "ResultEdges", _subEdges.Count },
                { "Failures", failures },
                { "Cancelled", cancelled }
            });
        }
    }
}
