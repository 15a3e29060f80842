/*
 * Tests saving a play queue, its current index, the overlay settings and the files they use into a
 * zip bundle, and reading that bundle back under another content root. They also test the
 * shared-session service against the stub server: publishing, listing, downloading with a hash
 * check, liking and working without a token. ExportSample builds the bundle that both classes use.
 * Each test starts from an empty temp home through IsolatedStoreTest. SharedSessionsTests joins
 * the "stub" collection, so the server is already running and the API base already points at it.
 */
using System.IO.Compression;

namespace CalvaVan.Tests;

public sealed class SessionsTests : IsolatedStoreTest
{
    /// <summary>
    /// A queue of one online and one disk track (current: the disk one) with an overlay using a
    /// prompt file, exported to Home/name.
    /// </summary>
    internal static string ExportSample(string contentRoot, string home, string name)
    {
        // EnsureStructure has to run first, so that the audio and overlay/prompts folders exist;
        // File.WriteAllBytes and File.WriteAllText do not create missing folders.
        LorvalixContentFolders.EnsureStructure(contentRoot);
        var audio = Path.Combine(contentRoot, "audio", "deep.mp3");
        File.WriteAllBytes(audio, [1, 2, 3, 4]);
        var prompts = Path.Combine(contentRoot, "overlay", "prompts", "mine.txt");
        File.WriteAllText(prompts, "00:01-00:03 | center middle | Breathe\n");
        // The online track has IsLocal false and a remote URL, and it must come back from import
        // unchanged. The disk track's id is "local:" plus its path, so import has to rewrite both
        // the id and the AudioUrl for the new root.
        var queue = new List<LibraryTrack>
        {
            new("web-7", "Online", "Hypno Library", "https://files.example/7.mp3", false),
            new("local:" + audio, "Deep", "local", audio, true, "MP3", "04:10"),
        };
        var overlay = new OverlaySettings { Enabled = true, Mode = "Hypnosphere", Opacity = 0.3, PromptFilePath = prompts };
        var path = Path.Combine(home, name);
        // Current index 1 selects the disk track. CancellationToken.None means this export cannot
        // be cancelled.
        LorvalixSessionBundleExporter.Export(path, "Night", "Slow", queue, 1, overlay, new Progress<OperationProgress>(), CancellationToken.None);
        return path;
    }

    [Fact]
    public void ExportThenImportRestoresQueueOverlayAndMediaUnderAnotherRoot()
    {
        // ReadManifest and BuildSummary read the bundle without importing it; only the disk track
        // counts as included local audio.
        var path = ExportSample(ContentRoot, Home, "night.bssession");
        Assert.Equal("Night", LorvalixSessionBundleExporter.ReadManifest(path).Title);
        Assert.Contains("1 local audio file included", LorvalixSessionBundleExporter.BuildSummary(path));

        var otherRoot = Path.Combine(Home, "other");
        // Importing under otherRoot must move the audio and the prompt file there and point the
        // track and overlay paths at the new copies.
        var imported = LorvalixSessionBundleExporter.Import(path, otherRoot, new Progress<OperationProgress>());
        var audio = Path.Combine(otherRoot, "audio", "deep.mp3");
        Assert.Equal(["web-7", "local:" + audio], imported.Tracks.Select(track => track.Id));
        Assert.Equal(["https://files.example/7.mp3", audio], imported.Tracks.Select(track => track.AudioUrl));
        Assert.Equal([false, true], imported.Tracks.Select(track => track.IsLocal));
        Assert.Equal("04:10", imported.Tracks[1].SideLabel);
        Assert.Equal(1, imported.Manifest.CurrentIndex);
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(audio));
        var overlay = imported.Manifest.Overlay;
        Assert.True(overlay.Enabled);
        Assert.Equal(("Hypnosphere", 0.3), (overlay.Mode, overlay.Opacity));
        Assert.Equal(Path.Combine(otherRoot, "overlay", "prompts", "mine.txt"), overlay.PromptFilePath);
        Assert.Contains("Breathe", File.ReadAllText(overlay.PromptFilePath));

