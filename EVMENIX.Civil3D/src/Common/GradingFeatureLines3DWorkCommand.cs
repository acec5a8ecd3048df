using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Commands.Production;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Services;
using Commands.Production;
using Core;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The ribbon's 3D Checks command (<c>3DLINEWORK</c>): gives the lot line work its elevations
    /// from the road surfaces, curbs, right of way and edge of pavement, with graph approval, after
    /// the 2D checks. Interactive runs open the 3D wizard; a wizard send (RunWorkOnly together with
    /// SkipValidation) runs the work directly with the wizard's pending payload.
    /// </summary>
    public class GradingFeatureLines3DWorkCommand : BaseCommand
    {
        public const string Parameter = "3DLINEWORK ";
        public const string Title = "3D Checks";
        public const string Content = "Assign elevations to the lot line work from the road surfaces and road lines.";
        public const string ExpandedContent = "Combine road surfaces, collect curb, right of way and edge of pavement elevations, extend naked nodes and give the lot line feature lines their elevations.";
        public const string SmallIcon = "Icons/lot-doctor-small.ico";
        public const string LargeIcon = "Icons/lot-doctor-large.ico";

        /// <summary>
        /// The wizard page the interactive run opens (the same one web ProceedTo3D opens), with
        /// "?returning=true" for a drawing that has finished the wizard before.
        /// </summary>
        private const string WizardRoute = "wizard/3d-checks/site-configuration";

        protected override List<SettingModel> InitializeSettings()
        {
            // The unclassified output folder defaults to the user's desktop, as in the 2D command.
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
        /// When true, bypasses the 3D prerequisite check and opens the wizard directly.
        /// </summary>
        public static bool SkipValidation { get; set; } = false;

        /// <summary>
        /// When true (along with SkipValidation), runs the work directly without the wizard UI.
        /// </summary>
        public static bool RunWorkOnly { get; set; } = false;

        [CommandMethod(Parameter)]
        public void ExecuteGradingFeatureLines3DCommand()
        {
            var doc = DocumentManager.ActiveDocument;

            // The pre-file-check gate runs before anything else, wizard sends included.
            var gate = GradingCommandValidationHelper.ValidatePreFileCheckPrerequisite(
                doc, GatedCommand.LineWork3D);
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

            GradingStateManager.FormTitle = Title;
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            GradingStateManager.SetFormParameter(doc, Parameter);

            if (RunWorkOnly && SkipValidation)
            {
                try
                {
                    var work = CreateDirectWork(doc, _settings);

                    var asyncOperationWithUI = new AsyncTask(() => RunDirectWork(work));
                    asyncOperationWithUI.OnStartOperationWithUIAsync();

                    // Signal to the wizard that command execution is starting.
                    WebSocketServerManager.Server?.SendProgress(GetType().Name);
                }
                finally
                {
                    // The flags are one-shot; otherwise the next 3DLINEWORK would stay silent.
                    RunWorkOnly = false;
                    SkipValidation = false;
                }
            }
            else
            {
                var asyncOperationWithUI = new AsyncTask(() => RunInteractive(doc));
                asyncOperationWithUI.OnStartOperationWithUIAsync();
            }
        }

        /// <summary>
        /// Builds the work for a wizard send: the wizard's pending layer payload (when there is
        /// one) and the pending project name (never overwriting a name the work already has).
        /// </summary>
        internal static GradingFeatureLines3DWork CreateDirectWork(Document doc, List<SettingModel> settings)
        {
            var work = new GradingFeatureLines3DWork(doc, settings);

            var wizardPayload = WizardStateService.GetPendingWizard2DPayload(doc);
            if (wizardPayload != null)
            {
                work.ApplyWizardPayload(wizardPayload);
            }

            var pendingProjectName = WizardStateService.GetAndClearPendingProjectName(doc);
            if (!string.IsNullOrEmpty(pendingProjectName) && string.IsNullOrEmpty(work.ProjectName))
            {
                work.ProjectName = pendingProjectName;
                work.SetProjectNameInFileOperations();
            }

            return work;
        }

        /// <summary>
        /// Runs the 3D work without the wizard: layer requirements, then the operations when the
        /// requirements leave the work executable.
        /// </summary>
        internal static void RunDirectWork(GradingFeatureLines3DWork work)
        {
            // The wizard handles layer selection, so the legacy Layer Name Review stays closed.
            work.OpenWizardInsteadOfLayerNameReview = true;

            try
            {
                work.CheckForLayersRequirements();

                if (work.CanExecuteAfterValidation)
                {
                    work.RunGradingFeatureLinesOperations();
                }
            }
            finally
            {
                // The web send (Run3D) turned document activation off until the run ends,
                // whether it failed or not.
                DocumentActivationManager.Enable();
            }
        }

        /// <summary>
        /// Interactive path: layer requirements, the 3D prerequisites (unless SkipValidation),
        /// then the 3D wizard in the progress palette.
        /// </summary>
        private void RunInteractive(Document doc)
        {
            var work = new GradingFeatureLines3DWork(doc, _settings);
            work.OpenWizardInsteadOfLayerNameReview = true;

            work.CheckForLayersRequirements();

            if (!work.CanExecuteAfterValidation) return;

            if (!SkipValidation)
            {
                var validationResult = GradingCommandValidationHelper.Validate3DWorkPrerequisites(doc);
                if (!validationResult.IsValid)
                {
                    GradingFeatureLinesLogger.Debug($"\n{validationResult.ErrorMessage.Replace("\n\n", " ")}\n");

                    if (validationResult.HoldUpModal != null)
                    {
                        GradingCommandValidationHelper.LaunchHoldUpModal(doc, validationResult);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(
                            validationResult.ErrorMessage,
                            validationResult.ErrorTitle,
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    }
                    return;
                }
            }
            else
            {
                GradingFeatureLinesLogger.Debug("\nSkipping validation - opening wizard.\n");
            }

            var wizardViewModel = new WizardViewModel();
            var form = new Web2ViewControl(wizardViewModel,
                WizardStateService.HasCompletedWizardOnce(doc) ? WizardRoute + "?returning=true" : WizardRoute);

            string fileName = WindowFocusHelper.GetC3DFileName();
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
        }
    }
}
