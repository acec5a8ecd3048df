namespace EVMENIX.Civil3D.Common.Auth
{
    /// <summary>
    /// Succeeded true implies a non-blank AccessToken; RefreshToken may still be null.
    /// </summary>
    internal sealed class AuthRefreshResult
    {
        public bool Succeeded { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }

        /// <summary>
        /// The refresh did not reach an answer (no network, a timeout or a cancelled call), so the
        /// refresh token was not rejected and is kept.
        /// </summary>
        public bool Transient { get; set; }
    }
}
