/*
 * Builds a playlist view model from either an API playlist or a local playlist. Each source's
 * tracks are converted with the matching PlaylistTrackViewModel factory, and the shared playlist
 * title is passed down to every track. API tracks keep the order they arrive in. Local tracks are
 * sorted by Order.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalvaVan;

public sealed class PlaylistViewModel
{
    public string? LocalId { get; init; }
    public int? RemotePlaylistId { get; init; }
    /// <summary>
    /// A local id is used as it is. A remote id of 42 gives "remote:42", and a remote playlist
    /// without an id uses "remote:" followed by its title.
    /// </summary>
    public string RowId => LocalId ?? "remote:" + (RemotePlaylistId?.ToString() ?? Title);
    public required string Title { get; init; }
    public required string Meta { get; init; }
    public required List<PlaylistTrackViewModel> Tracks { get; init; }
    public bool IsLocal { get; init; }
    public bool IsPublic { get; init; }

    public static PlaylistViewModel FromApi(ApiPlaylist playlist)
    {
        // The fallback title is computed before the tracks are built, so each track's
        // PlaylistTitle matches the playlist's Title.
        string title = string.IsNullOrWhiteSpace(playlist.Title) ? "Untitled playlist" : playlist.Title!;
        List<PlaylistTrackViewModel> tracks = (playlist.Tracks ?? [])
            .Select(track => PlaylistTrackViewModel.FromApi(track, title))
            .ToList();

        return new PlaylistViewModel
        {
            Title = title,
            Meta = $"{tracks.Count} tracks",
            Tracks = tracks,
            RemotePlaylistId = playlist.PlaylistId,
            IsLocal = false,
            IsPublic = playlist.IsPublic
        };
    }

    public static PlaylistViewModel FromLocal(LocalPlaylist playlist)
    {
        return new PlaylistViewModel
        {
            LocalId = playlist.Id,
            Title = playlist.Title,
            Meta = $"{playlist.Tracks.Count} tracks | {playlist.VisibilityText} | disk",
            Tracks = playlist.Tracks
                .OrderBy(track => track.Order)
                .Select(track => PlaylistTrackViewModel.FromLocal(track, playlist.Title))
                .ToList(),
            IsLocal = true,
            IsPublic = playlist.IsPublic
        };
    }
}
