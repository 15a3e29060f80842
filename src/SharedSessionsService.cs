using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalvaVan;

/// <summary>
/// The shared-sessions API: the public list, downloads into a local folder, likes and publishing.
/// Every call carries the tenant and browser headers and the saved LorvalixID token when there is
/// one. A 4xx answer is a rejection (ApiRejectedException with the server's message); other
/// failures are HttpRequestException.
/// </summary>
public static class SharedSessionsService
{
    private const string SessionsApi = "https://www.zalrimex.com/api/v1/desktop/sessions";

    /// <summary>
    /// Packages can be large, so uploads get far longer than the default 100 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// RequiresLogin is set for every non-demo session while no LorvalixID token is saved.
    /// </summary>
    public static async Task<List<SharedSessionViewModel>> LoadPublicSessionsAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, ApiUrl(""));
        var sessions = (await response.Content.ReadFromJsonAsync<SharedSessionListResponse>())?.Sessions ?? new();
        var signedIn = !string.IsNullOrWhiteSpace(DesktopSettingsStore.Load().LorvalixIdToken);
        foreach (var session in sessions)
        {
            session.RequiresLogin = !session.IsDemo && !signedIn;
        }

        return sessions;
    }

    /// <summary>
    /// Only looks for the file a download of this session would write.
    /// </summary>
    public static bool HasLocalSessionQuick(SharedSessionViewModel session, string folder) => File.Exists(LocalPath(session, folder));

    /// <summary>
    /// An existing local copy is returned as is (AlreadyExists). Otherwise the package is streamed to
    /// a ".part" file with progress, checked against package_hash (SHA-256, hex) and only then moved
    /// to its name; a failed or mismatching download leaves nothing behind.
    /// </summary>
    public static async Task<SharedSessionDownloadResult> DownloadSessionAsync(SharedSessionViewModel session, string folder, IProgress<OperationProgress> progress)
    {
        var path = LocalPath(session, folder);
        if (File.Exists(path))
        {
            return new SharedSessionDownloadResult(path, true);
        }

        Directory.CreateDirectory(folder);
        var partial = path + ".part";
        var url = string.IsNullOrWhiteSpace(session.DownloadUrl) ? ApiUrl("/" + Uri.EscapeDataString(session.SessionId) + "/download") : session.DownloadUrl;
        try
        {
            string hash;
            using (var response = await SendAsync(HttpMethod.Get, url, null, HttpCompletionOption.ResponseHeadersRead))
            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(partial))
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var total = response.Content.Headers.ContentLength ?? session.FileSizeBytes;
                var buffer = new byte[81920];
                long done = 0;
                var lastPercent = -1;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    var percent = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress.Report(new OperationProgress(percent, $"Downloading {session.Title}... {percent}%"));
                    }
                }

                hash = Convert.ToHexString(sha.GetHashAndReset());
            }

            if (!string.IsNullOrWhiteSpace(session.PackageHash) && !hash.Equals(session.PackageHash.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The downloaded session does not match its package hash.");
            }

            File.Move(partial, path);
        }
        catch
        {
            File.Delete(partial);
            throw;
        }

        progress.Report(new OperationProgress(100, "Session downloaded."));
        return new SharedSessionDownloadResult(path, false);
    }

    public static async Task<SharedSessionLikeResult?> SetSessionLikeAsync(SharedSessionViewModel session, bool liked)
    {
        using var response = await SendAsync(liked ? HttpMethod.Post : HttpMethod.Delete, ApiUrl("/" + Uri.EscapeDataString(session.SessionId) + "/like"));
        return await response.Content.ReadFromJsonAsync<SharedSessionLikeResult>();
    }

    /// <summary>
    /// Uploads the bundle with the user's title, description and tags and what the bundle holds
    /// (read back from it), as multipart form fields named like the list's.
    /// </summary>
    public static async Task<SharedSessionPublishResult?> PublishSessionAsync(string path, string title, string description, string tags, IProgress<OperationProgress> progress)
    {
        progress.Report(new OperationProgress(0, "Reading session..."));
        var details = LorvalixSessionBundleExporter.ReadContentDetails(path);
        using var form = new MultipartFormDataContent();
        var fields = new (string Name, object Value)[]
        {
            ("title", title), ("description", description), ("tags", tags),
            ("track_count", details.TrackCount), ("session_summary", details.Summary),
            ("local_audio_count", details.LocalAudioCount), ("overlay_enabled", details.OverlayEnabled),
            ("overlay_mode", details.OverlayMode), ("background_video_source", details.BackgroundVideoSource),
            ("video_clip_count", details.VideoClipCount), ("video_clip_bytes", details.VideoClipBytes),
            ("contains_prompts", details.HasPrompts),
        };
        foreach (var (name, value) in fields)
        {
            form.Add(new StringContent(value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""), name);
        }

        await using var file = File.OpenRead(path);
        var package = new StreamContent(file);
        package.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        form.Add(package, "package", Path.GetFileName(path));

        progress.Report(new OperationProgress(10, "Uploading session..."));
        using var response = await SendAsync(HttpMethod.Post, ApiUrl(""), form);
        var result = await response.Content.ReadFromJsonAsync<SharedSessionPublishResult>();
        progress.Report(new OperationProgress(100, result?.Status == "duplicate" ? "This session is already online." : "Session published."));
        return result;
    }

    private static string ApiUrl(string path) => LorvalixApiBase.Resolve(SessionsApi + path);

    private static string LocalPath(SharedSessionViewModel session, string folder)
    {
        static string Safe(string value) => string.Join("_", value.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        var title = Safe(session.Title);
        return Path.Combine(folder, (title.Length == 0 ? "session" : title) + "-" + Safe(session.SessionId) + ".bssession");
    }

    private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? content = null, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Add("X-Tenant-Slug", "zalrimex");
        LorvalixApiHeaders.Apply(request.Headers);
        var token = DesktopSettingsStore.Load().LorvalixIdToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        var response = await Http.SendAsync(request, completion);
        if (!response.IsSuccessStatusCode)
        {
            using (response)
            {
                var message = await ReadErrorMessageAsync(response);
                throw (int)response.StatusCode is >= 400 and < 500
                    ? new ApiRejectedException(message)
                    : new HttpRequestException(message, null, response.StatusCode);
            }
        }

        return response;
    }

    /// <summary>
    /// The "message" of a JSON error body, else the status line.
    /// </summary>
    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response)
    {
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (body.RootElement.ValueKind == JsonValueKind.Object
                && body.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString()))
            {
                return message.GetString()!;
            }
        }
        catch (JsonException)
        {
        }

        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
    }
}

/// <summary>
/// The answer to a like or unlike: the session's state for this user afterwards.
/// </summary>
public sealed record SharedSessionLikeResult(
    [property: JsonPropertyName("liked_by_me")] bool LikedByMe,
    [property: JsonPropertyName("like_count")] int LikeCount);

/// <summary>
/// Status is "published", or "duplicate" when the same package is already online.
/// </summary>
public sealed record SharedSessionPublishResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("session_id")] string? SessionId);
