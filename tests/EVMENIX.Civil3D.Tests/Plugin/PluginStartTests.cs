using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Windows;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Commands.Standalone.PreFileCheck;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Plugin;

/// <summary>
/// The stand-in host is one per process: its command table and its active document are shared.
/// Tests that load or shut down the plug-in, or add, activate or close documents, share this
/// collection so they do not run at the same time.
/// </summary>
[CollectionDefinition(Name)]
public class StandInHostCollection
{
    public const string Name = "StandInHost";
}

/// <summary>
/// The plug-in's start: the host loads it, its typed commands are registered, the ribbon's buttons
/// send their commands to the active drawing, and the host's shutdown terminates it.
/// </summary>
[Collection(StandInHostCollection.Name)]
public class PluginStartTests
{
    [Fact]
    public void StartRegistersTheCommandsOfEveryRibbonButtonAndAButtonSendsItsCommandToTheActiveDrawing()
    {
        string flagPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LORDETEC", "Civil3D", "use-local-frontend.flag");

        StandInHost.LoadPlugin(typeof(EVMENIXApplication).Assembly);
        try
        {
            // The pre file check beta is off by default: the gate holds nothing up.
            Assert.False(PreFileCheckGateCore.EnforceOnGatedCommands);
            var panels = EVMENIXApplication.BuildPanels(new EVMENIXCommands());
            foreach (BaseCommand command in panels.SelectMany(panel => panel.Commands))
            {
                Assert.Contains(command.CommandParameter.Trim(), StandInHost.CommandNames);
            }

            // The tab itself is built with WPF types, which do not load here: the start logs the
            // failure and the host goes on.
            RibbonServices.CreateRibbon();

            BaseCommand twoDChecks = panels.Single(panel => panel.PanelTitle == EVMENIXApplication.CoreToolsPanelTitle).Commands[0];
            var document = Application.DocumentManager.Add(new Database());
            new RibbonButton { CommandParameter = twoDChecks.CommandParameter, CommandHandler = new CommandHandler() }.Execute();

            Assert.Equal(new[] { "2DLINEWORK " }, document.PendingInput);
#if DEBUG
            Assert.True(File.Exists(flagPath));
#endif
        }
        finally
        {
            StandInHost.Shutdown();
        }

        // Terminate, called by the host's shutdown, takes back the debug build's local-frontend flag.
        Assert.False(File.Exists(flagPath));
    }

    [Fact]
    public void WithThePreFileCheckBetaSetTheStartHoldsTheGatedCommandsBehindTheCheck()
    {
        string settingsPath = DesktopHostPaths.GetEnvironmentSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, $$"""{ "{{PreFileCheckCommand.FeatureFlagKey}}": true }""");
        try
        {
            StandInHost.LoadPlugin(typeof(EVMENIXApplication).Assembly);
            Assert.True(PreFileCheckGateCore.EnforceOnGatedCommands);
        }
        finally
        {
            StandInHost.Shutdown();
            File.Delete(settingsPath);
            PreFileCheckGateCore.EnforceOnGatedCommands = false;
        }
    }
}
