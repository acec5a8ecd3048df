/*
 * Works out which sign-in state the add-in should use, reading first the encrypted token file kept
 * by AuthTokenStore and then the cookies of the hosted web view. GetValidStateAsync uses a stored
 * access token while it is unexpired, tries the refresh service once it has expired, and falls
 * back to TryRestoreFromWebViewProfileAsync when nothing usable remains on disk. Every state it
 * accepts is written back through AuthTokenStore and read again, so callers get what is on disk.
 * Expiry and email are read from the JWT payload alone, with no signature check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Auth
{
    internal sealed class AuthSessionService : IAuthSessionService
    {
        /// <summary>
        /// Each collaborator gets a delegate rather than a URL string, so EnvironmentManager is
        /// asked for the API URL only when that delegate is invoked.
        /// </summary>
        internal static IAuthSessionService Current { get; } = new AuthSessionService(
            new AuthTokenRefreshService(() => Environments.EnvironmentManager.Instance.GetApiUrl()),
            new WebViewAuthCookieReader(() => Environments.EnvironmentManager.Instance.GetApiUrl()));

        private readonly IAuthTokenRefreshService _tokenRefreshService;
        private readonly IWebViewAuthCookieReader _cookieReader;

        internal AuthSessionService(IAuthTokenRefreshService tokenRefreshService, IWebViewAuthCookieReader cookieReader)
        {
            _tokenRefreshService = tokenRefreshService ?? throw new ArgumentNullException(nameof(tokenRefreshService));
            _cookieReader = cookieReader ?? throw new ArgumentNullException(nameof(cookieReader));
        }

        public AuthTokenStore.AuthState LoadStoredState()
        {
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// A blank refresh token falls back to the one already stored, so saving a new access token
        /// alone does not erase the refresh token.
        /// </summary>
        public void SaveState(string accessToken, string email, string refreshToken)
        {
            var resolvedRefreshToken = refreshToken;
            if (string.IsNullOrWhiteSpace(resolvedRefreshToken))
            {
                resolvedRefreshToken = AuthTokenStore.LoadState()?.RefreshToken;
            }

            AuthTokenStore.SaveState(accessToken, email, resolvedRefreshToken);
        }

        public void Clear()
        {
            AuthTokenStore.ClearToken();
        }

        /// <summary>
        /// Any token that cannot be read is treated as expired: blank input, fewer than two
        /// dot-separated parts, an undecodable payload, or a missing exp claim.
        /// </summary>
        public bool IsTokenExpired(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return true;
                }

                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return true;
                }

                var payload = DecodeBase64Url(parts[1]);
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return true;
                }

                var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                if (json == null || !json.TryGetValue("exp", out var expRaw) || expRaw == null)
                {
                    return true;
                }

                // exp is in Unix seconds, and a one-minute margin applies: a token expiring 45
                // seconds from now returns true, one expiring in two minutes returns false.
                var exp = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(expRaw, CultureInfo.InvariantCulture)).UtcDateTime;
                return exp <= DateTime.UtcNow.AddMinutes(1);
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is OverflowException || ex is ArgumentException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to validate JWT expiration", ex);
                return true;
            }
        }

        /// <summary>
        /// The email claim wins over username, and either is turned into text with ToString; a
        /// payload with neither gives null.
        /// </summary>
        public string TryExtractEmailFromToken(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return null;
                }

                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return null;
                }

                var payload = DecodeBase64Url(parts[1]);
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return null;
                }

                var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                if (json == null)
                {
                    return null;
                }

                if (json.TryGetValue("email", out var emailObj) && emailObj != null)
                {
                    return emailObj.ToString();
                }

                if (json.TryGetValue("username", out var usernameObj) && usernameObj != null)
                {
                    return usernameObj.ToString();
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
        /// Returns null only when neither the token file nor the web view cookies give a usable
        /// session; each failed step falls through to the cookie restore.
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
                var resolvedEmail = !string.IsNullOrWhiteSpace(stored.Email)
                    ? stored.Email
                    : TryExtractEmailFromToken(stored.Token);

                // Writes the file again only when an email was newly found in the token, so a
                // valid token with a stored email causes no disk write.
                if (!string.Equals(resolvedEmail, stored.Email, StringComparison.Ordinal))
                {
                    AuthTokenStore.SaveState(stored.Token, resolvedEmail, stored.RefreshToken);
                }

                stored.Email = resolvedEmail;
                return stored;
            }

            // With an expired token and no refresh token the file is deleted, so the dead token is
            // not checked again on the next call.
            if (string.IsNullOrWhiteSpace(stored.RefreshToken))
            {
                AuthTokenStore.ClearToken();
                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            var refreshResult = await _tokenRefreshService.TryRefreshAsync(stored.RefreshToken, cancellationToken).ConfigureAwait(false);
            if (refreshResult == null || !refreshResult.Succeeded || string.IsNullOrWhiteSpace(refreshResult.AccessToken))
            {
                // A refresh that got no answer keeps the stored refresh token for the next call.
                if (refreshResult?.Transient != true)
                {
                    AuthTokenStore.ClearToken();
                }

                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            // Keeps the old refresh token when the server did not send a new one, and keeps the
            // stored email over one read from the new token.
            var nextRefreshToken = !string.IsNullOrWhiteSpace(refreshResult.RefreshToken)
                ? refreshResult.RefreshToken
                : stored.RefreshToken;
            var nextEmail = !string.IsNullOrWhiteSpace(stored.Email)
                ? stored.Email
                : TryExtractEmailFromToken(refreshResult.AccessToken);

            AuthTokenStore.SaveState(refreshResult.AccessToken, nextEmail, nextRefreshToken);
            // Reloading means a write that AuthTokenStore failed to make gives null here instead
            // of an unsaved state.
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// Cookie tokens replace anything stored. The refresh service is called only when the
        /// cookie access token is missing or expired, and a failed refresh here returns null
        /// without clearing the token file.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> TryRestoreFromWebViewProfileAsync(CancellationToken cancellationToken = default)
        {
            var cookieState = await _cookieReader.TryReadAuthCookiesAsync(cancellationToken).ConfigureAwait(false);
            if (cookieState == null
                || (string.IsNullOrWhiteSpace(cookieState.AccessToken) && string.IsNullOrWhiteSpace(cookieState.RefreshToken)))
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

                var refreshResult = await _tokenRefreshService.TryRefreshAsync(refreshToken, cancellationToken).ConfigureAwait(false);
                if (refreshResult == null || !refreshResult.Succeeded || string.IsNullOrWhiteSpace(refreshResult.AccessToken))
                {
                    return null;
                }

                accessToken = refreshResult.AccessToken;
                refreshToken = !string.IsNullOrWhiteSpace(refreshResult.RefreshToken)
                    ? refreshResult.RefreshToken
                    : refreshToken;
            }

            // The email always comes from the access token on this path, and an email already
            // stored is not kept.
            var email = TryExtractEmailFromToken(accessToken);
            AuthTokenStore.SaveState(accessToken, email, refreshToken);
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// Changes the URL-safe alphabet back to standard Base64 and adds padding: a 10-character
        /// segment (10 % 4 = 2) gets "==" to reach 12. A length with remainder 1 cannot be padded,
        /// so Convert.FromBase64String throws a FormatException, which both callers catch.
        /// </summary>
        private static string DecodeBase64Url(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            var s = input.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2:
                    s += "==";
                    break;
                case 3:
                    s += "=";
                    break;
            }

            var bytes = Convert.FromBase64String(s);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
