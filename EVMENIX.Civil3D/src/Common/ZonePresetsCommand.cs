using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Opens the zone presets page of the settings ("settings/zone-presets"), where grading
    /// presets are associated with zones. Like the other settings commands it opens a page under
    /// the settings path; the page's view model is the preset association view model.
    /// </summary>
    public class ZonePresetsCommand : BaseCommand
    {
        public const string Parameter = "ZONEPRESETS ";

        public const string Title = "Zone Presets";

        public const string Content = "Configure the grading presets of zones";

        public const string ExpandedContent = "Review and edit the grading presets and associate them with zones";

        public const string SmallIcon = "Icons/grading-settings-small.ico";

        public const string LargeIcon = "Icons/grading-settings-large.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        [CommandMethod(Parameter)]
        public void ExecuteZonePresetsCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            ModalManager.InitializeModal(new PresetAssociationViewModel(), ModalManager.Settings.Path + "/zone-presets");
        }
    }
}
