/*
 * Runs an overlap check over lot lines and right-of-ways. It initializes lot elements and table
 * attributes, builds the node adjacency graph, highlights overlap errors on each collection and
 * then sets up lot line events. The shared BlockLotElements value is passed by ref through each
 * step so later steps see earlier results, progress is reported at fixed percentages, and any
 * exception is logged, reported as failed at 100 and rethrown.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;

using Dtos;

namespace EVMENIX.Civil3D.Commands.Standalone;

internal class CheckOverlapsGradingCommand : BaseGradingCheckCommand
{
    /// <summary>
    /// Taken from the document at construction and used only for the early-exit message, which is
    /// skipped when it is null.
    /// </summary>
    private readonly Editor _commandEditor;

    public CheckOverlapsGradingCommand(Document doc)
    {
        _commandEditor = doc.Editor;
    }

    /// <summary>
    /// Lot overlaps and right-of-way overlaps are checked against separate collections, LotLines
    /// and RightOfWays.
    /// </summary>
    public override ProcessType[] ProcessTypes => new[] { 
        ProcessType.Overlaps,
        ProcessType.RightOfWaysOverlaps
    };

    public override void ExecuteAction()
    {
        try
        {
            SendProgress("Starting Overlap Check", 0);
            
            GradingFeatureLinesLogger.Debug($"\n=== Initializing Block Lot Elements with Attributes ===\n");
            
            // Step 1: Initialize BlockLotElements with attributes
            var (blockLotElements, tblAttributes, contourLinesAttributes, geometryProcessor) = InitializeBlockLotElementsWithAttributes();
            
            // If either the elements or the table attributes are null, the run stops early with an
            // editor message and a final progress of 100 rather than an exception.
            if (blockLotElements == null || tblAttributes == null)
            {
                _commandEditor?.WriteMessage("\nFailed to initialize block lot elements. Cannot proceed with overlap check.\n");
                GradingFeatureLinesLogger.Debug($"\nFailed to initialize block lot elements. Cannot proceed with overlap check.\n");
                SendProgress("Initialization Failed", 100);
                return;
            }

            GradingFeatureLinesLogger.Debug($"\nInitialized {blockLotElements.LotLines?.Item1?.Count} lot lines\n");
            SendProgress("Elements Initialized", 20);
            
            // The graph is built directly on the initialized elements, with no split step before
            // it.
            GradingFeatureLinesLogger.Debug($"\n=== Computing Node Adjacency Graph Network ===\n");
            
            // Step 2: Compute Node Adjacency - builds the graph network
            var graph = ComputeNodeAdjacency(ref blockLotElements);
            GradingFeatureLinesLogger.Debug($"\nGraph network computed successfully\n");
            GradingFeatureLinesLogger.Debug($"Adjacency list contains {graph?.AdjacencyList?.Count ?? 0} nodes\n");
            SendProgress("Node Adjacency Computed", 30);
            
            GradingFeatureLinesLogger.Debug($"\n=== Checking for Overlap Errors ===\n");
            
            // Step 3: Check for overlap errors using the HighlightErrors method
            var lots = blockLotElements.LotLines.Value;
            // The tuple is copied to a local because a nullable property cannot be passed by ref.
            // Writing it back keeps what HighlightErrors changed, and Value throws when LotLines
            // is null.
            HighlightErrors(ref lots, ProcessType.Overlaps);
            blockLotElements.LotLines = lots;

            // Value throws if RightOfWays is null, and that exception is caught below, logged and
            // rethrown.
            var rows = blockLotElements.RightOfWays.Value;
            HighlightErrors(ref rows, ProcessType.RightOfWaysOverlaps);
            blockLotElements.RightOfWays = rows;

            GradingFeatureLinesLogger.Debug($"\nOverlap check completed successfully\n");
            SendProgress("Overlap Check Completed", 60);
            
            GradingFeatureLinesLogger.Debug($"\n=== Setting Up Lot Lines Events and Exporting JSON ===\n");
            
            // Step 4: Set up events for lot lines and update dictionary with displaySpecs
            SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, tblAttributes);

            // Each count falls back to 0 when its tuple or first list is null. The run counts as
            // having found work if either count is above zero.
            var totalLotLinesProcessed = blockLotElements?.LotLines?.Item1?.Count ?? 0;
            var totalRightOfWaysProcessed = blockLotElements?.RightOfWays?.Item1?.Count ?? 0;
            
            GradingFeatureLinesLogger.Debug($"\n=== Overlap Check Results ===\n");
            GradingFeatureLinesLogger.Debug($"Total lot lines processed: {totalLotLinesProcessed}\n");
            GradingFeatureLinesLogger.Debug($"Total right of ways processed: {totalRightOfWaysProcessed}\n");
            
            if (totalLotLinesProcessed > 0 || totalRightOfWaysProcessed > 0)
            {
                GradingFeatureLinesLogger.Debug($"\nOverlap check completed successfully!\n");
                GradingFeatureLinesLogger.Debug($"Lot lines events have been set up, dictionary updated, and JSON exported.\n");
            }
            else
            {
                GradingFeatureLinesLogger.Debug($"\nNo elements found to process.\n");
            }

            // The final report carries both counts and the concrete class name as extra data for
            // the progress listener.
            SendProgress("Overlap Check Complete", 100, new Dictionary<string, object> { { "status", "Done" }, { "totalLotLines", totalLotLinesProcessed }, { "totalRightOfWays", totalRightOfWaysProcessed }, { "youAreIn", this.GetType().Name } });
        }
        catch (Exception ex)
        {
            // An exception from any step is logged here, the run is reported failed at 100, and
            // the exception is rethrown to the caller.
            GradingFeatureLinesLogger.Debug($"\nError during overlap check: {ex.Message}\n");
            SendProgress("Overlap Check Failed", 100);
            throw;
        }
    }
}
