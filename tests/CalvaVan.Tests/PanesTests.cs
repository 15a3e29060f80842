namespace CalvaVan.Tests;

public sealed class PanesTests : IsolatedStoreTest
{
    [Fact]
    public void CloudPreviewExcludesCataloguedTracksWithoutANumericId()
    {
        // The Files pane keys a file without an id by its code; the cloud request carries ids as
        // integers, so the preview must not promise such tracks.
        AudioCacheStore.SaveLibraryCatalog(
        [
            new LibraryTrack("BS-101", "First Drift", "Beginner", "https://files.example/101.wav", false),
            new LibraryTrack("CR-501", "Night Garden", "creator", "https://files.example/501.wav", false),
        ]);
        var playlist = LocalPlaylist.FromQueue("", "Mix", "", false,
        [
            new("BS-101", "First Drift", "Beginner", "https://files.example/101.wav", false),
            new("CR-501", "Night Garden", "creator", "https://files.example/501.wav", false),
        ]);

        var preview = CloudPlaylistPreview.Create(playlist);
        Assert.Equal(0, preview.IncludedCount);
        Assert.Equal(
            ["Not a registered HypnoLibrary track", "Creator audio pairing is not supported online yet"],
            preview.Tracks.Select(t => t.Detail));
    }
}
