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
}
