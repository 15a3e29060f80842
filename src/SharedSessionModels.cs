/*
 * Defines the JSON shapes of the shared-sessions listing and the per-entry view model that the
 * Browse list binds to. System.Text.Json fills SharedSessionListResponse and its
 * SharedSessionViewModel entries through the JsonPropertyName mappings, and RequiresLogin and
 * HasLocalCopy are then set locally. LikeCount, LikedByMe and HasLocalCopy raise PropertyChanged
 * for themselves and for the derived properties built from them, so a like toggle updates its row
 * in place. The other display strings are recomputed on every read and raise no notifications of
 * their own. A download result record and an exception for server rejections sit alongside.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace CalvaVan;

/// <summary>
/// Envelope shape ({"sessions": [...]}) of the shared-sessions listing.
/// </summary>
public sealed class SharedSessionListResponse
{
    /// <summary>
    /// If the key is absent from the JSON, the initializer's empty list remains.
    /// </summary>
    [JsonPropertyName("sessions")]
    public List<SharedSessionViewModel> Sessions { get; set; } = new();
}

/// <summary>
/// One entry in the Browse list. INotifyPropertyChanged (not a record) because
/// LikeCount/LikedByMe are exposed to bindings and must be able to update in
/// place after a like/unlike round trip, without rebuilding the whole list.
/// </summary>
public sealed class SharedSessionViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Only the setters of LikeCount, LikedByMe and HasLocalCopy raise this. Setting any other
    /// property after binding leaves bound values stale until they are read again.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("uploader_lorvalix_id")]
    public string? UploaderLorvalixId { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("tags")]
    public string Tags { get; set; } = "";

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("is_demo")]
    public bool IsDemo { get; set; }

    /// <summary>
    /// Locally-computed, never sent by the server: this entry can only be
    /// downloaded once signed in.
    /// </summary>
    public bool RequiresLogin { get; set; }

    [JsonPropertyName("package_hash")]
    public string? PackageHash { get; set; }

    [JsonPropertyName("file_size_bytes")]
    public long FileSizeBytes { get; set; }

    [JsonPropertyName("track_count")]
    public int TrackCount { get; set; }

    [JsonPropertyName("session_summary")]
    public string SessionSummary { get; set; } = "";

    [JsonPropertyName("local_audio_count")]
    public int LocalAudioCount { get; set; }

    [JsonPropertyName("overlay_enabled")]
    public bool OverlayEnabled { get; set; }

    [JsonPropertyName("overlay_mode")]
    public string OverlayMode { get; set; } = "";

    [JsonPropertyName("background_video_source")]
    public string BackgroundVideoSource { get; set; } = "";

    [JsonPropertyName("video_clip_count")]
    public int VideoClipCount { get; set; }

    [JsonPropertyName("video_clip_bytes")]
    public long VideoClipBytes { get; set; }

    [JsonPropertyName("contains_prompts")]
    public bool ContainsPrompts { get; set; }

    [JsonPropertyName("download_count")]
    public int DownloadCount { get; set; }

    /// <summary>
    /// Deserialization also goes through the public setter, so it raises the same notifications, at
    /// a time when nothing has subscribed yet.
    /// </summary>
    private int _likeCount;

    private bool _likedByMe;

    [JsonPropertyName("like_count")]
    public int LikeCount
    {
        get => _likeCount;
        set
        {
            // Assigning an equal value returns here, so a like round trip that reports an
            // unchanged count causes no rebinding.
            if (_likeCount == value)
            {
                return;
            }

            _likeCount = value;
            OnPropertyChanged(nameof(LikeCount));
            // StatsLine embeds LikeCount, so it must be re-announced too. Any new property derived
            // from LikeCount needs its own call here.
            OnPropertyChanged(nameof(StatsLine));
        }
    }

    [JsonPropertyName("liked_by_me")]
    public bool LikedByMe
    {
        get => _likedByMe;
        set
        {
            if (_likedByMe == value)
            {
                return;
            }

            _likedByMe = value;
            OnPropertyChanged(nameof(LikedByMe));
            // LikeButtonLabel switches between "Liked" and "Like" on this flag.
            OnPropertyChanged(nameof(LikeButtonLabel));
        }
    }

    [JsonPropertyName("published_at")]
    public string? PublishedAt { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    private bool _hasLocalCopy;

    /// <summary>
    /// Locally-computed, never sent by the server: true when the package is
    /// already present locally. Liking is only offered in that case.
    /// </summary>
    public bool HasLocalCopy
    {
        get => _hasLocalCopy;
        set
        {
            if (_hasLocalCopy == value)
            {
                return;
            }

            _hasLocalCopy = value;
            OnPropertyChanged(nameof(HasLocalCopy));
            // CanLike only mirrors HasLocalCopy, so its notification belongs here.
            OnPropertyChanged(nameof(CanLike));
        }
    }

    public bool CanLike => HasLocalCopy;

    public string LikeButtonLabel => LikedByMe ? "Liked" : "Like";

    public string DownloadButtonLabel => "Download";

    /// <summary>
    /// RequiresLogin raises no notification, so this and LoginRequiredLabelVisibility show the
    /// value that was current when the binding read them.
    /// </summary>
    public bool CanDownload => !RequiresLogin;

    public Visibility LoginRequiredLabelVisibility => RequiresLogin ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Composed display line, e.g.
    /// "12 tracks | 3 videos | overlay | prompts | 1.2 MB | tags: calm, night".
    /// </summary>
    public string Meta
    {
        get
        {
            var parts = new List<string>();
            // Pluralises unless the count is exactly 1, so 0 gives "0 tracks" and 1 gives "1
            // track".
            parts.Add($"{TrackCount} track{(TrackCount == 1 ? "" : "s")}");
            // A positive clip count takes precedence. A background video source with no clips adds
            // only a generic "video".
            if (VideoClipCount > 0)
            {
                parts.Add($"{VideoClipCount} video{(VideoClipCount == 1 ? "" : "s")}");
            }
            else if (!string.IsNullOrWhiteSpace(BackgroundVideoSource))
            {
                parts.Add("video");
            }

            if (OverlayEnabled)
            {
                parts.Add(string.IsNullOrWhiteSpace(OverlayMode) ? "overlay" : "overlay: " + OverlayMode);
            }

            if (ContainsPrompts)
            {
                parts.Add("prompts");
            }

            // The size always appears, even when it is zero ("0 B").
            parts.Add(FormatBytes(FileSizeBytes));

            if (!string.IsNullOrWhiteSpace(Tags))
            {
                parts.Add("tags: " + Tags);
            }

            // With 12 tracks, 3 clips, overlay on with an empty mode, prompts, 1258291 bytes and
            // tags "calm, night", this gives "12 tracks | 3 videos | overlay | prompts | 1.2 MB |
            // tags: calm, night".
            return string.Join(" | ", parts);
        }
    }

    public string AccessLabel => IsDemo ? "FREE" : "LORVALIXID";

    public Visibility DemoLabelVisibility => IsDemo ? Visibility.Visible : Visibility.Collapsed;

    public string StatsLine => $"{DownloadCount} downloads | {LikeCount} likes | uploaded {PublishedDate}";

    public string PublishedDate
    {
        get
        {
            // PublishedAt is preferred and CreatedAt is the fallback. When both are null or
            // unparseable, the result is "unknown". Parsing uses the current culture, and the
            // result is shown in local time as abbreviated month, day and year.
            return DateTimeOffset.TryParse(PublishedAt ?? CreatedAt, out var parsed)
                ? parsed.ToLocalTime().ToString("MMM d, yyyy")
                : "unknown";
        }
    }

    public string DescriptionLine => string.IsNullOrWhiteSpace(Description) ? "No description" : Description;

    public string TagsLine => string.IsNullOrWhiteSpace(Tags) ? "No tags" : "tags: " + Tags;

    /// <summary>
    /// A null Tags value is treated as empty. Entries are split on commas, trimmed and deduplicated
    /// case-insensitively, keeping the first spelling. For example, "calm, Calm,, night" becomes
    /// ["calm", "night"]. A new list is built on each read.
    /// </summary>
    public List<string> TagValues => (Tags ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(tag => !string.IsNullOrWhiteSpace(tag))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    private static string FormatBytes(long bytes)
    {
        string[] suffixes = { "B", "KB", "MB", "GB" };
        // The value is divided by 1024 until it drops below 1024 or reaches GB. For example, 1536
        // gives "1.5 KB", and 5 TB stays in GB as "5120.0 GB".
        double value = Math.Max(0, bytes);
        var suffixIndex = 0;
        while (value >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        // Values under 1024 print the original integer with no decimal, such as "512 B". Larger
        // ones use one decimal in the current culture.
        return suffixIndex == 0 ? $"{bytes} {suffixes[suffixIndex]}" : $"{value:0.0} {suffixes[suffixIndex]}";
    }

    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public sealed record SharedSessionDownloadResult(string Path, bool AlreadyExists);

/// <summary>
/// Thrown for a hard (non-network) rejection from the share service -- the call
/// went through but the server said no, so retrying won't help.
/// </summary>
public sealed class ApiRejectedException : Exception
{
    public ApiRejectedException(string message) : base(message)
    {
    }
}
