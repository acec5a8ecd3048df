/*
 * Keeps the account label on the add-in ribbon in line with the sign-in state held by
 * AuthSessionService. At startup InitializeRibbonAsync loads a valid state and shows it, and
 * clears the stored state when loading fails. Web view events are handled in the background:
 * AuthLogout clears the session and blanks the label, and AuthSessionAvailable restores the
 * session from cookies and shows it. Events are acted on only after the same type filter and
 * origin check as the desktop bridge.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Auth
{
    internal sealed class PluginAuthBridgeService : IPluginAuthBridgeService
    {
        internal static IPluginAuthBridgeService Current { get; } = new PluginAuthBridgeService(AuthSessionService.Current, new AddinAccountRibbonLabelPresenter());

        private readonly IAuthSessionService _authSessionService;
        private readonly IAccountRibbonLabelPresenter _accountRibbonLabelPresenter;

        internal PluginAuthBridgeService(IAuthSessionService authSessionService, IAccountRibbonLabelPresenter accountRibbonLabelPresenter)
        {
            _authSessionService = authSessionService ?? throw new ArgumentNullException(nameof(authSessionService));
            _accountRibbonLabelPresenter = accountRibbonLabelPresenter ?? throw new ArgumentNullException(nameof(accountRibbonLabelPresenter));
        }

        /// <summary>
        /// Starts the handler without awaiting it, and the discarded task is never observed by the
        /// caller.
        /// </summary>
        public void HandleAuthBridgeEvent(EventData eventData, string sourceUrl, string configuredAppUrl)
        {
            _ = HandleAuthBridgeEventInternalAsync(eventData, sourceUrl, configuredAppUrl, CancellationToken.None);
        }

        /// <summary>
        /// Gives tests the same handling as an awaitable task with a token they choose.
        /// </summary>
        internal Task ProcessAuthBridgeEventForTestsAsync(EventData eventData, string sourceUrl, string configuredAppUrl, CancellationToken cancellationToken = default)
        {
            return HandleAuthBridgeEventInternalAsync(eventData, sourceUrl, configuredAppUrl, cancellationToken);
        }

        /// <summary>
        /// Any state-load failure that is not a cancellation ends with the stored state cleared and
        /// the label set to signed out.
        /// </summary>
        public async Task InitializeRibbonAsync(CancellationToken cancellationToken = default)
        {
            AuthTokenStore.AuthState state;
            try
            {
                state = await _authSessionService.GetValidStateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes back to the caller, so the ribbon keeps its current label and
                // the store is not cleared.
                throw;
            }
            catch (Exception ex) when (ex is ObjectDisposedException
                || ex is InvalidOperationException
                || ex is ArgumentException
                || ex is System.IO.IOException
                || ex is UnauthorizedAccessException
                || ex is System.Security.SecurityException
                || ex is JsonException)
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }

            // A null state passes nulls, which shows the signed-out label.
            TryUpdateAccountLabel(state?.Token, state?.Email);
        }

        private async Task HandleAuthBridgeEventInternalAsync(EventData eventData, string sourceUrl, string configuredAppUrl, CancellationToken cancellationToken = default)
        {
            try
            {
                if (eventData == null || string.IsNullOrWhiteSpace(eventData.Type))
                {
                    return;
                }

                if (!string.Equals(eventData.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(eventData.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!AuthBridgeOriginValidator.IsAllowedAuthBridgeEvent(eventData.Type, sourceUrl, configuredAppUrl))
                {
                    WebView2InitLogger.Instance.LogMessage($"[AUTH] Ignored auth bridge event from untrusted source URL: {(sourceUrl ?? "<null>")}");
                    return;
                }

                if (string.Equals(eventData.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase))
                {
                    _authSessionService.Clear();
                    // The presenter is called directly here instead of through
                    // TryUpdateAccountLabel, so a label error falls to the outer catch clauses and
                    // is logged there.
                    _accountRibbonLabelPresenter.UpdateAccountLabel(null, null, _authSessionService);
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Received AuthLogout; cleared stored token");
                    return;
                }

                var state = await _authSessionService.TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
                // A failed restore leaves the label and the stored state as they were, and only
                // logs.
                if (state == null || string.IsNullOrWhiteSpace(state.Token))
                {
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Received AuthSessionAvailable but could not restore auth cookies from the shared profile");
                    return;
                }

                _accountRibbonLabelPresenter.UpdateAccountLabel(state.Token, state.Email, _authSessionService);
                WebView2InitLogger.Instance.LogMessage("[AUTH] Restored auth session from hosted webview cookies");
            }
            catch (OperationCanceledException)
            {
                // In the HandleAuthBridgeEvent path the token is CancellationToken.None, so this
                // mainly reaches callers of the test entry point.
                throw;
            }
            catch (Exception ex) when (ex is ObjectDisposedException
                || ex is InvalidOperationException
                || ex is ArgumentException
                || ex is System.IO.IOException
                || ex is UnauthorizedAccessException
                || ex is System.Security.SecurityException
                || ex is JsonException
                || ex is System.Runtime.InteropServices.COMException)
            {
                LogHostedBridgeEventFailure(ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                LogHostedBridgeEventFailure(ex);
            }
        }

        /// <summary>
        /// Clears the stored state so a state that could not be loaded is not tried again, then
        /// shows the signed-out label.
        /// </summary>
        private void ResetRibbonAfterStateLoadFailure(Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to initialize account ribbon state", ex);
            _authSessionService.Clear();
            TryUpdateAccountLabel(null, null);
        }

        private void LogHostedBridgeEventFailure(Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to process hosted auth bridge event", ex);
        }

        /// <summary>
        /// Label errors are logged and swallowed so they never escape InitializeRibbonAsync.
        /// </summary>
        private void TryUpdateAccountLabel(string token, string email)
        {
            try
            {
                _accountRibbonLabelPresenter.UpdateAccountLabel(token, email, _authSessionService);
            }
            catch (Exception ex) when (ex is ArgumentException
                || ex is ObjectDisposedException
                || ex is InvalidOperationException
                || ex is System.Runtime.InteropServices.COMException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update account ribbon label", ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update account ribbon label", ex);
            }
        }
    }
}
