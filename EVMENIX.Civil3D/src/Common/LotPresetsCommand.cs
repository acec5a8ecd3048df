using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Opens the lot presets page of the settings ("settings/lot-presets"), where grading
    /// presets are associated with lots. Like the other settings commands it opens a page under
    /// the settings path; the page's view model is the preset association view model.
    /// </summary>
    public class LotPresetsCommand : BaseCommand
    {
        public const string Parameter = "LOTPRESETS ";

        public const string Title = "Lot Presets";

        public const string Content = "Configure the grading presets of lots";

        public const string ExpandedContent = "Review and edit the grading presets and associate them with lots";

        public const string SmallIcon = "Icons/grading-settings-small.ico";

        public const string LargeIcon = "Icons/grading-settings-large.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        [CommandMethod(Parameter)]
        public void ExecuteLotPresetsCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            ModalManager.InitializeModal(new PresetAssociationViewModel(), ModalManager.Settings.Path + "/lot-presets");
        }
    }
}
