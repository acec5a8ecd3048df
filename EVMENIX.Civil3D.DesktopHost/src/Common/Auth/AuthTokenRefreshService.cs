/*
 * Sends a refresh token by POST to the refresh endpoint under the API address and turns the reply
 * into an AuthRefreshResult. The address comes from the delegate on every call, so it follows the
 * current environment. A failure marked Transient (a timeout, a cancellation or a network error)
 * lets AuthSessionService keep its stored refresh token. Any other failure, including a
 * non-success status, makes that service clear the store before it tries the browser cookies.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Auth
{
    /// <summary>
    /// Exchanges a refresh token for new tokens over HTTP. Every failure becomes Succeeded = false,
    /// never an exception, except critical ones.
    /// </summary>
    internal sealed class AuthTokenRefreshService : IAuthTokenRefreshService
    {
        /// <summary>
        /// Read once per call, never cached; a blank address ends the call before any request is
        /// built.
        /// </summary>
        private readonly Func<string> _apiBaseUrlProvider;
        private readonly Func<HttpClient> _httpClientFactory;

        internal AuthTokenRefreshService(
            Func<string> apiBaseUrlProvider,
            Func<HttpClient> httpClientFactory = null)
        {
            _apiBaseUrlProvider = apiBaseUrlProvider
                ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
            // Without a factory each call creates and disposes its own client, because the using
            // block below disposes whatever the factory returns.
            _httpClientFactory = httpClientFactory ?? (() => new HttpClient());
        }

        /// <summary>
        /// Succeeded is true only when a success status returns a JSON object with a non-blank
        /// access_token. RefreshToken may then be null, and callers keep their old one.
        /// </summary>
        public async Task<AuthRefreshResult> TryRefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
        {
            // No request is sent. The result is not Transient, so a caller treats it as a
            // rejection.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return new AuthRefreshResult { Succeeded = false };
            }

            try
            {
                var apiBaseUrl = _apiBaseUrlProvider();
                if (string.IsNullOrWhiteSpace(apiBaseUrl))
                {
                    // Also not Transient, so a missing address clears the session's stored tokens.
                    return new AuthRefreshResult { Succeeded = false };
                }

                using (var client = _httpClientFactory())
                using (var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    $"{apiBaseUrl.TrimEnd('/')}/api/v1/auth/token/refresh"))
                {
                    // Ten seconds caps the wait; a timeout surfaces as a cancellation and is
                    // reported as a failure.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add("X-Client-Context", "civil3d-webview");
                    request.Headers.Add("X-Plugin-Bridge-Version", "1");

                    // The anonymous object serializes to {"refreshToken":"…"}, with JSON escaping
                    // applied to the token.
                    var payload = JsonConvert.SerializeObject(new
                    {
                        refreshToken = refreshToken
                    });

                    request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

                    var response = await client
                        .SendAsync(request, cancellationToken)
                        .ConfigureAwait(false);

                    // Every non-success status, whether 401 or 503, is reported the same
                    // non-transient way.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new AuthRefreshResult { Succeeded = false };
                    }

                    var responseBody = await response.Content
                        .ReadAsStringAsync()
                        .ConfigureAwait(false);

                    if (string.IsNullOrWhiteSpace(responseBody))
                    {
                        return new AuthRefreshResult { Succeeded = false };
                    }

                    // A body that is not a JSON object throws a JsonReaderException, which the
                    // JsonException handler below catches.
                    var token = JObject.Parse(responseBody);
                    // The response uses snake_case names, unlike the camelCase request body.
                    var accessToken = token["access_token"]?.ToString();
                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        return new AuthRefreshResult { Succeeded = false };
                    }

                    return new AuthRefreshResult
                    {
                        Succeeded = true,
                        AccessToken = accessToken,
                        RefreshToken = token["refresh_token"]?.ToString()
                    };
                }
            }
            catch (OperationCanceledException)
            {
                // A timeout or the caller's cancellation says nothing of the token itself.
                return new AuthRefreshResult { Succeeded = false, Transient = true };
            }
            catch (HttpRequestException)
            {
                // Connection and DNS failures also keep the stored refresh token, like a timeout.
                return new AuthRefreshResult { Succeeded = false, Transient = true };
            }
            catch (ObjectDisposedException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (JsonException)
            {
                // Malformed or non-object bodies end up here as a plain rejection.
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (InvalidOperationException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (ArgumentException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (FormatException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Exceptions that ExceptionHelper counts as critical skip this filter and reach
                // the caller.
                return new AuthRefreshResult { Succeeded = false };
            }
        }
    }
}
