/*
 * Turns playlists and their tracks into rows for one flat WPF list. Playlist rows sit at depth 0,
 * and track and placeholder rows sit at depth 1. The visibility and margin properties are computed
 * from Depth and from which of Playlist or Track is set. A placeholder row sets neither, so it
 * shows no folder, load or cloud button.
 */
using System.Windows;

namespace CalvaVan;

public sealed class PlaylistRowViewModel
{
    public PlaylistViewModel? Playlist { get; init; }
    public PlaylistTrackViewModel? Track { get; init; }
    public required string Title { get; init; }
    public required string Meta { get; init; }
    public int Depth { get; init; }
    public bool IsPlaylist => Playlist is not null;
    /// <summary>
    /// Hidden rather than Collapsed keeps the icon's space on non-playlist rows, so their titles
    /// line up.
    /// </summary>
    public Visibility FolderIconVisibility => IsPlaylist ? Visibility.Visible : Visibility.Hidden;
    public Visibility LoadButtonVisibility => IsPlaylist ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CloudButtonVisibility => Playlist is { IsLocal: true } ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TreeLineVisibility => Depth > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Thickness RowIndent => new(Depth * 16, 0, 0, 0);
    /// <summary>
    /// At Depth 1 the left margin is 8. At Depth 0 it would be -8, so Max clamps it to 0. The -8
    /// top and bottom let the line reach into the neighbouring rows.
    /// </summary>
    public Thickness TreeLineMargin => new(System.Math.Max(0, (Depth * 16) - 8), -8, 0, -8);

    public static PlaylistRowViewModel FromPlaylist(PlaylistViewModel playlist, bool isExpanded)
    {
        return new PlaylistRowViewModel
        {
            Playlist = playlist,
            Title = playlist.Title,
            Meta = isExpanded ? playlist.Meta + " | open" : playlist.Meta,
            Depth = 0
        };
    }

    public static PlaylistRowViewModel FromTrack(PlaylistTrackViewModel track)
    {
        return new PlaylistRowViewModel
        {
            Track = track,
            Title = track.Title,
            Meta = BuildTrackMeta(track),
            Depth = 1
        };
    }

    private static string BuildTrackMeta(PlaylistTrackViewModel track)
    {
        // This reuses the library meta, for example "Playlist: Mix | Track 2", and adds the
        // duration when there is one, giving "Playlist: Mix | Track 2 | 03:05".
        string meta = track.ToLibraryTrack().Meta;
        return string.IsNullOrWhiteSpace(track.DurationText)
            ? meta
            : meta + " | " + track.DurationText;
    }

    public static PlaylistRowViewModel Placeholder(string title)
    {
        return new()
        {
            Title = title,
            Meta = "",
            Depth = 1
        };
    }
}
