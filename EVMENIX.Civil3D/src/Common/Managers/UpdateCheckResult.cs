namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// What one update check found: whether the server offers a newer version than the one
    /// running, and which version it offers (empty when the check could not read the server).
    /// </summary>
    public class UpdateCheckResult
    {
        public UpdateCheckResult(bool updateAvailable, string latestVersion)
        {
            UpdateAvailable = updateAvailable;
            LatestVersion = latestVersion ?? string.Empty;
        }

        public bool UpdateAvailable { get; }

        public string LatestVersion { get; }
    }
}
