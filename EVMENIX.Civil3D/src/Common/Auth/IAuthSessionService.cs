using System.Threading;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Auth
{
    internal interface IAuthSessionService
    {
        AuthTokenStore.AuthState LoadStoredState();
        /// <summary>
        /// Takes the access token, email and refresh token together as a single saved state.
        /// </summary>
        void SaveState(string accessToken, string email, string refreshToken);
        void Clear();
        bool IsTokenExpired(string token);
        string TryExtractEmailFromToken(string token);
        Task<AuthTokenStore.AuthState> GetValidStateAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Tries to restore the auth state from the cookies of the persistent WebView2 profile.
        /// Returns the resulting auth state.
        /// </summary>
        Task<AuthTokenStore.AuthState> TryRestoreFromWebViewProfileAsync(CancellationToken cancellationToken = default);
    }
}
