using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Configuration;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Opens the testing files in the desktop companion: the companion's hosted testing-files page
    /// lists the test drawings, downloads one and opens it in the Civil 3D release this plug-in runs
    /// in (passed as --civil-year).
    /// </summary>
    public class TestingFilesCommand : BaseCommand
    {
        public const string Parameter = "TESTINGFILES ";

        public const string Title = "Testing Files";

        public const string Content = "Open the testing files in the LORDETEC Desktop Companion";

        public const string ExpandedContent = "List the test drawings, download one and open it in this Civil 3D release";

        public const string SmallIcon = "Icons/command_smallicon.ico";

        public const string LargeIcon = "Icons/command_largeicon.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        /// <summary>
        /// The page opens in the desktop companion, not in a plug-in window.
        /// </summary>
        protected override bool ShouldTrackCommandWindow => false;

        [CommandMethod(Parameter)]
        public void ExecuteTestingFilesCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            DesktopCompanionLauncher.LaunchRoute(DesktopCompanionLauncher.OpenTestingFilesArgument, GetCivilYear());
        }

        /// <summary>
        /// The release year of the running Civil 3D (2026 for R25.1), or null when the host's
        /// version is unknown, in which case the companion chooses.
        /// </summary>
        internal static int? GetCivilYear()
        {
            return int.TryParse(WindowFocusHelper.GetC3DVersion(), out int year) ? year : null;
        }
    }
}
