using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Commands.Production;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using Commands.Production;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Opens the lot and zone grading page (lot-block-v2) for the active drawing. The page shows
    /// the drawing's lot/block data and sends its graded lots back for the export to CAD.
    /// </summary>
    public class LotBlockGradingCommand : BaseCommand
    {
        public const string Parameter = "LOTZONEGRADING ";
        public const string Title = "Lot & Zone Grading";
        public const string Content = "Grade lots and zones and export the result to the drawing.";
        public const string ExpandedContent = "Open the grading page to grade lots and zones, then export feature lines, surfaces, curbs, swales, setbacks, walls and labels to Civil 3D.";
        public const string SmallIcon = "Icons/lot-zone-grading-small.ico";
        public const string LargeIcon = "Icons/lot-zone-grading-large.ico";

        /// <inheritdoc />
        public override string CommandTitle => Title;

        /// <inheritdoc />
        public override string CommandContent => Content;

        /// <inheritdoc />
        public override string CommandExpandedContent => ExpandedContent;

        /// <inheritdoc />
        public override string CommandLargeIcon => LargeIcon;

        /// <inheritdoc />
        public override string CommandSmallIcon => SmallIcon;

        /// <inheritdoc />
        public override string CommandParameter => Parameter;

        /// <inheritdoc />
        public override bool IsWizardStep => true;

        /// <summary>
        /// When true (set by the page's OpenGrading message), the grading prerequisites are not
        /// checked again and the grading page opens directly. One-shot: reset on every run.
        /// </summary>
        public static bool SkipValidation { get; set; } = false;

        [CommandMethod(Parameter)]
        public void ExecuteLotBlockGradingCommand()
        {
            var doc = DocumentManager.ActiveDocument;

            // Centralized pre-file-check gate; on failure the hold-up modal is shown.
            var gate = GradingCommandValidationHelper.ValidatePreFileCheckPrerequisite(
                doc, GatedCommand.Grading);
            if (!gate.IsValid)
            {
                SkipValidation = false;
                GradingCommandValidationHelper.LaunchHoldUpModal(doc, gate);
                return;
            }

            GradingStateManager.FormTitle = Title;
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            GradingStateManager.SetFormParameter(doc, Parameter);

            bool skipValidation = SkipValidation;
            // The flag is consumed by this run so the next ribbon click validates again.
            SkipValidation = false;

            if (!skipValidation)
            {
                var validationResult = GradingCommandValidationHelper.ValidateGradingPrerequisites(doc);
                if (!validationResult.IsValid)
                {
                    GradingFeatureLinesLogger.Debug($"\n{validationResult.ErrorMessage?.Replace("\n\n", " ")}\n");
                    if (validationResult.HoldUpModal != null)
                    {
                        GradingCommandValidationHelper.LaunchHoldUpModal(doc, validationResult);
                        return;
                    }

                    System.Windows.MessageBox.Show(
                        validationResult.ErrorMessage,
                        validationResult.ErrorTitle,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                GradingFeatureLinesLogger.Debug("\nSkipping validation - opening lot and zone grading.\n");
            }

            OpenGradingPage(doc);
        }

        /// <summary>
        /// Opens the grading page with the project name the wizard saved in the drawing's JSON
        /// metadata.
        /// </summary>
        private static void OpenGradingPage(Document doc)
        {
            object? projectName = null;
            new GradingFeatureLineFilesOperations(doc).ReadFromJson()?.Metadata?.TryGetValue("ProjectName", out projectName);
            var viewModel = new LotBlockGradingViewModel(projectName?.ToString());
            var form = new Web2ViewControl(viewModel, ModalManager.LotBlockGrading.Path);

            string fileName = WindowFocusHelper.GetC3DFileName();
            string displayTitle = GradingStateManager.FormTitlesByFile.TryGetValue(fileName, out string? cachedTitle) && !string.IsNullOrEmpty(cachedTitle)
                ? cachedTitle
                : GradingStateManager.FormTitle;

            PaletteSetServices.ShowProgressPalette(displayTitle, form, true, 100, true, true);
        }
    }
}
