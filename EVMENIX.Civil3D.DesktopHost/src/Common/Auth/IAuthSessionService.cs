/*
 * Declares the contract for persisting, clearing and checking auth session state, decoding email
 * from tokens, and restoring a valid state asynchronously, including from a WebView profile.
 */
using System.Threading;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Auth;

internal interface IAuthSessionService
{
    AuthTokenStore.AuthState LoadStoredState();

    void SaveState(string accessToken, string email, string? refreshToken);

    void Clear();

    bool IsTokenExpired(string token);

    string TryExtractEmailFromToken(string token);

    Task<AuthTokenStore.AuthState> GetValidStateAsync(CancellationToken cancellationToken = default);

    Task<AuthTokenStore.AuthState?> TryRestoreFromWebViewProfileAsync(CancellationToken cancellationToken = default);
}
