/*
 * Provides the shared launch sequence for the plugin's AutoCAD commands. Each subclass supplies
 * ribbon metadata and a Run body, and its [CommandMethod] entry point calls ExecuteCommand.
 * ExecuteCommandAsync records E2E events, sets an undo mark, resets panel state and sends
 * telemetry. It then stores the form title for the current file, builds the document and modal
 * managers, registers two WebSocket listeners and finally calls Run. Any exception from those
 * steps is recorded, shown in a message box and sent to Sentry. The settings list is built once
 * per instance, from the constructor, through the virtual InitializeSettings.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using System;
using System.IO;
using Core;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using Commands.Production;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common
{
    public abstract class BaseCommand
    {
        /// <summary>
        /// Static and re-read from Managers.DocumentManager.ActiveDocument on every access, so each
        /// use reflects that property at that moment rather than the document the command started
        /// with.
        /// </summary>
        public static Autodesk.AutoCAD.ApplicationServices.Document _doc => Managers.DocumentManager.ActiveDocument;
        private string _fileName;
        /// <summary>
        /// Lazily cached per instance; because the check is IsNullOrEmpty, a null or empty ID from
        /// the service is not kept and the next read asks the service again.
        /// </summary>
        protected string FileName
        {
            get
            {
                if (string.IsNullOrEmpty(_fileName))
                {
                    try
                    {
                        // Use the persistent file ID service to get a consistent ID
                        _fileName = Services.PersistentFileIdService.GetOrCreatePersistentFileId(_doc);
                    }
                    catch (Exception ex)
                    {
                        Loggers.WebView2InitLogger.Instance.LogMessage($"Error getting persistent file ID: {ex.Message}", Loggers.LogLevel.Warning);
                        // Fallback to document name without extension
                        _fileName = System.IO.Path.GetFileNameWithoutExtension(_doc?.Name ?? "unknown");
                    }
                }
                return _fileName;
            }
        }


        /// <summary>
        /// Metadata every command must supply; CommandParameter doubles as the AutoCAD command
        /// string and the source of the telemetry names below.
        /// </summary>
        public abstract string CommandTitle { get; }
        public abstract string CommandContent { get; }
        public abstract string CommandExpandedContent { get; }
        public abstract string CommandLargeIcon { get; }
        public abstract string CommandSmallIcon { get; }
        public abstract string CommandParameter { get; }

        /// <summary>
        /// Field initializers run before any constructor body, so this path is already set when the
        /// constructor calls InitializeSettings; ExtractHistoricalDataCommand's override depends on
        /// that.
        /// </summary>
        protected string _documentFolderPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Managers.DocumentManager.BundleFolder);

        /// <summary>
        /// Not assigned here; subclasses set these themselves.
        /// </summary>
        protected string _unclassifiedJsonPath;
        protected string _historicalDataJsonPath;

        public System.Collections.Generic.List<SettingModel> _settings;

        /// <summary>
        /// When true, ExecuteCommandAsync titles the form with the file key instead of
        /// CommandTitle.
        /// </summary>
        public virtual bool IsWizardStep => false;
        public virtual RibbonItemSize RibbonSize => RibbonItemSize.Large;

        protected virtual bool ShouldTrackCommandWindow => true;
        protected virtual string TelemetryFlow => "plugin_window";
        /// <summary>
        /// Trims the command string, e.g. "GRADINGSETTINGS " becomes "GRADINGSETTINGS" here and
        /// "gradingsettings" for the command name; a null parameter gives "unknown_command".
        /// </summary>
        protected virtual string TelemetryLocation => CommandParameter?.Trim() ?? "unknown_command";
        protected virtual string TelemetryCommandName => CommandParameter?.Trim()?.ToLowerInvariant() ?? "unknown_command";

        /// <summary>
        /// Calls a virtual method from the base constructor, so an override runs before the derived
        /// constructor body and must not rely on state that body sets.
        /// </summary>
        public BaseCommand()
        {
            _settings = InitializeSettings();
        }
        protected abstract void Run(Document doc);

        /// <summary>
        /// Default list of nine settings; overrides can take this list and append to it, as
        /// ExtractHistoricalDataCommand does.
        /// </summary>
        protected virtual System.Collections.Generic.List<SettingModel> InitializeSettings()
        {
            // Initialize default settings
            return new System.Collections.Generic.List<SettingModel>
            {
                new SettingModel("Min Slope Difference in %", string.Empty, "1%"),
                new SettingModel("Max Slope Difference in %", string.Empty, string.Empty),
                new SettingModel("Max Driveway Slope in %", string.Empty, "5%"),
                new SettingModel("Front Setback Distance in feet", string.Empty, "3"),
                new SettingModel("Side Setback Distance in feet", string.Empty, "2.5"),
                new SettingModel("Rear Setback Distance in feet", string.Empty, "2.5"),
                new SettingModel("Side Setback Max Slope in %", string.Empty, "15%"),
                new SettingModel("Rear Setback Max Slope in %", string.Empty, "1%"),
                new SettingModel("Y Constraints A/B", string.Empty, "")
            };
        }

        protected async System.Threading.Tasks.Task ExecuteCommandAsync()
        {
            try
            {
                Services.Civil3dE2EEventSink.Record(
                    "base-command-execute-started",
                    _doc,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "command", CommandParameter?.Trim() ?? string.Empty },
                        { "title", CommandTitle ?? string.Empty },
                        { "isWizardStep", IsWizardStep }
                    });

                // Mark state before palette creation so that undo back into
                // the placeholder state removes the command's creation transaction.
                try
                {
                    // SendStringToExecute only queues the UNDO MARK on the command line. A failure
                    // is logged as a warning and the launch continues.
                    _doc.SendStringToExecute("_UNDO _MARK\n", true, false, false);
                }
                catch (Exception ex)
                {
                    Loggers.WebView2InitLogger.Instance.LogMessage(
                        $"Undo mark failed: {ex.Message}", Loggers.LogLevel.Warning);
                }

                GradingStateManager.EntirePanelClosed = false;

                TrackCommandWindowOpened();

                // The file key indexes the shared title map, so a later command on the same file
                // overwrites the title stored by an earlier one.
                string fileKey = WindowFocusHelper.GetC3DFileName();
                string formTitle = IsWizardStep ? fileKey : CommandTitle;
                GradingStateManager.FormTitlesByFile[fileKey] = formTitle;

                // Captured on the calling thread before the listeners are registered and passed to
                // both of them.
                var context = System.Threading.SynchronizationContext.Current;

                // The instances are discarded, so only what their constructors do matters; this
                // happens before Run, which Global and Grading Settings need because they read
                // ModalManager.Settings.
                new Managers.DocumentManager(_doc);
                new Managers.ModalManager();
                Services.Civil3dE2EEventSink.Record(
                    "base-command-ui-initialized",
                    _doc,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "command", CommandParameter?.Trim() ?? string.Empty },
                        { "title", CommandTitle ?? string.Empty }
                    });

                // Activate tab for the given file
                WebSocketListenerHelper.StartTaskListener(
                    WebSocketTask.ActivatePaletteTab.Name,
                    context,
                    (msg) => WebSocketServerManager.ReceivedMessage = msg,
                    (d) =>
                    {
                        // A visible palette gets the current file's tab activated; a hidden or
                        // missing palette has its tabs removed instead.
                        if (PaletteSetServices.Palette?.Visible ?? false)
                            PaletteSetServices.ActivateTab(WindowFocusHelper.GetC3DFileName());
                        else
                            PaletteSetServices.RemoveAllTabsTemp();
                    }, _doc);
                
                // Activate document (open and switch) by name
                WebSocketListenerHelper.StartTaskListener(
                    WebSocketTask.ActivateDocument.Name,
                    context,
                    (msg) => WebSocketServerManager.ReceivedMessage = msg,
                    (doc) =>
                    {
                        try
                        {
                            // Reads the document name from the last message stored by the first
                            // callback. It matches only the file-name part, ignoring case, so
                            // "Lot12.dwg" matches "C:\Jobs\LOT12.DWG". The first match becomes
                            // active.
                            string name = Newtonsoft.Json.Linq.JObject.Parse(WebSocketServerManager.ReceivedMessage)[WebSocketTask.OpenDocName.Name]?.ToString();
                            if (!string.IsNullOrEmpty(name))
                            {
                                foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
                                {
                                    if (string.Equals(System.IO.Path.GetFileName(d.Name), name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument = d;
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception) { }
                    }, _doc);

                // Run comes last so the listeners are already in place; its exceptions land in the
                // catch below and skip the run-dispatched event.
                Run(_doc);
                Services.Civil3dE2EEventSink.Record(
                    "base-command-run-dispatched",
                    _doc,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "command", CommandParameter?.Trim() ?? string.Empty },
                        { "title", CommandTitle ?? string.Empty }
                    });
            }
            catch (Exception ex)
            {
                Services.Civil3dE2EEventSink.Record(
                    "base-command-execute-failed",
                    _doc,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "command", CommandParameter?.Trim() ?? string.Empty },
                        { "title", CommandTitle ?? string.Empty },
                        { "error", ex.Message },
                        { "errorType", ex.GetType().FullName }
                    });
                System.Windows.MessageBox.Show(ex.Message);
                Sentry.SentrySdk.CaptureException(ex);
            }
        }

        protected void ExecuteCommand()
        {
#pragma warning disable CS4014
            try
            {
                ExecuteCommandAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                Sentry.SentrySdk.CaptureException(ex);
            }
        }

        private void TrackCommandWindowOpened()
        {
            // Subclasses can opt out by overriding ShouldTrackCommandWindow.
            if (!ShouldTrackCommandWindow)
            {
                return;
            }

            // The context is passed as a factory, so PluginTelemetry builds it from the current
            // document only when the call invokes it.
            Telemetry.PluginTelemetry.CaptureWithContext(
                "plugin_window_opened",
                () => Services.PluginTelemetryContextFactory.Create(_doc),
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "flow", TelemetryFlow },
                    { "location", TelemetryLocation },
                    { "command_name", TelemetryCommandName },
                    { "command_title", CommandTitle ?? string.Empty }
                });
        }
    }
}
