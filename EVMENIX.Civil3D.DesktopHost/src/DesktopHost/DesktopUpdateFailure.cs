namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// A failed update install as reported by the installer's result file: the message for the user,
/// the diagnostics text to copy to support, and the installer's log.
/// </summary>
internal sealed class DesktopUpdateFailure
{
    internal string Message { get; set; } = string.Empty;

    internal string? Diagnostics { get; set; }

    internal string? InstallerLogPath { get; set; }
}
