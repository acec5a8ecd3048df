namespace EVMENIX.Civil3D.Common.Services;

using System;
using EVMENIX.Civil3D.Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// A corrupted record should be skipped, not abort the whole JSON load. This
/// converts a token to the requested type and turns any non-critical
/// conversion failure into an unsuccessful result.
/// </summary>
internal static class JsonTokenConverter
{
    /// <summary>
    /// Returns false for a null token, a conversion that yields null, or any non-critical
    /// exception. Critical exceptions still propagate, so a broken process is not hidden as one bad
    /// record.
    /// </summary>
    internal static bool TryConvert<T>(
        JToken? token,
        JsonSerializer serializer,
        out T? value) where T : class
    {
        try
        {
            value = token?.ToObject<T>(serializer);
            return value is not null;
        }
        catch (Exception exception) when (!ExceptionHelper.IsCriticalException(exception))
        {
            value = null;
            return false;
        }
    }
}
