/*
 * Plain data holders: an installation's year, label and executable path, and a registry record's
 * display name and install location.
 */
using Microsoft.Win32;

namespace EVMENIX.Civil3D.DesktopHost;

internal sealed class Civil3DInstallation
{
    public int Year { get; set; }
    public string? Label { get; set; }
    public string? AcadPath { get; set; }
}

internal sealed class Civil3DRegistryRecord
{
    public string? DisplayName { get; set; }
    public string? InstallLocation { get; set; }
}
