using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using EVMENIX.Civil3D.Common.Commands.Production;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Contracts;
using Commands.Production;
using Core;
using System;
using System.Collections.Generic;
using System.Windows;

namespace EVMENIX.Civil3D.Common
{
    public class GradingFeatureLines2DWorkCommand : BaseCommand
    {
        public const string Parameter = "2DLINEWORK ";
        public const string Title = "2D Checks";
        public const string Content = "Validate and repair 2D lot geometry before grading.";
        public const string ExpandedContent = "Check node errors, validate feature lines, split geometry, and create feature lines to ready lots for grading.";
        public const string SmallIcon = "Icons/lot-doctor-small.ico";
        public const string LargeIcon = "Icons/lot-doctor-large.ico";

        protected override List<SettingModel> InitializeSettings()
        {
            // The unclassified output folder defaults to the user's desktop and is also used as
            // that setting's value.
            _unclassifiedJsonPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            return new List<SettingModel>
            {
                new SettingModel(LayerManager.LOTLINE_JSON_NAME, LayerManager.LOT_LINES_LAYER_PATTERN, LayerManager.LOT_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.CURB_JSON_NAME, LayerManager.CURB_LINES_LAYER_PATTERN, LayerManager.CURB_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, LayerManager.EOP_LINES_LAYER_PATTERN, LayerManager.EOP_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.EDGE_OF_SWALE_JSON_NAME, LayerManager.EOS_LINES_LAYER_PATTERN, LayerManager.EOS_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.RIGHT_OF_WAY_JSON_NAME, LayerManager.RW_LINES_LAYER_PATTERN, LayerManager.RW_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.ROAD_COMBO_JSON_NAME, LayerManager.ROADS_COMBO_LAYER_PATTERN, LayerManager.ROADS_COMBO_LAYER_PATTERN),
                new SettingModel(LayerManager.ROAD_CENTER_LINE_JSON_NAME, LayerManager.ROAD_CENTER_LINE_LAYER_PATTERN, LayerManager.ROAD_CENTER_LINE_LAYER_PATTERN),
                new SettingModel(LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName),
                new SettingModel(LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName),
                new SettingModel(LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName),
                new SettingModel(LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName),
                new SettingModel(LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName),
                new SettingModel("persistentFileId", "",""),
                new SettingModel("unclassified", _unclassifiedJsonPath, _unclassifiedJsonPath)
            };
        }

        /// <inheritdoc />
        public override string CommandTitle => Title;

        /// <inheritdoc />
        public override string CommandContent => Content;

        /// <inheritdoc />
        public override string CommandLargeIcon => LargeIcon;

        /// <inheritdoc />
        public override string CommandSmallIcon => SmallIcon;

        /// <inheritdoc />
        public override string CommandExpandedContent => ExpandedContent;

        /// <inheritdoc />
        public override string CommandParameter => Parameter;

        /// <inheritdoc />
        public override bool IsWizardStep => true;

        /// <summary>
        /// When true, bypasses validation checks and opens the wizard directly.
        /// </summary>
        public static bool SkipValidation { get; set; } = false;

        /// <summary>
        /// When true (along with SkipValidation), runs work directly without wizard UI.
        /// </summary>
        public static bool RunWorkOnly { get; set; } = false;

        [CommandMethod(Parameter)]
        public void ExecuteGradingFeatureLinesCommand()
        {
            var doc = DocumentManager.ActiveDocument;

            // Centralized pre-file-check gate; on failure the hold-up modal is shown.
            var gate = GradingCommandValidationHelper.ValidatePreFileCheckPrerequisite(
                doc, GatedCommand.LineWork2D);
            // A failed gate also clears both wizard flags so a pending one-shot run is not
            // replayed on the next invocation, and ends a web send's run: document activation,
            // turned off for it, is back on.
            if (!gate.IsValid)
            {
                SkipValidation = false;
                RunWorkOnly = false;
                DocumentActivationManager.Enable();
                GradingCommandValidationHelper.LaunchHoldUpModal(doc, gate);
                return;
            }

            // The title is set before ExecuteCommand so the base command and the form fallback
            // both see it.
            GradingStateManager.FormTitle = Title;
            ExecuteCommand();
        }


