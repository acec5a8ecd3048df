/*
 * Adds the GRADINGSETTINGS command. It differs from GlobalSettingsCommand only in metadata and in
 * pointing GlobalSettings at the grading section of the modal settings path. It replaces the
 * shared GradingStateManager.GradingConstraints with the new object and executes it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Managers;
using Commands.Production;
namespace EVMENIX.Civil3D.Common
{
    public class GradingSettingsCommand : BaseCommand
    {
        public const string Parameter = "GRADINGSETTINGS ";

        public const string Title = "Grading Settings";

        public const string Content = "Configure overall grading defaults and behaviors";

        public const string ExpandedContent = "Review and edit grading defaults such as slopes, setbacks, and constraints";

        public const string SmallIcon = "Icons/grading-settings-small.ico";

        public const string LargeIcon = "Icons/grading-settings-large.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;


        public override string CommandParameter => Parameter;


        [CommandMethod(Parameter)]
        public void ExecuteGradingSettingsCommand()
        {
            // Call the base class method to execute the command
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // Overwrites whatever GlobalSettingsCommand last stored; e.g. settings path "C:\S"
            // becomes "C:\S/grading".
            GradingStateManager.GradingConstraints = new GlobalSettings(doc, ModalManager.Settings.Path + "/grading");
            GradingStateManager.GradingConstraints.Execute();
        }
    }
}
