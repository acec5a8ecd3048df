/*
 * Drives the 2D variant of the layer-name review view model, which runs one of two grading
 * workflows depending on which command object it was built with. If a feature-lines work object is
 * supplied, that path is chosen; otherwise, if a grading-check command is supplied, the check path
 * runs. Each workflow awaits three steps in order: get the site model, do the grading work or
 * check, then run the post-work review. Failures are caught and logged rather than rethrown.
 * Process2DWorkflow refreshes the selected layers before the chosen command collects them from the
 * view model.
 */
using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels.Base;
using EVMENIX.Civil3D.Contracts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public class LayerNameReview2DViewModel : BaseLayerNameReviewViewModel
    {
        /// <summary>
        /// Fixed to true, so base-class logic that reads this flag sees this view model as 2D line
        /// work.
        /// </summary>
        protected override Boolean _isLineWork2D => true;

        /// <summary>
        /// Sets neither command reference, so ExecuteCommand and ExecuteCommandAsync do nothing
        /// unless a reference is set elsewhere.
        /// </summary>
        public LayerNameReview2DViewModel()
        {
            
        }

        public LayerNameReview2DViewModel(
            List<Models.LayerModel> layers,
            List<Models.LayerModel> surfaces,
            List<Models.LayerModel> corridorFeatureLineLayers,
            List<Models.LayerModel> existingBlockReferencesLayers,
            List<Models.SiteModel> sites)
            : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
        }
        
        /// <summary>
        /// Stores only the feature-lines work object, which selects the feature-lines workflow in
        /// every dispatch below.
        /// </summary>
        public LayerNameReview2DViewModel(
            GradingFeatureLinesWorkBase gradingFeatureLinesWorkBase,
            List<Models.LayerModel> layers,
            List<Models.LayerModel> surfaces,
            List<Models.LayerModel> corridorFeatureLineLayers,
            List<Models.LayerModel> existingBlockReferencesLayers,
            List<Models.SiteModel> sites)
            : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
            _gradingFeatureLinesWorkBase = gradingFeatureLinesWorkBase;
        }
        /// <summary>
        /// Stores only the grading-check command, which is used when no feature-lines work object
        /// is set.
        /// </summary>
        public LayerNameReview2DViewModel(
            BaseGradingCheckCommand baseGradingCheckCommand,
            List<Models.LayerModel> layers,
            List<Models.LayerModel> surfaces,
            List<Models.LayerModel> corridorFeatureLineLayers,
            List<Models.LayerModel> existingBlockReferencesLayers,
            List<Models.SiteModel> sites)
            : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
            _baseGradingCheckCommand = baseGradingCheckCommand;
        }

        protected override void Process2DWorkflow()
        {
            // Selections are refreshed first, so the command that collects them afterwards reads
            // the current state.
            UpdateAllSelectedLayers();

            // Collect layers based on which command is set
            if (_gradingFeatureLinesWorkBase != null)
            {
                // The feature-lines branch is tested first, so if both references were set, the
                // check command would be skipped.
                _gradingFeatureLinesWorkBase.CollectSelectedLayersFromViewModal();
            }
            else if (_baseGradingCheckCommand != null)
            {
                _baseGradingCheckCommand.CollectSelectedLayersFromViewModal();
            }
        }

        /// <summary>
        /// Left empty, so the 3D path does no work in this 2D view model.
        /// </summary>
        protected override void Process3DWorkflow()
        {
        }

        /// <summary>
        /// Handles both grading workflows
        /// Workflow order:
        /// 1. Get Site Model (UI operation)
        /// 2. Grading Work/Check (UI operation)
        /// 3. Post Grading Work Review (UI operation)
        /// </summary>
        public async void ExecuteCommand()
        {
            // Declared async void, so callers cannot await it. Each workflow catches its own
            // exceptions. If neither reference is set, the method returns without doing anything.
            if (_gradingFeatureLinesWorkBase != null)
            {
                await ExecuteGradingFeatureLinesWorkflow();
            }
            else if (_baseGradingCheckCommand != null)
            {
                await ExecuteGradingCheckWorkflow();
            }
        }

        private async Task ExecuteGradingFeatureLinesWorkflow()
        {
            try
            {
                // Each step is awaited before the next one starts, so the site model exists before
                // the grading work and the review comes last. An exception in any step skips the
                // remaining steps.
                await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
                await new AsyncTask(RunGradingFeatureLines2DLineWork).OnStartOperationWithUIAsync();
                await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();
            }
            catch (Exception ex)
            {
                // The error is only logged at debug level and is not rethrown, so the caller gets
                // no sign of the failure.
                var message = "Failed to Run Grading Feature Lines Operations Checker";
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", message, ex);
            }
        }

        private async Task ExecuteGradingCheckWorkflow()
        {
            try
            {
                await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
                await new AsyncTask(RunGradingFeatureLinesCheck).OnStartOperationWithUIAsync();
                await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();
            }
            catch (Exception ex)
            {
                var message = "Failed to Run Grading Feature Lines Operations Checker";
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", message, ex);
            }
        }

        private void RunGradingFeatureLines2DLineWork()
        {
            // The null-conditional call makes this a no-op when no feature-lines work object was
            // given.
            _gradingFeatureLinesWorkBase?.RunGradingFeatureLinesOperations();
        }

        /// <summary>
        /// Executes the complete 2D grading workflow
        /// </summary>
        public override async Task ExecuteCommandAsync()
        {
            try
            {
                // Unlike ExecuteCommand, this path runs RunGradingFeatureLinesWork rather than
                // RunGradingFeatureLines2DLineWork for the middle step.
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
            catch (Exception ex)
            {
                // The log message comes from GetWorkflowDescription, so overriding that method
                // changes the logged text.
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLines2DOperations", GetWorkflowDescription(), ex);
            }
        }

        protected override string GetWorkflowDescription()
        {
            return "Failed to Run Grading Feature Lines 2D Operations Checker";
        }
    }
}
