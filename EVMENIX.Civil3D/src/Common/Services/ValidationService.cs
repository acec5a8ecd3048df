using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Helpers;
using Dtos;
using System;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Service for validation operations
    /// </summary>
    public class ValidationService
    {
        private readonly IProgressReportingService _progressService;
        private readonly GradingFeatureLinesLogger _logger;

        /// <summary>
        /// The logger is the shared process-wide instance, so entries from every validation run go
        /// to the same place.
        /// </summary>
        public ValidationService(IProgressReportingService progressService)
        {

            _logger = GradingFeatureLinesLogger.Instance;
            _progressService = progressService;
        }

        /// <summary>
        /// Computes adjacency graph network for validation
        /// </summary>
        /// <param name="blockLotElements">Source drawing elements</param>
        /// <returns>Computed graph network with adjacency relationships</returns>
        public GraphWrapper ComputeNodeAdjacency(ref BlockLotElements blockLotElements)
        {
            // Log validation start
            _logger.LogOperation(
                operation: "ValidationService.ComputeNodeAdjacency",
                details: "Computing node adjacency graph network",
                data: new System.Collections.Generic.Dictionary<string, object>
                {
                    { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 },
                    { "ValidLotLines", blockLotElements?.LotLines?.Item1?.Count(l => l.ObjectId.IsValid) ?? 0 }
                });
            
            // Check for cancellation before starting
            if (ProgressCancellationHelper.IsCancellationRequested())
            {
                // Every cancellation exit returns null rather than a partial graph, so callers
                // must treat null as a cancelled run.
                ProgressCancellationHelper.HandleCancellation(DocumentManager.ActiveDocument);
                return null;
            }
            
            // Use NodeAdjacencyHandler
            var handler = new NodeAdjacencyHandler(blockLotElements);

            // Setup action and execute
            handler.Handle(GraphActionType.ComputeNodeAdjacency);
            
            // Check for cancellation during computation
            if (ProgressCancellationHelper.IsCancellationRequested())
            {
                // This check sits between Handle and ExecuteAction, so a cancel requested during
                // setup skips the costly computation entirely.
                ProgressCancellationHelper.HandleCancellation(DocumentManager.ActiveDocument);
                return null;
            }
            
            // The graph is built here; GraphNetwork holds the result only after this call returns.
            handler.ExecuteAction();
            
            // Check for cancellation after computation
            if (ProgressCancellationHelper.IsCancellationRequested())
            {
                // A cancel that arrives during computation still discards the finished graph, so a
                // cancelled run never yields a usable network.
                ProgressCancellationHelper.HandleCancellation(DocumentManager.ActiveDocument);
                return null;
            }
            
            // Log successful computation
            _logger.LogOperation(
                operation: "ValidationService.ComputeNodeAdjacency.Complete",
                details: "Node adjacency computation completed",
                data: new System.Collections.Generic.Dictionary<string, object>
                {
                    { "AdjacencyListCount", handler.GraphNetwork?.AdjacencyList?.Count ?? 0 },
                    { "GraphTolerance", handler.GraphNetwork?.GlobalTolerance ?? 0 },
                    { "CreatedNodeCount", handler.GraphNetwork?.NodeCreateCount ?? 0 },
                    { "ReusedNodeCount", handler.GraphNetwork?.NodeReuseCount ?? 0 },
                    { "ToleranceMergeCount", handler.GraphNetwork?.NodeToleranceMergeCount ?? 0 }
                });
            
            // Return the computed graph network
            return handler.GraphNetwork;
        }

        /// <summary>
        /// Highlights validation errors in the drawing
        /// </summary>
        /// <param name="blockLotElements">Source drawing elements containing error flags</param>
        /// <param name="errorType">Type of errors to highlight</param>
        /// <param name="displayFlags">Whether to display error flags</param>
        /// <param name="errorHandler">Error handler for visualization</param>
        public void HighlightErrors(ref global::Dtos.BlockLotElementsStructure blockLotElements, ProcessType errorType, bool displayFlags, GradingFeatureLinesErrorHandler errorHandler)
        {
            // The structure is passed by ref, so any changes the handler makes to it reach the
            // caller's copy.
            errorHandler.HighlightErrorsByType(ref blockLotElements, displayFlags, errorType);
        }
    }
}
