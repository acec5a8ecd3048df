using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using EVMENIX.Civil3D.Common.Auth;
using EVMENIX.Civil3D.Common.Commands.Standalone.PreFileCheck;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.ExceptionHandlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Theme;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The plug-in's start, called by the host when it loads the plug-in: sets up the exception
    /// reporting, holds the gated commands behind the pre file check when its beta flag is on,
    /// follows the host's theme and, once the host's ribbon exists (at once, or when the
    /// host raises RibbonPaletteSetCreated), builds the add-in's ribbon tab, shows the signed-in
    /// account and the update state on it. Terminate undoes what Initialize started. What touches
    /// WPF lives in its own methods, so Initialize itself runs before any ribbon exists.
    /// </summary>
    public class EVMENIXApplication : IExtensionApplication
    {
        public const string TabTitle = "LORDETEC";
        public const string PreFileCheckPanelTitle = "Pre File Check";
        public const string CoreToolsPanelTitle = "Core Tools";
        public const string GradingToolsPanelTitle = "Grading Tools";
        public const string GradingSettingsPanelTitle = "Grading Settings";
        public const string AccountPanelTitle = "Account";

        /// <summary>
        /// The update mode the start gives the update button, as the web views do.
        /// </summary>
        private const string UpdateButtonMode = "manual";

        private bool _waitingForRibbon;

        public void Initialize()
        {
            WebView2InitLogger.Instance.LogMessage("[STARTUP] Initializing the plug-in");
            InitializeExceptionReporting();
            PreFileCheckGateCore.EnforceOnGatedCommands = IsPreFileCheckBetaEnabled();
            WebView2InitLogger.Instance.LogMessage($"[STARTUP] Host theme: {ThemeService.CurrentTheme}");

            if (RibbonServices.RibbonPaletteSet != null)
            {
                OnRibbonReady();
            }
            else
            {
                _waitingForRibbon = true;
                RibbonServices.RibbonPaletteSetCreated += OnRibbonPaletteSetCreated;
            }

#if DEBUG
            StartCompanionForLocalDevelopment();
#endif
        }

        public void Terminate()
        {
            if (_waitingForRibbon)
            {
                _waitingForRibbon = false;
                RibbonServices.RibbonPaletteSetCreated -= OnRibbonPaletteSetCreated;
            }

#if DEBUG
            StopCompanionForLocalDevelopment();
#endif
            WebView2InitLogger.Instance.LogMessage("[STARTUP] Plug-in terminated");
        }

        /// <summary>
        /// Whether the beta feature flag of the pre file check is on: the environment variable
        /// EVMENIX_PRE_FILE_CHECK_BETA, else the key PreFileCheckCommand.FeatureFlagKey of the
        /// environment settings file. Off by default: its ribbon group stays hidden and the gate
        /// holds nothing up; the check is still reached from the 2D hold-up.
        /// </summary>
        internal static bool IsPreFileCheckBetaEnabled()
        {
            return EnvironmentManager.IsFeatureFlagOn(EnvironmentManager.PreFileCheckBetaVariable, PreFileCheckCommand.FeatureFlagKey);
        }

        /// <summary>
        /// The groups of the ribbon tab, in order, with their commands.
        /// </summary>
        internal static IReadOnlyList<(string PanelTitle, List<BaseCommand> Commands)> BuildPanels(EVMENIXCommands commands)
        {
            return new List<(string, List<BaseCommand>)>
            {
                (PreFileCheckPanelTitle, commands.PreFileCheckCommands),
                (CoreToolsPanelTitle, commands.CoreToolsCommands),
                (GradingToolsPanelTitle, commands.GradingToolsCommands),
                (GradingSettingsPanelTitle, commands.GradingSettingsCommands),
                (AccountPanelTitle, commands.AccountCommands)
            };
        }

        private void OnRibbonPaletteSetCreated(object? sender, EventArgs e)
        {
            _waitingForRibbon = false;
            RibbonServices.RibbonPaletteSetCreated -= OnRibbonPaletteSetCreated;
            OnRibbonReady();
        }

        /// <summary>
        /// Builds the tab, then shows the account and the update state on it. A failure is logged
        /// and leaves the host running without the tab.
        /// </summary>
        private static void OnRibbonReady()
        {
            try
            {
                BuildRibbonTab();
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[STARTUP] Could not build the ribbon tab", ex);
                return;
            }

            InitializeAccountLabel();
            InitializeUpdateButton();
        }

        /// <summary>
        /// Runs on the thread that owns the ribbon. The tab is built once per ribbon: a tab already
        /// there (the plug-in loaded twice) is kept.
        /// </summary>
        private static void BuildRibbonTab()
        {
            AddinRibbonServices.CaptureRibbonDispatcher(Dispatcher.CurrentDispatcher);
            if (AddinRibbonServices.CustomTabExistsOnCurrentRibbon())
            {
                return;
            }

            var ribbonServices = new AddinRibbonServices();
            var commands = new EVMENIXCommands();
            RibbonTab tab = ribbonServices.CreateTab(TabTitle);
            foreach ((string panelTitle, List<BaseCommand> panelCommands) in BuildPanels(commands))
            {
                RibbonPanelSource panel = ribbonServices.CreateRibbonPanelSource(tab, panelTitle);
                foreach (BaseCommand command in panelCommands)
                {
                    panel.Items.Add(ribbonServices.CreateCommandRibbonButton(
                        command.CommandTitle,
                        command.CommandParameter,
                        command.CommandContent,
                        command.CommandExpandedContent,
                        command.CommandSmallIcon,
                        command.CommandLargeIcon,
                        command.RibbonSize));
                }
            }

            AddinRibbonServices.UpdateRibbonPanelVisibility(PreFileCheckPanelTitle, IsPreFileCheckBetaEnabled());
        }

        /// <summary>
        /// The account button shows the stored session's e-mail address, or "Login".
        /// </summary>
        private static void InitializeAccountLabel()
        {
            LogFailure(PluginAuthBridgeService.Current.InitializeRibbonAsync(), "Could not set the account label");
        }

        private static void InitializeUpdateButton()
        {
            LogFailure(CheckUpdatesCommand.InitializeUpdateButtonAsync(UpdateButtonMode), "Could not set the update button");
        }

        /// <summary>
        /// Hooks the dispatcher, AppDomain and task exception handlers that report to Sentry.
        /// </summary>
        private static void InitializeExceptionReporting()
        {
            try
            {
                SentryExceptionHandler.Initialize();
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[STARTUP] Could not set up the exception handlers", ex);
            }
        }

#if DEBUG
        /// <summary>
        /// A debug build starts the desktop companion with the local web UI, as its build expects.
        /// </summary>
        private static void StartCompanionForLocalDevelopment()
        {
            try
            {
                DesktopCompanionLauncher.EnsureStartedForLocalDevelopment();
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[STARTUP] Could not start the desktop companion", ex);
            }
        }

        private static void StopCompanionForLocalDevelopment()
        {
            try
            {
                DesktopCompanionLauncher.StopForLocalDevelopment();
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[STARTUP] Could not stop the desktop companion", ex);
            }
        }
#endif

        private static void LogFailure(Task task, string message)
        {
            task.ContinueWith(
                faulted => WebView2InitLogger.Instance.LogMessage("[STARTUP] " + message, faulted.Exception?.GetBaseException()),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
