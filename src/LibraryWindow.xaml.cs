/*
 * Builds a library browser that merges three track sources into one filterable list: an online
 * catalog fetched over HTTP, audio already held in the local cache, and audio files found on disk
 * under the configured content folder. The constructor fills the lists from the saved catalog, the
 * cache and the disk, so rows can appear before the network answers. Window_Loaded then starts the
 * online fetch, which replaces the API rows on success or falls back to saved data on failure.
 * After a source changes, RebuildTrackSource concatenates the lists, ApplyFilter copies matching
 * rows into the bound collection, and UpdateFilterButtonStates restyles the level buttons. Local
 * folders show as expandable rows whose open state is a set of normalized paths, and clicks route
 * each row to folder toggling, a creator page, or the attached player's queue.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVan
{
    public partial class LibraryWindow : Window
    {
        /// <summary>
        /// One client is shared by every endpoint request for the window's lifetime.
        /// </summary>
        private readonly HttpClient _http = new();
        /// <summary>
        /// Merged source list that ApplyFilter reads; it must be rebuilt with RebuildTrackSource
        /// after any of the three lists below changes, or filtering shows stale rows.
        /// </summary>
        private readonly List<LibraryTrack> _allTracks = new();
        /// <summary>
        /// Online catalog rows, filled either from the saved catalog or from a successful fetch.
        /// </summary>
        private readonly List<LibraryTrack> _apiTracks = new();
        /// <summary>
        /// Rows for audio already in the cache; they are merged into _allTracks only while
        /// _apiAvailable is false.
        /// </summary>
        private readonly List<LibraryTrack> _cachedTracks = new();
        /// <summary>
        /// Flattened disk tree in display order: folder rows, placeholder rows and audio files,
        /// each with its nesting depth.
        /// </summary>
        private readonly List<LibraryTrack> _localTracks = new();
        /// <summary>
        /// Bound to TrackList in the constructor, so clearing and refilling it changes the list on
        /// screen.
        /// </summary>
        private readonly ObservableCollection<LibraryTrack> _visibleTracks = new();
        /// <summary>
        /// Normalized paths of local folders the user opened; the comparer ignores case, so paths
        /// that differ only in letter case give the same key.
        /// </summary>
        private readonly HashSet<string> _expandedLocalFolders = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Compared case-insensitively during the folder scan; files with other extensions are not
        /// listed.
        /// </summary>
        private static readonly string[] LocalAudioExtensions = { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".wma" };
        /// <summary>
        /// Pairs of general and creator endpoints, tried in order; with a single pair, a failure of
        /// either request sends the fetch to its fallback path.
        /// </summary>
        private static readonly (Uri All, Uri Creator)[] LibraryApiEndpoints =
        {
            (
                LorvalixApiBase.Resolve(new Uri("https://library-api.example/api/v1/desktop/audio/files")),
                LorvalixApiBase.Resolve(new Uri("https://library-api.example/api/v1/desktop/audio/creator-files"))
            )
        };
        /// <summary>
        /// Null when the parameterless constructor is used; queue requests then only report that no
        /// player is attached.
        /// </summary>
        private readonly WinampPlayerWindow? _playerWindow;
        /// <summary>
        /// Filter tag from the level buttons: "All" and "local" get special handling in
        /// ApplyFilter, and any other value is matched as a substring of each track's Source.
        /// </summary>
        private string _selectedLevel = "All";
        /// <summary>
        /// True while a fetch runs; it keeps filter buttons enabled and selects the loading text
        /// for the empty state.
        /// </summary>
        private bool _isLibraryLoading;
        /// <summary>
        /// When true, cached rows are left out of the merged list; the saved catalog, a successful
        /// fetch and the fallback path each set it.
        /// </summary>
        private bool _apiAvailable;

        /// <summary>
        /// Creates a window with no player attached, so queue actions only update the header text.
        /// </summary>
        public LibraryWindow() : this(null)
        {
        }

        public LibraryWindow(WinampPlayerWindow? playerWindow)
        {
            // Loading is synchronous here so the list can show saved catalog, cache and disk rows
            // before the network fetch starts in Window_Loaded.
            InitializeComponent();
            _playerWindow = playerWindow;
            TrackList.ItemsSource = _visibleTracks;
            AudioCacheStore.CacheChanged += AudioCacheStore_CacheChanged;
            // Unsubscribes on close so the static event no longer references this window or calls
            // into it after it closes.
            Closed += (_, _) => AudioCacheStore.CacheChanged -= AudioCacheStore_CacheChanged;
            LoadCachedLibraryCatalog();
            LoadCachedAudioTracks();
            // updateHeader is false because the subtitle is set on the next line from
            // BuildInitialSubtitle, which reads the counts the loaders produced.
            LoadLocalAudioFolder(updateHeader: false);
            HeaderSubtitle.Text = BuildInitialSubtitle();
            ApplyFilter();
            UpdateFilterButtonStates();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The task is discarded; LoadHypnoLibraryAsync catches exceptions inside its own body.
            _ = LoadHypnoLibraryAsync();
        }

        private void AudioCacheStore_CacheChanged()
        {
            // Runs the refresh on the window's dispatcher so lists and bound controls change on
            // the UI thread, whatever thread raised the event.
            Dispatcher.Invoke(() =>
            {
                LoadCachedAudioTracks();
                // Rebuilding before filtering is required; ApplyFilter reads _allTracks, not
                // _cachedTracks.
                RebuildTrackSource();
                ApplyFilter();
                UpdateFilterButtonStates();
            });
        }

        private async Task LoadHypnoLibraryAsync()
        {
            try
            {
                // Flags are reset first so buttons stay enabled and the empty state shows loading
                // text while the request is in flight.
                _isLibraryLoading = true;
                _apiAvailable = false;
                HeaderSubtitle.Text = "Connecting to ZalriMex server...";
                ApplyFilter();
                UpdateFilterButtonStates();

                // ConfigureAwait(true) resumes on the UI thread, which the control updates that
                // follow need.
                var (payload, source) = await LoadAudioFilesFromFirstAvailableEndpoint().ConfigureAwait(true);
                // Keeps files with an audio URL or a lock; a locked file without a URL still
                // becomes a row that routes to OpenCreatorPage. The id is the numeric id, else
                // Code, else a new GUID, so a file with neither gets a different id each fetch.
                // Each row is passed through MarkCachedForDisplay.
                var tracks = payload?.Files?
                    .Where(f => !string.IsNullOrWhiteSpace(f.AudioUrl) || f.Locked)
                    .Select(f => new LibraryTrack(
                        f.Id?.ToString() ?? f.Code ?? Guid.NewGuid().ToString("N"),
                        BuildApiTrackTitle(f),
                        string.IsNullOrWhiteSpace(f.Level) ? "Hypno Library" : f.Level!,
                        f.AudioUrl ?? "",
                        false,
                        BuildApiTrackMeta(f),
                        f.Locked ? "locked" : null,
                        false,
                        null,
                        false,
                        false,
                        0,
                        f.Locked,
                        f.CreatorSlug,
                        BuildLockReason(f)))
                    .Select(AudioCacheStore.MarkCachedForDisplay)
                    .ToList() ?? new List<LibraryTrack>();

                // An empty result returns without touching _apiTracks or rebuilding the merged
                // list, but it marks the API unavailable.
                if (tracks.Count == 0)
                {
                    _isLibraryLoading = false;
                    _apiAvailable = false;
                    HeaderSubtitle.Text = "API returned no playable files.";
                    ApplyFilter();
                    UpdateFilterButtonStates();
                    return;
                }

                // The fresh catalog is handed to the cache store before it replaces the in-memory
                // list.
                AudioCacheStore.SaveLibraryCatalog(tracks);
                _apiTracks.Clear();
                _apiTracks.AddRange(tracks);
                _isLibraryLoading = false;
                _apiAvailable = true;
                RebuildTrackSource();
                // While the local view is selected, the visible list and disk header are left as
                // they are, so a background fetch does not replace the folder tree being browsed.
                if (_selectedLevel.Equals("local", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateFilterButtonStates();
                    return;
                }

                ApplyFilter();
                // Selects the first row so an immediate queue action has a target.
                TrackList.SelectedIndex = _visibleTracks.Count > 0 ? 0 : -1;
                HeaderSubtitle.Text = $"Loaded {_apiTracks.Count} files from {source}.";
                UpdateFilterButtonStates();
            }
            catch (Exception ex)
            {
                // Fallback path: reloads the saved catalog and cache rows, then clears
                // _apiAvailable after LoadCachedLibraryCatalog may have set it, so cached rows are
                // merged as well.
                _apiTracks.Clear();
                LoadCachedLibraryCatalog();
                LoadCachedAudioTracks();
                _isLibraryLoading = false;
                _apiAvailable = false;
                HeaderSubtitle.Text = "Server unavailable. Showing saved files. " + ex.Message;
                // Overrides the user's level: "All" when any saved rows exist, otherwise the local
                // view.
                _selectedLevel = _apiTracks.Count > 0 || _cachedTracks.Count > 0 ? "All" : "local";
                if (_selectedLevel.Equals("local", StringComparison.OrdinalIgnoreCase))
                {
                    // This call rebuilds the merged list itself and, with the default
                    // updateHeader, replaces the error subtitle with the disk path.
                    LoadLocalAudioFolder(resetToRoot: true);
                }
                else
                {
                    RebuildTrackSource();
                }
                ApplyFilter();
                UpdateFilterButtonStates();
            }
        }

        /// <summary>
        /// Requests both endpoints of a pair one after the other and concatenates their file lists;
        /// Total is the combined count. If either request throws, the pair is recorded as "host:
        /// message" and the next pair is tried. When every pair fails, the messages are joined with
        /// " | " into one InvalidOperationException, which the caller's catch turns into the header
        /// text.
        /// </summary>
        private async Task<(AudioFilesResponse? Payload, string Source)> LoadAudioFilesFromFirstAvailableEndpoint()
        {
            var errors = new List<string>();

            foreach (var endpoints in LibraryApiEndpoints)
            {
                try
                {
                    var standardPayload = await LoadAudioEndpoint(endpoints.All);
                    var creatorPayload = await LoadAudioEndpoint(endpoints.Creator);
                    var files = new List<ApiAudioFile>();
                    if (standardPayload?.Files != null)
                    {
                        files.AddRange(standardPayload.Files);
                    }

                    if (creatorPayload?.Files != null)
                    {
                        files.AddRange(creatorPayload.Files);
                    }

                    // The label only separates a loopback host from any other; it appears in the
                    // "Loaded N files from ..." header.
                    var source = endpoints.All.Host.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                        ? "local API"
                        : "ZalriMex API";
                    return (new AudioFilesResponse
                    {
                        Total = files.Count,
                        Files = files
                    }, source);
                }
                catch (Exception ex)
                {
                    errors.Add($"{endpoints.All.Host}: {ex.Message}");
                }
            }

            throw new InvalidOperationException(string.Join(" | ", errors));
        }

        /// <summary>
        /// Sends one GET with a fixed tenant header, the shared headers from LorvalixApiHeaders,
        /// and a bearer token when settings hold one. Settings are read on every call, so a token
        /// saved after the window opened is used. A non-success status throws, and a JSON null body
        /// yields null, which the caller treats as no files.
        /// </summary>
        private async Task<AudioFilesResponse?> LoadAudioEndpoint(Uri endpoint)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Add("X-Tenant-Slug", "zalrimex");
            LorvalixApiHeaders.Apply(request.Headers);
            var token = DesktopSettingsStore.Load().LorvalixIdToken;
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            using var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<AudioFilesResponse>();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void LevelButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the level name.
            if (sender is Button button && button.Tag is string level)
            {
                // The level is stored before the guard, so an ignored click still changes
                // _selectedLevel.
                _selectedLevel = level;
                // With the API down and no online or cached rows, non-local levels return without
                // refiltering.
                if (!_apiAvailable && _apiTracks.Count == 0 && _cachedTracks.Count == 0 && !level.Equals("local", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (level.Equals("local", StringComparison.OrdinalIgnoreCase))
                {
                    // Choosing the local view collapses every opened folder and rescans the disk.
                    LoadLocalAudioFolder(resetToRoot: true, updateHeader: true);
                }
                ApplyFilter();
                UpdateFilterButtonStates();
            }
        }

        /// <summary>
        /// Rescans the configured folder into _localTracks and rebuilds the merged list.
        /// resetToRoot clears the expanded set; otherwise previously opened folders are expanded
        /// again during the scan.
        /// </summary>
        private void LoadLocalAudioFolder(bool resetToRoot = false, bool updateHeader = true)
        {
            var folder = GetConfiguredAudioFolder();

            if (resetToRoot)
            {
                _expandedLocalFolders.Clear();
            }

            _localTracks.Clear();
            if (!Directory.Exists(folder))
            {
                // A missing folder still rebuilds, so earlier disk rows drop out of the merged
                // list.
                RebuildTrackSource();
                if (updateHeader)
                {
                    HeaderSubtitle.Text = "Create the content folder in Settings first. Missing: " + folder;
                }
                return;
            }

            // The root itself gets no row; its subfolders and files start at depth 0.
            AddLocalFolderContents(folder, depth: 0, includeRootFolderRow: false);
            RebuildTrackSource();
            if (updateHeader)
            {
                HeaderSubtitle.Text = "Disk: " + folder;
            }
        }

        private void LoadCachedAudioTracks()
        {
            // Any exception from the cache store leaves the cached list empty instead of failing
            // the window.
            try
            {
                _cachedTracks.Clear();
                _cachedTracks.AddRange(AudioCacheStore.GetCachedLibraryTracks());
            }
            catch
            {
                _cachedTracks.Clear();
            }
        }

        private void LoadCachedLibraryCatalog()
        {
            try
            {
                _apiTracks.Clear();
                _apiTracks.AddRange(AudioCacheStore.GetCachedLibraryCatalog());
                // Availability follows whether a saved catalog exists, which decides if cached
                // rows get merged.
                _apiAvailable = _apiTracks.Count > 0;
            }
            catch
            {
                _apiTracks.Clear();
                _apiAvailable = false;
            }
        }

        private string BuildInitialSubtitle()
        {
            // The priority is: saved catalog with its time ("g" gives short local date and time),
            // then saved catalog alone, then cached audio, then disk only.
            var updatedAt = AudioCacheStore.GetLibraryCatalogUpdatedAt();
            if (_apiTracks.Count > 0 && updatedAt.HasValue)
            {
                return $"Saved catalog: {updatedAt.Value.LocalDateTime:g}.";
            }

            if (_apiTracks.Count > 0)
            {
                return "Saved catalog loaded.";
            }

            return _cachedTracks.Count > 0
                ? "Cached audio loaded. Refresh for library."
                : "Disk ready. Refresh for online library.";
        }

        /// <summary>
        /// Lists one folder level: an optional row for the folder itself, up to 200 subfolders
        /// sorted by name, then up to 500 audio files sorted by full path. An expanded subfolder's
        /// contents are inserted right after its row, giving a depth-first flattened tree. An empty
        /// folder here produces no placeholder, unlike AddExpandedFolderChildren.
        /// </summary>
        private void AddLocalFolderContents(string folder, int depth, bool includeRootFolderRow)
        {
            if (includeRootFolderRow)
            {
                _localTracks.Add(CreateLocalFolderTrack(
                    Path.GetFileName(folder),
                    folder,
                    IsFolderExpanded(folder) ? "Folder | open" : "Folder",
                    depth));
            }

            // Children sit one level below the folder row only when that row is shown.
            var childDepth = includeRootFolderRow ? depth + 1 : depth;
            var childFolders = Directory.EnumerateDirectories(folder)
                .OrderBy(path => Path.GetFileName(path))
                .Take(200)
                .ToList();
            var files = Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                .Where(path => LocalAudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .OrderBy(path => path)
                .Take(500)
                .ToList();

            foreach (var childFolder in childFolders)
            {
                // Subfolder rows carry their full path as meta text.
                _localTracks.Add(CreateLocalFolderTrack(Path.GetFileName(childFolder), childFolder, childFolder, childDepth));
                if (IsFolderExpanded(childFolder))
                {
                    AddExpandedFolderChildren(childFolder, childDepth + 1);
                }
            }

            foreach (var file in files)
            {
                _localTracks.Add(CreateLocalTrack(file, childDepth));
            }
        }

        /// <summary>
        /// Same listing as AddLocalFolderContents for an opened folder, recursing into opened
        /// subfolders. Example: root holds folder A (open) with closed subfolder B and file x.mp3,
        /// plus root file y.mp3; rows come out as A (0), B (1), x (1), y (0).
        /// </summary>
        private void AddExpandedFolderChildren(string folder, int depth)
        {
            var childFolders = Directory.EnumerateDirectories(folder)
                .OrderBy(path => Path.GetFileName(path))
                .Take(200)
                .ToList();
            var files = Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                .Where(path => LocalAudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .OrderBy(path => path)
                .Take(500)
                .ToList();

            // An opened folder with no subfolders and no matching audio gets a placeholder row, so
            // the expansion is still visible.
            if (childFolders.Count == 0 && files.Count == 0)
            {
                _localTracks.Add(CreatePlaceholderTrack("No files in this folder.", depth));
                return;
            }

            foreach (var childFolder in childFolders)
            {
                _localTracks.Add(CreateLocalFolderTrack(Path.GetFileName(childFolder), childFolder, childFolder, depth));
                if (IsFolderExpanded(childFolder))
                {
                    AddExpandedFolderChildren(childFolder, depth + 1);
                }
            }

            foreach (var file in files)
            {
                _localTracks.Add(CreateLocalTrack(file, depth));
            }
        }

        private bool IsFolderExpanded(string folder)
        {
            // Lookups use the same normalization as ToggleLocalFolder; without it, open state
            // would not match between the two.
            return _expandedLocalFolders.Contains(NormalizeFolderPath(folder));
        }

        private static string NormalizeFolderPath(string folder)
        {
            // Full path plus trailing-separator trimming makes "C:\Music\" and "C:\Music" one key.
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static LibraryTrack CreateLocalFolderTrack(string title, string folderPath, string meta, int depth)
        {
            // The "folder:" id prefix keeps folder ids apart from file ids, which use "local:".
            return new LibraryTrack(
                $"folder:{folderPath}",
                title,
                "local",
                folderPath,
                true,
                meta,
                "folder",
                true,
                folderPath,
                false,
                false,
                depth);
        }

        private static LibraryTrack CreatePlaceholderTrack(string title, int depth)
        {
            // Each placeholder gets a new GUID, so placeholders in different folders have distinct
            // ids.
            return new LibraryTrack(
                $"placeholder:{Guid.NewGuid():N}",
                title,
                "local",
                "",
                true,
                "",
                null,
                false,
                null,
                false,
                true,
                depth);
        }

        /// <summary>
        /// The title defaults to the file name and is replaced by a non-blank tag title. Meta joins
        /// artist and album with " | "; with neither and no duration, it falls back to the
        /// uppercase extension. The seventh argument shows the duration when known, else the
        /// extension. Example: untagged "song.flac" gives title "song", meta "FLAC" and side value
        /// "FLAC"; artist "X" at 185 s gives meta "X" and "03:05".
        /// </summary>
        private static LibraryTrack CreateLocalTrack(string path, int depth = 0)
        {
            var title = Path.GetFileNameWithoutExtension(path);
            var details = new List<string>();
            var duration = "";
            var extension = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();

            try
            {
                // TagLib reads the file; unreadable or unsupported files throw and fall to the
                // catch below.
                using var tagFile = TagLib.File.Create(path);
                if (!string.IsNullOrWhiteSpace(tagFile.Tag.Title))
                {
                    title = tagFile.Tag.Title.Trim();
                }

                var artist = tagFile.Tag.FirstPerformer;
                if (!string.IsNullOrWhiteSpace(artist))
                {
                    details.Add(artist.Trim());
                }

                if (!string.IsNullOrWhiteSpace(tagFile.Tag.Album))
                {
                    details.Add(tagFile.Tag.Album.Trim());
                }

                if (tagFile.Properties.Duration > TimeSpan.Zero)
                {
                    duration = FormatDuration(tagFile.Properties.Duration);
                }
            }
            catch
            {
                // File tags are optional. The filename is still enough to show/play/queue the track.
            }

            var meta = new List<string>();
            meta.AddRange(details);
            if (meta.Count == 0 && string.IsNullOrWhiteSpace(duration) && !string.IsNullOrWhiteSpace(extension))
            {
                meta.Add(extension);
            }

            return new LibraryTrack(
                "local:" + path,
                title,
                "local",
                path,
                true,
                string.Join(" | ", meta),
                !string.IsNullOrWhiteSpace(duration) ? duration : extension,
                false,
                null,
                false,
                false,
                depth);
        }

        private static string FormatDuration(TimeSpan duration)
        {
            // Example: 65 s gives "01:05"; 3725 s reaches an hour and gives "1:02:05".
            return duration.TotalHours >= 1
                ? duration.ToString(@"h\:mm\:ss")
                : duration.ToString(@"mm\:ss");
        }

        private void RebuildTrackSource()
        {
            // Order is API rows, then cached rows only while the API is unavailable, then disk
            // rows; ApplyFilter keeps this order.
            _allTracks.Clear();
            _allTracks.AddRange(_apiTracks);
            if (!_apiAvailable)
            {
                _allTracks.AddRange(_cachedTracks);
            }
            _allTracks.AddRange(_localTracks);
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // In the local view, Refresh only rescans the disk and keeps opened folders; otherwise
            // it reruns the full fetch.
            if (_selectedLevel.Equals("local", StringComparison.OrdinalIgnoreCase))
            {
                LoadLocalAudioFolder(updateHeader: true);
                ApplyFilter();
                return;
            }

            await LoadHypnoLibraryAsync();
        }

        private void ApplyFilter()
        {
            // A missing search box counts as an empty query.
            var query = (SearchBox?.Text ?? "").Trim();
            var level = _selectedLevel;
            // "All" passes every row, "local" passes rows with IsLocal, and any other level is a
            // case-insensitive substring test on Source, so "creator" would also match a Source of
            // "Creator Picks". The search text then has to appear in Title or Source.
            var filtered = _allTracks.Where(t =>
                (level.Equals("All", StringComparison.OrdinalIgnoreCase)
                    || (level.Equals("local", StringComparison.OrdinalIgnoreCase) && t.IsLocal)
                    || t.Source.Contains(level, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(query)
                    || t.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || t.Source.Contains(query, StringComparison.OrdinalIgnoreCase)));

            _visibleTracks.Clear();
            var showSideLabels = level.Equals("All", StringComparison.OrdinalIgnoreCase)
                || level.Equals("local", StringComparison.OrdinalIgnoreCase);
            foreach (var track in filtered)
            {
                // Online and cached rows are marked again on each pass so cache status follows
                // changes since the fetch; disk, folder and placeholder rows skip this.
                var display = track.IsLocal || track.IsFolder || track.IsPlaceholder
                    ? track
                    : AudioCacheStore.MarkCachedForDisplay(track);
                // For rows that are not passed through MarkCachedForDisplay, this sets the flag on
                // the same instance held in the source lists.
                display.ShowSideLabel = showSideLabels;
                _visibleTracks.Add(display);
            }

            UpdateEmptyState();
        }

        private void UpdateEmptyState()
        {
            // The empty hint stays visible when every shown row has IsNavigationFolder set, as
            // well as when nothing is shown.
            if (_visibleTracks.Any(track => !track.IsNavigationFolder))
            {
                EmptyStateText.Visibility = Visibility.Collapsed;
                return;
            }

            EmptyStateText.Visibility = Visibility.Visible;
            if (_isLibraryLoading)
            {
                EmptyStateText.Text = "Connecting to ZalriMex server...\nLoading hypno library files.";
                return;
            }

            if (_selectedLevel.Equals("local", StringComparison.OrdinalIgnoreCase))
            {
                EmptyStateText.Text = "Place hypnofiles in:\n" + GetConfiguredAudioFolder()
                    + "\n\nThen press Refresh to load them here and add them to your queue.";
            }
            else
            {
                EmptyStateText.Text = "No hypnofiles match this filter.";
            }
        }

        private static string GetConfiguredAudioFolder()
        {
            var settings = DesktopSettingsStore.Load();
            // A blank setting falls back to the default root; the audio folder is then derived
            // from that root.
            var rootFolder = string.IsNullOrWhiteSpace(settings.ContentRootFolder)
                ? LorvalixContentFolders.DefaultRoot
                : settings.ContentRootFolder.Trim();
            return LorvalixContentFolders.AudioFolder(rootFolder);
        }

        private void UpdateFilterButtonStates()
        {
            foreach (var child in FilterButtons.Children)
            {
                if (child is not Button button || button.Tag is not string level)
                {
                    continue;
                }

                var localOnly = level.Equals("local", StringComparison.OrdinalIgnoreCase);
                var allWithCache = level.Equals("All", StringComparison.OrdinalIgnoreCase);
                // The local button stays enabled; other buttons need online rows or a running
                // fetch, and "All" is also enabled by cached rows. Disabled buttons are dimmed to
                // 0.38 opacity.
                button.IsEnabled = localOnly || _apiTracks.Count > 0 || _isLibraryLoading || (allWithCache && _cachedTracks.Count > 0);
                button.Opacity = button.IsEnabled ? 1 : 0.38;

                var selected = level.Equals(_selectedLevel, StringComparison.OrdinalIgnoreCase);
                // The selected button gets a solid fill and border; the others get translucent
                // brushes, created again on each call.
                button.Background = selected
                    ? new SolidColorBrush(Color.FromRgb(255, 20, 147))
                    : new SolidColorBrush(Color.FromArgb(51, 20, 20, 20));
                button.BorderBrush = selected
                    ? new SolidColorBrush(Color.FromRgb(255, 105, 180))
                    : new SolidColorBrush(Color.FromArgb(102, 255, 20, 147));
            }
        }

        private void TrackList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks that land on a button inside a row are ignored, leaving the button's
            // own click handler to act.
            if (FindAncestor<Button>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }

            // Folder rows toggle open state, and locked rows open the creator page; any other row
            // goes to the queue.
            if (TrackList.SelectedItem is LibraryTrack folderTrack && folderTrack.IsFolder)
            {
                ToggleLocalFolder(folderTrack);
                return;
            }

            if (TrackList.SelectedItem is LibraryTrack lockedTrack && lockedTrack.IsLocked)
            {
                OpenCreatorPage(lockedTrack);
                return;
            }

            AddSelectedToQueue();
        }

        private void TrackList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a right-click on a folder row whose directory still exists opens it in
            // Explorer; the path is quoted so spaces survive.
            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not LibraryTrack track)
            {
                return;
            }

            if (!track.IsFolder || string.IsNullOrWhiteSpace(track.FolderPath) || !Directory.Exists(track.FolderPath))
            {
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{track.FolderPath}\"",
                UseShellExecute = true
            });
            // Marked handled only when Explorer was opened; other right-clicks pass through.
            e.Handled = true;
        }

        private void AddTrackItem_Click(object sender, RoutedEventArgs e)
        {
            // The row's button carries its track in Tag.
            if (sender is Button button && button.Tag is LibraryTrack track)
            {
                if (track.IsFolder)
                {
                    ToggleLocalFolder(track);
                    return;
                }

                if (track.IsLocked)
                {
                    OpenCreatorPage(track);
                    return;
                }

                // Selects the clicked row so the highlight matches the queued track.
                TrackList.SelectedItem = track;
                AddTrackToQueue(track);
            }
        }

        private void UnlockTrack_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is LibraryTrack track)
            {
                OpenCreatorPage(track);
                // Handled so the click does not reach handlers further up the tree.
                e.Handled = true;
            }
        }

        private void ToggleLocalFolder(LibraryTrack track)
        {
            if (string.IsNullOrWhiteSpace(track.FolderPath))
            {
                return;
            }

            var key = NormalizeFolderPath(track.FolderPath);
            // HashSet.Add returns false when the key is present, which makes one call serve as the
            // toggle.
            if (!_expandedLocalFolders.Add(key))
            {
                _expandedLocalFolders.Remove(key);
            }

            // Rescans without resetting, keeping other opened folders, and clears the selection
            // because every row was rebuilt.
            LoadLocalAudioFolder(updateHeader: true);
            ApplyFilter();
            TrackList.SelectedIndex = -1;
        }

        private void AddSelectedToQueue()
        {
            // GetSelectedTrack falls back to the first visible row when none is selected.
            var selected = GetSelectedTrack();
            if (selected == null)
            {
                return;
            }

            AddTrackToQueue(selected);
        }

        private void AddTrackToQueue(LibraryTrack track)
        {
            // A placeholder row ("No files in this folder.") has no audio to queue.
            if (track.IsPlaceholder)
            {
                return;
            }

            // Folder and locked rows are rerouted here as well, so any caller gets the same
            // handling as the click handlers.
            if (track.IsFolder)
            {
                ToggleLocalFolder(track);
                return;
            }

            if (track.IsLocked)
            {
                OpenCreatorPage(track);
                return;
            }

            if (_playerWindow != null)
            {
                _playerWindow.AddTrackToQueue(track, false);
                _playerWindow.Activate();
                HeaderSubtitle.Text = "Added to queue: " + track.Title;
            }
            else
            {
                HeaderSubtitle.Text = "No player window attached.";
            }
        }

        private void OpenCreatorPage(LibraryTrack track)
        {
            // Without a creator slug, the header shows the lock reason instead of opening a page.
            if (string.IsNullOrWhiteSpace(track.CreatorSlug))
            {
                HeaderSubtitle.Text = track.LockReason ?? "This creator file is locked.";
                return;
            }

            // The slug is escaped before it is appended, and the shell opens the link.
            var url = "https://www.zalrimex.example/creator/" + Uri.EscapeDataString(track.CreatorSlug);
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            HeaderSubtitle.Text = "Opening creator membership page...";
        }

        private static string BuildLockReason(ApiAudioFile file)
        {
            // Example: tier ids 3 and 7 give "Tier required: 3, 7"; a null or empty list gives
            // "Creator membership required".
            var tierNames = file.RequiredTierIds != null && file.RequiredTierIds.Count > 0
                ? string.Join(", ", file.RequiredTierIds)
                : "";
            return string.IsNullOrWhiteSpace(tierNames)
                ? "Creator membership required"
                : "Tier required: " + tierNames;
        }

        private static string? BuildApiTrackMeta(ApiAudioFile file)
        {
            // Only files whose level is "creator" get meta; others return null. Example: slug
            // "abc", locked, no tiers gives "@abc | Locked | Creator membership required", plus "
            // | " and the pairing when one is set.
            var level = string.IsNullOrWhiteSpace(file.Level) ? "Hypno Library" : file.Level!;
            if (!level.Equals("creator", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var creator = string.IsNullOrWhiteSpace(file.CreatorSlug) ? "creator" : "@" + file.CreatorSlug;
            var meta = file.Locked ? $"{creator} | Locked | {BuildLockReason(file)}" : $"{creator} | Online";
            var pairing = file.PairingDescription;
            return string.IsNullOrWhiteSpace(pairing) ? meta : $"{meta} | {pairing}";
        }

        private static string BuildApiTrackTitle(ApiAudioFile file)
        {
            // Falls back to Code, then "Untitled file". When the title ends with " - " plus the
            // pairing, ignoring case, that suffix is cut: "Deep Rest - Morning" with pairing
            // "Morning" gives "Deep Rest".
            var title = !string.IsNullOrWhiteSpace(file.Title) ? file.Title! : file.Code ?? "Untitled file";
            var pairing = file.PairingDescription;
            if (string.IsNullOrWhiteSpace(pairing))
            {
                return title;
            }

            var suffix = " - " + pairing;
            return title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? title[..^suffix.Length]
                : title;
        }

        private LibraryTrack? GetSelectedTrack()
        {
            var index = TrackList.SelectedIndex;
            // With no selection, the first visible row is selected and returned.
            if (index < 0 && _visibleTracks.Count > 0)
            {
                index = 0;
                TrackList.SelectedIndex = 0;
            }

            if (index < 0 || index >= _visibleTracks.Count)
            {
                return null;
            }

            return _visibleTracks[index];
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only called while the left button is pressed, since WPF throws
            // otherwise.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Walks visual parents from the event source, including the source itself, and returns the
        /// nearest element of type T or null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
