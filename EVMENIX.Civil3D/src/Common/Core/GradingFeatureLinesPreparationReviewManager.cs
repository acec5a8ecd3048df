using System.Collections.Generic;
using System.Linq;
using Commands.Production;
using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Core
{
    /// <summary>
    /// Opens the review of a finished grading run: builds the issue report of the processed
    /// geometry and shows it in the review palette, or does nothing when there is no issue to
    /// review. Built for either a work run (2D/3D line work) or a standalone check.
    /// </summary>
    public class GradingFeatureLinesPreparationReviewManager
    {
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private readonly Dictionary<string, List<GeometryWrapperBase>> _blockLotObjectsDict;
        private readonly ProcessType _processType;
        private readonly string _projectName;
        private readonly LabelManager _labelManager;

        /// <summary>
        /// For a line work run; blockLotObjectsDict may be null before the run has produced geometry.
        /// </summary>
        public GradingFeatureLinesPreparationReviewManager(GradingFeatureLinesWorkBase workBase, Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            _blockLotObjectsDict = blockLotObjectsDict;
            _processType = workBase is global::Core.GradingFeatureLines2DWork ? ProcessType.LineWork2D : ProcessType.LineWork3D;
            _projectName = workBase?.ProjectName ?? string.Empty;
            _labelManager = workBase?.LabelManager;
        }

        /// <summary>
        /// For a standalone check, reviewed as its own check: the last of its checks in execution
        /// order, since the extensions check also runs the feature line steps.
        /// </summary>
        public GradingFeatureLinesPreparationReviewManager(BaseGradingCheckCommand checkCommand, Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            _blockLotObjectsDict = blockLotObjectsDict;
            _processType = ProcessTypeHelper.GetCheckProcessTypesInOrder(checkCommand.ProcessTypes).Last();
            _projectName = checkCommand?.ProjectName ?? string.Empty;
            _labelManager = checkCommand?.LabelManager;
        }

        /// <summary>
        /// Builds the review view model and shows it in the review palette.
        /// </summary>
        public void InitializeReviewViewModel()
        {
            if (_blockLotObjectsDict == null || _blockLotObjectsDict.Count == 0)
            {
                _logger.LogOperation("PreparationReview.Initialize", "No processed geometry to review");
                return;
            }

            var reviewViewModel = new GradingFeatureLinesReviewViewModel(_blockLotObjectsDict, _processType, _projectName, _labelManager);
            reviewViewModel.BuildGradingFeatureLinesReport();

            if (!reviewViewModel.CanExecute)
            {
                _logger.LogOperation("PreparationReview.Initialize", "Review not opened: no issues found");
                GradingFeatureLinesLogger.Debug("\nNo issues found to review.\n");
                return;
            }

            var web2View = new Web2ViewControl(reviewViewModel, ModalManager.GradingPreparationReview.Path);

            // A title stored for this drawing's file wins over the shared form title.
            string fileNameKey = WindowFocusHelper.GetC3DFileName();
            string formTitle = GradingStateManager.FormTitlesByFile.TryGetValue(fileNameKey, out var title) && !string.IsNullOrEmpty(title)
                ? title
                : GradingStateManager.FormTitle;

            PaletteSetServices.ShowProgressPalette(formTitle, web2View, false, 100, true, true);

            _logger.LogOperation("PreparationReview.Initialize", "Review palette opened",
                new Dictionary<string, object> { ["ProcessType"] = _processType.ToString() });
        }
    }
}
