using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The update button. A click checks the update server, and when a newer version is offered
    /// asks how to install it, downloads it and schedules its installer (UpdateManager). The
    /// button's label says whether an update is waiting; it is set by a silent check when the
    /// ribbon is built and when a web view loads.
    /// </summary>
    public class CheckUpdatesCommand : BaseCommand
    {
        public const string Parameter = "CHECKUPDATES ";

        public const string Title = "Check Updates";

        public const string Content = "Check for a newer version of the LORDETEC tools";

        public const string ExpandedContent = "Check for a newer version, then download it and install it now or when Civil 3D closes";

        public const string UpdateAvailableTitle = "Update Available";

        public const string SmallIcon = "Icons/command_smallicon.ico";

        public const string LargeIcon = "Icons/command_largeicon.ico";

        private static readonly object _buttonLock = new object();

        /// <summary>
        /// The silent check behind the button's label: run once per session and shared by every
        /// later caller, unless it failed; a click replaces it with its own check.
        /// </summary>
        private static Task<(bool UpdateAvailable, string LatestVersion)>? _buttonCheck;

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        /// <summary>
        /// The check opens no plug-in window.
        /// </summary>
        protected override bool ShouldTrackCommandWindow => false;

        [CommandMethod(Parameter)]
        public void ExecuteCheckUpdatesCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            _ = RunUpdateAsync();
        }

        /// <summary>
        /// Sets the button's label from a silent update check; <paramref name="mode"/> names the
        /// caller's update mode for the update log ("manual": the user starts the install from the
        /// button). Failures are logged, never thrown.
        /// </summary>
        public static async Task InitializeUpdateButtonAsync(string mode)
        {
            try
            {
                Task<(bool UpdateAvailable, string LatestVersion)> check;
                lock (_buttonLock)
                {
                    if (_buttonCheck == null || _buttonCheck.IsFaulted || _buttonCheck.IsCanceled)
                    {
                        _buttonCheck = UpdateManager.Instance.CheckForUpdatesAsync(silent: true);
                    }

                    check = _buttonCheck;
                }

                (bool updateAvailable, string latestVersion) = await check;
                UpdateLogger.Instance.LogMessage($"Update button ({mode}): update available={updateAvailable}, latest={latestVersion}");
                ApplyButtonState(updateAvailable, latestVersion);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                UpdateLogger.Instance.LogException($"Update button ({mode}) could not be set", ex);
            }
        }

        /// <summary>
        /// The button's label and tooltip for a check's result.
        /// </summary>
        internal static (string Label, string Content) BuildButtonLabel(bool updateAvailable, string latestVersion)
        {
            if (!updateAvailable)
            {
                return (Title, Content);
            }

            return string.IsNullOrWhiteSpace(latestVersion)
                ? (UpdateAvailableTitle, "A newer version is available; click to install it.")
                : (UpdateAvailableTitle, "Version " + latestVersion + " is available; click to install it.");
        }

        /// <summary>
        /// The click: a fresh check shown to the user, then, for an update, the install flow.
        /// </summary>
        private static async Task RunUpdateAsync()
        {
            try
            {
                UpdateManager manager = UpdateManager.Instance;
                manager.ResetUpdateState();
                Task<(bool UpdateAvailable, string LatestVersion)> check = manager.CheckForUpdatesAsync(silent: false);
                lock (_buttonLock)
                {
                    _buttonCheck = check;
                }

                (bool updateAvailable, string latestVersion) = await check;
                ApplyButtonState(updateAvailable, latestVersion);
                if (!updateAvailable)
                {
                    return;
                }

                UpdateInstallOutcome outcome = await manager.PrepareAndInstallLatestUpdateAsync();
                UpdateLogger.Instance.LogMessage($"Update {latestVersion}: {outcome}: {UpdateManager.DescribeOutcome(outcome)}");
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                UpdateLogger.Instance.LogException("Update check from the ribbon failed", ex);
            }
        }

        private static void ApplyButtonState(bool updateAvailable, string latestVersion)
        {
            (string label, string content) = BuildButtonLabel(updateAvailable, latestVersion);
            AddinRibbonServices.UpdateRibbonButtonInfo(Parameter, label, content, ExpandedContent, SmallIcon, LargeIcon);
        }
    }
}
