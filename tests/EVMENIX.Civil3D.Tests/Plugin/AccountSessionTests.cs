/*
 * Drives PluginAuthBridgeService against a session held in memory and a label recorder, while
 * every token is read by one real AuthSessionService whose refresh always fails and whose cookie
 * read yields null, so only the token text decides the outcome. Tokens are unsigned JWTs built by
 * Jwt, with expiry set in seconds from now. The tests cover the ribbon label through a valid
 * token, an expired token and a web logout; how a token names its user and when it counts as
 * expired; and logout messages from origins other than the configured web UI, which leave the
 * session alone.
 */
using System.Text;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Auth;
using Newtonsoft.Json;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Plugin;

/// <summary>
/// The Account tab's sign-in: the ribbon's account button shows the session's e-mail read from its
/// token, an expired token shows as signed out, and the web UI's AuthLogout message clears it.
/// The stored session file is DPAPI-encrypted, which does not run here, so the session is held in
/// memory behind the code's own IAuthSessionService; the token itself is read by the real
/// AuthSessionService.
/// </summary>
public class AccountSessionTests
{
    /// <summary>
    /// The origin the bridge accepts messages from; the logout tests send sources that match it or
    /// differ from it.
    /// </summary>
    private const string AppUrl = "https://app.lordetec.test";
    private const string Email = "ann@example.com";

    /// <summary>
    /// Shared and static, so InMemorySession's token checks and the direct assertions apply the
    /// same rules.
    /// </summary>
    private static readonly AuthSessionService Tokens = new(new NoRefresh(), new NoCookies());

    [Fact]
    public async Task TheAccountShowsTheTokensEmailUntilItExpiresAndTheWebLogoutSignsOut()
    {
        // This state carries no Email, so the label shown can only come from the token's email
        // claim.
        var session = new InMemorySession { State = new AuthTokenStore.AuthState { Token = Jwt(new { email = Email, exp = ExpiresIn(3600) }) } };
        var label = new RecordingLabel();
        var bridge = new PluginAuthBridgeService(session, label);

        await bridge.InitializeRibbonAsync();
        Assert.Equal(Email, label.Shown);

        // The token expired an hour ago; even with Email stored, the label is the signed-out one,
        // so a stored e-mail does not outweigh expiry.
        session.State = new AuthTokenStore.AuthState { Token = Jwt(new { email = Email, exp = ExpiresIn(-3600) }), Email = Email };
        await bridge.InitializeRibbonAsync();
        Assert.Equal(AddinAccountRibbonLabelPresenter.SignedOutLabel, label.Shown);

        session.State = new AuthTokenStore.AuthState { Token = Jwt(new { email = Email, exp = ExpiresIn(3600) }), Email = Email };
        // The source has the configured origin plus a path, so it counts as the web UI and the
        // logout clears the session.
        await bridge.ProcessAuthBridgeEventForTestsAsync(Message("AuthLogout"), AppUrl + "/account", AppUrl);
        Assert.Null(session.State);
        Assert.Equal(AddinAccountRibbonLabelPresenter.SignedOutLabel, label.Shown);
    }

    [Fact]
    public void ATokenNamesItsUserByEmailElseUsernameAndCountsAsExpiredAMinuteEarlyOrWhenUnreadable()
    {
        // Without an email claim the username claim names the user.
        Assert.Equal("ann", Tokens.TryExtractEmailFromToken(Jwt(new { username = "ann", exp = ExpiresIn(3600) })));
        // With both claims present, email wins; no exp is needed to read the name.
        Assert.Equal(Email, Tokens.TryExtractEmailFromToken(Jwt(new { username = "ann", email = Email })));

        // 120 seconds left is not expired, but 30 seconds left is, so the early-expiry margin
        // falls between 30 and 120 seconds.
        Assert.False(Tokens.IsTokenExpired(Jwt(new { exp = ExpiresIn(120) })));
        Assert.True(Tokens.IsTokenExpired(Jwt(new { exp = ExpiresIn(30) })));
        // A token with no exp claim counts as expired.
        Assert.True(Tokens.IsTokenExpired(Jwt(new { email = Email })));

        // An empty string, a string without dots, and a payload that is not Base64 all count as
        // expired and name no user.
        foreach (string unreadable in new[] { "", "not-a-token", "header.%%%.signature" })
        {
            Assert.True(Tokens.IsTokenExpired(unreadable));
            Assert.Null(Tokens.TryExtractEmailFromToken(unreadable));
        }
    }

