/*
 * Adds the GRADINGCONSTRAINTS command, which builds a GlobalSettings for the geometry section of
 * the modal settings path. It stores that object in the shared
 * GradingStateManager.GradingConstraints before executing it. GradingSettingsCommand writes the
 * same field, so the most recent of the two commands determines what it holds.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Managers;
using Commands.Production;

namespace EVMENIX.Civil3D.Common
{
    public class GlobalSettingsCommand : BaseCommand
    {
        public const string Parameter = "GRADINGCONSTRAINTS ";

        public const string Title = "Geometry Settings";

        public const string Content = "Configure default geometry preparation rules";

        public const string ExpandedContent = "Review and edit geometry preparation defaults before grading";

        public const string SmallIcon = "Icons/geometry-settings-small.ico";

        public const string LargeIcon = "Icons/geometry-settings-large.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandExpandedContent => ExpandedContent;


        public override string CommandParameter => Parameter;


        [CommandMethod(Parameter)]
        public void ExecuteGlbalSettingsCommand()
        {
            // Call the base class method to execute the command
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // The path is joined with a forward slash, e.g. "C:\S" becomes "C:\S/geometry";
            // ModalManager.Settings is read after ExecuteCommandAsync has constructed a
            // ModalManager.
            GradingStateManager.GradingConstraints = new GlobalSettings(doc, ModalManager.Settings.Path + "/geometry");
            GradingStateManager.GradingConstraints.Execute();
        }
    }
}
