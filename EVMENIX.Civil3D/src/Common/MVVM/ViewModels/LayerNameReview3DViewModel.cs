/*
 * Runs the 3D layer-name review for whichever of two objects the constructor stored: a grading
 * feature-lines work object or a grading check command. Every branch checks the feature-lines
 * object first, so it wins if both are set. Process3DWorkflow first processes and refreshes the
 * layer selections, then asks that object to collect the selected layers. Each execute method then
 * awaits three steps in order (site model, then line work or check, then post-work review), and
 * logs any exception rather than rethrowing it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.MVVM.ViewModels.Base;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Contracts;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels;

public class LayerNameReview3DViewModel : BaseLayerNameReviewViewModel
{
    #region Properties
    /// <summary>
    /// Returns false for the 2D line-work flag, which marks this view model as the 3D variant.
    /// </summary>
    protected override bool _isLineWork2D => false;
    #endregion

    #region Constructors
    /// <summary>
    /// Leaves both held objects null, so the execute methods run no steps and Process3DWorkflow
    /// skips its collection call.
    /// </summary>
    public LayerNameReview3DViewModel() : base() { }

    public LayerNameReview3DViewModel(
        List<LayerModel> layers,
        List<LayerModel> surfaces,
        List<LayerModel> corridorFeatureLineLayers,
        List<LayerModel> existingBlockReferencesLayers,
        List<SiteModel> sites)
        : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites) { }

    // Constructor for GradingFeatureLinesWorkBase
    public LayerNameReview3DViewModel(
        GradingFeatureLinesWorkBase gradingFeatureLinesWorkBase,
        List<LayerModel> layers,
        List<LayerModel> surfaces,
        List<LayerModel> corridorFeatureLineLayers,
        List<LayerModel> existingBlockReferencesLayers,
        List<SiteModel> sites)
        : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
    {
        // Only the feature-lines object is set here, so the execute methods take the line-work
        // path.
        _gradingFeatureLinesWorkBase = gradingFeatureLinesWorkBase;
    }

    // Constructor for GradingFeatureLines3DCheck
    public LayerNameReview3DViewModel(
        BaseGradingCheckCommand baseGradingCheckCommand,
        List<LayerModel> layers,
        List<LayerModel> surfaces,
        List<LayerModel> corridorFeatureLineLayers,
        List<LayerModel> existingBlockReferencesLayers,
        List<SiteModel> sites)
        : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
    {
        // Only the check command is set here, so the execute methods take the check path.
        _baseGradingCheckCommand = baseGradingCheckCommand;
    }
    #endregion

    #region Protected Methods - Template Method Implementation
    /// <summary>
    /// Left empty on purpose, so 2D processing does nothing in this class.
    /// </summary>
    protected override void Process2DWorkflow()
    {
        // 3D ViewModel doesn't handle 2D workflow
    }

    protected override void Process3DWorkflow()
    {
        // Selections are processed and the selected-layer list is refreshed before the collection
        // call below, so the held object reads the user's current choices.
        Process3DLayerSelections();
        UpdateAllSelectedLayers();

        // Automatically collect selected layers from ViewModel
        if (_gradingFeatureLinesWorkBase != null)
        {
            // If both objects were set, only this one would collect, because the else-if skips the
            // check command.
            _gradingFeatureLinesWorkBase.CollectSelectedLayersFromViewModal();
        }
        else if (_baseGradingCheckCommand != null)
        {
            _baseGradingCheckCommand.CollectSelectedLayersFromViewModal();
        }
    }

    /// <summary>Execute the command async callback Local to the open Window</summary>
    public async void ExecuteCommand()
    {
        // Check which specific workflow we're using (intentionally async void for UI event handler)
        if (_gradingFeatureLinesWorkBase != null)
        {
            // The awaited workflow catches and logs its own step failures, but callers of this
            // async void method cannot await it or learn when it finishes.
            await ExecuteGradingFeatureLinesWorkflow();
        }
        else if (_baseGradingCheckCommand != null)
        {
            await ExecuteGradingCheckWorkflow();
        }
    }

    private async Task ExecuteGradingFeatureLinesWorkflow()
    {
        // Each step is awaited before the next starts, so line work begins only after the site
        // model step finishes; an exception skips the remaining steps.
        try
        {
            // For Grading Feature Lines: GetSiteModel → LineWork → PostReview
            await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
            // Line work runs before the post-work review, so the review sees its results.
            await new AsyncTask(RunGradingFeatureLines3DLineWork).OnStartOperationWithUIAsync();
            await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();
        }
        catch (System.Exception ex)
        {
            string workflowDescription = "Failed to Run Grading Feature Lines 3D Operations Checker";
            GradingFeatureLinesLogger.Debug("RunGradingFeatureLines3DOperations", workflowDescription, ex);
        }
    }

    private async Task ExecuteGradingCheckWorkflow()
    {
        // Same ordering as the feature-lines path, with the check step in the middle.
        try
        {
            // For Grading Check: GetSiteModel → Check → PostReview  
            await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
            await new AsyncTask(RunGradingFeatureLines3DCheck).OnStartOperationWithUIAsync();
            await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();
        }
        catch (System.Exception ex)
        {
            string workflowDescription = "Failed to Run Grading Feature Lines 3D Operations Checker";
            GradingFeatureLinesLogger.Debug("RunGradingFeatureLines3DOperations", workflowDescription, ex);
        }
    }

    private void RunGradingFeatureLines3DCheck()
    {
        // Null-conditional call, so this does nothing when no check command was given.
        _baseGradingCheckCommand?.Check();
    }

    private void RunGradingFeatureLines3DLineWork()
    {
        // Null-conditional call, so this does nothing when no feature-lines object was given.
        _gradingFeatureLinesWorkBase?.RunGradingFeatureLinesOperations();
    }

    private void Process3DLayerSelections()
    {
        ProcessLayerSelections();
    }
    public override async Task ExecuteCommandAsync()
    {
        try
        {
            // Follows the same three-step order as ExecuteCommand, but its middle steps are
            // RunGradingFeatureLinesWork and RunGradingFeatureLinesCheck, not the local 3D
            // methods.
            if (_gradingFeatureLinesWorkBase != null)
            {
                await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
                await new AsyncTask(RunGradingFeatureLinesWork).OnStartOperationWithUIAsync();
                await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();
            }
            else if (_baseGradingCheckCommand != null)
            {
                await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
                await new AsyncTask(RunGradingFeatureLinesCheck).OnStartOperationWithUIAsync();
                await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();
            }
        }
        catch (System.Exception ex)
        {
            // The exception is logged and swallowed, so the returned task completes normally even
            // when a step fails.
            GradingFeatureLinesLogger.Debug("RunGradingFeatureLines3DOperations", GetWorkflowDescription(), ex);
        }
    }

    /// <summary>
    /// The same text the ExecuteCommand helpers log inline.
    /// </summary>
    protected override string GetWorkflowDescription() => "Failed to Run Grading Feature Lines 3D Operations Checker";
    #endregion
}
