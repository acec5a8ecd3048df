/*
 * Adds the File Check command and its settings, and decides how each run goes. The settings list
 * has one entry per layer-vocabulary pair, plus a file id and an output folder that defaults to
 * the desktop. When both static flags are set, Run applies any pending wizard payload to a
 * FileCheckWork, runs it on an AsyncTask and then clears both flags. Otherwise Run shows the
 * wizard web view in a progress palette. The palette takes the title stored for the current file,
 * or the global form title when none is stored.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Commands.Production;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Core.FileCheck;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Contracts;
using Core;

namespace EVMENIX.Civil3D.Common.Commands.Standalone.FileCheck
{
    /// <summary>
    /// Validation step of the Run Production wizard.
    /// Opens the file-check wizard palette, or runs the check work directly when Production requests it.
    /// </summary>
    public class FileCheckCommand : BaseCommand
    {
        public const string Parameter = "DRTWRK_FILE_CHECK ";
        public const string Title = "File Check";
        public const string Content = "Validate drawing geometry before 2D/3D line work.";
        public const string ExpandedContent = "Collect all processable layers, split everything against everything, and build a whole-file validity graph.";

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
        /// Together with RunWorkOnly, runs the check work directly and skips the palette UI. Reset after each run.
        /// </summary>
        public static bool SkipValidation { get; set; }

        /// <summary>
        /// Together with SkipValidation, runs the check work directly and skips the palette UI. Reset after each run.
        /// </summary>
        public static bool RunWorkOnly { get; set; }

        /// <summary>
        /// The Parameter string is the name this method is registered under. The global form title
        /// is set first, so the palette path can fall back to it.
        /// </summary>
        [CommandMethod(Parameter)]
        public void ExecuteFileCheckCommand()
        {
            GradingStateManager.FormTitle = Title;
            ExecuteCommand();
        }

        protected override List<SettingModel> InitializeSettings()
        {
            // The desktop path is kept in the field and used as both the value and the default of
            // the "unclassified" setting.
            _unclassifiedJsonPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            var settings = new List<SettingModel>();
            // Each vocabulary pair becomes one setting keyed by its JSON name, with the default
            // layer name as both value and default.
            foreach (var (jsonName, defaultLayerName) in FileCheckLayerVocabulary.All)
            {
                settings.Add(new SettingModel(jsonName, defaultLayerName, defaultLayerName));
            }

            // The persistent file id starts empty in both value and default.
            settings.Add(new SettingModel("persistentFileId", string.Empty, string.Empty));
            settings.Add(new SettingModel("unclassified", _unclassifiedJsonPath, _unclassifiedJsonPath));
            return settings;
        }

        protected override void Run(Document doc)
        {
            // The form parameter is recorded for the document before either branch runs.
            GradingStateManager.SetFormParameter(doc, Parameter);
            // Both flags must be true. If only one is set, the palette path runs and neither flag
            // is cleared.
            if (RunWorkOnly && SkipValidation)
            {
                try
                {
                    var work = new FileCheckWork(doc, _settings);
                    // The payload is applied only when one is pending, and always before the task
                    // calls work.Run.
                    var wizardPayload = WizardStateService.GetPendingWizard2DPayload(doc);
                    if (wizardPayload != null)
                        work.ApplyWizardPayload(wizardPayload);

                    var task = new AsyncTask(() =>
                    {
                        work.Run();
                    });
                    task.OnStartOperationWithUIAsync();
                    // Progress is reported with the class name "FileCheckCommand" right after the
                    // task starts. It is skipped when no server exists.
                    WebSocketServerManager.Server?.SendProgress(GetType().Name);
                }
                finally
                {
                    // Both flags are cleared even if building or starting the work throws, so the
                    // next run shows the palette unless the flags are set again.
                    RunWorkOnly = false;
                    SkipValidation = false;
                }
                return;
            }

            var task2 = new AsyncTask(() =>
            {
                // The view model and web control are created inside the task, pointing at the
                // selected-layers wizard route.
                var viewModel = new WizardViewModel();
                var route = "wizard/file-check/selected-layers";
                var control = new Web2ViewControl(viewModel, route);

                var fileName = WindowFocusHelper.GetC3DFileName();
                // A missing or empty per-file title falls back to the global FormTitle. Both calls
                // pass the same palette options.
                if (GradingStateManager.FormTitlesByFile.TryGetValue(fileName, out var formTitle) &&
                    !string.IsNullOrEmpty(formTitle))
                {
                    PaletteSetServices.ShowProgressPalette(formTitle, control, true, 100, true, true);
                }
                else
                {
                    PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, control, true, 100, true, true);
                }
            });
            task2.OnStartOperationWithUIAsync();
        }
    }
}
