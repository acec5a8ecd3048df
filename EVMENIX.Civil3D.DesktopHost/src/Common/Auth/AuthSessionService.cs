/*
 * Keeps a desktop sign-in usable by drawing on three sources: the encrypted file behind
 * AuthTokenStore, the token refresh service, and auth cookies read from the hosted WebView
 * profile. GetValidStateAsync is the main path. It returns the stored state while its access token
 * is more than a minute from expiry and renews it through the refresh service otherwise. When
 * nothing usable is stored or renewal fails, it falls back to TryRestoreFromWebViewProfileAsync.
 * Expiry and email come from the JWT payload segment decoded by DecodeBase64Url. Refresh and
 * cookie restore write through AuthTokenStore.SaveState and return the state read back from disk,
 * so that file is the state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Environments;
using Newtonsoft.Json;
using EVMENIX.Civil3D.Common.Auth;

namespace EVMENIX.Civil3D.Common.Auth
{
    internal sealed class AuthSessionService : IAuthSessionService
    {
        private readonly IAuthTokenRefreshService _tokenRefreshService;
        private readonly IWebViewAuthCookieReader _cookieReader;

        internal AuthSessionService(
            IAuthTokenRefreshService tokenRefreshService,
            IWebViewAuthCookieReader cookieReader)
        {
            _tokenRefreshService = tokenRefreshService ?? throw new ArgumentNullException(nameof(tokenRefreshService));
            _cookieReader = cookieReader ?? throw new ArgumentNullException(nameof(cookieReader));
        }

        public AuthTokenStore.AuthState LoadStoredState()
        {
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// A blank refresh token falls back to the one already on disk, so saving only a new access
        /// token keeps the stored refresh token. The whole file is still rewritten with the given
        /// access token and email.
        /// </summary>
        public void SaveState(string accessToken, string email, string refreshToken)
        {
            var effectiveRefreshToken = refreshToken;
            if (string.IsNullOrWhiteSpace(effectiveRefreshToken))
            {
                effectiveRefreshToken = AuthTokenStore.LoadState()?.RefreshToken;
            }

            AuthTokenStore.SaveState(accessToken, email, effectiveRefreshToken);
        }

        public void Clear()
        {
            AuthTokenStore.ClearToken();
        }

        /// <summary>
        /// Treats anything it cannot read as expired: blank input, fewer than two dot-separated
        /// segments, an empty payload, a missing or null exp claim, and the caught parse, overflow
        /// and argument errors all return true, which sends callers to refresh or restore rather
        /// than using the token.
        /// </summary>
        public bool IsTokenExpired(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return true;
                }

                var segments = token.Split('.');
                if (segments.Length < 2)
                {
                    return true;
                }

                var payload = DecodeBase64Url(segments[1]);
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return true;
                }

                // exp may come back as a long, a double or a string depending on the JSON;
                // Convert.ToInt64 with invariant culture converts each, and non-numeric text
                // throws FormatException, which is caught below.
                var values = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                if (values == null || !values.TryGetValue("exp", out var exp) || exp == null)
                {
                    return true;
                }

                var expiresAt = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(exp, CultureInfo.InvariantCulture)).UtcDateTime;
                // Counts the token as expired one minute early: with exp 30 seconds ahead,
                // expiresAt is before now plus 60 seconds, so this returns true and the token is
                // renewed before a request could fail on it.
                return expiresAt <= DateTime.UtcNow.AddMinutes(1);
            }
            catch (Exception ex) when (
                ex is FormatException ||
                ex is JsonException ||
                ex is OverflowException ||
                ex is ArgumentException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to validate JWT expiration", ex);
                return true;
            }
        }

        /// <summary>
        /// Prefers the email claim and falls back to username. Blank or malformed tokens give null,
        /// and decode, JSON and argument errors are logged and also give null.
        /// </summary>
        public string TryExtractEmailFromToken(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return null;
                }

                var segments = token.Split('.');
                if (segments.Length < 2)
                {
                    return null;
                }

                var payload = DecodeBase64Url(segments[1]);
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return null;
                }

                var values = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                if (values == null)
                {
                    return null;
                }

                if (values.TryGetValue("email", out var emailValue) && emailValue != null)
                {
                    return emailValue.ToString();
                }

                if (values.TryGetValue("username", out var usernameValue) && usernameValue != null)
                {
                    return usernameValue.ToString();
                }

                return null;
            }
            catch (FormatException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to extract email from JWT", ex);
                return null;
            }
            catch (JsonException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to extract email from JWT", ex);
                return null;
            }
            catch (ArgumentException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to extract email from JWT", ex);
                return null;
            }
        }

        /// <summary>
        /// Order of fallbacks: no stored token goes to cookie restore; a valid token is returned;
        /// an expired token without a refresh token clears the file and tries cookies; a failed
        /// refresh clears the file unless the result is marked transient, then tries cookies; a
        /// successful refresh is saved and read back.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> GetValidStateAsync(CancellationToken cancellationToken = default)
        {
            var stored = AuthTokenStore.LoadState();
            if (stored == null || string.IsNullOrWhiteSpace(stored.Token))
            {
                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            if (!IsTokenExpired(stored.Token))
            {
                // A still-valid token with no stored email gets one from its claims. The file is
                // rewritten only when that changes the value, so the common case does no disk
                // write.
                var resolvedEmail = !string.IsNullOrWhiteSpace(stored.Email)
                    ? stored.Email
                    : TryExtractEmailFromToken(stored.Token);
                if (!string.Equals(resolvedEmail, stored.Email, StringComparison.Ordinal))
                {
                    AuthTokenStore.SaveState(stored.Token, resolvedEmail, stored.RefreshToken);
                }

                stored.Email = resolvedEmail;
                return stored;
            }

            // An expired token with no refresh token cannot be renewed, so the file is deleted
            // before the cookie fallback; a successful restore writes a new one.
            if (string.IsNullOrWhiteSpace(stored.RefreshToken))
            {
                AuthTokenStore.ClearToken();
                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            var refreshResult = await _tokenRefreshService
                .TryRefreshAsync(stored.RefreshToken, cancellationToken)
                .ConfigureAwait(false);

            if (refreshResult == null || !refreshResult.Succeeded || string.IsNullOrWhiteSpace(refreshResult.AccessToken))
            {
                // A refresh that got no answer keeps the stored refresh token for the next call.
                if (refreshResult?.Transient != true)
                {
                    AuthTokenStore.ClearToken();
                }

                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            // The server may leave out a new refresh token, and the old one is then kept. A stored
            // email wins over the new token's claims.
            var effectiveRefreshToken = !string.IsNullOrWhiteSpace(refreshResult.RefreshToken)
                ? refreshResult.RefreshToken
                : stored.RefreshToken;

            var effectiveEmail = !string.IsNullOrWhiteSpace(stored.Email)
                ? stored.Email
                : TryExtractEmailFromToken(refreshResult.AccessToken);

            AuthTokenStore.SaveState(refreshResult.AccessToken, effectiveEmail, effectiveRefreshToken);
            // Returns what was read back from disk rather than the values just built, so a write
            // failure that was only logged yields the earlier file content or null.
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// Adopts the sign-in held in the WebView's cookies. A usable access token is taken as is,
        /// and a missing or expired one is swapped for a refreshed one when a refresh token exists.
        /// Any failure returns null and leaves the stored file untouched. The email is always taken
        /// from the access token's claims, not from earlier stored state.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> TryRestoreFromWebViewProfileAsync(CancellationToken cancellationToken = default)
        {
            var cookieState = await _cookieReader.TryReadAuthCookiesAsync(cancellationToken).ConfigureAwait(false);
            if (cookieState == null || (string.IsNullOrWhiteSpace(cookieState.AccessToken) && string.IsNullOrWhiteSpace(cookieState.RefreshToken)))
            {
                return null;
            }

            var accessToken = cookieState.AccessToken;
            var refreshToken = cookieState.RefreshToken;

            if (string.IsNullOrWhiteSpace(accessToken) || IsTokenExpired(accessToken))
            {
                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    return null;
                }

                var refreshResult = await _tokenRefreshService
                    .TryRefreshAsync(refreshToken, cancellationToken)
                    .ConfigureAwait(false);

                if (refreshResult == null || !refreshResult.Succeeded || string.IsNullOrWhiteSpace(refreshResult.AccessToken))
                {
                    return null;
                }

                accessToken = refreshResult.AccessToken;
                refreshToken = !string.IsNullOrWhiteSpace(refreshResult.RefreshToken)
                    ? refreshResult.RefreshToken
                    : refreshToken;
            }

            var email = TryExtractEmailFromToken(accessToken);
            AuthTokenStore.SaveState(accessToken, email, refreshToken);
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// Turns base64url into standard base64 by mapping '-' and '_' back to '+' and '/' and
        /// restoring padding from the length. For example, a 10-character segment has 10 % 4 = 2
        /// and gets "==". A remainder of 1 is not valid, so Convert.FromBase64String throws
        /// FormatException, which both callers catch.
        /// </summary>
        private static string DecodeBase64Url(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            var normalized = input.Replace('-', '+').Replace('_', '/');
            switch (normalized.Length % 4)
            {
                case 2:
                    normalized += "==";
                    break;
                case 3:
                    normalized += "=";
                    break;
            }

            var bytes = Convert.FromBase64String(normalized);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// One shared instance, also wrapped by DesktopAuthBridgeService. Both helpers get the API
        /// URL from EnvironmentManager through a delegate rather than a fixed string.
        /// </summary>
        internal static IAuthSessionService Current { get; } = new AuthSessionService(
            new AuthTokenRefreshService(
                () => EnvironmentManager.Instance.GetApiUrl()),
            new WebViewAuthCookieReader(
                () => EnvironmentManager.Instance.GetApiUrl()));
    }
}
