using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Opens the bug report page ("bug-report"). Its view model attaches the support bundle, the
    /// report context and the saved drawing (up to the upload limit); the page uploads them.
    /// </summary>
    public class BugReportCommand : BaseCommand
    {
        public const string Parameter = "BUGREPORT ";

        public const string Title = "Bug Report";

        public const string Content = "Report a problem to LORDETEC";

        public const string ExpandedContent = "Describe the problem; the saved drawing and the diagnostics of this session are attached to the report";

        public const string SmallIcon = "Icons/bug-small.ico";

        public const string LargeIcon = "Icons/bug-large.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        [CommandMethod(Parameter)]
        public void ExecuteBugReportCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            ModalManager.InitializeModal(new BugReportViewModel(), ModalManager.BugReport.Path!);
        }
    }
}
