using System.Diagnostics;

namespace CalvaVan.Tests;

[Collection("stub")]
public sealed class LauncherTests(StubServer stub) : IsolatedStoreTest
{
    [Fact]
    public async Task NoBackendOpensThePlayerWithoutScripts()
    {
        SaveBackend(FreePort(), null, null);

        var result = await MutatorExperienceService.LaunchPlayerAsync();

        Assert.True(result.Success);
        Assert.Empty(Assert.IsType<BackendScriptInfo[]>(result.Data));
        Assert.Contains("Backend: (no launchable backend found)", result.Debug);
    }

    [Fact]
    public async Task RunningBackendIsReusedAndLoggedInWithTheSavedToken()
    {
        SaveBackend(new Uri(stub.BaseUrl).Port, null, await stub.TokenFor("alice"));

        var result = await MutatorExperienceService.LaunchPlayerAsync();

        Assert.True(result.Success);
        Assert.Contains("Backend started: True — Backend already running.", result.Debug);
        Assert.EndsWith("backend session: logged in as alice", BackendAuthService.DescribeState());
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task BackendBesideTheAppIsStartedAndItsScriptsBecomeTracks()
    {
        // The launched backend has its own sign-in, which doesn't know this token.
        SaveBackend(FreePort(), "bs-mcp", await stub.TokenFor("bob"));
        var scripts = Directory.CreateDirectory(Path.Combine(Home, "scripts")).FullName;
        File.WriteAllBytes(Path.Combine(scripts, "Deep Rest.mp3"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(scripts, "notes.txt"), "not a script");
        var server = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(server, "stubs", "server.js")))
        {
            server = Path.GetDirectoryName(server)!;
        }
        var pidFile = Path.Combine(Home, "backend.pid");
        var program = Path.Combine(AppContext.BaseDirectory, "bs-mcp");
        File.WriteAllText(program, $"#!/bin/sh\necho $$ > '{pidFile}'\n" +
            $"STUB_BACKEND_SCRIPTS='{scripts}' exec node '{Path.Combine(server, "stubs", "server.js")}' \"$@\"\n");
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var result = await MutatorExperienceService.LaunchPlayerAsync();

            Assert.True(result.Success, string.Join("\n", result.Debug));
            Assert.Contains(result.Debug, line => line.StartsWith("LorvalixID session login error"));
            var track = Assert.Single(PlayerLibraryService.LoadFromBackendScripts((BackendScriptInfo[])result.Data!));
            Assert.Equal("Deep Rest", track.Title);
            using var http = new HttpClient();
            Assert.Equal([1, 2, 3], await http.GetByteArrayAsync(track.AudioUrl));
        }
        finally
        {
            File.Delete(program);
            if (File.Exists(pidFile))
            {
                using var backend = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile)));
                backend.Kill();
            }
        }
    }

    private static void SaveBackend(int port, string? type, string? token)
    {
        var settings = DesktopSettingsStore.Load();
        settings.McpPort = port;
        settings.BackendType = type;
        settings.LorvalixIdToken = token;
        DesktopSettingsStore.Save(settings);
    }
}