        protected override void Run(Document doc)
        {
            // Set the form parameter for state management
            GradingStateManager.SetFormParameter(doc, Parameter);

            // Check if this is a wizard send (wizard has already provided all needed data)
            if (RunWorkOnly && SkipValidation)
            {
                try
                {
                    // Create work instance
                    var work = new GradingFeatureLines2DWork(doc, _settings);

                    // Apply any pending wizard payload if present
                    var wizardPayload = Services.WizardStateService.GetPendingWizard2DPayload(doc);
                    // A payload is optional; without one the work runs with the command settings
                    // alone.
                    if (wizardPayload != null)
                    {
                        work.ApplyWizardPayload(wizardPayload);
                    }

                    // Apply pending project name
                    var pendingProjectName = Services.WizardStateService.GetAndClearPendingProjectName(doc);
                    // The pending project name is consumed even when unused, and it never
                    // overwrites a name the work already has.
                    if (!string.IsNullOrEmpty(pendingProjectName) && string.IsNullOrEmpty(work.ProjectName))
                    {
                        work.ProjectName = pendingProjectName;
                        work.SetProjectNameInFileOperations();
                    }

                    // Store in static state
                    GradingStateManager.GradingFeatureLines2DWorkInstance = work;

                    var asyncOperationWithUI = new AsyncTask(() =>
                    {
                        // Force wizard route: disables legacy Layer Name Review so that the wizard
                        // handles layer selection/creation.
                        work.OpenWizardInsteadOfLayerNameReview = true;

                        try
                        {
                            work.CheckForLayersRequirements();

                            // Operations run only if the layer requirement check left the work
                            // executable.
                            if (work.CanExecuteAfterValidation)
                            {
                                work.RunGradingFeatureLinesOperations();
                            }
                        }
                        finally
                        {
                            // The web send (Run2D) turned document activation off until the run
                            // ends, whether it failed or not.
                            DocumentActivationManager.Enable();
                        }
                    });

                    asyncOperationWithUI.OnStartOperationWithUIAsync();

                    // Signal to wizard that command execution is starting
                    WebSocketServerManager.Server?.SendProgress(GetType().Name);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // Always reset flags once we've consumed the one-shot "work" instance.
                    // Otherwise the next 2DLINEWORK invocation stays silent because
                    // RunWorkOnly is still true and no wizard opens.
                    RunWorkOnly = false;
                    SkipValidation = false;
                }
            }
            else
            {
                // Interactive path: the work instance stays local to this task and is not stored
                // in GradingStateManager.
                var asyncOperationWithUI = new AsyncTask(() =>
                {
                    // Create a local instance
                    var work = new GradingFeatureLines2DWork(doc, _settings);

                    // Force wizard route: disables legacy Layer Name Review so that the wizard
                    // handles layer selection/creation.
                    work.OpenWizardInsteadOfLayerNameReview = true;

                    work.CheckForLayersRequirements();

                    // If critical setup fails, stop immediately
                    if (!work.CanExecuteAfterValidation) return;

                    // Unless SkipValidation is set, check validation first
                    if (!SkipValidation)
                    {
                        // Central validation
                        var validationResult = Commands.Production.GradingCommandValidationHelper.Validate2DWorkPrerequisites(doc);
                        if (!validationResult.IsValid)
                        {
                            GradingFeatureLinesLogger.Debug($"\n{validationResult.ErrorMessage.Replace("\n\n", " ")}\n");

                            // A hold-up modal takes priority over the plain message box; both
                            // paths return without opening the wizard.
                            if (validationResult.HoldUpModal != null)
                            {
                                // Show modal to user (don't open wizard)
                                GradingCommandValidationHelper.LaunchHoldUpModal(doc, validationResult);
                                return;
                            }
                            else
                            {
                                // Show simple error dialog
                                System.Windows.MessageBox.Show(
                                    validationResult.ErrorMessage,
                                    validationResult.ErrorTitle,
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                        }
                    }
                    else
                    {
                        GradingFeatureLinesLogger.Debug("\nSkipping validation - opening wizard.\n");
                    }

                    // Open the wizard UI
                    var wizardViewModel = new WizardViewModel();
                    var view = "wizard/2d-checks/set-your-project_name";

                    // Add returning param if user has completed wizard before
                    if (Services.WizardStateService.HasCompletedWizardOnce(doc))
                    {
                        // Returning users get a query flag so the wizard can open in its returning
                        // state.
                        view += "?returning=true";
                    }

                    var form = new Web2ViewControl(wizardViewModel, view);

                    // Determine form title via the shared per-file title cache,
                    // falling back to the static FormTitle.
                    string fileName = WindowFocusHelper.GetC3DFileName();
                    // A cached title for the current file wins only when it is non-empty;
                    // otherwise the static FormTitle set by the command is used.
                    string displayTitle = GradingStateManager.FormTitlesByFile.TryGetValue(fileName, out string? cachedTitle) && !string.IsNullOrEmpty(cachedTitle)
                        ? cachedTitle
                        : GradingStateManager.FormTitle;

                    PaletteSetServices.ShowProgressPalette(
                        displayTitle,
                        form,
                        true,
                        100,
                        true,
                        true);
                });

                asyncOperationWithUI.OnStartOperationWithUIAsync();
            }
        }


    }
}
