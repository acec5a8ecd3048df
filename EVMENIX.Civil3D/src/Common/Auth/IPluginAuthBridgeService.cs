/*
 * Declares the contracts around plugin sign-in: handling auth-bridge events, setting up the
 * ribbon, refreshing tokens, showing the account on the ribbon, and reading auth cookies from
 * WebView2.
 */
using System.Threading;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Auth
{
    internal interface IPluginAuthBridgeService
    {
        void HandleAuthBridgeEvent(EventData eventData, string sourceUrl, string configuredAppUrl);
        Task InitializeRibbonAsync(CancellationToken cancellationToken = default);
    }

    internal interface IAuthTokenRefreshService
    {
        Task<AuthRefreshResult> TryRefreshAsync(string refreshToken, CancellationToken cancellationToken = default);
    }

    internal interface IAccountRibbonLabelPresenter
    {
        /// <summary>
        /// Both the token and the email may be null, and the session service is passed in on each
        /// call.
        /// </summary>
        void UpdateAccountLabel(string? token, string? providedEmail, IAuthSessionService authSessionService);
    }

    internal interface IWebViewAuthCookieReader
    {
        Task<WebViewAuthCookieState> TryReadAuthCookiesAsync(CancellationToken cancellationToken = default);
    }
}
