using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// The newest published update of a channel, as the update server's manifest
    /// (<c>&lt;base&gt;/&lt;channel&gt;/latest.json</c>) describes it, for example
    /// {"version":"1.4.2","installerUrl":"1.4.2/LORDETEC-Civil3D-1.4.2.exe","sha256":"…","releaseNotes":"…"}.
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>
        /// The version on offer, for example "1.4.2".
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// The installer's address; relative addresses are relative to the manifest's.
        /// </summary>
        [JsonProperty("installerUrl")]
        public string InstallerUrl { get; set; }

        /// <summary>
        /// Hex SHA-256 of the installer; the download is refused when it differs.
        /// </summary>
        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("releaseNotes")]
        public string ReleaseNotes { get; set; }
    }
}
