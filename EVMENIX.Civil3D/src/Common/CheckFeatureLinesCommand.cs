/*
 * Registers the CHECK_FEATURE_LINES command. Its command method prepares the shared progress
 * display (fresh cancellation token, a ProgressProcess created if missing, the palette shown and
 * reset) and then calls the inherited ExecuteCommand. Run, the override that receives the
 * document, sets the grading form title, builds CheckFeatureLinesGradingCommand for it and runs
 * the checks through InitializeValues. On success it reports progress to the WebSocket server.
 * AutoCAD runtime errors are echoed to the command line and the debug log, then rethrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Loggers;
using Commands.Production;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.MVVM.Components;
using EVMENIX.Civil3D.Commands.Standalone;
using Core;

namespace EVMENIX.Civil3D.Common {
    /// <summary>
    /// Command that runs the grading feature line checks on lot lines, then reports completion over the
    /// WebSocket server if one is running. The review runs it as the next check.
    /// </summary>
    public class CheckFeatureLinesCommand : BaseCommand {
        public const string Parameter = "CHECK_FEATURE_LINES ";
        public const string Title = "Check Feature Lines";
        public const string Content = "Check the feature lines of the lot lines";
        public const string ExpandedContent = "Execute the feature line checks for the lot lines";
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
                GradingFeatureLinesLogger.Debug($"\n=== Starting {GetType().Name} ===\n");
                // The title is set before the grading command exists, so it is in place throughout
                // the check.
                GradingStateManager.FormTitle = Title;
                CheckFeatureLinesGradingCommand checkGradingCommand = new CheckFeatureLinesGradingCommand(doc);
                // All the checking work happens inside InitializeValues; this class only wraps it
                // with logging and progress.
                checkGradingCommand.InitializeValues(doc);

                GradingFeatureLinesLogger.Debug($"\n=== {GetType().Name} Completed ===\n");
                // Sent only after InitializeValues returns normally, under the class name. Nothing
                // is sent when no server is running.
                WebSocketServerManager.Server?.SendProgress(GetType().Name);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception autocadEx) {
                // Catches only AutoCAD runtime exceptions, and rethrows them so the failure still
                // reaches the caller. Other exceptions skip this message.
                ed?.WriteMessage($"\nError in {GetType().Name}: {autocadEx.Message}\n");
                GradingFeatureLinesLogger.Debug($"\nError in {GetType().Name}: {autocadEx.Message}\n");
                throw;
            }
        }
        [CommandMethod(Parameter)]
        public void ExecuteCheckFeatureLinesCommand() {
            // Clears any cancellation left from a previous run before this one starts.
            ProgressCancellationHelper.ResetToken();

            // All commands share one ProgressProcess, created the first time any of them needs it.
            if (ProgressProcess.Instance == null)
                ProgressProcess.Instance = new ProgressProcess();

            PaletteSetServices.ShowProgressPalette(
                WebSocketTask.Progress.Name,
                ProgressProcess.Instance,
                false,
                100,
                true,
                true
            );

            // When called off the palette's UI thread, the reset is marshalled through its
            // dispatcher; otherwise it runs directly.
            if (ProgressProcess.Instance?.Dispatcher?.CheckAccess() == false)
                ProgressProcess.Instance.Dispatcher.Invoke(() => ProgressProcess.Instance.ResetProgress());
            else
                ProgressProcess.Instance?.ResetProgress();

            // Runs the base command only once the palette is visible and reset.
            ExecuteCommand();
        }
    }
}
