/*
 * Runs stubs/server.js under node as a child process with the seeded users. It reads the listen
 * address from the first line the server prints and publishes it through
 * ZALRIMEX_DESKTOP_API_BASE, so the program's API calls reach the stub. TokenFor logs a seeded
 * user in directly over HTTP. Dispose clears the variable and kills the process tree. As the
 * "stub" collection fixture, one instance serves every test class in that collection.
 */
using System.Diagnostics;
using System.Net.Http.Json;

namespace CalvaVan.Tests;

/// <summary>
/// Starts the stand-in server of stubs/ on 127.0.0.1 (any free port) with three users, and points
/// the program's API hosts at it through ZALRIMEX_DESKTOP_API_BASE.
/// </summary>
public sealed class StubServer : IDisposable
{
    /// <summary>
    /// Each entry is passed as "--user login:pin:name". TokenFor looks the PIN up here, so asking
    /// for a login not in this list throws from First.
    /// </summary>
    public static readonly (string Login, string Pin, string Name)[] Users =
    [
        ("alice", "1111", "Alice A"),
        ("bob", "2222", "Bob B"),
        ("carol", "3333", "Carol C"),
    ];

    private readonly Process _process;

    public StubServer()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until it finds a folder containing stubs/server.js.
        // At the filesystem root GetDirectoryName returns null, and the constructor throws.
        while (!File.Exists(Path.Combine(root, "stubs", "server.js")))
        {
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/server.js not found");
        }

        // Port 0 lets the server choose a free port; the address it chose is read back from its
        // output below.
        var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
        foreach (var arg in new[] { Path.Combine("stubs", "server.js"), "--port", "0" })
        {
            start.ArgumentList.Add(arg);
        }
        foreach (var user in Users)
        {
            start.ArgumentList.Add("--user");
            start.ArgumentList.Add($"{user.Login}:{user.Pin}:{user.Name}");
        }

        _process = Process.Start(start)!;
        // Standard error is read and discarded so that its pipe keeps draining; only the first
        // line of standard output is read.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the stub server did not start");
        // That first line must have the form "listening <address>". Removing the prefix and
        // trimming leaves the base URL.
        BaseUrl = line.Replace("listening ", "").Trim();
        Environment.SetEnvironmentVariable("ZALRIMEX_DESKTOP_API_BASE", BaseUrl);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Signs a seeded user in at the stand-in and returns a fresh token.
    /// </summary>
    public async Task<string> TokenFor(string login)
    {
        using var http = new HttpClient();
        var pin = Users.First(user => user.Login == login).Pin;
        // Posts the login and PIN as JSON fields lorvalix_id and pin. A refused login throws from
        // EnsureSuccessStatusCode; otherwise the "token" property is returned.
        using var response = await http.PostAsJsonAsync(BaseUrl + "/api/v1/desktop/auth/login", new { lorvalix_id = login, pin });
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        return body.GetProperty("token").GetString()!;
    }

    public void Dispose()
    {
        // Kill(true) stops the node process and its children. Any exception is ignored, for
        // example when the process has already exited.
        Environment.SetEnvironmentVariable("ZALRIMEX_DESKTOP_API_BASE", null);
        try
        {
            _process.Kill(true);
        }
        catch
        {
        }
        _process.Dispose();
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServer>
{
}
