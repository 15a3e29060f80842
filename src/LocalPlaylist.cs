/*
 * Holds a saved playlist and its tracks as plain settable properties for JSON, and converts
 * between the shared LibraryTrack type and the stored track form in both directions. FromQueue
 * numbers tracks from 1 in queue order, and ToLibraryTracks sorts by that Order before converting
 * back, so the round trip keeps the sequence even if the stored list is reordered.
 */
using System.Text.Json.Serialization;

namespace CalvaVan;

public sealed class LocalPlaylist
{
    /// <summary>
    /// New playlists start with a 32-character hex id without hyphens; a stored file that has an id
    /// replaces it on load.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsPublic { get; set; }
    public bool IsSynced { get; set; }
    public int? RemotePlaylistId { get; set; }
    /// <summary>
    /// Both timestamps stay at their default until LocalPlaylistStore.Save fills them, and
    /// CreatedAt is filled only while it is still default.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public List<LocalPlaylistTrack> Tracks { get; set; } = new();

    /// <summary>
    /// Computed for display only and kept out of the saved JSON.
    /// </summary>
    [JsonIgnore]
    public string VisibilityText => IsPublic ? "Public" : "Private";

    public static LocalPlaylist FromQueue(string id, string title, string description, bool isPublic, IReadOnlyList<LibraryTrack> tracks)
    {
        // A blank or whitespace id gets a new GUID, so an empty id creates a new playlist. Title
        // and description must be non-null because they are trimmed.
        return new LocalPlaylist
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id,
            Title = title.Trim(),
            Description = description.Trim(),
            IsPublic = isPublic,
            Tracks = tracks.Select((track, index) => LocalPlaylistTrack.FromLibraryTrack(track, index + 1)).ToList()
        };
    }

    public List<LibraryTrack> ToLibraryTracks()
    {
        // A blank Source falls back to the "Local playlist" label when the track is converted
        // back.
        return Tracks.OrderBy(track => track.Order).Select(track => new LibraryTrack(
            track.Id,
            track.Title,
            string.IsNullOrWhiteSpace(track.Source) ? "Local playlist" : track.Source,
            track.AudioUrl,
            track.IsLocal,
            track.Meta,
            track.SideLabel)).ToList();
    }
}

public sealed class LocalPlaylistTrack
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Source { get; set; } = "";
    public string AudioUrl { get; set; } = "";
    public bool IsLocal { get; set; }
    public int Order { get; set; }
    public string? Meta { get; set; }
    public string? SideLabel { get; set; }

    public static LocalPlaylistTrack FromLibraryTrack(LibraryTrack track, int order)
    {
        return new LocalPlaylistTrack
        {
            Id = track.Id,
            Title = track.Title,
            Source = track.Source,
            AudioUrl = track.AudioUrl,
            IsLocal = track.IsLocal,
            Order = order,
            Meta = track.Meta,
            SideLabel = track.SideLabel
        };
    }
}
