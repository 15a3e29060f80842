/*
 * Tries each supporter endpoint with the saved LorvalixID token and records the outcome in the
 * desktop settings. A 401 or 403 clears the session and stops; a success maps the response onto
 * the supporter fields and stops; any other status or exception is logged and the next endpoint is
 * tried. Each path that sends a request saves the settings with a timestamp and message before
 * returning a DesktopSupporterValidationResult.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace CalvaVan;

/// <summary>
/// Checks with the live API that a stored LorvalixID token still resolves to a
/// supporter.
/// </summary>
public static class DesktopAuthService
{
    private static readonly Uri[] SupporterEndpoints =
    [
        new Uri("https://supporter-api.example/api/v1/desktop/auth/supporter"),
    ];

    public static async Task<DesktopSupporterValidationResult> ValidateSavedSupporterAccessAsync()
    {
        var settings = DesktopSettingsStore.Load();
        var token = settings.LorvalixIdToken;
        // With no token stored, nothing is requested or saved.
        if (string.IsNullOrWhiteSpace(token))
            return DesktopSupporterValidationResult.Skipped("No LorvalixID token saved.");

        // A request running over 8 seconds throws, and the catch records it as that endpoint's
        // error.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        var errors = new List<string>();

        foreach (var endpoint in SupporterEndpoints)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Add("X-Tenant-Slug", "zalrimex");
                LorvalixApiHeaders.Apply(request.Headers);

                using var response = await http.SendAsync(request);
                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                    or System.Net.HttpStatusCode.Forbidden)
                {
                    // A rejected session ends the loop at once, so remaining endpoints are not
                    // tried.
                    settings.ClearLorvalixIdSession();
                    // The "O" format writes a round-trip ISO 8601 timestamp.
                    settings.LastSupporterValidationUtc = DateTime.UtcNow.ToString("O");
                    settings.LastSupporterValidationMessage = "LorvalixID session expired.";
                    DesktopSettingsStore.Save(settings);
                    return DesktopSupporterValidationResult.InvalidSession("LorvalixID session expired.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    errors.Add($"{EndpointLabel(endpoint)}: {(int)response.StatusCode} {response.ReasonPhrase}");
                    continue;
                }

                // A body that fails to parse throws into the catch and counts as a failed
                // endpoint; a JSON null payload marks the user inactive with empty supporter
                // fields.
                var payload = await response.Content
                    .ReadFromJsonAsync<DesktopSupporterResponse>();
                ApplySupporterResponse(settings, payload);
                settings.SupporterAccessValidated = true;
                settings.LastSupporterValidationUtc = DateTime.UtcNow.ToString("O");
                settings.LastSupporterValidationMessage = "Supporter access refreshed.";
                DesktopSettingsStore.Save(settings);
                return DesktopSupporterValidationResult.Success(settings.IsActiveSupporter);
            }
            catch (Exception ex)
            {
                errors.Add($"{EndpointLabel(endpoint)}: {ex.Message}");
            }
        }

        // When every endpoint fails, IsActiveSupporter and the supporter fields keep their earlier
        // values; errors are joined with " | ", e.g. "ZalriMex API: 500 Internal Server Error".
        settings.SupporterAccessValidated = false;
        settings.LastSupporterValidationUtc = DateTime.UtcNow.ToString("O");
        settings.LastSupporterValidationMessage = errors.Count == 0
            ? "Supporter access could not be refreshed."
            : string.Join(" | ", errors);
        DesktopSettingsStore.Save(settings);
        return DesktopSupporterValidationResult.NotRefreshed(settings.LastSupporterValidationMessage);
    }

    /// <summary>
    /// is_supporter wins over is_active_supporter: {"is_supporter": null, "is_active_supporter":
    /// true} yields true, and with both missing the nested supporter.active decides.
    /// </summary>
    public static void ApplySupporterResponse(DesktopSettings settings, DesktopSupporterResponse? payload)
        => ApplySupporterState(
            settings,
            payload?.IsSupporter ?? payload?.IsActiveSupporter,
            payload?.Supporter);

    /// <summary>
    /// A missing supporter object resets status, expiry and provider to empty strings instead of
    /// keeping old values.
    /// </summary>
    public static void ApplySupporterState(DesktopSettings settings, bool? isSupporter, DesktopSupporterPayload? supporter)
    {
        settings.IsActiveSupporter = isSupporter ?? supporter?.Active ?? false;
        settings.SupporterStatus = supporter?.Status ?? "";
        settings.SupporterExpiresAt = supporter?.ExpiresAt ?? "";
        settings.SupporterProvider = supporter?.Provider ?? "";
    }

    private static string EndpointLabel(Uri endpoint)
    {
        return endpoint.Host.Contains("127.0.0.1") || endpoint.Host.StartsWith("192.168.")
            ? "local API"
            : "ZalriMex API";
    }
}

public sealed class DesktopSupporterResponse
{
    [JsonPropertyName("is_supporter")]
    public bool? IsSupporter { get; set; }

    [JsonPropertyName("is_active_supporter")]
    public bool? IsActiveSupporter { get; set; }

    [JsonPropertyName("supporter")]
    public DesktopSupporterPayload? Supporter { get; set; }
}

public sealed class DesktopSupporterPayload
{
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("provider")]
    public string? Provider { get; set; }
}

/// <summary>
/// Checked is true only when the server gave a decision, success or rejected session; Skipped and
/// NotRefreshed differ only in their message.
/// </summary>
public sealed record DesktopSupporterValidationResult(
    bool Checked,
    bool IsSupporter,
    bool SessionExpired,
    string Message)
{
    public static DesktopSupporterValidationResult Success(bool isSupporter)
        => new(true, isSupporter, false, "Supporter access refreshed.");

    public static DesktopSupporterValidationResult Skipped(string message)
        => new(false, false, false, message);

    public static DesktopSupporterValidationResult NotRefreshed(string message)
        => new(false, false, false, message);

    public static DesktopSupporterValidationResult InvalidSession(string message)
        => new(true, false, true, message);
}
