using System;

namespace EVMENIX.Models
{
    /// <summary>
    /// Names one published update: its version and the SHA-256 of its installer. The update flow
    /// captures it when the update is found, and the installer launcher starts a prepared
    /// installer only when that installer still is this update. Shared by the plug-in and the
    /// desktop companion.
    /// </summary>
    public sealed class UpdateIdentity : IEquatable<UpdateIdentity>
    {
        public UpdateIdentity(string version, string sha256)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentException("An update needs a version.", nameof(version));
            }

            Version = version.Trim();
            Sha256 = (sha256 ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The version of the update, for example "1.4.2".
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// Lower-case hex SHA-256 of the installer; empty when the server gave none.
        /// </summary>
        public string Sha256 { get; }

        /// <summary>
        /// Same version (ignoring case) and same installer hash.
        /// </summary>
        public bool Equals(UpdateIdentity other)
        {
            return other != null
                && string.Equals(Version, other.Version, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Sha256, other.Sha256, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as UpdateIdentity);

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Version) ^ StringComparer.Ordinal.GetHashCode(Sha256);
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Sha256) ? Version : Version + " (" + Sha256 + ")";
        }
    }
}
