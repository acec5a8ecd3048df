/*
 * Registers an AutoCAD command that either opens the pre-file-check wizard or runs the check work
 * directly. Its settings hold one entry per layer vocabulary item, a persistent file id and an
 * unclassified folder. Run chooses its path from two static flags that must both be true. If they
 * are, it builds PreFileCheckWork from the document and settings, applies any pending wizard
 * payload, queues the run and reports progress over the web socket server. Otherwise it shows a
 * web view for the selected-layers route in the progress palette.
 */
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Contracts;
using Commands.Production;

namespace EVMENIX.Civil3D.Common.Commands.Standalone.PreFileCheck;

/// <summary>
/// User-opened pre-2D/3D command for validating geometry across selected processable layers.
/// </summary>
public class PreFileCheckCommand : BaseCommand
{
    public const string FeatureFlagKey = "civil3d-pre-file-check-beta";
    public const string Parameter = "DRTWRK_PRE_FILE_CHECK ";
    public const string Title = "Pre File Check";
    public const string Content = "Validate drawing geometry before 2D/3D line work.";
    public const string ExpandedContent = """
                                          Collect all processable layers, split everything against everything, and build a whole-file validity graph.
                                          """;
    public const string SmallIcon = "Icons/lot-doctor-small.ico";
    public const string LargeIcon = "Icons/lot-doctor-large.ico";

    public override string CommandTitle => Title;
    public override string CommandContent => Content;
    public override string CommandExpandedContent => ExpandedContent;
    public override string CommandLargeIcon => LargeIcon;
    public override string CommandSmallIcon => SmallIcon;
    public override string CommandParameter => Parameter;
    public override bool IsWizardStep => true;
    /// <summary>
    /// Static, so it is shared by every instance; Run takes the work-only path only when this and
    /// RunWorkOnly are both true, then clears both, so a setting lasts a single run.
    /// </summary>
    public static bool SkipValidation { get; set; } = false;
    public static bool RunWorkOnly { get; set; } = false;

    [Autodesk.AutoCAD.Runtime.CommandMethod("DRTWRK_PRE_FILE_CHECK ")]
    public void ExecutePreFileCheckCommand()
    {
        // The shared title is set before ExecuteCommand, because Run falls back to
        // GradingStateManager.FormTitle when the current file has no title of its own.
        GradingStateManager.FormTitle = Title;
        ExecuteCommand();
    }

    protected override List<SettingModel> InitializeSettings()
    {
        // The desktop folder becomes both values of the "unclassified" setting added below.
        _unclassifiedJsonPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        List<SettingModel> models = new();
        // The vocabulary key is passed as both of the setting's values.
        foreach ((string name, string key) in Core.PreFileCheck.PreFileCheckLayerVocabulary.All)
            models.Add(new SettingModel(name, key, key));
        models.Add(new SettingModel("persistentFileId", string.Empty, string.Empty));
        models.Add(new SettingModel("unclassified", _unclassifiedJsonPath, _unclassifiedJsonPath));
        return models;
    }

    protected override void Run(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        GradingStateManager.SetFormParameter(doc, Parameter);

        if (RunWorkOnly && SkipValidation)
        {
            try
            {
                Core.PreFileCheck.PreFileCheckWork work = new(doc, _settings);
                // A null payload means no wizard data is pending, and the work runs with the
                // settings alone.
                MVVM.Models.LayerConfiguration? payload = WizardStateService.GetPendingWizard2DPayload(doc);
                if (payload != null)
                    work.ApplyWizardPayload(payload);
                // The web send turned document activation off for the run; it is back on when the
                // run ends, whether it failed or not.
                new AsyncTask(() =>
                {
                    try
                    {
                        work.Run();
                    }
                    finally
                    {
                        Managers.DocumentActivationManager.Enable();
                    }
                }).OnStartOperationWithUIAsync();
                // Progress is sent right after the task is queued and is named after this command
                // class; when no server exists, nothing is sent.
                global::Core.WebSocketServer? server = global::Core.WebSocketServerManager.Server;
                server?.SendProgress(GetType().Name);
            }
            finally
            {
                // The flags are reset even if building the work or queuing it throws, so the next
                // run opens the wizard again.
                RunWorkOnly = false;
                SkipValidation = false;
            }
            return;
        }

        new AsyncTask(() =>
        {
            WizardViewModel viewModel = new WizardViewModel();
            const string route = "wizard/pre-file-check/selected-layers";
            Web2ViewControl viewControl = new(viewModel, route);
            string currentFileName = WindowFocusHelper.GetC3DFileName();
            // Titles are looked up by the current file name; a missing or empty entry falls back
            // to the shared title.
            if (GradingStateManager.FormTitlesByFile.TryGetValue(currentFileName, out string? title) && !string.IsNullOrEmpty(title))
                PaletteSetServices.ShowProgressPalette(title, viewControl);
            else
                PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, viewControl);
        }).OnStartOperationWithUIAsync();
    }
}