        // Loading again reuses the identical audio; a changed file of the same name is kept.
        File.WriteAllText(overlay.PromptFilePath, "my edit");
        // The audio is identical to the bundled copy, so it keeps its path. The edited prompt file
        // no longer matches, so this import writes mine-1.txt and leaves the edit untouched.
        var again = LorvalixSessionBundleExporter.Import(path, otherRoot, new Progress<OperationProgress>());
        Assert.Equal(audio, again.Tracks[1].AudioUrl);
        Assert.Equal(Path.Combine(otherRoot, "overlay", "prompts", "mine-1.txt"), again.Manifest.Overlay.PromptFilePath);
        Assert.Equal("my edit", File.ReadAllText(overlay.PromptFilePath));
    }

    [Fact]
    public void ForeignManifestIsRefusedAndCancelledExportLeavesNoFile()
    {
        // A bundle is built by hand whose manifest has a different format value; ReadManifest
        // rejects it with InvalidDataException.
        var foreign = Path.Combine(Home, "foreign.bssession");
        using (var zip = ZipFile.Open(foreign, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
        {
            writer.Write("{\"format\":\"other-app\",\"version\":1,\"title\":\"X\",\"queue\":[]}");
        }
        Assert.Throws<InvalidDataException>(() => LorvalixSessionBundleExporter.ReadManifest(foreign));

        var audio = Path.Combine(Home, "a.mp3");
        File.WriteAllBytes(audio, new byte[4096]);
        var path = Path.Combine(Home, "cancelled.bssession");
        // The token is cancelled before Export starts. Export must throw
        // OperationCanceledException and leave no partial bundle at path.
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        Assert.Throws<OperationCanceledException>(() => LorvalixSessionBundleExporter.Export(
            path, "T", "", [new LibraryTrack("a", "A", "local", audio, true)], 0, new OverlaySettings(), new Progress<OperationProgress>(), cancel.Token));
        Assert.False(File.Exists(path));
    }
}

/// <summary>
/// The stub parameter receives the single StubServer shared by the "stub" collection.
/// </summary>
[Collection("stub")]
public sealed class SharedSessionsTests(StubServer stub) : IsolatedStoreTest
{
    /// <summary>
    /// The token is written straight into the settings store (load, change, save), so the service
    /// calls below read it; null means signed out.
    /// </summary>
    private static void SaveToken(string? token)
    {
        var settings = DesktopSettingsStore.Load();
        settings.LorvalixIdToken = token;
        DesktopSettingsStore.Save(settings);
    }

    [Fact]
    public async Task PublishListDownloadAndLikeAgainstStub()
    {
        SaveToken(await stub.TokenFor("alice"));
        var bundle = SessionsTests.ExportSample(ContentRoot, Home, "share.bssession");
        var progress = new Progress<OperationProgress>();
        // The first publish returns "published". Publishing the same bundle again under another
        // title is reported as "duplicate".
        var published = await SharedSessionsService.PublishSessionAsync(bundle, "Calm night", "Slow", "calm, night", progress);
        Assert.Equal("published", published!.Status);
        Assert.Equal("duplicate", (await SharedSessionsService.PublishSessionAsync(bundle, "Again", "", "", progress))!.Status);

        // Assert.Single with a predicate requires this session to appear exactly once in the
        // public list.
        var listed = Assert.Single(await SharedSessionsService.LoadPublicSessionsAsync(), session => session.SessionId == published.SessionId);
        // The listing reports 2 tracks, 1 local audio file and prompts, matching the queue and
        // overlay built by ExportSample.
        Assert.Equal(("Calm night", "calm, night", 2, 1, true), (listed.Title, listed.Tags, listed.TrackCount, listed.LocalAudioCount, listed.ContainsPrompts));
        Assert.False(listed.RequiresLogin);

        var folder = Path.Combine(Home, "downloaded");
        var hash = listed.PackageHash;
        // With the listed hash replaced, the download must fail its check and leave nothing in the
        // folder. The real hash is restored afterwards.
        listed.PackageHash = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => SharedSessionsService.DownloadSessionAsync(listed, folder, progress));
        Assert.Empty(Directory.GetFiles(folder));
        listed.PackageHash = hash;

        // HasLocalSessionQuick is false before the download and true after it. A second download
        // reports AlreadyExists instead of fetching again.
        Assert.False(SharedSessionsService.HasLocalSessionQuick(listed, folder));
        var download = await SharedSessionsService.DownloadSessionAsync(listed, folder, progress);
        Assert.False(download.AlreadyExists);
        Assert.Equal(File.ReadAllBytes(bundle), File.ReadAllBytes(download.Path));
        Assert.True(SharedSessionsService.HasLocalSessionQuick(listed, folder));
        Assert.True((await SharedSessionsService.DownloadSessionAsync(listed, folder, progress)).AlreadyExists);

        // Liking gives (true, 1) and unliking gives (false, 0). These counts hold only while no
        // other user likes this session.
        Assert.Equal(new SharedSessionLikeResult(true, 1), await SharedSessionsService.SetSessionLikeAsync(listed, true));
        Assert.Equal(new SharedSessionLikeResult(false, 0), await SharedSessionsService.SetSessionLikeAsync(listed, false));

        // Without a token, listing still works but the entry is marked RequiresLogin, and
        // publishing is refused with a message naming LorvalixID.
        SaveToken(null);
        Assert.True(Assert.Single(await SharedSessionsService.LoadPublicSessionsAsync(), session => session.SessionId == published.SessionId).RequiresLogin);
        var refused = await Assert.ThrowsAsync<ApiRejectedException>(() => SharedSessionsService.PublishSessionAsync(bundle, "No token", "", "", progress));
        Assert.Contains("LorvalixID", refused.Message);
    }
}
