/*
 * Runs a feature line grading check as one ordered pipeline over a shared BlockLotElements value.
 * It initializes lot elements and attributes, splits lines at crossing objects, creates feature
 * lines against the selected site, builds the node adjacency graph, adds PI points, highlights
 * feature line, PI point and site errors, and then sets up lot line events. Each stage takes the
 * elements by ref and leaves an updated value, so later stages see earlier results and the order
 * of calls matters. Progress is sent at fixed percentages, and any exception is logged, reported
 * as a failed run at 100 and rethrown.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

using Dtos;

namespace EVMENIX.Civil3D.Commands.Standalone;

internal class CheckFeatureLinesGradingCommand : BaseGradingCheckCommand
{
    /// <summary>
    /// Taken from the document at construction and used only for warnings to the user; the
    /// null-conditional calls skip the message when it is null.
    /// </summary>
    private readonly Editor _commandEditor;

    public CheckFeatureLinesGradingCommand(Document doc)
    {
        _commandEditor = doc.Editor;
    }

    /// <summary>
    /// Matches the three HighlightErrors passes in ExecuteAction, and a new array is built on every
    /// read.
    /// </summary>
    public override ProcessType[] ProcessTypes => new[] { 
        ProcessType.FeatureLines, 
        ProcessType.Site, 
        ProcessType.PiPoints 
    };

    public override void ExecuteAction()
    {
        try
        {
            SendProgress("Starting Feature Line Check", 0);
            
            GradingFeatureLinesLogger.Debug($"\n=== Initializing Block Lot Elements with Attributes ===\n");
            
            // Step 1: Initialize BlockLotElements with attributes
            var (blockLotElements, tblAttributes, contourLinesAttributes, geometryProcessor) = InitializeBlockLotElementsWithAttributes();
            
            // Later steps need both the elements and the table attributes, so either being null
            // ends the run early with a message and a final progress of 100 instead of an
            // exception.
            if (blockLotElements == null || tblAttributes == null)
            {
                _commandEditor?.WriteMessage("\nFailed to initialize block lot elements. Cannot proceed with feature line check.\n");
                GradingFeatureLinesLogger.Debug($"\nFailed to initialize block lot elements. Cannot proceed with feature line check.\n");
                SendProgress("Initialization Failed", 100);
                return;
            }

            // LotLines is a nullable tuple, and the ?. chain logs an empty count rather than
            // throwing when it or its first list is missing.
            GradingFeatureLinesLogger.Debug($"\nInitialized {blockLotElements.LotLines?.Item1?.Count} lot lines\n");
            SendProgress("Elements Initialized", 20);
            
            GradingFeatureLinesLogger.Debug($"\n=== Processing Splits at Crossing Objects ===\n");
            
            // Step 2: Process splits at crossing objects
            CheckNodesGradingCommand.ProcessSplits(ref blockLotElements);
            GradingFeatureLinesLogger.Debug($"\nSplits processed successfully\n");
            SendProgress("Splits Processed", 30);
            
            // The site model is null when no site is selected; the feature line and PI point steps
            // still run and ask the site manager for a site with a null name.
            GradingFeatureLinesLogger.Debug($"\n=== Getting Site Model and Creating Feature Lines ===\n");
            
            // Step 3: Get site model for feature line creation
            var selectedSiteModel = GetSiteModel();
            
            // Step 4: Process Feature Lines
            ProcessFeatureLines(ref blockLotElements, selectedSiteModel);
            GradingFeatureLinesLogger.Debug($"\nFeature lines created successfully\n");
            SendProgress("Feature Lines Created", 45);
            
            GradingFeatureLinesLogger.Debug($"\n=== Computing Node Adjacency Graph Network ===\n");
            
            // Step 5: Compute Node Adjacency - builds the graph network
            var graph = ComputeNodeAdjacency(ref blockLotElements);
            GradingFeatureLinesLogger.Debug($"\nGraph network computed successfully\n");
            GradingFeatureLinesLogger.Debug($"Adjacency list contains {graph?.AdjacencyList?.Count ?? 0} nodes\n");
            SendProgress("Node Adjacency Computed", 50);
            
            GradingFeatureLinesLogger.Debug($"\n=== Adding PI Points to Feature Lines ===\n");
            
            // Step 6: Process PI Points - adds PI points to feature lines
            ProcessPiPoints(ref blockLotElements, selectedSiteModel);
            GradingFeatureLinesLogger.Debug($"\nPI points added successfully\n");
            SendProgress("PI Points Added", 60);
            
            GradingFeatureLinesLogger.Debug($"\n=== Highlighting Feature Line, PI Point, and Site Errors ===\n");
            
            // HighlightErrors needs a ref to the tuple, and a nullable property cannot be passed
            // by ref, so the value is copied to a local, checked and written back. Without the
            // write-back, whatever the call changed would be lost, and Value throws if LotLines is
            // null, which the catch below logs and rethrows.
            var fl = blockLotElements.LotLines.Value;
            HighlightErrors(ref fl, ProcessType.FeatureLines);
            blockLotElements.LotLines = fl;

            // The PI point and site passes start from the tuple the previous pass wrote back, so
            // their results build up on the same lot lines in this order.
            var pis = (blockLotElements.LotLines.Value);
            HighlightErrors(ref pis, ProcessType.PiPoints);
            blockLotElements.LotLines = pis;

            var site = (blockLotElements.LotLines.Value);
            HighlightErrors(ref site, ProcessType.Site);
            blockLotElements.LotLines = site;

            GradingFeatureLinesLogger.Debug($"\nError highlighting completed successfully\n");
            SendProgress("Error Highlighting Completed", 90);
            
            GradingFeatureLinesLogger.Debug($"\n=== Setting Up Lot Lines Events and Exporting JSON ===\n");
            
            // Step 7: Set up events for lot lines and update dictionary with displaySpecs
            SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, tblAttributes);

            // Counts the first list of the lot line tuple and falls back to 0 when anything on the
            // path is null; this count picks the closing log message and is sent as totalLotLines.
            var totalProcessed = blockLotElements?.LotLines?.Item1?.Count ?? 0;
            
            GradingFeatureLinesLogger.Debug($"\n=== Feature Line Check Results ===\n");
            GradingFeatureLinesLogger.Debug($"Total lot lines processed: {totalProcessed}\n");
            
            if (totalProcessed > 0)
            {
                GradingFeatureLinesLogger.Debug($"\nComprehensive feature line validation completed successfully!\n");
                GradingFeatureLinesLogger.Debug($"Pipeline completed: Splits → Feature Lines → Node Adjacency → PI Points → Error Highlighting\n");
                GradingFeatureLinesLogger.Debug($"Lot lines events have been set up, dictionary updated, and JSON exported.\n");
            }
            else
            {
                GradingFeatureLinesLogger.Debug($"\nNo elements found to process.\n");
            }

            SendProgress("Feature Line Check Complete", 100, new Dictionary<string, object> { { "status", "Done" }, { "totalLotLines", totalProcessed }, { "youAreIn", this.GetType().Name } });
        }
        catch (Exception ex)
        {
            // Exceptions from every step end up here, including those the helper methods have
            // already logged and rethrown, so they are logged a second time before the run is
            // reported failed at 100 and rethrown.
            GradingFeatureLinesLogger.Debug($"\nError during feature line check: {ex.Message}\n");
            SendProgress("Feature Line Check Failed", 100);
            throw;
        }
    }

    /// <summary>
    /// Builds a SiteModel from the site manager's selected site. It returns null when there is no
    /// manager, no selected site, or reading the site throws, and only that last case also warns
    /// the user in the editor.
    /// </summary>
    private SiteModel GetSiteModel()
    {
        try
        {
            var selectedSite = _siteManager?.SelectedSite;
            if (selectedSite != null)
            {
                var selectedSiteModel = new SiteModel
                {
                    Name = selectedSite.Name,
                    ObjectId = selectedSite.ObjectId
                };
                GradingFeatureLinesLogger.Debug($"\nUsing selected site: {selectedSite.Name}\n");
                return selectedSiteModel;
            }
            else
            {
                GradingFeatureLinesLogger.Debug($"\nWarning: No site selected. Feature lines will be created without site context.\n");
                return null;
            }
        }
        catch (Exception ex)
        {
            _commandEditor?.WriteMessage($"\nWarning: Could not get site model: {ex.Message}\n");
            GradingFeatureLinesLogger.Debug($"\nWarning: Could not get site model: {ex.Message}\n");
            return null;
        }
    }

    /// <summary>
    /// Uses one FeatureLinesHandler in two modes: Handle sets the operation and ExecuteAction
    /// carries it out, first gathering all feature lines and then creating them. The ref parameter
    /// then hands the handler's elements back to the caller, and errors are logged and rethrown.
    /// </summary>
    private void ProcessFeatureLines(ref BlockLotElements blockLotElements, SiteModel selectedSiteModel)
    {
        try
        {
            GradingFeatureLinesLogger.Debug($"\nCreating feature lines...\n");
            
            var site = _siteManager?.GetSite(selectedSiteModel?.Name);
            var featureLinesHandler = new FeatureLinesHandler(blockLotElements, site, _siteManager);
            featureLinesHandler.Handle(FeatureLineProcessType.GetAllFeatureLines);
            featureLinesHandler.ExecuteAction();
            featureLinesHandler.Handle(FeatureLineProcessType.CreateFeatureLine);
            featureLinesHandler.ExecuteAction();
            blockLotElements = featureLinesHandler.BlockLotElements;
            
            GradingFeatureLinesLogger.Debug($"Feature lines processing completed.\n");
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\nError during feature lines processing: {ex.Message}\n");
            throw;
        }
    }

    /// <summary>
    /// Adds PI points with a new handler built from the elements as the earlier steps left them, so
    /// in ExecuteAction it runs after feature line creation and adjacency. The site is looked up
    /// again by name, and errors are logged and rethrown.
    /// </summary>
    private void ProcessPiPoints(ref BlockLotElements blockLotElements, SiteModel selectedSiteModel)
    {
        try
        {
            GradingFeatureLinesLogger.Debug($"\nAdding PI points to feature lines...\n");
            
            var site = _siteManager?.GetSite(selectedSiteModel?.Name);
            var featureLinesHandler = new FeatureLinesHandler(blockLotElements, site, _siteManager);
            featureLinesHandler.Handle(FeatureLineProcessType.AddPiPoints);
            featureLinesHandler.ExecuteAction();
            blockLotElements = featureLinesHandler.BlockLotElements;
            
            GradingFeatureLinesLogger.Debug($"PI points processing completed.\n");
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\nError during PI points processing: {ex.Message}\n");
            throw;
        }
    }
}
