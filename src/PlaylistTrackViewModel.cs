/*
 * Holds one immutable playlist track, built from either an API track or a local playlist track.
 * Missing titles and sources are filled with default labels. ToLibraryTrack converts the track
 * into a LibraryTrack, and PlaylistRowViewModel also uses that result for its row meta text.
 */
using System;

namespace CalvaVan;

public sealed class PlaylistTrackViewModel
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Source { get; init; }
    public required string AudioUrl { get; init; }
    public required string PlaylistTitle { get; init; }
    public int Order { get; init; }
    public bool IsLocal { get; init; }
    public string DurationText { get; init; } = "";

    public static PlaylistTrackViewModel FromApi(ApiPlaylistTrack track, string playlistTitle)
    {
        // DurationSeconds wins over Duration when both are present.
        int? duration = track.DurationSeconds ?? track.Duration;
        return new PlaylistTrackViewModel
        {
            Id = track.TrackId?.ToString()
                ?? track.PlaylistItemId?.ToString()
                ?? Guid.NewGuid().ToString("N"),
            Title = string.IsNullOrWhiteSpace(track.Title) ? "Untitled track" : track.Title!,
            Source = string.IsNullOrWhiteSpace(track.SourceType) ? "playlist track" : track.SourceType!,
            AudioUrl = track.AudioUrl ?? "",
            PlaylistTitle = playlistTitle,
            Order = track.Order ?? 0,
            DurationText = duration is null ? "" : TimeSpan.FromSeconds(duration.Value).ToString(duration >= 3600 ? @"h\:mm\:ss" : @"mm\:ss")
        };
    }

    /// <summary>
    /// DurationText stays empty here, so local rows show no duration.
    /// </summary>
    public static PlaylistTrackViewModel FromLocal(LocalPlaylistTrack track, string playlistTitle)
    {
        return new()
        {
            Id = track.Id,
            Title = string.IsNullOrWhiteSpace(track.Title) ? "Untitled track" : track.Title,
            Source = string.IsNullOrWhiteSpace(track.Source) ? "disk playlist track" : track.Source,
            AudioUrl = track.AudioUrl,
            PlaylistTitle = playlistTitle,
            Order = track.Order,
            IsLocal = track.IsLocal
        };
    }

    public LibraryTrack ToLibraryTrack()
    {
        // The meta text is built from the playlist title and the order, and the new track goes
        // through AudioCacheStore.MarkCachedForDisplay before it is returned.
        return AudioCacheStore.MarkCachedForDisplay(new LibraryTrack(
            Id,
            Title,
            $"Playlist: {PlaylistTitle} | Track {Order}",
            AudioUrl,
            IsLocal));
    }
}
