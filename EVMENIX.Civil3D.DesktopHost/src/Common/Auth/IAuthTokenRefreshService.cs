/*
 * Declares a single async operation that takes a refresh token and returns an AuthRefreshResult,
 * with optional cancellation support.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Auth;

internal interface IAuthTokenRefreshService
{
    Task<AuthRefreshResult> TryRefreshAsync(string refreshToken, CancellationToken cancellationToken = default);
}
