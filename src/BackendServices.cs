using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace CalvaVan;

/// <summary>
/// The outcome of a launcher step; Debug holds the lines shown when it fails, Data its payload
/// (the backend's scripts for a player launch).
/// </summary>
public sealed record OperationResult(bool Success, string Message, string[] Debug, object? Data);

/// <summary>
/// One script of the local backend's list (GET {base}/api/scripts, a JSON array).
/// </summary>
public sealed class BackendScriptInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("audio_url")]
    public string? AudioUrl { get; set; }
}

/// <summary>
/// The local backend ("bs-ui" or "bs-mcp") listens on 127.0.0.1 at the MCP port of the settings;
/// a port of 0 or below means 1337.
/// </summary>
public static class BackendScriptService
{
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    internal static int Port => DesktopSettingsStore.Load().McpPort is > 0 and var port ? port : 1337;

    internal static string BaseUrl => "http://127.0.0.1:" + Port;

    public static Task<string> ResolveBackendBaseUrlAsync() => Task.FromResult(BaseUrl);

    public static async Task<BackendScriptInfo[]> GetScriptsAsync()
    {
        return await Http.GetFromJsonAsync<BackendScriptInfo[]>(BaseUrl + "/api/scripts").ConfigureAwait(false) ?? [];
    }
}

public static class PlayerLibraryService
{
    /// <summary>
    /// Scripts without an audio URL are left out; the title falls back to the id.
    /// </summary>
    public static List<LibraryTrack> LoadFromBackendScripts(BackendScriptInfo[] scripts)
    {
        return scripts
            .Where(script => !string.IsNullOrWhiteSpace(script.AudioUrl))
            .Select(script => new LibraryTrack(
                script.Id,
                string.IsNullOrWhiteSpace(script.Title) ? script.Id : script.Title,
                "Backend script",
                script.AudioUrl!,
                false))
            .ToList();
    }
}

public static class LocalBackendService
{
    /// <summary>
    /// ZalriMex2 is a host program of its own; it counts as running when a process of that name is.
    /// </summary>
    public static Task<bool> IsZalriMex2RunningAsync() => Task.Run(() =>
    {
        var processes = Process.GetProcessesByName("ZalriMex2");
        foreach (var process in processes)
        {
            process.Dispose();
        }
        return processes.Length > 0;
    });
}

/// <summary>
/// How the backend is reached: an existing one answering at the base URL, or the program to start.
/// </summary>
public sealed record ToolLaunch(string FileName, string Arguments, string WorkingDirectory, bool CanLaunchDirect, bool IsExistingProcess);

public sealed record BackendStartResult(bool Started, string Message, string[] DebugLines)
{
    public static BackendStartResult AlreadyRunning() => new(true, "Backend already running.", []);
}

public static class MutatorLaunchService
{
    private static readonly HttpClient Probe = new() { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// A backend already answering at the base URL is reused; otherwise the program the backend
    /// type names ("bs-mcp" exactly, else "bs-ui") is started from beside the app when it is there.
    /// </summary>
    public static ToolLaunch ResolveToolLaunch(Action<string>? log)
    {
        var baseUrl = BackendScriptService.BaseUrl;
        if (IsAnswering(baseUrl))
        {
            log?.Invoke("Backend already answering on " + baseUrl);
            return new ToolLaunch(baseUrl, "", "", true, true);
        }

        var program = (DesktopSettingsStore.Load().BackendType ?? "bs-ui").Trim() == "bs-mcp" ? "bs-mcp" : "bs-ui";
        var path = Path.Combine(AppContext.BaseDirectory, program + (OperatingSystem.IsWindows() ? ".exe" : ""));
        var found = File.Exists(path);
        log?.Invoke(found ? "Found " + program + " beside the app" : "No " + program + " beside the app");
        return new ToolLaunch(path, "--port " + BackendScriptService.Port, AppContext.BaseDirectory, found, false);
    }

    /// <summary>
    /// Starts the backend and waits up to 30 s for it to answer; its first output lines come back
    /// as debug lines.
    /// </summary>
    public static async Task<BackendStartResult> LaunchAndWaitForBackendAsync(ToolLaunch launch, Action<string>? log)
    {
        var output = new List<string>();
        string[] Lines()
        {
            lock (output) return output.ToArray();
        }

        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo(launch.FileName, launch.Arguments)
            {
                WorkingDirectory = launch.WorkingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
        }
        catch (Exception ex)
        {
            return new BackendStartResult(false, "Could not start " + Path.GetFileName(launch.FileName) + ": " + ex.Message, []);
        }

        // The output is read for as long as the backend runs (a full pipe would stall it); only
        // the first lines are kept.
        DataReceivedEventHandler keep = (_, e) =>
        {
            lock (output) if (e.Data != null && output.Count < 50) output.Add(e.Data);
        };
        process.OutputDataReceived += keep;
        process.ErrorDataReceived += keep;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var baseUrl = BackendScriptService.BaseUrl;
        log?.Invoke("Waiting for the backend on " + baseUrl + "...");
        for (var waited = 0; waited < 30000; waited += 500)
        {
            await Task.Delay(500).ConfigureAwait(false);
            if (IsAnswering(baseUrl))
            {
                return new BackendStartResult(true, "Backend answering on " + baseUrl, Lines());
            }
            if (process.HasExited)
            {
                return new BackendStartResult(false, "Backend exited with code " + process.ExitCode, Lines());
            }
        }
        return new BackendStartResult(false, "Backend did not answer on " + baseUrl + " within 30 s", Lines());
    }

    /// <summary>
    /// Any HTTP answer counts.
    /// </summary>
    private static bool IsAnswering(string baseUrl)
    {
        try
        {
            using var response = Probe.Send(new HttpRequestMessage(HttpMethod.Get, baseUrl + "/"));
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Logs the saved LorvalixID token in to the local backend (POST {base}/api/session/login with the
/// token as Bearer), so the backend knows the active ZalriMex user.
/// </summary>
public static class BackendAuthService
{
    private static string _session = "not logged in";

    public static string DescribeState()
    {
        var signedIn = !string.IsNullOrWhiteSpace(DesktopSettingsStore.Load().LorvalixIdToken);
        return (signedIn ? "LorvalixID token saved" : "no LorvalixID token saved") + "; backend session: " + _session;
    }

    public static async Task EnsureSessionLoginAsync(Action<string>? log)
    {
        var token = DesktopSettingsStore.Load().LorvalixIdToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            _session = "not logged in (no LorvalixID token saved)";
            return;
        }

        log?.Invoke("Logging LorvalixID in to the backend...");
        using var request = new HttpRequestMessage(HttpMethod.Post, BackendScriptService.BaseUrl + "/api/session/login");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await BackendScriptService.Http.SendAsync(request).ConfigureAwait(false);
        _session = "login refused (" + (int)response.StatusCode + ")";
        response.EnsureSuccessStatusCode();
        var session = await response.Content.ReadFromJsonAsync<BackendSessionLogin>().ConfigureAwait(false);
        _session = "logged in as " + session?.LorvalixId;
    }
}

public sealed class BackendSessionLogin
{
    [JsonPropertyName("lorvalix_id")]
    public string? LorvalixId { get; set; }
}
