/*
 * Extracts a WebView2 web message as text once per event-args object and caches the result.
 * GetMessageText prefers the string form and falls back to the JSON payload when the string is
 * blank or the message is not a string; it caches whichever it returns. The ConditionalWeakTable
 * keys on the args instance without keeping it alive. CacheMessageText replaces any earlier entry,
 * so callers can override the cached text.
 */
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;

namespace EVMENIX.Civil3D.Common.Helpers;

public static class WebView2MessageHelper
{
    private static readonly ConditionalWeakTable<CoreWebView2WebMessageReceivedEventArgs, CachedMessage> CachedMessages =
        new();

    public static string? GetMessageText(CoreWebView2WebMessageReceivedEventArgs? e)
    {
        if (e is null)
        {
            return null;
        }

        if (CachedMessages.TryGetValue(e, out var cachedMessage))
        {
            return cachedMessage.Text;
        }

        try
        {
            var text = e.TryGetWebMessageAsString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                CacheMessageText(e, text);
                return text;
            }
        }
        catch (ArgumentException)
        {
            // Not a string message; fall back to the raw JSON payload.
        }

        var jsonText = e.WebMessageAsJson;
        CacheMessageText(e, jsonText);
        return jsonText;
    }

    internal static void CacheMessageText(CoreWebView2WebMessageReceivedEventArgs e, string? message)
    {
        if (e is null)
        {
            return;
        }

        CachedMessages.Remove(e);
        CachedMessages.Add(e, new CachedMessage
        {
            Text = message
        });
    }

    private sealed class CachedMessage
    {
        internal string? Text { get; set; }
    }
}
