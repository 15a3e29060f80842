/*
 * Previews which tracks of a local playlist can be copied to a cloud playlist and passes the save
 * request to whoever subscribes to SyncRequested. CloudPlaylistPreview.Create sorts the tracks and
 * marks each one included or excluded with a reason. CloudPlaylistPreviewTrack supplies the
 * opacity and visibility values the list binds to. The window blocks saving when fewer than three
 * tracks qualify and closes only when the handler reports success.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVan;

public partial class CloudPlaylistSyncWindow : Window
{
    /// <summary>
    /// The handler receives this window so it can read PlaylistTitle and Description and report
    /// problems through SetStatus; returning true closes the window.
    /// </summary>
    public event Func<CloudPlaylistSyncWindow, bool, Task<bool>>? SyncRequested;

    public CloudPlaylistSyncWindow(LocalPlaylist playlist)
    {
        InitializeComponent();
        // Placement waits for Loaded because ActualWidth and ActualHeight are still zero before
        // the first layout pass.
        Loaded += (_, _) => PlaceToLeftOfOwner();
        TitleBox.Text = playlist.Title;
        DescriptionBox.Text = playlist.Description;
        var preview = CloudPlaylistPreview.Create(playlist);
        TrackList.ItemsSource = preview.Tracks;
        SummaryText.Text = $"{preview.IncludedCount} of {playlist.Tracks.Count} tracks can be saved to cloud.";
        TrackNoticeText.Text = preview.ExcludedCount == 0
            ? "The following cloud playlist will be created."
            : $"The following cloud playlist will be created. {preview.ExcludedCount} local or unavailable track(s) will be excluded.";
        if (preview.IncludedCount < 3)
        {
            SetStatus("At least three eligible HypnoLibrary tracks are required.");
            SaveButton.IsEnabled = false;
            PublishButton.IsEnabled = false;
        }
    }

    public string PlaylistTitle => TitleBox.Text.Trim();
    public string Description => DescriptionBox.Text.Trim();
    public void SetStatus(string message) => StatusText.Text = message;

    private async void SavePrivate_Click(object sender, RoutedEventArgs e) => await RequestSyncAsync(false);

    private async void Publish_Click(object sender, RoutedEventArgs e) => await RequestSyncAsync(true);

    private async Task RequestSyncAsync(bool isPublic)
    {
        // The length is measured after trimming, so "  abc  " counts as three characters and is
        // rejected.
        if (PlaylistTitle.Length < 5)
        {
            SetStatus("Use a playlist name of at least five characters.");
            return;
        }
        if (SyncRequested is null) return;
        // Both buttons stay disabled while the handler runs, so a second click cannot start
        // another sync; a false result re-enables them for a retry.
        SaveButton.IsEnabled = false;
        PublishButton.IsEnabled = false;
        if (await SyncRequested(this, isPublic))
        {
            Close();
            return;
        }
        SaveButton.IsEnabled = true;
        PublishButton.IsEnabled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    private void PlaceToLeftOfOwner()
    {
        if (Owner is null) return;
        var work = SystemParameters.WorkArea;
        // The window sits 8 pixels left of the owner but at least 6 pixels inside the work area:
        // an owner at Left 500 with a 400-wide window gives 92, while an owner at Left 300 gives
        // -108, which is clamped to the work area edge.
        Left = Math.Max(work.Left + 6, Owner.Left - ActualWidth - 8);
        // Top follows the owner but is first capped so the bottom stays 6 pixels inside the work
        // area, then raised to at least 6 below its top; the lower bound wins when the window is
        // taller than the work area.
        Top = Math.Max(work.Top + 6, Math.Min(Owner.Top, work.Bottom - ActualHeight - 6));
    }
}

public sealed class CloudPlaylistPreview
{
    public List<CloudPlaylistPreviewTrack> Tracks { get; init; } = new();
    public int IncludedCount => Tracks.Count(track => track.IsIncluded);
    public int ExcludedCount => Tracks.Count - IncludedCount;

    public static CloudPlaylistPreview Create(LocalPlaylist playlist)
    {
        // Eligibility depends on what the cached catalog holds when the window opens.
        var catalog = AudioCacheStore.GetCachedLibraryCatalog();
        return new CloudPlaylistPreview
        {
            Tracks = playlist.Tracks
                .OrderBy(track => track.Order)
                .Select(track =>
                {
                    if (track.IsLocal || Uri.TryCreate(track.AudioUrl, UriKind.Absolute, out var localUri) && localUri.IsFile)
                        return CloudPlaylistPreviewTrack.Excluded(track.Title, "Local file - stays on this device");
                    // Only non-local catalog entries whose id matches, ignoring case, count; with
                    // duplicates the first match decides the reason text.
                    var cataloguedTrack = catalog.FirstOrDefault(candidate =>
                        !candidate.IsLocal &&
                        candidate.Id.Equals(track.Id, StringComparison.OrdinalIgnoreCase));
                    if (cataloguedTrack is null)
                        return CloudPlaylistPreviewTrack.Excluded(track.Title, "Not a registered HypnoLibrary track");
                    // The request carries the id as an integer, so a track is kept only if its id
                    // parses as one; a non-numeric creator id is a creator audio pairing.
                    if (!int.TryParse(track.Id, out _))
                        return CloudPlaylistPreviewTrack.Excluded(
                            track.Title,
                            cataloguedTrack.Source.Equals("creator", StringComparison.OrdinalIgnoreCase)
                                ? "Creator audio pairing is not supported online yet"
                                : "Not a registered HypnoLibrary track");
                    return CloudPlaylistPreviewTrack.Included(track.Title);
                })
                .ToList(),
        };
    }
}

public sealed class CloudPlaylistPreviewTrack
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool IsIncluded { get; init; }
    /// <summary>
    /// Excluded rows are dimmed to 0.42 opacity.
    /// </summary>
    public double RowOpacity => IsIncluded ? 1 : 0.42;
    public Visibility DetailVisibility => string.IsNullOrWhiteSpace(Detail) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ExcludedVisibility => IsIncluded ? Visibility.Collapsed : Visibility.Visible;

    public static CloudPlaylistPreviewTrack Included(string title) => new()
    {
        Title = title,
        IsIncluded = true,
    };

    public static CloudPlaylistPreviewTrack Excluded(string title, string detail) => new()
    {
        Title = title,
        Detail = detail,
        IsIncluded = false,
    };
}
