namespace CalvaVan.Tests;

public sealed class LibraryTests : IsolatedStoreTest
{
    [Fact]
    public void ApiPlaylistRowsCarryTitlesMetaAndDurations()
    {
        var playlist = PlaylistViewModel.FromApi(new ApiPlaylist
        {
            PlaylistId = 42,
            Title = "Evening",
            Tracks =
            [
                new ApiPlaylistTrack { TrackId = 101, Title = "Long one", Order = 1, AudioUrl = "https://files.example/101.wav", DurationSeconds = 4000, Duration = 5 },
                new ApiPlaylistTrack { TrackId = 102, Order = 2, AudioUrl = "https://files.example/102.wav", Duration = 65 },
            ],
        });
        Assert.Equal("remote:42", playlist.RowId);

        var row = PlaylistRowViewModel.FromPlaylist(playlist, isExpanded: true);
        Assert.Equal("Evening", row.Title);
        Assert.Equal("2 tracks | open", row.Meta);

        var tracks = playlist.Tracks.Select(PlaylistRowViewModel.FromTrack).ToList();
        Assert.Equal(["Long one", "Untitled track"], tracks.Select(t => t.Title));
        Assert.Equal("Playlist: Evening | Track 1 | Online | 1:06:40", tracks[0].Meta);
        Assert.Equal("Playlist: Evening | Track 2 | Online | 01:05", tracks[1].Meta);
    }

    [Fact]
    public void DiskPlaylistRowsKeepLocalTracksLocal()
    {
        var queue = new List<LibraryTrack>
        {
            new("local:a", "Mine", "local", Path.Combine(ContentRoot, "audio", "a.mp3"), true),
            new("101", "First Drift", "Beginner", "https://files.example/101.wav", false),
        };
        var saved = LocalPlaylistStore.Save(LocalPlaylist.FromQueue("", "  Mix ", "", true, queue));
        Assert.True(File.Exists(Path.Combine(ContentRoot, "playlists", "Mix-" + saved.Id[..8] + ".bsp")));

        var playlist = PlaylistViewModel.FromLocal(Assert.Single(LocalPlaylistStore.LoadAll()));
        var row = PlaylistRowViewModel.FromPlaylist(playlist, isExpanded: false);
        Assert.Equal("Mix", row.Title);
        Assert.Equal("2 tracks | Public | disk", row.Meta);

        var tracks = playlist.Tracks.Select(PlaylistRowViewModel.FromTrack).ToList();
        Assert.DoesNotContain("Online", tracks[0].Meta);
        Assert.Equal("Playlist: Mix | Track 2 | Online", tracks[1].Meta);
        Assert.True(playlist.Tracks[0].ToLibraryTrack().IsLocal);
        Assert.False(playlist.Tracks[1].ToLibraryTrack().IsLocal);

        LocalPlaylistStore.Delete(saved.Id);
        Assert.Empty(LocalPlaylistStore.LoadAll());
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(ContentRoot, "playlists"), "*.bsp"));
    }

    [Fact]
    public void CloudPreviewIncludesOnlyCataloguedOnlineTracks()
    {
        AudioCacheStore.SaveLibraryCatalog(
        [
            new LibraryTrack("101", "First Drift", "Beginner", "https://files.example/101.wav", false),
            new LibraryTrack("501", "Night Garden", "creator", "https://files.example/501.wav", false),
            new LibraryTrack("BS-102", "Second Drift", "Beginner", "https://files.example/102.wav", false),
            new LibraryTrack("CR-502", "Day Garden", "creator", "https://files.example/502.wav", false),
        ]);
        var playlist = LocalPlaylist.FromQueue("", "Mix", "", false,
        [
            new("local:a", "Mine", "local", Path.Combine(ContentRoot, "audio", "a.mp3"), true),
            new("101", "First Drift", "Beginner", "https://files.example/101.wav", false),
            new("999", "Gone", "Beginner", "https://files.example/999.wav", false),
            new("501", "Night Garden", "creator", "https://files.example/501.wav", false),
            // Catalogued without a numeric id (keyed by its code): the request carries integers.
            new("BS-102", "Second Drift", "Beginner", "https://files.example/102.wav", false),
            new("CR-502", "Day Garden", "creator", "https://files.example/502.wav", false),
        ]);

        var preview = CloudPlaylistPreview.Create(playlist);
        Assert.Equal(2, preview.IncludedCount);
        Assert.Equal(
            ["Local file - stays on this device", "", "Not a registered HypnoLibrary track", "",
             "Not a registered HypnoLibrary track", "Creator audio pairing is not supported online yet"],
            preview.Tracks.Select(t => t.Detail));
    }
}
