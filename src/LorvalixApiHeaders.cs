/*
 * Adds default User-Agent, Origin and Referer headers to a request's headers, keeping any value
 * the caller already set.
 */
using System;
using System.Net.Http.Headers;

namespace CalvaVan;

/// <summary>
/// Apply browser-like headers to outbound ZalriMex API calls.
/// </summary>
internal static class LorvalixApiHeaders
{
    public static void Apply(HttpRequestHeaders headers)
    {
        if (!headers.Contains("User-Agent"))
        {
            // The version suffix comes from UpdateService.CurrentVersion, and
            // TryAddWithoutValidation skips header format checks.
            headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 ZalriMexDesktop/" + UpdateService.CurrentVersion);
        }
        if (!headers.Contains("Origin"))
        {
            headers.TryAddWithoutValidation("Origin", "https://www.zalrimex.com");
        }
        if (headers.Referrer == null)
        {
            headers.Referrer = new Uri("https://www.zalrimex.com/");
        }
    }
}
