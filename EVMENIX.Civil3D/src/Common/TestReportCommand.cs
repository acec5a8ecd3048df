/*
 * Registers an AutoCAD command whose handler just hands off to the base command's ExecuteCommand.
 * Its Run override ignores the document it is given and opens the test report modal with a new
 * view model. The constants supply the command name and the title, descriptions and icons that the
 * base class reads through its overridden properties.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Opens the test report page ("test-report"). Its view model answers the page's
    /// requestTestReportContext with the versions, hardware, drawing and wizard state.
    /// </summary>
    public class TestReportCommand : BaseCommand
    {
        public const string Parameter = "TESTREPORT ";

        public const string Title = "Test Report";

        public const string Content = "Report the result of a test run";

        public const string ExpandedContent = "Send a test report with the plug-in and Civil 3D versions, the hardware and the drawing's processing context";

        public const string SmallIcon = "Icons/command_smallicon.ico";

        public const string LargeIcon = "Icons/command_largeicon.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        [CommandMethod(Parameter)]
        public void ExecuteTestReportCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // The null-forgiving operator asserts that the modal's path is set; a null path is not
            // checked here.
            ModalManager.InitializeModal(new TestReportViewModel(), ModalManager.TestReport.Path!);
        }
    }
}
