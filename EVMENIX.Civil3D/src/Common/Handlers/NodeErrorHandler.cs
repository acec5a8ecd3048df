/*
 * Runs the node check over every valid edge that is not fully enclosed, inside one transaction. A
 * spatial lookup built once limits the lot line strategy to nearby edges, while the right of way
 * strategy collects boundary hangs; both share one projection cache. Each edge's own hangs are
 * sorted into four buckets by error type and by whether the tested element is a boundary, and
 * HangPriorityRulesHandler fills validHangs from those buckets. After the loop, labels are drawn
 * when flags are shown, and every edge's NodesResult is set, valid only when it has no kept hangs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.EditorInput;
using Dtos;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers.Nodes.Services;
using EVMENIX.Civil3D.Common.Handlers.Nodes.Strategies;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Finds the hanging ends of the line work: each edge with a naked node is checked by the lot
    /// line strategy against the edges near it and by the right of way strategy against the
    /// boundaries its extensions reach. The priority rules then keep one of the edge's own hangs
    /// where several compete, the kept hangs are flagged, and each edge's hangs are recorded on its
    /// NodesResult as a list of results whose values are the PointDistanceErrors.
    /// </summary>
    public class NodeErrorHandler : BaseErrorHandler
    {
        private readonly IHangCheckerStrategy _lotLineStrategy = new LotLineHangCheckerStrategy();
        private readonly RightOfWayHangCheckerStrategy _rightOfWayStrategy = new RightOfWayHangCheckerStrategy();
        private readonly SpatialIndexService _spatialIndexService = new SpatialIndexService();
        private readonly HangPriorityRulesHandler _priorityRulesHandler = new HangPriorityRulesHandler();
        /// <summary>
        /// Built in the constructor because it needs the label and layer managers passed in there.
        /// </summary>
        private readonly HangLabelService _hangLabelService;

        public override ProcessType ProcessType => ProcessType.Nodes;

        public NodeErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags)
            : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
            _hangLabelService = new HangLabelService(labelManager, layerManager);
        }

        public override void Execute()
        {
            AddNodeLabelsAction();
        }

        public override bool CanRun()
        {
            return _geometryBase.Any();
        }

        private void AddNodeLabelsAction()
        {
            string message = string.Format(_addingMessage, ProcessType.Nodes.ToString());

            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            // Fully enclosed overlap edges are left to the overlap check.
            var edges = _geometryBase.OfType<EdgeWrapperBase>().Where(edge => edge.IsValid && !edge.FullyEnclosed).ToList();
            OnProcessingStarted(message, edges.Count, true);

            // Both bounds are passed to every strategy call, and maxExtension also sizes the
            // spatial lookup and the candidate search.
            double minExtension = DocumentManager.GlobalEqualPointTolerance;
            double maxExtension = DocumentManager.MaxIssueLengthToFlag;
            // Keyed by edge and filled only by the priority rules; after the loop it drives both
            // the labels and every edge's NodesResult.
            var validHangs = new Dictionary<EdgeWrapperBase, List<OperationResult>>();
            int failures = 0;
            // Per-edge failures are collected here and written to the debug log once, after the
            // pass.
            var log = new StringBuilder();

            try
            {
                using var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(AddNodeLabelsAction));
                // The transaction the context just started is read back as the top transaction so
                // the spatial service can read geometry with it.
                var transaction = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;
                var spatialLookup = _spatialIndexService.CreateSpatialLookup(edges, transaction, maxExtension);
                // One cache serves every strategy call in the pass, so projections computed for
                // one edge can be reused by another.
                var projectionCache = new HangingDetectorProjectionCache();

                for (int i = 0; i < edges.Count; i++)
                {
                    if (_cancel)
                    {
                        // A cancel completes the transaction and returns before any NodesResult is
                        // written.
                        context.Complete();
                        OnProcessingEnded();
                        return;
                    }

                    var edge = edges[i];
                    if (i % 15 == 0 || i == edges.Count - 1)
                    {
                        // The percentage is rounded; for example, i = 29 of 60 edges shows 30 of
                        // 60 and 50%.
                        OnProcessingProgressed($"Validating nodes: {i + 1} of {edges.Count} complete ({Math.Round((double)(i + 1) / edges.Count * 100)}%)");
                    }

                    // An edge with no naked end can't hang and is skipped; a missing node counts
                    // as not naked.
                    if (edge.StartNode?.IsNaked != true && edge.EndNode?.IsNaked != true)
                    {
                        continue;
                    }

                    try
                    {
                        // Boundary hangs start the list, and lot line hangs found below are
                        // appended to it.
                        var hangs = _rightOfWayStrategy.CollectAllBoundaryHangs(edge, minExtension, maxExtension, projectionCache);
                        foreach (var other in _spatialIndexService.GetCandidateEdges(spatialLookup, edge, maxExtension, transaction))
                        {
                            // The candidate search can return the edge itself, and an edge is
                            // never tested against itself.
                            var hang = ReferenceEquals(other, edge) ? null : _lotLineStrategy.CheckHangs(edge, other, minExtension, maxExtension, projectionCache);
                            if (hang != null)
                            {
                                hangs.Add(hang.Value);
                            }
                        }

                        // Boundary hangs are the valid ones; hangs against other lot lines give way to
                        // them. The rules weigh this edge's hangs only; a hang elsewhere never competes.
                        var categorizedHangs = (rwOverhangsValid: new List<(EdgeWrapperBase edge, OperationResult hang)>(),
                            llUnderhangsValid: new List<(EdgeWrapperBase edge, OperationResult hang)>(),
                            rwOverhangsNotValid: new List<(EdgeWrapperBase edge, OperationResult hang)>(),
                            llUnderhangsNotValid: new List<(EdgeWrapperBase edge, OperationResult hang)>());
                        // A hang found at another edge's naked node is left to that edge's own check.
                        foreach (var hang in hangs.Where(found => EdgeWrapperBase.DtoHandleMatchesEdge(found.CurrentCurveHandleId, edge)))
                        {
                            var result = new OperationResult(ProcessType.Nodes)
                            {
                                ActionResultType = ActionResultType.Invalid,
                                HandleId = edge.HandleId,
                                Value = hang
                            };
                            // A hang against a boundary element goes to a valid bucket, and a hang
                            // against anything else goes to a not-valid bucket.
                            bool valid = HangAnalysisHelper.IsBoundaryTestingElement(hang.TestingElement);
                            var category = hang.ErrorType == NodeErrorType.Overhang
                                ? (valid ? categorizedHangs.rwOverhangsValid : categorizedHangs.rwOverhangsNotValid)
                                : (valid ? categorizedHangs.llUnderhangsValid : categorizedHangs.llUnderhangsNotValid);
                            category.Add((edge, result));
                        }

                        // validHangs is shared across iterations; the rules add to it and never
                        // reset it.
                        _priorityRulesHandler.ApplyPriorityRules(categorizedHangs, validHangs);
                    }
                    catch (Exception ex)
                    {
                        // A failing edge is counted and logged but doesn't stop the pass, and its
                        // NodesResult is still set below from whatever validHangs holds for it.
                        failures++;
                        log.AppendLine($"Error processing nodes for line {edge.ObjectId.Handle.Value}: {ex.Message}");
                    }
                }

                if (_displayFlags)
                {
                    _hangLabelService.DrawLabelsForValidHangs(validHangs);
                }

                foreach (var edge in edges)
                {
                    var result = edge.Attributes.NodesResult;
                    bool hasHangs = validHangs.TryGetValue(edge, out var edgeHangs);
                    // An edge with no entry becomes valid with a null Value, which replaces any
                    // hang list a previous run stored.
                    result.ActionResultType = hasHangs ? ActionResultType.Invalid : ActionResultType.Valid;
                    result.Value = edgeHangs;
                    result.HandleId = edge.HandleId;
                    edge.Attributes.SyncProcessResult(ProcessType.Nodes);
                }

                context.Complete();
            }
            catch (Exception ex)
            {
                // A failure outside the per-edge handling ends processing and rethrows, leaving
                // the using block without reaching Complete.
                _logger.LogError("NodeErrorHandler.AddNodeLabelsAction", "Critical failure in node validation", ex);
                OnProcessingEnded();
                throw;
            }

            if (log.Length > 0)
            {
                GradingFeatureLinesLogger.Debug(log.ToString());
            }

            // HangingEdges counts edges with at least one kept hang, and Hangs counts all kept
            // hangs together.
            _logger.LogOperation("NodeErrorHandler.Complete", "Node validation completed", new Dictionary<string, object>
            {
                { "Edges", edges.Count },
                { "HangingEdges", validHangs.Count },
                { "Hangs", validHangs.Values.Sum(hangs => hangs.Count) },
                { "Failures", failures }
            });

            OnProcessingEnded();
        }
    }
}
