namespace CalvaVan.Tests;

public sealed class FoundationTests : IsolatedStoreTest
{
    [Fact]
    public void ContentFolderSetupCreatesTreeAndKeepsUserEdits()
    {
        var root = Path.Combine(Home, "fresh");
        LorvalixContentFolders.EnsureStructure(root);
        foreach (var folder in LorvalixContentFolders.Subfolders)
        {
            Assert.True(Directory.Exists(Path.Combine(root, folder)), folder);
        }
        var readme = Path.Combine(root, "audio", "README.txt");
        Assert.Contains("audio files", File.ReadAllText(readme));
        Assert.True(File.Exists(Path.Combine(root, "overlay", "prompts", "default-prompts.txt")));

        File.WriteAllText(readme, "my notes");
        LorvalixContentFolders.EnsureStructure(root);
        Assert.Equal("my notes", File.ReadAllText(readme));
    }

    [Fact]
    public void SettingsRoundTripAndBrokenFileGivesDefaults()
    {
        var settings = DesktopSettingsStore.Load();
        settings.LorvalixIdToken = "tok";
        settings.McpPort = 4242;
        settings.PhoneFavoriteLinks.Add(new PhoneFavoriteLink { Title = "Site", Url = "https://a.example/" });
        DesktopSettingsStore.Save(settings);

        var loaded = DesktopSettingsStore.Load();
        Assert.Equal("tok", loaded.LorvalixIdToken);
        Assert.Equal(4242, loaded.McpPort);
        Assert.Equal(ContentRoot, loaded.ContentRootFolder);
        Assert.Equal("https://a.example/", Assert.Single(loaded.PhoneFavoriteLinks).Url);

        File.WriteAllText(Path.Combine(Home, "data", "CalvaVan", "desktop-settings.json"), "{ not json");
        var defaults = DesktopSettingsStore.Load();
        Assert.Null(defaults.LorvalixIdToken);
        Assert.Equal(1337, defaults.McpPort);
        Assert.Equal("", defaults.ContentRootFolder);
    }

    [Fact]
    public void StaleSettingsCopyDoesNotWipeWhatOthersSaved()
    {
        var held = DesktopSettingsStore.Load();

        var other = DesktopSettingsStore.Load();
        other.PhoneFavoriteLinks.Add(new PhoneFavoriteLink { Title = "Kept", Url = "https://kept.example/" });
        DesktopSettingsStore.Save(other);

        held.LorvalixIdToken = "tok";
        held.ClearLorvalixIdSession();
        held.LastSupporterValidationMessage = "expired";
        DesktopSettingsStore.Save(held);

        var loaded = DesktopSettingsStore.Load();
        Assert.Equal("Kept", Assert.Single(loaded.PhoneFavoriteLinks).Title);
        Assert.Equal("expired", loaded.LastSupporterValidationMessage);
        Assert.Null(loaded.LorvalixIdToken);
    }

    [Fact]
    public void LocalPlaylistSavesLoadsAndDeletes()
    {
        var queue = new List<LibraryTrack>
        {
            new("a", "First", "disk", Path.Combine(ContentRoot, "audio", "a.mp3"), true),
            new("b", "Second", "Hypno Library", "https://files.example/b.mp3", false),
        };
        var playlist = LocalPlaylist.FromQueue("", "  Mix ", "desc", false, queue);
        Assert.Equal("Mix", playlist.Title);
        Assert.Equal(32, playlist.Id.Length);
        LocalPlaylistStore.Save(playlist);

        var loaded = Assert.Single(LocalPlaylistStore.LoadAll());
        Assert.Equal(playlist.Id, loaded.Id);
        Assert.True(File.Exists(Path.Combine(ContentRoot, "playlists", "Mix.bsp")) || Directory.EnumerateFiles(Path.Combine(ContentRoot, "playlists"), "*.bsp").Any());
        var tracks = loaded.ToLibraryTracks();
        Assert.Equal(["First", "Second"], tracks.Select(t => t.Title));
        Assert.True(tracks[0].IsLocal);
        Assert.False(tracks[1].IsLocal);

        LocalPlaylistStore.Delete(playlist.Id);
        Assert.Empty(LocalPlaylistStore.LoadAll());
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(ContentRoot, "playlists"), "*.bsp"));
    }

    [Fact]
    public void OverlaySettingsRoundTripAndFontSizeRule()
    {
        var settings = new OverlaySettings { Enabled = true, Mode = "Tunnel", PromptFontSize = 72 };
        OverlaySettingsStore.Save(settings);
        Assert.Equal(8, settings.PromptFontSize);

        var loaded = OverlaySettingsStore.Load();
        Assert.True(loaded.Enabled);
        Assert.Equal("Tunnel", loaded.Mode);
        Assert.True(File.Exists(Path.Combine(ContentRoot, "overlay", "_default.bso")));

        var small = new OverlaySettings { PromptFontSize = 18 };
        small.NormalizePromptFontSize();
        Assert.Equal(16, small.PromptFontSize);
        var tiny = new OverlaySettings { PromptFontSize = 1 };
        tiny.NormalizePromptFontSize();
        Assert.Equal(3, tiny.PromptFontSize);
    }

    [Fact]
    public void AudioCacheKeepsLibraryCatalogAndClears()
    {
        AudioCacheStore.SaveLibraryCatalog(
        [
            new LibraryTrack("7", "Deep", "Hypno Library", "https://files.example/7.mp3", false),
            new LibraryTrack("local", "Mine", "disk", "/music/mine.mp3", true),
            new LibraryTrack("9", "Locked", "creator", "", false, isLocked: true, creatorSlug: "maker", lockReason: "Tier required: 2"),
        ]);

        var catalog = AudioCacheStore.GetCachedLibraryCatalog();
        Assert.Equal(["Deep", "Locked"], catalog.Select(t => t.Title));
        Assert.True(catalog[1].IsLocked);
        Assert.Equal("maker", catalog[1].CreatorSlug);
        Assert.True(AudioCacheStore.GetCacheSizeBytes() > 0);

        AudioCacheStore.Clear();
        Assert.Empty(AudioCacheStore.GetCachedLibraryCatalog());
        Assert.Equal(0, AudioCacheStore.GetCacheSizeBytes());
    }

    [Fact]
    public async Task SupporterCheckWithoutNetwork()
    {
        var skipped = await DesktopAuthService.ValidateSavedSupporterAccessAsync();
        Assert.False(skipped.Checked);
        Assert.Equal("No LorvalixID token saved.", skipped.Message);

        var settings = DesktopSettingsStore.Load();
        settings.LorvalixIdToken = "tok";
        settings.IsActiveSupporter = true;
        DesktopSettingsStore.Save(settings);

        var result = await DesktopAuthService.ValidateSavedSupporterAccessAsync();
        Assert.False(result.Checked);
        Assert.False(result.SessionExpired);
        var after = DesktopSettingsStore.Load();
        Assert.Equal("tok", after.LorvalixIdToken);
        Assert.True(after.IsActiveSupporter);
        Assert.False(after.SupporterAccessValidated);
        Assert.NotEqual("", after.LastSupporterValidationMessage);
    }
}
