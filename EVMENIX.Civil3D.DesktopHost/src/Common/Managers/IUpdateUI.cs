/*
 * Defines the three install choices a user can make and the UI contract the update flow drives:
 * asking for a choice, reporting download progress and status, showing errors or a scheduled
 * install, and closing the window.
 */
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Managers;

public enum UpdateInstallChoice
{
    Cancel,
    InstallNow,
    InstallOnNextClose
}

public interface IUpdateUI
{
    Task<UpdateInstallChoice> AskInstallChoiceAsync(string version, string releaseNotes);

    void ShowDownloadProgress(string version, long downloadedBytes, long? totalBytes);

    void ShowUpdateStatus(string status);

    void ShowNoUpdatesAvailable(string currentVersion);

    void ShowError(string message);

    void ShowInstallScheduled(string version);

    void FocusMainWindow();

    void CloseUpdateWindow();
}
