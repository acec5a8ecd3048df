/*
 * Connects messages posted by the hosted web app to the desktop auth session. A single shared
 * instance wraps AuthSessionService.Current and passes load, clear, validate and restore calls
 * straight through. It acts on two bridge message types: AuthLogout clears the stored session, and
 * AuthSessionAvailable pulls the session from the WebView cookies. Both raise AuthStateChanged
 * afterwards so listeners can update their view of the login.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Auth
{
    public sealed class DesktopAuthBridgeService
    {
        private static readonly DesktopAuthBridgeService _current =
            new DesktopAuthBridgeService(AuthSessionService.Current);

        private readonly IAuthSessionService _authSessionService;

        /// <summary>
        /// Raised with no payload on the thread that handled the message. After the restore awaited
        /// with ConfigureAwait(false), that may be a thread-pool thread, so UI subscribers need to
        /// marshal.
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
        /// Returns the restored state only for an accepted AuthSessionAvailable. Blank,
        /// unparseable, other-type or rejected-origin messages, logouts, and handled exceptions all
        /// give null.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> HandleBridgeMessageAsync(string rawMessage, string sourceUrl, string configuredAppUrl, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawMessage))
                {
                    return null;
                }

                var message = JsonConvert.DeserializeObject<EventData>(rawMessage);
                if (message == null || string.IsNullOrWhiteSpace(message.Type))
                {
                    return null;
                }

                // The type filter runs before the origin check, so unrelated messages are dropped
                // without logging and only auth events from a rejected source are logged. Type
                // names match case-insensitively.
                if (!string.Equals(message.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(message.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (!AuthBridgeOriginValidator.IsAllowedAuthBridgeEvent(message.Type, sourceUrl, configuredAppUrl))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        $"[AUTH] Ignored desktop auth bridge event from untrusted source URL: {sourceUrl ?? "<null>"}", null);
                    return null;
                }

                if (string.Equals(message.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase))
                {
                    _authSessionService.Clear();
                    NotifyAuthStateChanged();
                    return null;
                }

                if (string.Equals(message.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    var state = await _authSessionService
                        .TryRestoreFromWebViewProfileAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // Raised even when restore returns null, so listeners also learn of a failed
                    // session pickup.
                    NotifyAuthStateChanged();
                    return state;
                }
            }
            catch (JsonException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to parse desktop auth bridge event", ex);
            }
            catch (Exception ex) when (!EVMENIX.Civil3D.Common.Helpers.ExceptionHelper.IsCriticalException(ex))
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
