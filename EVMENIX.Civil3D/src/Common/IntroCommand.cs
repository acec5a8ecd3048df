/*
 * Registers the INTRO command and supplies the title, descriptions, icons and parameter that
 * BaseCommand reads through its overrides; running the command opens the intro view model in a
 * modal window.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Opens the introduction page ("intro"), which walks a new user through the tools.
    /// </summary>
    public class IntroCommand : BaseCommand
    {
        /// <summary>
        /// The trailing space is part of the value; the same string is given to CommandMethod and
        /// returned as CommandParameter.
        /// </summary>
        public const string Parameter = "INTRO ";

        public const string Title = "Intro";

        public const string Content = "Open the introduction to the LORDETEC tools";

        public const string ExpandedContent = "Walk through what each tool on this tab does and the order to use them in";

        public const string SmallIcon = "Icons/command_smallicon.ico";

        public const string LargeIcon = "Icons/command_largeicon.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        [CommandMethod(Parameter)]
        public void ExecuteIntroCommand()
        {
            // The command goes through the base class's ExecuteCommand rather than calling Run
            // directly.
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // The null-forgiving operator only silences the nullable warning and adds no runtime
            // check on Intro.Path.
            ModalManager.InitializeModal(new IntroViewModel(), ModalManager.Intro.Path!);
        }
    }
}
