/*
 * Tests LorvalixID sign-in, sign-out and moving the content root, all through the persisted
 * desktop settings. The class joins the "stub" collection, so sign-in talks to the running stub
 * server. Each test starts with a content root set in a fresh temp home.
 */
namespace CalvaVan.Tests;

[Collection("stub")]
public sealed class SettingsTests : IsolatedStoreTest
{
    public SettingsTests(StubServer server)
    {
        // The fixture is taken only so that the server is started and the API base is set before
        // any test runs; it is not called directly.
        _ = server;
    }

    [Fact]
    public async Task SignInSavesTokenAndRunsSupporterCheck()
    {
        // With no token saved, the supporter check does not run: Checked is false and the message
        // says why.
        var skipped = await DesktopAuthService.ValidateSavedSupporterAccessAsync();
        Assert.False(skipped.Checked);
        Assert.Equal("No LorvalixID token saved.", skipped.Message);

        // The supporter fields are set to active first, to show that the check run by sign-in
        // overwrites them.
        var earlier = DesktopSettingsStore.Load();
        earlier.IsActiveSupporter = true;
        earlier.SupporterStatus = "active";
        DesktopSettingsStore.Save(earlier);

        // The login is passed with spaces around it and must still match the seeded user.
        var result = await LorvalixIdSignInService.SignInAsync(" alice ", "1111");

        Assert.True(result.SignedIn, result.Message);
        Assert.StartsWith("Signed in as Alice A.", result.Message);
        var settings = DesktopSettingsStore.Load();
        Assert.False(string.IsNullOrWhiteSpace(settings.LorvalixIdToken));
        // The fixed supporter endpoint is out of reach here: the check ran and says so.
        Assert.False(settings.SupporterAccessValidated);
        // A validation time is recorded, and the supporter status from before is cleared.
        Assert.NotEqual("", settings.LastSupporterValidationUtc);
        Assert.False(settings.IsActiveSupporter);
        Assert.Equal("", settings.SupporterStatus);
    }

    [Fact]
    public async Task RefusedSignInLeavesNoToken()
    {
        // The PIN is wrong for the seeded user, so the result is refused and no token is saved.
        var result = await LorvalixIdSignInService.SignInAsync("alice", "9999");

        Assert.False(result.SignedIn);
        Assert.Equal("LorvalixID or PIN is not correct.", result.Message);
        Assert.Null(DesktopSettingsStore.Load().LorvalixIdToken);
    }

    [Fact]
    public void SignOutClearsTokenAndSupporterFields()
    {
        // Every supporter field gets a value, so the checks after SignOut cover each of them.
        var settings = DesktopSettingsStore.Load();
        settings.LorvalixIdToken = "tok";
        settings.IsActiveSupporter = true;
        settings.SupporterStatus = "active";
        settings.SupporterExpiresAt = "2030-01-01";
        settings.SupporterProvider = "card";
        settings.SupporterAccessValidated = true;
        DesktopSettingsStore.Save(settings);

        LorvalixIdSignInService.SignOut();

        var after = DesktopSettingsStore.Load();
        Assert.Null(after.LorvalixIdToken);
        Assert.False(after.IsActiveSupporter);
        Assert.False(after.SupporterAccessValidated);
        // Joining the three strings checks in one assertion that none of them keeps a value.
        Assert.Equal("", after.SupporterStatus + after.SupporterExpiresAt + after.SupporterProvider);
    }

    [Fact]
    public void MovingContentRootKeepsContentsAndSavesNewRoot()
    {
        LorvalixContentFolders.EnsureStructure(ContentRoot);
        var mine = Path.Combine(ContentRoot, "audio", "mine.mp3");
        File.WriteAllText(mine, "audio");
        // The overlay prompt path and a playlist's local track both point under the old root, so
        // the move has to update them.
        OverlaySettingsStore.Save(new OverlaySettings { PromptFilePath = Path.Combine(ContentRoot, "overlay", "prompts", "default-prompts.txt") });
        LocalPlaylistStore.Save(LocalPlaylist.FromQueue("", "Mix", "", false, [new LibraryTrack("local:" + mine, "Mine", "local", mine, true)]));
        var taken = Directory.CreateDirectory(Path.Combine(Home, "taken")).FullName;

        // The target folder already exists, so MoveRoot throws IOException and the saved root
        // stays as it was.
        Assert.Throws<IOException>(() => LorvalixContentFolders.MoveRoot(taken));
        Assert.Equal(ContentRoot, DesktopSettingsStore.Load().ContentRootFolder);

        // The target's parent folder does not exist yet, and its name contains a space; MoveRoot
        // returns the new root.
        var moved = Path.Combine(Home, "elsewhere", "My Content");
        Assert.Equal(moved, LorvalixContentFolders.MoveRoot(moved));

        Assert.Equal("audio", File.ReadAllText(Path.Combine(moved, "audio", "mine.mp3")));
        Assert.False(Directory.Exists(ContentRoot));
        Assert.Equal(moved, DesktopSettingsStore.Load().ContentRootFolder);
        // After the move, the saved prompt path and the playlist's track path both point at files
        // under the new root.
        Assert.True(File.Exists(OverlaySettingsStore.Load().PromptFilePath));
        Assert.Equal("audio", File.ReadAllText(Assert.Single(Assert.Single(LocalPlaylistStore.LoadAll()).ToLibraryTracks()).AudioUrl));
    }
}
