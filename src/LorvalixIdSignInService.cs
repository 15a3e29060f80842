using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace CalvaVan;

/// <summary>
/// Signs in with a LorvalixID and PIN, keeps the token in the desktop settings and then lets
/// DesktopAuthService check the supporter status of the new session.
/// </summary>
public static class LorvalixIdSignInService
{
    private static readonly Uri LoginEndpoint = new("https://www.zalrimex.com/api/v1/desktop/auth/login");

    /// <summary>
    /// A refused sign-in leaves the saved session as it was and returns the server's message.
    /// </summary>
    public static async Task<LorvalixIdSignInResult> SignInAsync(string lorvalixId, string pin)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var request = new HttpRequestMessage(HttpMethod.Post, LorvalixApiBase.Resolve(LoginEndpoint))
        {
            Content = JsonContent.Create(new LorvalixIdLoginRequest(lorvalixId.Trim(), pin.Trim()))
        };
        request.Headers.Add("X-Tenant-Slug", "zalrimex");
        LorvalixApiHeaders.Apply(request.Headers);

        using var response = await http.SendAsync(request);
        LorvalixIdLoginResponse? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<LorvalixIdLoginResponse>();
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            // A body that is not JSON leaves only the status to report.
        }

        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body?.Token))
        {
            return new LorvalixIdSignInResult(false, body?.Message ?? $"Sign-in failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        // The supporter fields of an earlier session do not belong to this one.
        var settings = DesktopSettingsStore.Load();
        settings.ClearLorvalixIdSession();
        settings.LorvalixIdToken = body.Token;
        DesktopSettingsStore.Save(settings);

        var supporter = await DesktopAuthService.ValidateSavedSupporterAccessAsync();
        return new LorvalixIdSignInResult(true, $"Signed in as {body.PublicName ?? body.LorvalixId ?? lorvalixId.Trim()}. {supporter.Message}");
    }

    public static void SignOut()
    {
        var settings = DesktopSettingsStore.Load();
        settings.ClearLorvalixIdSession();
        DesktopSettingsStore.Save(settings);
    }
}

public sealed record LorvalixIdSignInResult(bool SignedIn, string Message);

public sealed record LorvalixIdLoginRequest(
    [property: JsonPropertyName("lorvalix_id")] string LorvalixId,
    [property: JsonPropertyName("pin")] string Pin);

public sealed class LorvalixIdLoginResponse
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("lorvalix_id")]
    public string? LorvalixId { get; set; }

    [JsonPropertyName("public_name")]
    public string? PublicName { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
