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
    }
}
