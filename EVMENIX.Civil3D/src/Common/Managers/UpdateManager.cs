using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Models;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Wrapper UpdateManager del CAD. Orquesta {UpdateManagerCore} inyectando
    /// las dependencias concretas ({HttpClientDownloader}, {CadUpdateUI},
    /// {CadProcessLauncherFactory}, {UpdateLoggerAdapter}) y traduce los
    /// resultados del core en la API pública.
    /// </summary>
    public class UpdateManager
    {
        #region Singleton Implementation
        
        private static readonly UpdateManager _instance = new UpdateManager();
        public static UpdateManager Instance => _instance;
        
        #endregion

        private readonly UpdateManagerCore _core;

        #region Constructors
        
        /// <summary>
        /// The environment is read only once, here. The channel and the base URL therefore follow
        /// the environment that was active when the singleton was first accessed. A later
        /// environment change does not move the update server.
        /// </summary>
        private UpdateManager()
        {
            // Construir la URL base dinámicamente según el entorno actual
            string updateBaseUrl = EnvironmentManager.Instance.GetUpdatesUrl();
            
            _core = new UpdateManagerCore(
                downloader: new HttpClientDownloader(),
                ui: new CadUpdateUI(),
                installer: CadProcessLauncherFactory.Create(),
                logger: new UpdateLoggerAdapter(),
                endpointBaseUrl: updateBaseUrl,
                pendingDownloadsDir: DesktopHostPaths.GetUpdateDownloadsDirectoryPath(),
                forceInstallerSilent: null);
            
            UpdateLogger.Instance.LogMessage($"UpdateManager initialized with base URL: {updateBaseUrl}");
            
            // Limpiar logs antiguos al inicializar
            Task.Run(() => UpdateLogger.Instance.CleanupOldLogs());
        }
        
        #endregion

        #region Events
        
        public event Action DownloadStarted
        {
            // The event accessors forward to the core. Handlers are stored in the core, so
            // subscribing here is the same as subscribing to the core's events.
            add => _core.DownloadStarted += value;
            remove => _core.DownloadStarted -= value;
        }
        
        public event Action OnDownloadEndedOrCancelled
        {
            add => _core.OnDownloadEndedOrCancelled += value;
            remove => _core.OnDownloadEndedOrCancelled -= value;
        }
        
        #endregion

        #region Public API

        /// <summary>
        /// The channel and current version are read on every call, not cached. The returned tuple
        /// drops the rest of the core result; full details are available through LatestUpdateInfo.
        /// </summary>
        public async Task<(bool UpdateAvailable, string LatestVersion)> CheckForUpdatesAsync(bool silent = false)
        {
            string cadChannel = EnvironmentManager.Instance.GetUpdateChannel();
            string currentVersion = EnvironmentManager.Instance.Version;
            UpdateCheckResult result = await _core.CheckForUpdatesAsync(cadChannel, currentVersion, silent);
            return (result.UpdateAvailable, result.LatestVersion);
        }

        public UpdateInfo LatestUpdateInfo => _core.LatestUpdateInfo;

        /// <summary>
        /// Descarga y prepara el último update reportado por {CheckForUpdatesAsync}
        /// y luego lanza el instalador. Retorna un
        /// <see cref="UpdateInstallOutcome"/> que refleja en qué paso terminó el
        /// proceso.
        /// </summary>
        public async Task<UpdateInstallOutcome> PrepareAndInstallLatestUpdateAsync()
        {
            // Capture the identity once so that the prepare step and the install step both target
            // the same update, even if the core's latest state changes between the two awaits.
            UpdateIdentity? expectedUpdate = _core.LatestUpdateIdentity;
            if (expectedUpdate == null)
            {
                return UpdateInstallOutcome.NoUpdateIdentity;
            }

            // Installation runs only after preparation returns Success; any other outcome is
            // returned as-is, so the caller can tell which step stopped the process.
            UpdateInstallOutcome prepareOutcome = await _core.DownloadAndPrepareUpdateAsync(expectedUpdate);
            if (prepareOutcome != UpdateInstallOutcome.Succeeded)
            {
                return prepareOutcome;
            }

            return await _core.InstallPreparedUpdateAsync(expectedUpdate);
        }

        /// <summary>
        /// Reinicia el estado interno para una nueva verificación de actualizaciones.
        /// </summary>
        public void ResetUpdateState() => _core.ResetUpdateState();

        /// <summary>Convierte un <see cref="UpdateInstallOutcome"/> a un mensaje legible.</summary>
        public static string DescribeOutcome(UpdateInstallOutcome outcome) => UpdateInstallOutcomes.Describe(outcome);

        #endregion
    }
}
