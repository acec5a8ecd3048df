using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Flags lot line ends that meet no other edge (a node with no adjacent edge, or no node at
    /// all) with a square on the invalid-adjacent layer, and records the result on the edge's
    /// NodesResult. An edge with no position to mark is highlighted as a whole.
    /// </summary>
    public class NodeErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.Nodes;

        public NodeErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags)
            : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
        }

        public override void Execute()
        {
            AddNodeLabelsAction();
        }

        public override bool CanRun()
        {
            return _geometryBase.Any();
        }

        /// <summary>
        /// An end is unconnected when its node is missing or has no other edge meeting it.
        /// </summary>
        private static bool IsUnconnected(NodeWrapper node)
        {
            return node == null || node.AdjacentEdges == null || !node.HasAdjacent;
        }

        private void AddNodeLabelsAction()
        {
            string message = string.Format((string)_addingMessage.Clone(), ProcessType.Nodes.ToString());

            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            // Fully enclosed overlap edges are left to the overlap check.
            var edges = _geometryBase.OfType<EdgeWrapperBase>().Where(edge => edge.IsValid && !edge.FullyEnclosed).ToList();
            OnProcessingStarted(message, edges.Count, true);

            int errorCount = 0;
            int failures = 0;
            var log = new StringBuilder();

            try
            {
                using var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(AddNodeLabelsAction));

                for (int i = 0; i < edges.Count; i++)
                {
                    if (_cancel)
                    {
                        context.Complete();
                        OnProcessingEnded();
                        return;
                    }

                    var edge = edges[i];
                    if (i % 15 == 0 || i == edges.Count - 1)
                    {
                        OnProcessingProgressed($"Validating nodes: {i + 1} of {edges.Count} complete ({Math.Round((double)(i + 1) / edges.Count * 100)}%)");
                    }

                    try
                    {
                        bool startFailed = IsUnconnected(edge.StartNode);
                        bool endFailed = IsUnconnected(edge.EndNode);
                        var result = edge.Attributes.NodesResult;

                        if (!startFailed && !endFailed)
                        {
                            result.ActionResultType = ActionResultType.Valid;
                            result.Error = null;
                            result.FlagHandleId = null;
                            edge.Attributes.SyncProcessResult(ProcessType.Nodes);
                            continue;
                        }

                        errorCount++;
                        string flagHandleId = null;

                        if (_displayFlags)
                        {
                            if (startFailed && edge.StartNode?.OriginalPosition != null)
                            {
                                _labelManager.DrawLabelSquareWithLayer(edge.StartNode.OriginalPosition, LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerColor, out var flagId, edge.ObjectId, ProcessType.Nodes);
                                flagHandleId ??= flagId.Handle.ToString();
                            }

                            if (endFailed && edge.EndNode?.OriginalPosition != null)
                            {
                                _labelManager.DrawLabelSquareWithLayer(edge.EndNode.OriginalPosition, LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerColor, out var flagId, edge.ObjectId, ProcessType.Nodes);
                                flagHandleId ??= flagId.Handle.ToString();
                            }

                            if (flagHandleId == null)
                            {
                                HandleHighlightEdgeError(edge.ObjectId, LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerColor,
                                    $"Unconnected node for: {edge.ObjectId.Handle.Value}", out var handleId, ProcessType.Nodes);
                                flagHandleId = handleId;
                            }
                        }

                        result.ActionResultType = ActionResultType.Invalid;
                        result.Error = startFailed && endFailed ? "Both ends are not connected" : startFailed ? "Start node is not connected" : "End node is not connected";
                        result.FlagHandleId = flagHandleId;
                        result.HandleId = edge.HandleId;
                        edge.Attributes.SyncProcessResult(ProcessType.Nodes);

                        if (errorCount % 100 == 0)
                        {
                            log.AppendLine($"Unconnected node found: {edge.ObjectId.Handle.Value}");
                            GradingFeatureLinesLogger.Debug(log.ToString());
                            log.Clear();
                        }
                    }
                    catch (Exception ex)
                    {
                        failures++;
                        log.AppendLine($"Error processing nodes for line {edge.ObjectId.Handle.Value}: {ex.Message}");
                    }
                }

                context.Complete();
            }
            catch (Exception ex)
            {
                _logger.LogError("NodeErrorHandler.AddNodeLabelsAction", "Critical failure in node validation", ex);
                OnProcessingEnded();
                throw;
            }

            if (log.Length > 0)
            {
                GradingFeatureLinesLogger.Debug(log.ToString());
            }

            _logger.LogOperation("NodeErrorHandler.Complete", "Node validation completed", new Dictionary<string, object>
            {
                { "Edges", edges.Count },
                { "UnconnectedEdges", errorCount },
                { "Failures", failures }
            });

            OnProcessingEnded();
        }
    }
}
