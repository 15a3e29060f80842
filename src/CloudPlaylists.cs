/*
 * Declares the JSON shapes exchanged with the playlist service, with snake_case key names set per
 * property. ApiPlaylist and ApiPlaylistTrack are read from responses, and their fields are
 * nullable or defaulted so that absent keys leave null or false. CloudPlaylistRequest and
 * CloudPlaylistTrackRequest describe an outgoing playlist, and their strings and track list start
 * as empty values rather than null. PlaylistViewModel.FromApi and PlaylistTrackViewModel.FromApi
 * turn the response types into view models and supply the fallbacks.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalvaVan;

public sealed class ApiPlaylist
{
    /// <summary>
    /// When this is null, PlaylistViewModel.RowId falls back to the title.
    /// </summary>
    [JsonPropertyName("playlist_id")]
    public int? PlaylistId { get; set; }
    [JsonPropertyName("title")]
    public string? Title { get; set; }
    [JsonPropertyName("is_public")]
    public bool IsPublic { get; set; }
    [JsonPropertyName("tracks")]
    public List<ApiPlaylistTrack>? Tracks { get; set; }
}

public sealed class CloudPlaylistRequest
{
    [JsonPropertyName("title")]
    public string Title { get; init; } = "";
    [JsonPropertyName("description")]
    public string Description { get; init; } = "";
    [JsonPropertyName("is_public")]
    public bool IsPublic { get; init; }
    [JsonPropertyName("tracks")]
    public List<CloudPlaylistTrackRequest> Tracks { get; init; } = new();
}

public sealed class CloudPlaylistTrackRequest
{
    /// <summary>
    /// Both ids are nullable, so one request track can carry either kind of id.
    /// </summary>
    [JsonPropertyName("creator_post_id")]
    public int? CreatorPostId { get; init; }
    [JsonPropertyName("site_audio_file_id")]
    public int? SiteAudioFileId { get; init; }
    [JsonPropertyName("order")]
    public int Order { get; init; }
    [JsonPropertyName("source_type")]
    public string SourceType { get; init; } = "";
}

public sealed class ApiPlaylistTrack
{
    [JsonPropertyName("playlist_item_id")]
    public int? PlaylistItemId { get; set; }
    [JsonPropertyName("track_id")]
    public int? TrackId { get; set; }
    [JsonPropertyName("source_type")]
    public string? SourceType { get; set; }
    [JsonPropertyName("order")]
    public int? Order { get; set; }
    [JsonPropertyName("title")]
    public string? Title { get; set; }
    [JsonPropertyName("audio_url")]
    public string? AudioUrl { get; set; }
    /// <summary>
    /// PlaylistTrackViewModel.FromApi reads DurationSeconds first and uses Duration only when
    /// DurationSeconds is null.
    /// </summary>
    [JsonPropertyName("duration")]
    public int? Duration { get; set; }
    [JsonPropertyName("duration_seconds")]
    public int? DurationSeconds { get; set; }
}
