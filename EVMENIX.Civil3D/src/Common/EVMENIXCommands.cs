/*
 * Creates one instance of each ribbon command and groups them into the lists used per tab.
 * Building each instance runs the BaseCommand constructor, so every command's default settings
 * exist as soon as this object is built. Every instance created here is placed in at least one
 * list.
 */
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common
{
    public class EVMENIXCommands
    {
        /// <summary>
        /// The setters are private, so each list reference is fixed by the constructor, though the
        /// lists themselves remain mutable.
        /// </summary>
        public List<BaseCommand> PreFileCheckCommands { get; private set; }
        public List<BaseCommand> CoreToolsCommands { get; private set; }
        public List<BaseCommand> GradingSettingsCommands { get; private set; }
        public List<BaseCommand> GradingToolsCommands { get; private set; }
        public List<BaseCommand> AccountCommands { get; private set; }

        public EVMENIXCommands()
        {
            // Initialize instances of commands classes here
            IntroCommand introCommand = new();
            LoginCommand loginCommand = new();
            BugReportCommand bugReportCommand = new();
            TestReportCommand testReportCommand = new();
            TestingFilesCommand wizardTesterCommand = new();
            LotBlockGradingCommand lotBlockGradingCommand = new();
            GlobalSettingsCommand globalSettingsCommand = new();
            GradingFeatureLines2DWorkCommand gradingFeatureLines2DCommand = new();
            GradingFeatureLines3DWorkCommand gradingFeatureLines3DCommand = new();
            Commands.Standalone.PreFileCheck.PreFileCheckCommand preFileCheckCommand = new();
            CheckUpdatesCommand checkUpdatesCommand = new();
            GradingSettingsCommand gradingSettingsCommand = new();
            LotPresetsCommand lotPresetsCommand = new();
            ZonePresetsCommand zonePresetsCommand = new();

            // Group the commands by tab and add them to their respective lists
            PreFileCheckCommands = new List<BaseCommand>
            {
                preFileCheckCommand
            };

            // The same lotBlockGradingCommand object is also the only entry in
            // GradingToolsCommands, so both tabs share one instance and its settings.
            CoreToolsCommands = new List<BaseCommand>
            {
                gradingFeatureLines2DCommand,
                gradingFeatureLines3DCommand,
                lotBlockGradingCommand
            };

            GradingToolsCommands = new List<BaseCommand>
            {
                lotBlockGradingCommand
            };

            // Consumers see the commands in list order.
            GradingSettingsCommands = new List<BaseCommand>
            {
                gradingSettingsCommand,
                globalSettingsCommand,
                zonePresetsCommand,
                lotPresetsCommand
            };

            // Six account and utility commands share this tab, including the testing and update
            // checks.
            AccountCommands = new List<BaseCommand>
            {
                loginCommand,
                bugReportCommand,
                testReportCommand,
                wizardTesterCommand,
                introCommand,
                checkUpdatesCommand
            };
        }
    }
}
