/*
 * Backs a WPF window that lists playlists in three modes and hands a chosen playlist or track to
 * the attached player window. The modes are public playlists from a web API or its disk cache,
 * private playlists fetched online with a sign-in token, and private playlists stored on disk.
 * Each successful load fills _playlists and then calls RebuildRows, which flattens it into _rows,
 * the collection the list shows, adding track rows under each playlist whose id is in
 * _expandedPlaylistIds. Network calls are built by CreateRequest and BuildPlaylistUri and try each
 * entry of PlaylistApiEndpoints in turn, joining per-endpoint errors into one exception message.
 * Disk playlists can be sent to the cloud through a sync dialog, and the returned remote id is
 * saved back to disk so a later sync updates the playlist rather than creating another.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalvaVan;

public partial class PlaylistWindow : Window
{
    private static readonly Uri[] PlaylistApiEndpoints =
    [
        LorvalixApiBase.Resolve(new Uri("https://playlist-api.example/api/v1/hypno-library/playlists")),
    ];

    private readonly WinampPlayerWindow _playerWindow;
    /// <summary>
    /// One client serves the whole window's lifetime and is disposed when the window closes (see
    /// the constructor).
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Flattened view bound to the list: playlist rows, with track or placeholder rows following
    /// each expanded playlist; rows are only added in RebuildRows, otherwise only cleared.
    /// </summary>
    private readonly ObservableCollection<PlaylistRowViewModel> _rows = [];
    private readonly List<PlaylistViewModel> _playlists = [];
    /// <summary>
    /// Holds the RowIds of expanded playlists, compared case-insensitively; it survives rebuilds
    /// and refreshes but is cleared on every mode switch.
    /// </summary>
    private readonly HashSet<string> _expandedPlaylistIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts in public mode, matching the cached public list the constructor shows.
    /// </summary>
    private PlaylistMode _mode = PlaylistMode.Public;

    public PlaylistWindow(WinampPlayerWindow playerWindow)
    {
        InitializeComponent();
        _playerWindow = playerWindow;
        // Binding before any load means later Clear and Add calls on _rows appear in the list
        // directly.
        PlaylistList.ItemsSource = _rows;
        Closed += (_, _) => _http.Dispose();
        // Opening reads only the disk cache; the public API is called only when Refresh is clicked
        // in public mode.
        LoadCachedPublicPlaylists();
    }

    /// <summary>
    /// forceRefresh only changes the public branch, so in the two private modes Refresh behaves
    /// like a plain reload.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) =>
        await LoadPlaylistsAsync(forceRefresh: true);

    private async void ModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Each mode button carries its PlaylistMode name as a string Tag; a missing Tag or an
        // unknown name leaves the mode unchanged.
        if (sender is not Button { Tag: string modeText } || !Enum.TryParse(modeText, out PlaylistMode newMode))
            return;

        _mode = newMode;
        // Expansion state belongs to the previous mode's list, so it is dropped before the new one
        // loads.
        _expandedPlaylistIds.Clear();
        // No forceRefresh here, so switching to public shows the cache instead of calling the API.
        await LoadPlaylistsAsync();
    }

    // -----------------------------------------------------------------------
    // Load orchestration
    // -----------------------------------------------------------------------

    private async Task LoadPlaylistsAsync(bool forceRefresh = false)
    {
        if (_mode == PlaylistMode.PrivateDisk)
        {
            LoadPrivatePlaylists();
            return;
        }

        if (_mode == PlaylistMode.PrivateOnline)
        {
            await LoadOnlinePlaylistsAsync();
            return;
        }

        // Public mode without a forced refresh reads only the disk cache.
        if (!forceRefresh)
        {
            LoadCachedPublicPlaylists();
            return;
        }

        try
        {
            UpdateModeButtons();
            // The list is emptied and the empty-state text shows a loading message until the
            // request completes or fails.
            _rows.Clear();
            EmptyStateText.Text = "Loading public playlists...";
            EmptyStateText.Visibility = Visibility.Visible;

            var (playlists, sourceLabel) = await LoadPlaylistsFromFirstAvailableEndpoint();
            // The fresh result is written to the cache before display, so the next opening of the
            // window shows it through LoadCachedPublicPlaylists.
            AudioCacheStore.SavePublicPlaylists(playlists);
            _playlists.Clear();
            _playlists.AddRange(playlists.Select(PlaylistViewModel.FromApi));
            RebuildRows();
            ModeText.Text = $"Public playlists from {sourceLabel}";
        }
        catch (Exception ex)
        {
            // Any failure, network or JSON, leaves _playlists unchanged but empties the visible
            // rows and shows the joined error message.
            _rows.Clear();
            EmptyStateText.Text = $"Playlist load failed:\n{ex.Message}";
            EmptyStateText.Visibility = Visibility.Visible;
        }
    }

    private void LoadCachedPublicPlaylists()
    {
        UpdateModeButtons();
        _playlists.Clear();
        // Cached entries share the API shape, so they go through the same FromApi mapping as a
        // live load.
        _playlists.AddRange(AudioCacheStore.GetCachedPublicPlaylists().Select(PlaylistViewModel.FromApi));
        RebuildRows();
        var updatedAt = AudioCacheStore.GetPublicPlaylistsUpdatedAt();
        // No timestamp means nothing has been cached yet; otherwise the time is shown in local
        // time with the short general format.
        ModeText.Text = updatedAt.HasValue
            ? $"Public playlists cached: {updatedAt.Value.LocalDateTime:g}."
            : "Public playlists. Refresh to load.";
    }

    private void LoadPrivatePlaylists()
    {
        UpdateModeButtons();
        _playlists.Clear();
        // Most recently updated first; RebuildRows keeps _playlists order, so this is also the
        // display order.
        foreach (var local in LocalPlaylistStore.LoadAll().OrderByDescending(p => p.UpdatedAt))
            _playlists.Add(PlaylistViewModel.FromLocal(local));
        RebuildRows();
        ModeText.Text = "Private disk playlists";
    }

    // -----------------------------------------------------------------------
    // Network
    // -----------------------------------------------------------------------

    private async Task<(List<ApiPlaylist> playlists, string sourceLabel)> LoadPlaylistsFromFirstAvailableEndpoint()
    {
        // Collects one entry per failed attempt so the final exception lists them all.
        var errors = new List<string>();

        foreach (var endpoint in PlaylistApiEndpoints)
        {
            // The local test is a substring match on the host, the same test EndpointName uses for
            // labels.
            var isLocalEndpoint = endpoint.Host.Contains("127.0.0.1");
            try
            {
                using var request = CreateRequest(HttpMethod.Get,
                    BuildPlaylistUri(endpoint, "public=true&include_tracks=true"));
                using var response = await _http.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var apiErrorMessage = await ReadApiErrorMessage(response);
                    errors.Add($"{EndpointName(endpoint)}: {(int)response.StatusCode} {response.ReasonPhrase}{apiErrorMessage}");
                    // An HTTP error from the local endpoint moves on to the next one, while an
                    // HTTP error from any other endpoint ends the loop and falls through to the
                    // throw below.
                    if (isLocalEndpoint) continue;
                    break;
                }

                // A JSON null body becomes an empty list; malformed JSON throws, is not matched by
                // the filter below, and propagates to LoadPlaylistsAsync.
                var playlists = await response.Content.ReadFromJsonAsync<List<ApiPlaylist>>() ?? [];
                // The label appears in ModeText as the source of the list.
                return (playlists, isLocalEndpoint ? "local API" : "ZalriMex API");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Connection failures and timeouts (raised as TaskCanceledException) are recorded
                // and the next endpoint is tried.
                errors.Add($"{EndpointName(endpoint)}: {ex.Message}");
            }
        }

        // Reached when every endpoint failed or the list is empty; the joined message reads like
        // "ZalriMex API: 500 Internal Server Error: body | local API: ...".
        throw new InvalidOperationException(string.Join(" | ", errors));
    }

    private async Task LoadOnlinePlaylistsAsync()
    {
        // Settings are read from the store on each call, so a sign-in made elsewhere is picked up
        // without reopening the window.
        var token = DesktopSettingsStore.Load().LorvalixIdToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            _playlists.Clear();
            RebuildRows();
            UpdateModeButtons();
            ModeText.Text = "Sign in with LorvalixID to use private online playlists.";
            return;
        }

        // A null player window counts as lacking supporter access; the check is awaited, so other
        // clicks can run while it is pending.
        if (_playerWindow == null ||
            !await _playerWindow.EnsureActiveSupporterSessionAccessAsync())
        {
            // The user may have switched modes while the check ran; that mode's list stays.
            if (_mode != PlaylistMode.PrivateOnline) return;
            _playlists.Clear();
            RebuildRows();
            UpdateModeButtons();
            ModeText.Text = "Lorvalix Cloud playlists require an active LorvalixID supporter session.";
            return;
        }

        try
        {
            UpdateModeButtons();
            _rows.Clear();
            EmptyStateText.Text = "Loading private online playlists...";
            EmptyStateText.Visibility = Visibility.Visible;
            var playlists = await SendToFirstAvailableEndpointAsync<List<ApiPlaylist>>(
                HttpMethod.Get, "owner_id=me&include_tracks=true", token, null);
            // The mode is checked again after the await, so a slow response cannot replace the
            // list of a mode the user has since switched to.
            if (_mode != PlaylistMode.PrivateOnline) return;
            _playlists.Clear();
            _playlists.AddRange(playlists.Select(PlaylistViewModel.FromApi));
            RebuildRows();
            ModeText.Text = "Private online playlists";
        }
        catch (Exception ex)
        {
            // Errors from an abandoned request are dropped for the same reason.
            if (_mode != PlaylistMode.PrivateOnline) return;
            _rows.Clear();
            EmptyStateText.Text = $"Online playlist load failed:\n{ex.Message}";
            EmptyStateText.Visibility = Visibility.Visible;
        }
    }

    private async void SaveOnline_Click(object sender, RoutedEventArgs e)
    {
        // Only disk playlists with a local id can be published; the button shows only on their
        // rows.
        if (sender is not Button { Tag: PlaylistRowViewModel { Playlist.IsLocal: true, Playlist.LocalId: not null } row })
            return;

        var playlist = row.Playlist!;
        if (_playerWindow == null ||
            !await _playerWindow.EnsureActiveSupporterSessionAccessAsync())
        {
            ModeText.Text = "Lorvalix Cloud playlists require an active LorvalixID supporter session.";
            return;
        }

        // The row carries only a view model, so the full LocalPlaylist, with its track order and
        // remote id, is read from the store.
        var localPlaylist = LocalPlaylistStore.Get(playlist.LocalId!);
        if (localPlaylist == null)
        {
            ModeText.Text = "The disk playlist was not found.";
            return;
        }

        // The dialog is sized to this window's width and is modal; its SyncRequested handler runs
        // while it is open.
        var dialog = new CloudPlaylistSyncWindow(localPlaylist) { Owner = this, Width = Width };
        // The bool result of SyncLocalPlaylistAsync is discarded here; the outcome reaches the
        // user through dialog.SetStatus and ModeText.
        dialog.SyncRequested += async (syncWindow, isPublic) =>
            await SyncLocalPlaylistAsync(localPlaylist, syncWindow, isPublic);
        dialog.ShowDialog();
    }

    private async Task<bool> SyncLocalPlaylistAsync(
        LocalPlaylist playlist, CloudPlaylistSyncWindow dialog, bool isPublic)
    {
        var token = DesktopSettingsStore.Load().LorvalixIdToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            dialog.SetStatus("Sign in with LorvalixID before saving online.");
            return false;
        }

        try
        {
            // Title and description from the dialog are copied onto the in-memory playlist first;
            // they reach disk only through the Save after a successful upload.
            playlist.Title = dialog.PlaylistTitle;
            playlist.Description = dialog.Description;

            if (!TryCreateCloudTracks(playlist, out var cloudTracks, out var trackError))
            {
                dialog.SetStatus(trackError);
                return false;
            }

            dialog.SetStatus(isPublic ? "Publishing playlist..." : "Saving playlist to cloud...");

            var payload = new CloudPlaylistRequest
            {
                Title = playlist.Title,
                Description = playlist.Description,
                IsPublic = isPublic,
                Tracks = cloudTracks,
            };

            // A stored remote id means the playlist was uploaded before, so PATCH to /{id} updates
            // it; otherwise POST to the collection URL creates it. For example, RemotePlaylistId
            // 42 gives PATCH .../playlists/42.
            var method = playlist.RemotePlaylistId.HasValue ? HttpMethod.Patch : HttpMethod.Post;
            var pathOrQuery = playlist.RemotePlaylistId.HasValue
                ? $"/{playlist.RemotePlaylistId.Value}"
                : "";

            var responsePlaylist = await SendToFirstAvailableEndpointAsync<ApiPlaylist>(
                method, pathOrQuery, token, payload);

            // The returned id is required because storing it is what makes the next sync a PATCH
            // instead of a second POST.
            if (!responsePlaylist.PlaylistId.HasValue)
                throw new InvalidOperationException("The playlist API did not return a playlist ID.");

            playlist.RemotePlaylistId = responsePlaylist.PlaylistId;
            playlist.IsSynced = true;
            playlist.IsPublic = isPublic;
            LocalPlaylistStore.Save(playlist);
            // Reloads the disk list so the row shows the updated synced and public flags.
            LoadPrivatePlaylists();
            ModeText.Text = isPublic ? "Playlist is now public." : "Playlist saved privately to cloud.";
            return true;
        }
        catch (Exception ex)
        {
            dialog.SetStatus($"Playlist sync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Turns a disk playlist into cloud track requests, keeping only tracks that the cached library
    /// catalog knows under an integer id.
    /// </summary>
    private static bool TryCreateCloudTracks(
        LocalPlaylist playlist,
        out List<CloudPlaylistTrackRequest> tracks,
        out string error)
    {
        tracks = [];
        error = "";

        var catalog = AudioCacheStore.GetCachedLibraryCatalog();

        // This early check counts every track, eligible or not; the binding rule is the eligible
        // count checked after the loop.
        if (playlist.Tracks.Count < 3)
        {
            error = "Cloud playlists need at least three HypnoLibrary tracks.";
            return false;
        }

        foreach (var track in playlist.Tracks.OrderBy(t => t.Order))
        {
            // Local tracks and file: URLs are skipped.
            if (track.IsLocal ||
                Uri.TryCreate(track.AudioUrl, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                continue;
            }

            // Ids are matched case-insensitively, and local catalog entries are ignored.
            var catalogTrack = catalog.FirstOrDefault(candidate =>
                !candidate.IsLocal && candidate.Id.Equals(track.Id, StringComparison.OrdinalIgnoreCase));

            // The request fields take integers, so a catalog match whose id does not parse as an
            // int is skipped as well.
            if (catalogTrack == null || !int.TryParse(track.Id, out var trackId))
                continue;

            // Source decides which id field is filled: "creator" tracks send CreatorPostId, all
            // others SiteAudioFileId, with the other field left null.
            var isCreatorPost = catalogTrack.Source.Equals("creator", StringComparison.OrdinalIgnoreCase);
            tracks.Add(new CloudPlaylistTrackRequest
            {
                SourceType = isCreatorPost ? "CREATOR_POST" : "SITE_AUDIO",
                CreatorPostId = isCreatorPost ? trackId : null,
                SiteAudioFileId = isCreatorPost ? null : trackId,
                Order = track.Order,
            });
        }

        // Example: five tracks where one is a file URL and one has id "abc" leave three eligible,
        // which passes; one more skipped track would fail.
        if (tracks.Count >= 3)
            return true;

        error = "At least three eligible HypnoLibrary tracks are required to save online.";
        return false;
    }

    /// <summary>
    /// Authenticated counterpart of the public loader: each endpoint is tried in order with the
    /// bearer token and an optional JSON body, and the first successful, non-null response is
    /// returned.
    /// </summary>
    private async Task<T> SendToFirstAvailableEndpointAsync<T>(
        HttpMethod method, string pathOrQuery, string token, object? payload)
    {
        var errors = new List<string>();

        foreach (var endpoint in PlaylistApiEndpoints)
        {
            try
            {
                using var request = CreateRequest(method, BuildPlaylistUri(endpoint, pathOrQuery));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (payload != null)
                    request.Content = JsonContent.Create(payload);

                using var response = await _http.SendAsync(request);
                // Unlike the public loader, an HTTP error always moves on to the next endpoint.
                if (!response.IsSuccessStatusCode)
                {
                    var apiErrorMessage = await ReadApiErrorMessage(response);
                    errors.Add($"{EndpointName(endpoint)}: {(int)response.StatusCode}{apiErrorMessage}");
                    continue;
                }

                // A JSON null body is an error here because callers use the result directly.
                return await response.Content.ReadFromJsonAsync<T>()
                    ?? throw new InvalidOperationException("The playlist API returned an empty response.");
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is caught; timeouts and JSON errors propagate to the
                // caller's catch.
                errors.Add($"{EndpointName(endpoint)}: {ex.Message}");
            }
        }

        throw new InvalidOperationException(string.Join(" | ", errors));
    }

    /// <summary>
    /// Examples with base .../playlists/: "?a=1" gives .../playlists?a=1, "owner_id=me" gives
    /// .../playlists?owner_id=me, "/42" gives .../playlists/42, and "" gives .../playlists.
    /// </summary>
    private static Uri BuildPlaylistUri(Uri endpoint, string pathOrQuery)
    {
        // Trailing slashes are removed so that appending a path never produces a double slash.
        var endpointBase = endpoint.ToString().TrimEnd('/');
        if (pathOrQuery.StartsWith("?"))
            return new Uri(endpointBase + pathOrQuery);
        // Any '=' makes the text a query string, so plain paths passed here must not contain one.
        if (pathOrQuery.Contains('='))
            return new Uri(endpointBase + "?" + pathOrQuery);
        return new Uri(endpointBase + pathOrQuery);
    }

    /// <summary>
    /// Every playlist API request gets the same tenant, Origin, Referer and User-Agent headers;
    /// Origin and Referer are added without header validation.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, Uri uri)
    {
        var request = new HttpRequestMessage(method, uri);
        request.Headers.Add("X-Tenant-Slug", "zalrimex");
        request.Headers.TryAddWithoutValidation("Origin", "https://www.zalrimex.example");
        request.Headers.TryAddWithoutValidation("Referer", "https://www.zalrimex.example/");
        // The user agent ends with the application version taken from AppVersion.
        request.Headers.UserAgent.ParseAdd($"Mozilla/5.0 ZalriMexDesktop/{AppVersion}");
        return request;
    }

    private static string EndpointName(Uri endpoint) =>
        endpoint.Host.Contains("127.0.0.1") ? "local API" : "ZalriMex API";

    /// <summary>
    /// Prefers the informational version, then the first three parts of the assembly version, such
    /// as 1.4.2, and finally "0.0.0".
    /// </summary>
    private static string AppVersion =>
        typeof(PlaylistWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
        ?? typeof(PlaylistWindow).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    /// <summary>
    /// Returns the trimmed response body prefixed with ": " for appending to an error line, or an
    /// empty string when the body is blank or cannot be read.
    /// </summary>
    private static async Task<string> ReadApiErrorMessage(HttpResponseMessage response)
    {
        try
        {
            var message = (await response.Content.ReadAsStringAsync()).Trim();
            return string.IsNullOrWhiteSpace(message) ? "" : $": {message}";
        }
        catch { return ""; }
    }

    // -----------------------------------------------------------------------
    // Row / list management
    // -----------------------------------------------------------------------

    private void RebuildRows()
    {
        // The rows are rebuilt from scratch, so this method alone decides which rows exist.
        _rows.Clear();
        foreach (var playlist in _playlists)
        {
            var isExpanded = _expandedPlaylistIds.Contains(playlist.RowId);
            _rows.Add(PlaylistRowViewModel.FromPlaylist(playlist, isExpanded));
            if (!isExpanded) continue;

            // Tracks without an audio URL get no row.
            foreach (var track in playlist.Tracks.Where(track =>
                !string.IsNullOrWhiteSpace(track.AudioUrl)))
                _rows.Add(PlaylistRowViewModel.FromTrack(track));

            // All is true for an empty list, so an expanded playlist with no tracks also gets the
            // placeholder.
            if (playlist.Tracks.All(track => string.IsNullOrWhiteSpace(track.AudioUrl)))
                _rows.Add(PlaylistRowViewModel.Placeholder("No playable files in this playlist."));
        }
        // Runs after the rows are final, so the empty-state text matches what is displayed.
        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        if (_rows.Count > 0) { EmptyStateText.Visibility = Visibility.Collapsed; return; }
        EmptyStateText.Visibility = Visibility.Visible;
        // The message depends on the mode and, in online mode, on whether a token is saved.
        EmptyStateText.Text = _mode switch
        {
            PlaylistMode.PrivateOnline => string.IsNullOrWhiteSpace(DesktopSettingsStore.Load().LorvalixIdToken)
                ? "You need to be logged in with LorvalixID to get your online scripts."
                : "No private online playlists found.",
            PlaylistMode.PrivateDisk => $"Saved queues will end up here:\n{GetPlaylistFolder()}",
            _ => "No public playlists found.",
        };
    }

    private static string GetPlaylistFolder()
    {
        var settings = DesktopSettingsStore.Load();
        // A blank setting falls back to the default root; otherwise the trimmed value is used.
        var rootFolder = string.IsNullOrWhiteSpace(settings.ContentRootFolder)
            ? LorvalixContentFolders.DefaultRoot
            : settings.ContentRootFolder.Trim();
        return LorvalixContentFolders.PlaylistsFolder(rootFolder);
    }

    // -----------------------------------------------------------------------
    // Playlist interactions
    // -----------------------------------------------------------------------

    private void PlaylistList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicks that start inside a row button are left to that button's own handler.
        if (FindAncestor<Button>(e.OriginalSource as DependencyObject) != null) return;

        if (PlaylistList.SelectedItem is not PlaylistRowViewModel row)
            return;

        // Playlist rows expand or collapse, track rows are queued, and a row with neither does
        // nothing.
        if (row.Playlist != null) { TogglePlaylist(row.Playlist); return; }
        if (row.Track != null) AddTrackToQueue(row.Track);
    }

    private void LoadPlaylistRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: PlaylistRowViewModel { Playlist: { } playlist } })
            LoadPlaylist(playlist, autoPlay: false);
    }

    private void LoadPlaylist(PlaylistViewModel playlist, bool autoPlay)
    {
        // Only tracks with an audio URL count as playable.
        var libraryTracks = playlist.Tracks
            .Where(track => !string.IsNullOrWhiteSpace(track.AudioUrl))
            .Select(track => track.ToLibraryTrack())
            .ToList();

        if (libraryTracks.Count == 0) { ModeText.Text = "Playlist has no playable tracks."; return; }
        if (_playerWindow == null) { ModeText.Text = "No player window attached."; return; }

        // The window closes only after both checks pass, so their messages remain visible.
        Close();

        // Disk playlists are reloaded from the store and passed whole to the player; for them
        // libraryTracks serves only the emptiness check above.
        if (playlist.IsLocal && !string.IsNullOrWhiteSpace(playlist.LocalId))
        {
            var localPlaylist = LocalPlaylistStore.Get(playlist.LocalId);
            if (localPlaylist != null)
                _playerWindow.LoadLocalPlaylist(localPlaylist, autoPlay);
        }
        else
        {
            // Other playlists are passed as the filtered track list, labelled with the playlist
            // title.
            _playerWindow.LoadQueue(libraryTracks, $"Playlist: {playlist.Title}", autoPlay);
        }

        _playerWindow.Activate();
    }

    private void DeletePlaylist_Click(object sender, RoutedEventArgs e)
    {
        // Delete and visibility act on the clicked row (a row button does not select its row),
        // and only in disk mode.
        if (_mode != PlaylistMode.PrivateDisk || sender is not Button { Tag: PlaylistRowViewModel { Playlist: { } playlist } } || string.IsNullOrWhiteSpace(playlist.LocalId))
        { ModeText.Text = "Delete is only available for private disk playlists."; return; }
        // After deletion the disk list is reloaded from the store rather than the row being
        // removed in place.
        LocalPlaylistStore.Delete(playlist.LocalId!);
        LoadPrivatePlaylists();
    }

    private void ToggleVisibility_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same guards as delete: disk mode, a playlist row on the button's Tag, and a
        // non-blank local id.
        if (_mode != PlaylistMode.PrivateDisk || sender is not Button { Tag: PlaylistRowViewModel { Playlist: { } playlist } } || string.IsNullOrWhiteSpace(playlist.LocalId))
        { ModeText.Text = "Visibility is only editable for private disk playlists."; return; }

        var localPlaylist = LocalPlaylistStore.Get(playlist.LocalId!);
        if (localPlaylist == null) { ModeText.Text = "Local playlist not found."; return; }

        // Only the disk copy changes here; no request is sent.
        localPlaylist.IsPublic = !localPlaylist.IsPublic;
        LocalPlaylistStore.Save(localPlaylist);
        LoadPrivatePlaylists();
        ModeText.Text = localPlaylist.IsPublic ? "Marked public for future sync." : "Marked private.";
    }

    private void TogglePlaylist(PlaylistViewModel playlist)
    {
        // HashSet.Add returns false when the id is already present, so this one check expands a
        // collapsed playlist or, through Remove, collapses an expanded one.
        if (!_expandedPlaylistIds.Add(playlist.RowId))
            _expandedPlaylistIds.Remove(playlist.RowId);
        RebuildRows();
        // Clearing the selection after the rebuild leaves no row highlighted.
        PlaylistList.SelectedIndex = -1;
        // The count includes tracks without audio, which RebuildRows hides.
        ModeText.Text = $"{playlist.Title}: {playlist.Tracks.Count} tracks.";
    }

    private void AddTrackToQueue(PlaylistTrackViewModel track)
    {
        if (_playerWindow == null) { ModeText.Text = "No player window attached."; return; }
        // The track is queued without starting playback, even when the player is idle.
        _playerWindow.AddTrackToQueue(track.ToLibraryTrack(), playIfIdle: false);
        _playerWindow.Activate();
        ModeText.Text = $"Added to queue: {track.Title}";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void UpdateModeButtons()
    {
        SetButtonActive(PublicButton, _mode == PlaylistMode.Public);
        SetButtonActive(PrivateOnlineButton, _mode == PlaylistMode.PrivateOnline);
        SetButtonActive(PrivateDiskButton, _mode == PlaylistMode.PrivateDisk);
        // The online mode button is always enabled and fully opaque, whatever the sign-in state.
        PrivateOnlineButton.IsEnabled = true;
        PrivateOnlineButton.Opacity = 1;
    }

    private static void SetButtonActive(Button button, bool isActive)
    {
        // Active buttons get an opaque fill and inactive ones a mostly transparent dark fill
        // (alpha 0x33); new brushes are created on every call.
        button.Background = isActive
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x14, 0x93))
            : new SolidColorBrush(Color.FromArgb(0x33, 0x14, 0x14, 0x14));
        button.BorderBrush = isActive
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x69, 0xB4))
            : new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0x14, 0x93));
    }

    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held, so it is guarded by the button
        // state.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from current and returns the nearest element of type T, including
    /// current itself, or null when none is found or current is null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match) return match;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return null;
    }
}
