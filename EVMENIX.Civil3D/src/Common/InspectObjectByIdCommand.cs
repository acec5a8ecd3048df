/*
 * Adds a command that opens the inspect-by-ID dialog for the active drawing. The dialog is bound
 * to the session CadCommandGate returns for that document. The dialog is modal, so
 * ExecuteCommandAsync finishes only after the user closes it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Helpers;

namespace EVMENIX.Civil3D.Common
{

    internal class InspectObjectByIdCommand : BaseCommand
    {
        public const string Parameter = "INSPECTOBJECTBYID ";

        public const string Title = "Inspect Object By ID";

        public const string Content = "This is a command to inspect an object by id";

        public const string ExpandedContent = "This is a command to inspect an object by id";

        public const string SmallIcon = "Icons/command_smallicon.ico";

        public const string LargeIcon = "Icons/command_largeicon.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => "This is a command to inspect an object by id";

        public override string CommandExpandedContent => "This is a command to inspect an object by id";

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;


        public override string CommandParameter => Parameter;

        [CommandMethod(Parameter)]
        public void ExecuteInspectObjectByIdCommand()
        {
            // Call the base class method to execute the command
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // ShowDialog blocks until the window closes, so the base class records
            // "base-command-run-dispatched" only afterwards.
            var inspector = new MVVM.Views.InspectObjectByIdView(CadCommandGate.GetSession(doc));
            inspector.ShowDialog();
        }
    }
}
