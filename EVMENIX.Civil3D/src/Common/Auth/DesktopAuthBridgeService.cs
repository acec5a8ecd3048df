/*
 * Handles JSON messages sent by the hosted web page, acting only on AuthLogout and
 * AuthSessionAvailable events and only when AuthBridgeOriginValidator allows the source URL for
 * that event type. Logout clears the stored session, and session-available restores it from the
 * web view cookies through the shared AuthSessionService. Both raise AuthStateChanged. The other
 * public methods pass calls straight through to that service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Auth
{
    public sealed class DesktopAuthBridgeService
    {
        private static readonly DesktopAuthBridgeService _current = new DesktopAuthBridgeService(AuthSessionService.Current);
        private readonly IAuthSessionService _authSessionService;

        /// <summary>
        /// Raised on the thread that is processing the message, once after each accepted logout or
        /// session-available event.
        /// </summary>
        public event Action AuthStateChanged;

        private DesktopAuthBridgeService(IAuthSessionService authSessionService)
        {
            _authSessionService = authSessionService ?? throw new ArgumentNullException(nameof(authSessionService));
        }

        public static DesktopAuthBridgeService Current => _current;

        public AuthTokenStore.AuthState LoadStoredState()
        {
            return _authSessionService.LoadStoredState();
        }

        public void Clear()
        {
            _authSessionService.Clear();
        }

        public Task<AuthTokenStore.AuthState> GetValidStateAsync(CancellationToken cancellationToken = default)
        {
            return _authSessionService.GetValidStateAsync(cancellationToken);
        }

        public Task<AuthTokenStore.AuthState> RestoreFromHostedProfileAsync(CancellationToken cancellationToken = default)
        {
            return _authSessionService.TryRestoreFromWebViewProfileAsync(cancellationToken);
        }

        /// <summary>
        /// Returns the restored state only for an accepted AuthSessionAvailable event, and null for
        /// everything else, including logout, ignored messages and errors.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> HandleBridgeMessageAsync(string rawMessage, string sourceUrl, string configuredAppUrl, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawMessage))
                {
                    return null;
                }

                var eventData = JsonConvert.DeserializeObject<EventData>(rawMessage);
                if (eventData == null || string.IsNullOrWhiteSpace(eventData.Type))
                {
                    return null;
                }

                if (!string.Equals(eventData.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(eventData.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Checked only after the type filter, so unrelated messages are dropped without a
                // log entry.
                if (!AuthBridgeOriginValidator.IsAllowedAuthBridgeEvent(eventData.Type, sourceUrl, configuredAppUrl))
                {
                    WebView2InitLogger.Instance.LogMessage($"[AUTH] Ignored desktop auth bridge event from untrusted source URL: {(sourceUrl ?? "<null>")}");
                    return null;
                }

                if (string.Equals(eventData.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase))
                {
                    _authSessionService.Clear();
                    NotifyAuthStateChanged();
                    return null;
                }

                if (string.Equals(eventData.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    var state = await _authSessionService.TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
                    // The event is raised even when the restore gives null, so listeners must read
                    // the state again themselves.
                    NotifyAuthStateChanged();
                    return state;
                }
            }
            catch (JsonException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to parse desktop auth bridge event", ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to process desktop auth bridge event", ex);
            }

            return null;
        }

        internal void NotifyAuthStateChanged()
        {
            AuthStateChanged?.Invoke();
        }
    }
}
