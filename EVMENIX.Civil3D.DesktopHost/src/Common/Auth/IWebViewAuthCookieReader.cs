/*
 * Declares an async read of auth cookie state, returning WebViewAuthCookieState and accepting
 * optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Wpf;

namespace EVMENIX.Civil3D.Common.Auth;

internal interface IWebViewAuthCookieReader
{
    Task<WebViewAuthCookieState> TryReadAuthCookiesAsync(CancellationToken cancellationToken = default);
}