    [Fact]
    public async Task ALogoutFromAPageOutsideTheConfiguredWebUIKeepsTheSession()
    {
        var signedIn = new AuthTokenStore.AuthState { Token = Jwt(new { email = Email, exp = ExpiresIn(3600) }) };
        var session = new InMemorySession { State = signedIn };
        var bridge = new PluginAuthBridgeService(session, new RecordingLabel());

        // The sources differ from the configured origin by host, by port, by scheme, or are null;
        // none of them may clear the session.
        foreach (string source in new[] { "https://evil.test/account", "https://app.lordetec.test:8443/account", "http://app.lordetec.test/account", null })
        {
            await bridge.ProcessAuthBridgeEventForTestsAsync(Message("AuthLogout"), source, AppUrl);
        }

        // Assert.Same proves the very object set above is still held, not replaced by a reloaded
        // copy.
        Assert.Same(signedIn, session.State);
    }

    /// <summary>
    /// A bridge message carrying only its type field.
    /// </summary>
    private static EventData Message(string type) => JsonConvert.DeserializeObject<EventData>("{\"type\":\"" + type + "\"}")!;

    /// <summary>
    /// Unix seconds from now; a negative count gives a moment in the past.
    /// </summary>
    private static long ExpiresIn(int seconds) => DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds();

    private static string Jwt(object claims)
    {
        // Base64url: padding is stripped and '+' and '/' become '-' and '_'. The third segment is
        // fixed text, yet the tests read claims from these tokens all the same.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Part(JsonConvert.SerializeObject(claims)) + ".signature";
    }

    /// <summary>
    /// The session held in memory instead of the encrypted file; the token is read by the real service.
    /// </summary>
    private sealed class InMemorySession : IAuthSessionService
    {
        public AuthTokenStore.AuthState? State { get; set; }

        public AuthTokenStore.AuthState? LoadStoredState() => State;

        public void SaveState(string accessToken, string email, string refreshToken) =>
            State = new AuthTokenStore.AuthState { Token = accessToken, Email = email, RefreshToken = refreshToken };

        public void Clear() => State = null;

        public bool IsTokenExpired(string token) => Tokens.IsTokenExpired(token);

        public string TryExtractEmailFromToken(string token) => Tokens.TryExtractEmailFromToken(token);

        /// <summary>
        /// Returns State as it is, with no expiry check and no refresh.
        /// </summary>
        public Task<AuthTokenStore.AuthState?> GetValidStateAsync(CancellationToken cancellationToken = default) => Task.FromResult(State);

        /// <summary>
        /// No stored browser profile exists here, so there is never anything to restore.
        /// </summary>
        public Task<AuthTokenStore.AuthState?> TryRestoreFromWebViewProfileAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<AuthTokenStore.AuthState?>(null);
    }

    /// <summary>
    /// Records the label the account button would show (the presenter's own rule); the button
    /// itself lives on the WPF ribbon.
    /// </summary>
    private sealed class RecordingLabel : IAccountRibbonLabelPresenter
    {
        public string? Shown { get; private set; }

        /// <summary>
        /// Keeps only the Label part of what the presenter's BuildLabel returns for this token and
        /// e-mail.
        /// </summary>
        public void UpdateAccountLabel(string? token, string? providedEmail, IAuthSessionService authSessionService) =>
            Shown = AddinAccountRibbonLabelPresenter.BuildLabel(token, providedEmail, authSessionService).Label;
    }

    private sealed class NoRefresh : IAuthTokenRefreshService
    {
        /// <summary>
        /// Every refresh fails, so an expired token cannot be renewed behind the test's back.
        /// </summary>
        public Task<AuthRefreshResult> TryRefreshAsync(string refreshToken, CancellationToken cancellationToken = default) =>
            Task.FromResult(new AuthRefreshResult { Succeeded = false });
    }

    private sealed class NoCookies : IWebViewAuthCookieReader
    {
        /// <summary>
        /// A null cookie state: the WebView has no cookies to offer.
        /// </summary>
        public Task<WebViewAuthCookieState> TryReadAuthCookiesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<WebViewAuthCookieState>(null!);
    }
}
