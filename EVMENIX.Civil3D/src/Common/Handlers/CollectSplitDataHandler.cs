using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// First split step: finds where each edge to split crosses the edges it is split with and
    /// records the crossings as SplitInfos, which ConstructSubEdgesHandler turns into sub-edges.
    /// By default the lot lines are split against each other under the grading split policy;
    /// derived handlers choose other edge sets and policies.
    /// </summary>
    public class CollectSplitDataHandler : ICollectSplitDataHandler
    {
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        protected BlockLotElements _blockLotElements;
        private readonly List<SplitInfo> _splitInfos = new List<SplitInfo>();

        /// <summary>
        /// Whether a shared intersection point is used for the nodes of adjacent edges.
        /// </summary>
        protected readonly bool _useIntersectionPoint;
        /// <summary>
        /// Whether crossings are found in plan (X/Y) rather than in 3D.
        /// </summary>
        protected readonly bool _intersectInPlan;
        /// <summary>
        /// Whether an edge is also split where an end of another edge touches it.
        /// </summary>
        protected readonly bool _splitAtTouchingEndpoints;
        /// <summary>
        /// Whether the split pieces go to the drawing, where the user can undo them.
        /// </summary>
        protected readonly bool _enableUndo;

        public CollectSplitDataHandler(BlockLotElements blockLotElements, bool useIntersectionPoint = false, bool intersectInPlan = false, bool splitAtTouchingEndpoints = false, bool enableUndo = false)
        {
            _blockLotElements = blockLotElements;
            _useIntersectionPoint = useIntersectionPoint;
            _intersectInPlan = intersectInPlan;
            _splitAtTouchingEndpoints = splitAtTouchingEndpoints;
            _enableUndo = enableUndo;
        }

        public SplitProcessType SplitProcessType => SplitProcessType.CollectSplitData;

        public BlockLotElements BlockLotElements { get => _blockLotElements; set => _blockLotElements = value; }

        /// <summary>
        /// The valid split data of the last run, one entry for each edge that is crossed.
        /// </summary>
        public List<SplitInfo> SplitInfos => _splitInfos;

        /// <summary>
        /// Checked before each edge; the run stops early when it turns true.
        /// </summary>
        protected virtual bool ShouldCancel => false;

        public virtual bool CanRun()
        {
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

        protected virtual ISplitPolicy GetSplitPolicy()
        {
            return GradingSplitPolicy.Instance;
        }

        /// <summary>
        /// Runs the step at once; the split steps report no progress of their own.
        /// </summary>
        public void ExecuteAction()
        {
            if (!CanRun())
            {
                return;
            }

            Execute();
        }

        public void Execute()
        {
            _splitInfos.Clear();

            var edgesToSplit = GetEdgesToSplit().OfType<EdgeWrapperBase>()
                .Where(edge => edge.ObjectId.IsValid && !edge.ObjectId.IsErased)
                .ToList();
            var edgesToSplitWith = GetEdgesToSplitWith();
            var policy = GetSplitPolicy();

            _logger.LogOperation("CollectSplitData.Start", "Collecting split data", new Dictionary<string, object>
            {
                { "EdgesToSplit", edgesToSplit.Count },
                { "EdgesToSplitWith", edgesToSplitWith.Count },
                { "Policy", policy.GetType().Name }
            });

            var document = DocumentManager.ActiveDocument;
            bool ownsTransaction = document?.Database?.TransactionManager?.TopTransaction == null;
            using var context = ownsTransaction ? TransactionContext.StartReadOnlyTransaction(document, "CollectSplitData") : null;
            var transaction = document.Database.TransactionManager.TopTransaction;

            var (spatialLookup, boundsCache, cellSize) = Splitter.CreateSpatialLookupForSplits(edgesToSplitWith, transaction);

            int failures = 0;
            foreach (var edge in edgesToSplit)
            {
                if (ShouldCancel)
                {
                    break;
                }

                try
                {
                    var splitInfo = Splitter.SplitWithOtherCurves(edge, edgesToSplitWith, spatialLookup, boundsCache, policy, cellSize);
                    if (splitInfo != null && splitInfo.IsValid && splitInfo.ParameterPointPairs.Count > 0)
                    {
                        edge.SplitInfo = splitInfo;
                        _splitInfos.Add(splitInfo);
                    }
                }
                catch (Exception ex)
                {
                    failures++;
                    _logger.LogError("CollectSplitData.Edge", $"Failed to collect split data for edge {edge.ObjectId.Handle}", ex);
                }
            }

            // A read-only scope is not completed (Complete throws on it); disposing it ends it.

            _logger.LogOperation("CollectSplitData.Complete", "Split data collected", new Dictionary<string, object>
            {
                { "SplitEdges", _splitInfos.Count },
                { "Failures", failures }
            });
        }
    }
}
