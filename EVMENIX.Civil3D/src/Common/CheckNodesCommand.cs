/*
 * Defines the node-check command: the command method resets the cancellation token, creates the
 * shared progress view if needed, shows it in a palette, resets it to zero and then calls
 * ExecuteCommand. Run stores the title in GradingStateManager, builds a CheckNodesGradingCommand
 * for the document and calls its InitializeValues. It then sends a progress message when a
 * WebSocket server exists. AutoCAD runtime exceptions are written to the command line and the
 * debug log, then rethrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using EVMENIX.Civil3D.Common.Loggers;
using System;
using Commands.Production;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.MVVM.Components;
using EVMENIX.Civil3D.Commands.Standalone;
using EVMENIX.Civil3D.Common.Services;
using Core;
using System.Windows.Threading;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common {
    public class CheckNodesCommand : BaseCommand {
        public const string Parameter = "CHECK_NODES ";
        public const string Title = "Check Nodes";
        public const string Content = "Check for nodes and nodes in lot lines";
        public const string ExpandedContent = "Execute node and node checks for lot lines intersections (2D & 3D)";
        public const string SmallIcon = "Icons/command_smallicon.ico";
        public const string LargeIcon = "Icons/command_largeicon.ico";
        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;
        protected override void Run(Document doc) {
            Editor ed = doc.Editor;

            try {
                // Execute the node and line checks for grading
                GradingFeatureLinesLogger.Debug($"\n=== Starting {GetType().Name} ===\n");
                // The title goes into shared static state rather than being passed to the grading
                // command.
                GradingStateManager.FormTitle = Title;
                CheckNodesGradingCommand checkGradingCommand = new CheckNodesGradingCommand(doc);
                // The checking itself happens inside CheckNodesGradingCommand; this method only
                // wraps it with logging and progress reporting.
                checkGradingCommand.InitializeValues(doc);
                
                GradingFeatureLinesLogger.Debug($"\n=== {GetType().Name} Completed ===\n");
                // The null-conditional skips the message when no server is running, and an
                // exception jumps past this line, so only successful runs send it.
                WebSocketServerManager.Server?.SendProgress(GetType().Name);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception autocadEx) {
                // Only AutoCAD runtime exceptions are caught; any other exception type passes
                // through without being logged here.
                ed?.WriteMessage($"\nError in {GetType().Name}: {autocadEx.Message}\n");
                GradingFeatureLinesLogger.Debug($"\nError in {GetType().Name}: {autocadEx.Message}\n");
                throw;
            }
        }
        [CommandMethod(Parameter)]
        public void ExecuteCheckNodesCommand() {
            // Ensure the Progress process is initialized
            ProgressCancellationHelper.ResetToken();

            // The progress view is one shared instance created on first use; the reset below is
            // marshalled onto its dispatcher when this runs on another thread.
            if (ProgressProcess.Instance == null)
                ProgressProcess.Instance = new ProgressProcess();

            // Show the progress process
            PaletteSetServices.ShowProgressPalette(
                WebSocketTask.Progress.Name,
                ProgressProcess.Instance,
                false,
                100,
                true,
                true
            );

            // Reset progress to 0
            if (ProgressProcess.Instance?.Dispatcher?.CheckAccess() == false)
                ProgressProcess.Instance.Dispatcher.Invoke(() => ProgressProcess.Instance.ResetProgress());
            else
                ProgressProcess.Instance?.ResetProgress();

            // The palette is shown and reset before this call, so it starts at zero when the
            // command body runs.
            ExecuteCommand();
        }
    }
}
