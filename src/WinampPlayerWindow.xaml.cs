/*
 * Drives audio playback in a web page hosted in a WebView2 control, from a queue of LibraryTrack
 * items held in this window. Commands reach the page as JSON web messages through PostToWave,
 * which drops them until navigation has succeeded. The page answers with typed messages (time,
 * playing, finish, spectrum, transport and others) that update the display and advance the queue.
 * Remote http(s) audio is cached through AudioCacheStore before or while a track is sent.
 * _audioPrepareVersion lets a newer request make older async work give up, and _waveTrackToken
 * tags each load so stale finish messages are ignored. The window also owns a stack of tool panes
 * placed below it, a desktop overlay whose visibility follows playback and overlay settings,
 * session bundle export and import, and playlist saving.
 */
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace CalvaVan
{
    public partial class WinampPlayerWindow : Window
    {
        /// <summary>
        /// The play queue. _currentIndex points into it, or is -1 when nothing is selected. Edits
        /// go through the queue methods, which keep the index on the same track and refresh the
        /// queue pane.
        /// </summary>
        private readonly List<LibraryTrack> _queue = new();
        /// <summary>
        /// Panels released by an OverlayWindow that the user closed. They stay open, are stacked
        /// below the other panes, and are handed back to the next OverlayWindow that opens.
        /// </summary>
        private readonly List<OverlayWindow> _detachedOverlayPanels = new();
        /// <summary>
        /// Each pane field holds the open instance or null, and Closed handlers clear it. Uses also
        /// check IsLoaded, because a field can still point at a window that has closed.
        /// </summary>
        private LibraryWindow? _libraryWindow;
        private PlaylistWindow? _playlistWindow;
        private QueueWindow? _queueWindow;
        private SpectrumAnalyzerWindow? _spectrumWindow;
        private OverlayWindow? _overlayWindow;
        private SessionsWindow? _sessionsWindow;
        private OnlineSessionsWindow? _onlineSessionsWindow;
        private PublishSessionWindow? _publishSessionWindow;
        private SessionNameWindow? _sessionNameWindow;
        private SavePlaylistWindow? _savePlaylistWindow;
        private OperationProgressWindow? _operationProgressWindow;
        private DesktopFractalOverlayWindow? _desktopOverlayWindow;
        /// <summary>
        /// Set when the page's navigation succeeds and cleared when the player closes. While it is
        /// false, PostToWave drops every message, so commands sent earlier are lost rather than
        /// queued.
        /// </summary>
        private bool _waveReady;
        /// <summary>
        /// Follows playing and paused messages from the page and the local transport actions. It
        /// decides what the play/pause button does and whether the desktop overlay is shown.
        /// </summary>
        private bool _isPlaying;
        /// <summary>
        /// True while audio is being fetched. PlayCurrentTrack ignores clicks while it is set, and
        /// every change is pushed to the page's transport state.
        /// </summary>
        private bool _isAudioLoading;
        private bool _isClosingChildPanes;
        /// <summary>
        /// Incremented by each new preparation or send and by a reset. Async work captures the
        /// value at its start and compares it after each await, so only the newest request updates
        /// the status, prompt or page.
        /// </summary>
        private int _audioPrepareVersion;
        /// <summary>
        /// Incremented for each load message sent to the page and by a reset. The page sends it
        /// back with finish, so a finish from an older load can be told apart.
        /// </summary>
        private int _waveTrackToken;
        /// <summary>
        /// The token of the last finish that advanced the queue, so a repeated finish for the same
        /// load doesn't skip a further track.
        /// </summary>
        private int _lastFinishedWaveTrackToken;
        private int _currentIndex = -1;
        /// <summary>
        /// A track that has been chosen but not yet handed to the page. Play and restart send it as
        /// a fresh load instead of a plain play command. It is cleared once a load message is
        /// posted.
        /// </summary>
        private LibraryTrack? _pendingTrack;
        /// <summary>
        /// The last track shown by LoadCurrent. After queue edits it is used to find the current
        /// entry again, even when it has been removed from the queue.
        /// </summary>
        private LibraryTrack? _loadedTrack;
        /// <summary>
        /// Id of the LocalPlaylist the queue came from. It is set by LoadLocalPlaylist and by
        /// saving, and cleared whenever another source replaces the queue, so a later save
        /// overwrites only the playlist that is actually loaded.
        /// </summary>
        private string? _loadedLocalPlaylistId;
        /// <summary>
        /// Read from the store once, when the window is built. Later it is replaced by save,
        /// preview, session import and reset, and is never reread.
        /// </summary>
        private OverlaySettings _overlaySettings = OverlaySettingsStore.Load();
        /// <summary>
        /// The same instance is changed in place by the spectrum pane's equalizer events and saved
        /// after each change.
        /// </summary>
        private readonly EqualizerSettings _equalizerSettings = EqualizerSettingsStore.Load();
        /// <summary>
        /// Set while the launcher has hidden the player, and cleared on restore. ApplyOverlayState
        /// and IsPlayerVisible read it.
        /// </summary>
        private bool _isHiddenByLauncher;
        private bool _keepOverlayWhileHidden;
        /// <summary>
        /// Records that a hide took down a visible desktop overlay, so a restore brings the overlay
        /// back only in that case.
        /// </summary>
        private bool _desktopOverlayHiddenByLauncher;
        private string _statusText = "WAVE";

        /// <summary>
        /// Raised when the player or the online sessions window is shown or hidden, so a launcher
        /// can update itself.
        /// </summary>
        public event Action? ExternalVisibilityChanged;

        public WinampPlayerWindow()
        {
            InitializeComponent();
            Loaded += WinampPlayerWindow_Loaded;
            // Child panes follow the player whenever it moves.
            LocationChanged += (_, _) => ArrangeChildWindows();
            Closed += (_, _) =>
            {
                // The page's sound lives as long as its web view, which nothing else disposes; later
                // posts from pending work find the page gone.
                PostToWave(new { command = "stop" });
                _waveReady = false;
                WaveView.Dispose();
                // The desktop overlay has no Owner, so it would outlive the player if it were not
                // closed here.
                CloseChildPanes();
                CloseDesktopOverlay();
            };
        }

        /// <summary>
        /// Replaces the queue with a single track and shows it without starting playback. Any link
        /// to a saved playlist is dropped, so a later save creates a new playlist.
        /// </summary>
        public void LoadTrack(LibraryTrack track)
        {
            _queue.Clear();
            _queue.Add(track);
            _currentIndex = 0;
            _loadedLocalPlaylistId = null;
            RefreshQueueWindow();
            LoadCurrent(play: false);
        }

        /// <summary>
        /// Appends the track. When nothing is selected (index -1) or playIfIdle is set, the new
        /// last entry becomes current and is loaded but not started. For example, with three queued
        /// tracks and playIfIdle set, index 3 is loaded. A loaded playlist is only marked as
        /// edited.
        /// </summary>
        public void AddTrackToQueue(LibraryTrack track, bool playIfIdle = false)
        {
            _queue.Add(track);
            MarkLoadedPlaylistEdited();

            if (_currentIndex < 0 || playIfIdle)
            {
                _currentIndex = _queue.Count - 1;
                LoadCurrent(play: false);
            }

            RefreshQueueWindow();
        }

        /// <summary>
        /// The input is copied before the queue is cleared, so a sequence that reads from the queue
        /// itself still works. On empty input the queue ends empty with index -1, and the title and
        /// page keep whatever they last showed.
        /// </summary>
        public void LoadQueue(IEnumerable<LibraryTrack> tracks, string queueName, bool autoPlay = false)
        {
            var playlist = tracks.ToList();
            _queue.Clear();
            _queue.AddRange(playlist);
            _currentIndex = _queue.Count > 0 ? 0 : -1;
            _loadedLocalPlaylistId = null;
            RefreshQueueWindow();

            if (_currentIndex >= 0)
            {
                LoadCurrent(autoPlay);
                // Set after LoadCurrent, which writes the track's Meta into TrackMeta; this queue
                // summary replaces it.
                TrackMeta.Text = $"{queueName} | {_queue.Count} tracks queued";
                ShowQueueWindow();
                ArrangeChildWindows();
            }
        }

        /// <summary>
        /// Works like LoadQueue but keeps the playlist id, so later edits flag the playlist and a
        /// save overwrites it instead of creating a new one.
        /// </summary>
        public void LoadLocalPlaylist(LocalPlaylist playlist, bool autoPlay = false)
        {
            _queue.Clear();
            _queue.AddRange(playlist.ToLibraryTracks());
            _currentIndex = _queue.Count > 0 ? 0 : -1;
            _loadedLocalPlaylistId = playlist.Id;
            RefreshQueueWindow();

            if (_currentIndex >= 0)
            {
                LoadCurrent(autoPlay);
                TrackMeta.Text = $"Playlist: {playlist.Title} | {_queue.Count} tracks queued";
                ShowQueueWindow();
                ArrangeChildWindows();
            }
        }

        /// <summary>
        /// Returns a copy, so callers can't change the queue and later edits don't show up in the
        /// snapshot.
        /// </summary>
        public IReadOnlyList<LibraryTrack> GetQueueSnapshot()
        {
            return _queue.ToList();
        }

        public LocalPlaylist? GetLoadedLocalPlaylist()
        {
            // Reads the store on every call instead of keeping the playlist object, so it reflects
            // changes saved elsewhere.
            return string.IsNullOrWhiteSpace(_loadedLocalPlaylistId) ? null : LocalPlaylistStore.Get(_loadedLocalPlaylistId);
        }

        /// <summary>
        /// The backend launcher's player: the backend's scripts are queued once the window loads.
        /// </summary>
        public WinampPlayerWindow(List<LibraryTrack> library) : this()
        {
            // Attached after the parameterless constructor's Loaded handler, which starts the page
            // setup and yields at its first await. LoadQueue therefore runs before the page is
            // ready: its stop and prompt posts are dropped, and the first track waits in
            // _pendingTrack.
            Loaded += (_, _) => LoadQueue(library, "Backend scripts");
        }

        /// <summary>
        /// The launcher that opens the player is its owner, and the player opens over it.
        /// </summary>
        public void ShowForDockHost(Window host)
        {
            Owner = host;
            // Only sets placement. The caller still has to show the window.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Progress is reported through the callback before and after loading. An empty result
        /// leaves the current queue as it was, while the count message still reports zero.
        /// </summary>
        public async Task LoadBackendScriptsAsync(Action<string> status)
        {
            status("Loading backend scripts...");
            var library = PlayerLibraryService.LoadFromBackendScripts(await BackendScriptService.GetScriptsAsync());
            if (library.Count > 0)
            {
                LoadQueue(library, "Backend scripts");
            }
            status(library.Count + " backend script(s) queued.");
        }

        /// <summary>
        /// Only one save pane exists at a time. A second request just activates it. The pane is
        /// docked in the player's stack at the player's width and, when a local playlist is loaded,
        /// opens prefilled from that playlist.
        /// </summary>
        public void SaveQueueAsPlaylist(Window owner)
        {
            if (_queue.Count == 0)
            {
                TrackMeta.Text = "Queue is empty. Add tracks before saving.";
                return;
            }

            if (_savePlaylistWindow != null && _savePlaylistWindow.IsLoaded)
            {
                _savePlaylistWindow.Activate();
                ArrangeChildWindows();
                return;
            }

            var existingPlaylist = GetLoadedLocalPlaylist();
            var saveWindow = new SavePlaylistWindow(existingPlaylist)
            {
                Owner = this,
                Width = Width
            };
            _savePlaylistWindow = saveWindow;
            saveWindow.SaveRequested += SavePlaylistWindow_SaveRequested;
            // On close the handler unsubscribes. The field is cleared only while it still points
            // at this pane, so a late close never drops a newer one.
            saveWindow.Closed += (_, _) =>
            {
                saveWindow.SaveRequested -= SavePlaylistWindow_SaveRequested;
                if (_savePlaylistWindow == saveWindow)
                {
                    _savePlaylistWindow = null;
                    ArrangeChildWindows();
                }
            };
            saveWindow.Show();
            ArrangeChildWindows();
        }

        /// <summary>
        /// Builds the playlist from the queue as it is at the moment of saving. The loaded
        /// playlist's id is reused so the store overwrites it, and its creation time, sync flag and
        /// remote id are carried over. With no playlist loaded the id passed is null. Afterwards
        /// the queue is tied to the saved playlist.
        /// </summary>
        private void SavePlaylistWindow_SaveRequested(SavePlaylistWindow dialog)
        {
            var existingPlaylist = GetLoadedLocalPlaylist();
            var playlist = LocalPlaylist.FromQueue(existingPlaylist?.Id, dialog.PlaylistTitle, dialog.Description, dialog.IsPublic, _queue);
            if (existingPlaylist != null)
            {
                playlist.CreatedAt = existingPlaylist.CreatedAt;
                playlist.IsSynced = existingPlaylist.IsSynced;
                playlist.RemotePlaylistId = existingPlaylist.RemotePlaylistId;
            }

            LocalPlaylistStore.Save(playlist);
            _loadedLocalPlaylistId = playlist.Id;
            TrackMeta.Text = "Saved playlist: " + playlist.Title;
        }

        /// <summary>
        /// Asks for a title and description, picks a file name that does not exist yet in My
        /// Sessions, then runs the export on a worker thread behind a cancellable progress pane.
        /// Returns the path on success. Returns null on an empty queue, a dismissed dialog,
        /// cancellation or failure, with the reason shown in TrackMeta.
        /// </summary>
        public async Task<string?> ExportSessionBundleAsync(Window owner)
        {
            if (_queue.Count == 0)
            {
                TrackMeta.Text = "Queue is empty. Add tracks before exporting.";
                return null;
            }

            var title = GetDefaultSessionTitle();
            string description = string.Empty;
            var nameDialog = new SessionNameWindow(title);
            // The summary is built inside try so that a failure only shows up as text in the
            // dialog and doesn't stop the export.
            try
            {
                nameDialog.SetExportSummary(LorvalixSessionBundleExporter.BuildSummaryForExport(_queue, _overlaySettings));
            }
            catch (Exception ex)
            {
                nameDialog.SetExportSummary("Could not prepare export summary: " + ex.Message);
            }
            _sessionNameWindow = nameDialog;
            nameDialog.Closed += (_, _) =>
            {
                if (_sessionNameWindow == nameDialog)
                {
                    _sessionNameWindow = null;
                    ArrangeChildWindows();
                }
            };
            // Any result other than true, such as cancel or closing the dialog, ends the export
            // before any folder or file is touched.
            var result = await nameDialog.ShowForResultAsync(owner, this);
            ArrangeChildWindows();
            if (result != true)
            {
                return null;
            }
            title = nameDialog.SessionTitle;
            description = nameDialog.Description;

            // The target path is fixed before the export starts. Because names get numeric
            // suffixes, an existing bundle is never overwritten.
            var contentRoot = GetContentRoot();
            LorvalixContentFolders.EnsureStructure(contentRoot);
            var folder = LorvalixContentFolders.MySessionsFolder(contentRoot);
            Directory.CreateDirectory(folder);
            var exportPath = GetUniqueSessionExportPath(folder, title);
            var progressWindow = new OperationProgressWindow("Export session")
            {
                Owner = this,
                Width = Width
            };
            // Disposed when the method returns, which is after the worker has finished. The
            // progress pane's cancel button signals it.
            using var exportCancellation = new System.Threading.CancellationTokenSource();
            progressWindow.CancelRequested += (_, _) => exportCancellation.Cancel();
            _operationProgressWindow = progressWindow;
            progressWindow.Closed += (_, _) =>
            {
                if (_operationProgressWindow == progressWindow)
                {
                    _operationProgressWindow = null;
                    ArrangeChildWindows();
                }
            };
            // Created on the UI thread, so SetProgress calls raised by the worker are posted back
            // to that thread.
            var progress = new Progress<OperationProgress>(progressWindow.SetProgress);
            progressWindow.Show();
            ArrangeChildWindows();
            // The export runs on a worker thread with a copy of the queue taken here, so queue edits
            // during an export neither race it nor change the bundle.
            var queue = _queue.ToList();
            var currentIndex = _currentIndex;
            try
            {
                await Task.Run(() => LorvalixSessionBundleExporter.Export(exportPath, title, description, queue, currentIndex, _overlaySettings, progress, exportCancellation.Token));
            }
            catch (OperationCanceledException)
            {
                // The partial file is removed on cancel and on failure, so the sessions folder
                // doesn't keep a half-written bundle under the chosen name.
                TryDeleteIncompleteExport(exportPath);
                TrackMeta.Text = "Session export cancelled.";
                return null;
            }
            catch (Exception ex)
            {
                TryDeleteIncompleteExport(exportPath);
                TrackMeta.Text = "Session export failed: " + ex.Message;
                return null;
            }
            finally
            {
                // The progress pane closes on every outcome. The field is also cleared here for
                // the case where its own Closed handler no longer matches.
                progressWindow.Close();
                if (_operationProgressWindow == progressWindow)
                {
                    _operationProgressWindow = null;
                }
            }

            TrackMeta.Text = "Exported session: " + Path.GetFileName(exportPath);
            return exportPath;
        }

        /// <summary>
        /// The chosen file is copied into My Sessions first, or used as it is when it already sits
        /// at that path. The import then reads from that copy.
        /// </summary>
        public async Task<bool> ImportSessionBundleAsync(Window owner)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import ZalriMex session",
                InitialDirectory = GetSessionsFolder(),
                Filter = "ZalriMex session (*.bssession)|*.bssession|Zip archive (*.zip)|*.zip|All files|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog(owner) != true)
            {
                return false;
            }

            var sourcePath = CopySessionIntoSessions(dialog.FileName);
            return await ImportSessionBundleAsync(owner, sourcePath);
        }

        /// <summary>
        /// The progress pane belongs to the given owner and isn't docked in the player's stack.
        /// Exceptions from the import reach the caller after the pane has closed, and the queue is
        /// then left unchanged.
        /// </summary>
        public async Task<bool> ImportSessionBundleAsync(Window owner, string sessionPath)
        {
            var contentRoot = GetContentRoot();
            var progressWindow = new OperationProgressWindow("Import session")
            {
                Owner = owner
            };
            var progress = new Progress<OperationProgress>(progressWindow.SetProgress);
            progressWindow.Show();
            ImportedLorvalixSession imported;
            try
            {
                imported = await Task.Run(() => LorvalixSessionBundleExporter.Import(sessionPath, contentRoot, progress));
            }
            finally
            {
                progressWindow.Close();
            }
            // The manifest's overlay settings are saved and applied before the queue loads, so the
            // overlay matches the session when playback starts.
            SaveOverlaySettings(imported.Manifest.Overlay);
            LoadQueue(imported.Tracks, "Session: " + imported.Manifest.Title);

            // LoadQueue has already selected the first track. A manifest index inside the queue
            // replaces it. With five tracks, index 2 loads the third track unplayed, while index 7
            // leaves the first track selected.
            if (imported.Manifest.CurrentIndex >= 0 && imported.Manifest.CurrentIndex < _queue.Count)
            {
                _currentIndex = imported.Manifest.CurrentIndex;
                LoadCurrent(play: false);
                RefreshQueueWindow();
            }

            TrackMeta.Text = "Imported session: " + imported.Manifest.Title;
            return true;
        }

        /// <summary>
        /// Uses the loaded playlist's title, or else a name stamped with local date, hours and
        /// minutes.
        /// </summary>
        public string GetDefaultSessionTitle()
        {
            return GetLoadedLocalPlaylist()?.Title
                ?? $"ZalriMex session {DateTime.Now:yyyy-MM-dd HHmm}";
        }

        /// <summary>
        /// Each folder getter makes sure the content structure and the folder exist before
        /// returning it, so callers can write there directly.
        /// </summary>
        public string GetSessionsFolder()
        {
            var root = GetContentRoot();
            LorvalixContentFolders.EnsureStructure(root);
            var folder = LorvalixContentFolders.SessionsFolder(root);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string GetMySessionsFolder()
        {
            var root = GetContentRoot();
            LorvalixContentFolders.EnsureStructure(root);
            var folder = LorvalixContentFolders.MySessionsFolder(root);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string GetDownloadedSessionsFolder()
        {
            var root = GetContentRoot();
            LorvalixContentFolders.EnsureStructure(root);
            var folder = LorvalixContentFolders.DownloadedSessionsFolder(root);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Settings are reread on each call, so a changed content root applies without restarting.
        /// A blank setting falls back to the default root.
        /// </summary>
        private static string GetContentRoot()
        {
            var configured = DesktopSettingsStore.Load().ContentRootFolder;
            return string.IsNullOrWhiteSpace(configured)
                ? LorvalixContentFolders.DefaultRoot
                : configured;
        }

        /// <summary>
        /// If the source already is the target, it is returned without copying. Otherwise a name
        /// that already exists gets a numeric suffix: when night.bssession exists the copy becomes
        /// night-1.bssession, and then night-2.bssession.
        /// </summary>
        private string CopySessionIntoSessions(string sourcePath)
        {
            var folder = GetMySessionsFolder();

            var targetPath = Path.Combine(folder, Path.GetFileName(sourcePath));
            if (PathsReferToSameFile(sourcePath, targetPath))
            {
                return sourcePath;
            }

            var baseName = Path.GetFileNameWithoutExtension(targetPath);
            var extension = Path.GetExtension(targetPath);
            var suffix = 1;
            while (File.Exists(targetPath))
            {
                targetPath = Path.Combine(folder, baseName + "-" + suffix + extension);
                suffix++;
            }

            File.Copy(sourcePath, targetPath);
            return targetPath;
        }

        /// <summary>
        /// Compares full paths case-insensitively, with trailing separators removed, so relative
        /// and absolute forms of one path match.
        /// </summary>
        private static bool PathsReferToSameFile(string first, string second)
        {
            return string.Equals(
                Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes '-', and the result is trimmed.
        /// "a/b" becomes "a-b". A title that ends up blank falls back to zalrimex-session.
        /// </summary>
        private static string SafeExportName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var safe = new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(safe) ? "zalrimex-session" : safe;
        }

        /// <summary>
        /// Same suffix scheme as CopySessionIntoSessions: title.bssession, then title-1.bssession,
        /// title-2.bssession and so on, until a free name is found.
        /// </summary>
        private static string GetUniqueSessionExportPath(string folder, string title)
        {
            var baseName = SafeExportName(title);
            var path = Path.Combine(folder, baseName + ".bssession");
            var suffix = 1;
            while (File.Exists(path))
            {
                path = Path.Combine(folder, baseName + "-" + suffix + ".bssession");
                suffix++;
            }

            return path;
        }

        /// <summary>
        /// Any exception from the check or the delete is swallowed, so the caller's cancel or
        /// failure message still shows.
        /// </summary>
        private static void TryDeleteIncompleteExport(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the track at _currentIndex and makes it pending. The page is told to stop, so the
        /// old track neither keeps playing nor finishes into the queue. With play set, the track is
        /// sent at once. Otherwise a remote track that isn't cached starts caching in the
        /// background under a new version, and a local or cached track just gets the Ready prompt.
        /// An index out of range does nothing.
        /// </summary>
        private void LoadCurrent(bool play)
        {
            if (_currentIndex < 0 || _currentIndex >= _queue.Count)
            {
                return;
            }

            var track = _queue[_currentIndex];
            _loadedTrack = track;
            TrackTitle.Text = track.Title;
            TrackMeta.Text = track.Meta;
            TimeText.Text = "00:00";
            SetStatus("LOAD");
            _pendingTrack = track;
            // Clears the page's active transport command before the stop. The message still
            // carries the previous playing flag, which the next call replaces.
            SetTransportState(null);
            // Besides the play/pause flag, this also hides the desktop overlay through
            // ApplyOverlayState.
            SetPlaybackActive(false);
            // The page stops the track it still holds, so it neither plays on under the new one
            // nor ends into the queue.
            PostToWave(new { command = "stop" });

            if (play)
            {
                SendTrackToWave(track);
                return;
            }

            if (ShouldCacheBeforePlay(track))
            {
                if (AudioCacheStore.IsCached(track))
                {
                    SetAudioLoading(false);
                    UpdateWavePrompt("Ready to play");
                }
                else
                {
                    var version = ++_audioPrepareVersion;
                    // Not awaited. PrepareTrackAudioAsync handles its own errors and drops its
                    // result if a newer request has started by then.
                    _ = PrepareTrackAudioAsync(track, version);
                }
                return;
            }

            SetAudioLoading(false);
            UpdateWavePrompt("Ready to play");
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            // The choice follows _isPlaying, which the page's playing and paused messages keep
            // current.
            if (_isPlaying)
            {
                PauseCurrentTrack();
                return;
            }

            PlayCurrentTrack();
        }
        /// <summary>
        /// Ignored while audio is loading. Every uncached remote track in the queue is cached
        /// first. On success a pending track is sent as a new load with autoplay. With nothing
        /// pending, the page is told to resume its current audio. Async void, so failures must be
        /// handled inside.
        /// </summary>
        private async void PlayCurrentTrack()
        {
            if (_isAudioLoading)
            {
                return;
            }

            if (!await PrepareQueueAudioForPlaybackAsync())
            {
                return;
            }

            SetTransportState("play");
            if (_pendingTrack != null)
            {
                SendTrackToWave(_pendingTrack);
            }
            else
            {
                PostToWave(new { command = "play" });
            }
        }

        /// <summary>
        /// Caches the tracks one at a time, in queue order, skipping local and already cached ones.
        /// The version is checked before each track, so a newer request stops the loop between
        /// downloads, not in the middle of one. For example, a queue with one local, one cached and
        /// one uncached remote track shows "Fetching audio files 1/1...". Returns false on an empty
        /// queue, on being overtaken, or on failure.
        /// </summary>
        private async Task<bool> PrepareQueueAudioForPlaybackAsync()
        {
            if (_queue.Count == 0)
            {
                return false;
            }

            var remoteTracks = _queue
                .Where(ShouldCacheBeforePlay)
                .Where(track => !AudioCacheStore.IsCached(track))
                .ToList();
            if (remoteTracks.Count == 0)
            {
                return true;
            }

            var version = ++_audioPrepareVersion;
            SetStatus("CACHE");
            SetAudioLoading(true);
            SetPlaybackActive(false);

            try
            {
                for (var index = 0; index < remoteTracks.Count; index++)
                {
                    if (version != _audioPrepareVersion)
                    {
                        return false;
                    }

                    var track = remoteTracks[index];
                    UpdateWavePrompt($"Fetching audio files {index + 1}/{remoteTracks.Count}...");
                    TrackMeta.Text = "Caching: " + track.Title;
                    await AudioCacheStore.ResolvePlayableTrackAsync(track);
                }
            }
            catch (Exception ex)
            {
                // A failure after a newer request has started is dropped quietly, so it can't
                // overwrite that request's status.
                if (version != _audioPrepareVersion)
                {
                    return false;
                }

                SetStatus("ERROR");
                SetAudioLoading(false);
                UpdateWavePrompt("Audio cache failed");
                TrackMeta.Text = "Could not cache audio: " + ex.Message;
                return false;
            }

            if (version != _audioPrepareVersion)
            {
                return false;
            }

            SetStatus("READY");
            SetAudioLoading(false);
            // Puts back the current track's meta, which the loop replaced with its caching text.
            if (_currentIndex >= 0 && _currentIndex < _queue.Count)
            {
                TrackMeta.Text = _queue[_currentIndex].Meta;
            }
            UpdateWavePrompt("Ready to play");
            return true;
        }
        private void PauseCurrentTrack()
        {
            // The flag drops at once instead of waiting for the page's paused message, so the
            // overlay hides immediately.
            SetPlaybackActive(false);
            PostToWave(new { command = "pause" });
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            SetTransportState("stop");
            SetPlaybackActive(false);
            PostToWave(new { command = "stop" });
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            ResetPlayerState();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            var help = new PlayerHelpWindow
            {
                Owner = this
            };
            help.Show();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            // Hides the player and its panes but lets the desktop overlay keep running while
            // hidden.
            HidePlayerAndPanes(true);
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            RestartCurrentTrack();
        }

        /// <summary>
        /// Stops playback and hides the player and panes, then closes the desktop overlay instead
        /// of just hiding it. The next play builds a new overlay.
        /// </summary>
        public void PanicStopAndMinimize()
        {
            SetTransportState("stop");
            SetPlaybackActive(false);
            PostToWave(new { command = "stop" });
            HidePlayerAndPanes();
            CloseDesktopOverlay();
        }

        /// <summary>
        /// Like PanicStopAndMinimize, but the page only pauses, so playback can resume from the
        /// same position.
        /// </summary>
        public void PanicPauseAndHide()
        {
            SetTransportState("pause");
            SetPlaybackActive(false);
            PostToWave(new { command = "pause" });
            HidePlayerAndPanes();
            CloseDesktopOverlay();
        }

        /// <summary>
        /// Returns to an empty player with default overlay settings. Bumping the version and token
        /// makes in-flight caching and late finish messages from the old track have no effect. The
        /// overlay pane, its detached panels and the desktop overlay are closed. Equalizer settings
        /// and the other tool panes stay as they are.
        /// </summary>
        private void ResetPlayerState()
        {
            SetTransportState("stop");
            SetPlaybackActive(false);
            PostToWave(new { command = "stop" });
            _queue.Clear();
            _currentIndex = -1;
            _pendingTrack = null;
            _loadedTrack = null;
            _loadedLocalPlaylistId = null;
            _isAudioLoading = false;
            _audioPrepareVersion++;
            _waveTrackToken++;
            TrackTitle.Text = "No track loaded";
            TrackMeta.Text = "Open the file window and send a track";
            TimeText.Text = "00:00";
            UpdateWavePrompt("Load a HypnoLibrary track");
            RefreshQueueWindow();
            // The defaults are saved, so the reset also persists.
            _overlaySettings = new OverlaySettings();
            OverlaySettingsStore.Save(_overlaySettings);
            _overlayWindow?.CloseChildPanels();
            _overlayWindow?.Close();
            _overlayWindow = null;
            // Iterates a copy, because each panel's Closed handler removes it from the list during
            // the loop.
            foreach (var panel in _detachedOverlayPanels.Where(panel => panel.IsLoaded).ToList())
            {
                panel.Close();
            }
            _detachedOverlayPanels.Clear();
            CloseDesktopOverlay();
            ApplyOverlayState();
            // Replaces the "Open the file window" hint set above, as the last text shown.
            TrackMeta.Text = "Reset to default settings.";
            UpdateToggleButtons();
        }

        /// <summary>
        /// Stops the page and closes the panes before the window itself, so they don't flash up
        /// while the player closes.
        /// </summary>
        public void ClosePlayerAndPanes()
        {
            SetTransportState("stop");
            SetPlaybackActive(false);
            PostToWave(new { command = "stop" });
            CloseChildPanes();
            Close();
        }

        /// <summary>
        /// False while the window isn't loaded, is hidden, is minimized, or has been hidden by the
        /// launcher.
        /// </summary>
        public bool IsPlayerVisible => IsLoaded && IsVisible && WindowState != WindowState.Minimized && !_isHiddenByLauncher;
        public bool HasOpenOnlineSessionsWindow => _onlineSessionsWindow != null && _onlineSessionsWindow.IsLoaded;

        /// <summary>
        /// Flags the player as hidden before anything else, because ApplyOverlayState reads the
        /// flag. Unless the overlay is kept, it is hidden first and recorded. Then each loaded pane
        /// and the player are hidden, and the launcher is brought forward so it can restore the
        /// player.
        /// </summary>
        public void HidePlayerAndPanes(bool keepDesktopOverlay = false)
        {
            _isHiddenByLauncher = true;
            _keepOverlayWhileHidden = keepDesktopOverlay;
            if (!keepDesktopOverlay)
            {
                HideDesktopOverlayForLauncherToggle();
            }
            HideLoadedWindow(_libraryWindow);
            HideLoadedWindow(_playlistWindow);
            HideLoadedWindow(_queueWindow);
            HideLoadedWindow(_spectrumWindow);
            HideLoadedWindow(_overlayWindow);
            foreach (var panel in _detachedOverlayPanels.Where(panel => panel.IsLoaded))
            {
                HideLoadedWindow(panel);
            }
            HideLoadedWindow(_sessionsWindow);
            HideLoadedWindow(_onlineSessionsWindow);
            HideLoadedWindow(_publishSessionWindow);
            HideLoadedWindow(_sessionNameWindow);
            HideLoadedWindow(_savePlaylistWindow);
            HideLoadedWindow(_operationProgressWindow);
            Hide();
            // With the overlay kept, ApplyOverlayState takes its hidden-player branch: while
            // playing it keeps or creates the overlay and stops its background media. The extra
            // stop below also applies when nothing was playing.
            if (keepDesktopOverlay)
            {
                ApplyOverlayState();
                _desktopOverlayWindow?.StopBackgroundMedia();
            }
            BringLauncherToFront();
            ExternalVisibilityChanged?.Invoke();
        }

        /// <summary>
        /// Clears the hidden flags first, so the following ApplyOverlayState takes its normal
        /// branch. Then the player and each loaded pane are shown again, an overlay hidden by the
        /// launcher is restored, the panes are restacked and raised, and listeners are told.
        /// </summary>
        public void RestorePlayerAndPanes()
        {
            _isHiddenByLauncher = false;
            _keepOverlayWhileHidden = false;
            WindowState = WindowState.Normal;
            Show();
            Activate();
            ShowLoadedWindow(_libraryWindow);
            ShowLoadedWindow(_playlistWindow);
            ShowLoadedWindow(_queueWindow);
            ShowLoadedWindow(_spectrumWindow);
            ShowLoadedWindow(_overlayWindow);
            foreach (var panel in _detachedOverlayPanels.Where(panel => panel.IsLoaded))
            {
                ShowLoadedWindow(panel);
            }
            ShowLoadedWindow(_sessionsWindow);
            ShowLoadedWindow(_onlineSessionsWindow);
            ShowLoadedWindow(_publishSessionWindow);
            ShowLoadedWindow(_sessionNameWindow);
            ShowLoadedWindow(_savePlaylistWindow);
            ShowLoadedWindow(_operationProgressWindow);
            RestoreDesktopOverlayForLauncherToggle();
            ApplyOverlayState();
            ArrangeChildWindows();
            BringVisibleToolWindowsToFront();
            UpdateToggleButtons();
            ExternalVisibilityChanged?.Invoke();
        }

        private static void HideLoadedWindow(Window? window)
        {
            if (window != null && window.IsLoaded)
            {
                window.Hide();
            }
        }

        /// <summary>
        /// A restored pane is also returned to Normal and made Topmost, so it comes back above
        /// other windows even if it had been minimized.
        /// </summary>
        private static void ShowLoadedWindow(Window? window)
        {
            if (window != null && window.IsLoaded)
            {
                window.WindowState = WindowState.Normal;
                window.Topmost = true;
                window.Show();
            }
        }

        /// <summary>
        /// Records whether the overlay was visible, so that a restore brings back only an overlay
        /// this hide took down. Its background media is stopped before it is hidden.
        /// </summary>
        private void HideDesktopOverlayForLauncherToggle()
        {
            _desktopOverlayHiddenByLauncher = _desktopOverlayWindow != null
                && _desktopOverlayWindow.IsLoaded
                && _desktopOverlayWindow.IsVisible;
            if (_desktopOverlayHiddenByLauncher)
            {
                _desktopOverlayWindow?.StopBackgroundMedia();
                _desktopOverlayWindow?.Hide();
            }
        }

        /// <summary>
        /// Does nothing unless the hide took the overlay down. Even then, the overlay comes back
        /// only while playback is on and overlays are enabled, and EnsureDesktopOverlay creates a
        /// new one if it was closed in the meantime.
        /// </summary>
        private void RestoreDesktopOverlayForLauncherToggle()
        {
            if (!_desktopOverlayHiddenByLauncher)
            {
                return;
            }

            _desktopOverlayHiddenByLauncher = false;
            if (_isPlaying && _overlaySettings.Enabled)
            {
                EnsureDesktopOverlay();
                _desktopOverlayWindow?.Show();
                _desktopOverlayWindow?.SetPlaybackActive(true);
            }
        }
        private void CloseChildPanes()
        {
            // While this flag is set, the overlay pane's Closed handler doesn't adopt its released
            // panels, since they are about to be closed too.
            _isClosingChildPanes = true;
            _libraryWindow?.Close();
            _playlistWindow?.Close();
            _queueWindow?.Close();
            _spectrumWindow?.Close();
            _overlayWindow?.CloseChildPanels();
            _overlayWindow?.Close();
            // Iterates a copy, because each detached panel's Closed handler removes it from the
            // list.
            foreach (var panel in _detachedOverlayPanels.Where(panel => panel.IsLoaded).ToList())
            {
                panel.Close();
            }
            _detachedOverlayPanels.Clear();
            _sessionsWindow?.Close();
            _onlineSessionsWindow?.Close();
            _publishSessionWindow?.Close();
            _sessionNameWindow?.Close();
            _savePlaylistWindow?.Close();
            _operationProgressWindow?.Close();
            _isClosingChildPanes = false;
        }

        /// <summary>
        /// On the first entry, or with no selection, the current track restarts instead of moving.
        /// Otherwise the previous entry loads and plays. An empty queue does nothing.
        /// </summary>
        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            if (_queue.Count == 0)
            {
                return;
            }

            if (_currentIndex <= 0)
            {
                RestartCurrentTrack();
                return;
            }

            _currentIndex = Math.Max(0, _currentIndex - 1);
            SetTransportState("prev");
            LoadCurrent(play: true);
            RefreshQueueWindow();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // Marks the next command active before PlayNextFromQueue loads the track or stops at
            // the end.
            SetTransportState("next");
            PlayNextFromQueue();
        }

        /// <summary>
        /// A pending track that was never sent is sent as a new load, which starts it from the
        /// beginning. Otherwise the page restarts its current audio, and the overlay's clock is
        /// reset to zero to match.
        /// </summary>
        private void RestartCurrentTrack()
        {
            SetTransportState("restart");
            if (_pendingTrack != null)
            {
                SendTrackToWave(_pendingTrack);
                return;
            }

            PostToWave(new { command = "restart" });
            _desktopOverlayWindow?.SetAudioTime(0);
        }
        /// <summary>
        /// Toggle: closes an open library pane, or else opens one at the player's width and stacks
        /// it.
        /// </summary>
        private void Files_Click(object sender, RoutedEventArgs e)
        {
            if (_libraryWindow != null && _libraryWindow.IsLoaded)
            {
                _libraryWindow.Close();
                return;
            }

            if (_libraryWindow == null || !_libraryWindow.IsLoaded)
            {
                _libraryWindow = new LibraryWindow(this)
                {
                    Owner = this
                };
                _libraryWindow.Width = Width;
                _libraryWindow.Closed += (_, _) =>
                {
                    _libraryWindow = null;
                    UpdateToggleButtons();
                    ArrangeChildWindows();
                };
                _libraryWindow.Show();
            }

            UpdateToggleButtons();
            ArrangeChildWindows();
        }

        /// <summary>
        /// Toggle for the overlay pane. When the user closes it, its child panels are released into
        /// the detached list and stay open. When it opens again, the live detached panels are
        /// handed back to it and the list is emptied. During CloseChildPanes the flag skips that
        /// release, since everything is closing anyway.
        /// </summary>
        private void Overlay_Click(object sender, RoutedEventArgs e)
        {
            if (_overlayWindow != null && _overlayWindow.IsLoaded)
            {
                _overlayWindow.Close();
                return;
            }

            _overlayWindow = new OverlayWindow(this, null)
            {
                Owner = this,
                Width = Width
            };
            _overlayWindow.Closed += (closedSender, _) =>
            {
                if (!_isClosingChildPanes
                    && closedSender is OverlayWindow panel)
                {
                    AdoptDetachedOverlayPanels(panel.ReleaseChildPanels());
                }
                _overlayWindow = null;
                UpdateToggleButtons();
                ArrangeChildWindows();
            };
            _overlayWindow.Show();
            // Adopted only after Show, once the new pane exists on screen to position them.
            if (_detachedOverlayPanels.Count > 0)
            {
                _overlayWindow.AdoptChildPanels(_detachedOverlayPanels.Where(panel => panel.IsLoaded).ToList());
                _detachedOverlayPanels.Clear();
            }
            UpdateToggleButtons();
            ArrangeChildWindows();
        }

        /// <summary>
        /// Toggle: closes an open playlist pane, or else opens one at the player's width and stacks
        /// it.
        /// </summary>
        private void Playlists_Click(object sender, RoutedEventArgs e)
        {
            if (_playlistWindow != null && _playlistWindow.IsLoaded)
            {
                _playlistWindow.Close();
                return;
            }

            if (_playlistWindow == null || !_playlistWindow.IsLoaded)
            {
                _playlistWindow = new PlaylistWindow(this)
                {
                    Owner = this
                };
                _playlistWindow.Width = Width;
                _playlistWindow.Closed += (_, _) =>
                {
                    _playlistWindow = null;
                    UpdateToggleButtons();
                    ArrangeChildWindows();
                };
                _playlistWindow.Show();
            }

            UpdateToggleButtons();
            ArrangeChildWindows();
        }

        /// <summary>
        /// Toggle: closes an open queue pane, or else opens it, fills it and stacks it.
        /// </summary>
        private void Queue_Click(object sender, RoutedEventArgs e)
        {
            if (_queueWindow != null && _queueWindow.IsLoaded)
            {
                _queueWindow.Close();
                return;
            }

            ShowQueueWindow();
            ArrangeChildWindows();
        }

        /// <summary>
        /// Toggle for the spectrum pane. A new pane is subscribed to the equalizer events, given
        /// the saved equalizer values, and then the same values are sent to the page so both agree.
        /// Its Closed handler unsubscribes before the field is cleared.
        /// </summary>
        private void Spec_Click(object sender, RoutedEventArgs e)
        {
            if (_spectrumWindow != null && _spectrumWindow.IsLoaded)
            {
                _spectrumWindow.Close();
                return;
            }

            if (_spectrumWindow == null || !_spectrumWindow.IsLoaded)
            {
                _spectrumWindow = new SpectrumAnalyzerWindow
                {
                    Owner = this,
                    Width = Width
                };
                _spectrumWindow.EqualizerBandChanged += SpectrumWindow_EqualizerBandChanged;
                _spectrumWindow.EqualizerEnabledChanged += SpectrumWindow_EqualizerEnabledChanged;
                _spectrumWindow.ApplyEqualizerSettings(_equalizerSettings);
                _spectrumWindow.Closed += (_, _) =>
                {
                    _spectrumWindow.EqualizerBandChanged -= SpectrumWindow_EqualizerBandChanged;
                    _spectrumWindow.EqualizerEnabledChanged -= SpectrumWindow_EqualizerEnabledChanged;
                    _spectrumWindow = null;
                    UpdateToggleButtons();
                    ArrangeChildWindows();
                };
                _spectrumWindow.Show();
                SendEqualizerSettings();
            }

            UpdateToggleButtons();
            ArrangeChildWindows();
        }

        /// <summary>
        /// Toggle: closes an open sessions pane, or else opens one at the player's width and stacks
        /// it.
        /// </summary>
        private void Sessions_Click(object sender, RoutedEventArgs e)
        {
            if (_sessionsWindow != null && _sessionsWindow.IsLoaded)
            {
                _sessionsWindow.Close();
                return;
            }

            _sessionsWindow = new SessionsWindow(this)
            {
                Owner = this,
                Width = Width
            };
            _sessionsWindow.Closed += (_, _) =>
            {
                _sessionsWindow = null;
                UpdateToggleButtons();
                ArrangeChildWindows();
            };
            _sessionsWindow.Show();
            UpdateToggleButtons();
            ArrangeChildWindows();
        }

        public void ToggleOnlineSessionsWindow()
        {
            ToggleOnlineSessionsWindow(this);
        }

        /// <summary>
        /// Activates an existing online sessions window instead of opening a second one. This
        /// window is owned by the caller's window and isn't placed in the player's stack.
        /// </summary>
        public void OpenOnlineSessionsWindow(Window owner)
        {
            if (_onlineSessionsWindow != null && _onlineSessionsWindow.IsLoaded)
            {
                _onlineSessionsWindow.Activate();
                return;
            }

            ShowOnlineSessionsWindow(owner);
        }

        private void ToggleOnlineSessionsWindow(Window owner)
        {
            if (_onlineSessionsWindow != null && _onlineSessionsWindow.IsLoaded)
            {
                _onlineSessionsWindow.Close();
                return;
            }

            ShowOnlineSessionsWindow(owner);
        }

        /// <summary>
        /// Listeners are told on open and on close, so a launcher can track this window as well as
        /// the player.
        /// </summary>
        private void ShowOnlineSessionsWindow(Window owner)
        {
            _onlineSessionsWindow = new OnlineSessionsWindow(this)
            {
                Owner = owner
            };
            _onlineSessionsWindow.Closed += (_, _) =>
            {
                _onlineSessionsWindow = null;
                ExternalVisibilityChanged?.Invoke();
            };
            _onlineSessionsWindow.Show();
            ExternalVisibilityChanged?.Invoke();
        }

        /// <summary>
        /// Toggle. A session path is applied only when a new pane is created, and is ignored when
        /// the call closes an open pane.
        /// </summary>
        public void TogglePublishSessionWindow(string? sessionPath = null)
        {
            if (_publishSessionWindow != null && _publishSessionWindow.IsLoaded)
            {
                _publishSessionWindow.Close();
                return;
            }

            _publishSessionWindow = new PublishSessionWindow(this)
            {
                Owner = this,
                Width = Width
            };
            if (!string.IsNullOrWhiteSpace(sessionPath))
            {
                _publishSessionWindow.SetSessionPath(sessionPath);
            }
            _publishSessionWindow.Closed += (_, _) =>
            {
                _publishSessionWindow = null;
                ArrangeChildWindows();
            };
            _publishSessionWindow.Show();
            ArrangeChildWindows();
        }

        /// <summary>
        /// Only checks that a token is saved, without contacting anything. If none is saved, a
        /// notice window is shown and false is returned.
        /// </summary>
        public Task<bool> EnsureLorvalixIdSessionAccessAsync()
        {
            var settings = DesktopSettingsStore.Load();
            if (!string.IsNullOrWhiteSpace(settings.LorvalixIdToken))
            {
                return Task.FromResult(true);
            }

            AccessNoticeWindow.LorvalixIdRequired(this).Show();
            return Task.FromResult(false);
        }

        public Task<bool> EnsureActiveSupporterSessionAccessAsync()
        {
            return HasActiveSupporterSessionAccessAsync();
        }

        /// <summary>
        /// Checks in order: the local bypass variable, a saved token, the saved supporter flag, and
        /// only then a revalidation through DesktopAuthService, after which the settings are
        /// reread. A notice window explains each refusal.
        /// </summary>
        private async Task<bool> HasActiveSupporterSessionAccessAsync()
        {
            if (IsLocalSessionBypassEnabled())
            {
                return true;
            }

            var settings = DesktopSettingsStore.Load();
            if (string.IsNullOrWhiteSpace(settings.LorvalixIdToken))
            {
                AccessNoticeWindow.LorvalixIdRequired(this).Show();
                return false;
            }

            if (settings.IsActiveSupporter)
            {
                return true;
            }

            await DesktopAuthService.ValidateSavedSupporterAccessAsync();
            settings = DesktopSettingsStore.Load();
            if (settings.IsActiveSupporter)
            {
                return true;
            }

            AccessNoticeWindow.SupporterRequired(this).Show();
            return false;
        }

        private static bool IsLocalSessionBypassEnabled()
        {
            // 1, true, yes and on (any case) turn the bypass on. Anything else, including an unset
            // variable, leaves it off.
            var value = Environment.GetEnvironmentVariable("ZALRIMEX_DESKTOP_DEV_UNLOCK_SESSIONS");
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the queue pane only when none is loaded, but refreshes it in both cases.
        /// Stacking is left to the caller.
        /// </summary>
        private void ShowQueueWindow()
        {
            if (_queueWindow == null || !_queueWindow.IsLoaded)
            {
                _queueWindow = new QueueWindow(this)
                {
                    Owner = this,
                    Width = Width
                };
                _queueWindow.Closed += (_, _) =>
                {
                    _queueWindow = null;
                    UpdateToggleButtons();
                    ArrangeChildWindows();
                };
                _queueWindow.Show();
            }

            RefreshQueueWindow();
            UpdateToggleButtons();
        }

        /// <summary>
        /// Selects and plays the entry at once. Out-of-range indexes are ignored.
        /// </summary>
        public void PlayQueueIndex(int index)
        {
            if (index < 0 || index >= _queue.Count)
            {
                return;
            }

            _currentIndex = index;
            LoadCurrent(play: true);
            RefreshQueueWindow();
        }

        /// <summary>
        /// The current track is looked up before removal and found again afterwards. With A, B, C
        /// and B current, removing A moves the index to 0, still on B. Removing B leaves the index
        /// at 1, now on C. Removing the last item empties the display and stops the page.
        /// </summary>
        public void RemoveQueueIndex(int index)
        {
            if (index < 0 || index >= _queue.Count)
            {
                return;
            }

            var currentTrack = GetCurrentQueueTrack();
            _queue.RemoveAt(index);
            MarkLoadedPlaylistEdited();
            if (_queue.Count == 0)
            {
                _currentIndex = -1;
                _loadedTrack = null;
                TrackTitle.Text = "No track loaded";
                TrackMeta.Text = "Open the file window and send a track";
                TimeText.Text = "00:00";
                UpdateWavePrompt("Load a HypnoLibrary track");
                SetPlaybackActive(false);
                PostToWave(new { command = "stop" });
            }
            else
            {
                // When the current track was the one removed, the index keeps its slot (one past
                // the new end when it was last), so the item that slid into the slot plays next.
                if (currentTrack != null && TryFindQueueTrackIndex(currentTrack, out var currentTrackIndex))
                {
                    _currentIndex = currentTrackIndex;
                }
                else if (currentTrack != null)
                {
                    // The slot moves back only when an item before it goes.
                    _currentIndex -= index < _currentIndex ? 1 : 0;
                }
                else if (_currentIndex >= _queue.Count)
                {
                    _currentIndex = _queue.Count - 1;
                }
            }

            RefreshQueueWindow();
        }

        /// <summary>
        /// Swaps an item with its neighbour, with direction usually -1 or +1. Moves that would
        /// leave the queue are ignored. With A, B, C and C current, moving index 2 by -1 gives A,
        /// C, B, and the index follows C to 1.
        /// </summary>
        public void MoveQueueItem(int index, int direction)
        {
            var target = index + direction;
            if (index < 0 || index >= _queue.Count || target < 0 || target >= _queue.Count)
            {
                return;
            }

            var currentTrack = GetCurrentQueueTrack();
            var item = _queue[index];
            _queue.RemoveAt(index);
            _queue.Insert(target, item);
            MarkLoadedPlaylistEdited();
            if (currentTrack != null && TryFindQueueTrackIndex(currentTrack, out var currentTrackIndex))
            {
                _currentIndex = currentTrackIndex;
            }
            RefreshQueueWindow();
        }

        /// <summary>
        /// Prefers the loaded track, which may no longer be in the queue, then the entry at the
        /// index, then the pending track.
        /// </summary>
        private LibraryTrack? GetCurrentQueueTrack()
        {
            if (_loadedTrack != null)
            {
                return _loadedTrack;
            }

            if (_currentIndex >= 0 && _currentIndex < _queue.Count)
            {
                return _queue[_currentIndex];
            }

            return _pendingTrack;
        }

        /// <summary>
        /// Reference identity is tried first, the current slot before the others, so the same
        /// track queued twice resolves to the entry that is playing. Only then does it fall back to
        /// the first entry whose Id and AudioUrl match, ignoring case.
        /// </summary>
        private bool TryFindQueueTrackIndex(LibraryTrack track, out int index)
        {
            if (_currentIndex >= 0 && _currentIndex < _queue.Count && ReferenceEquals(_queue[_currentIndex], track))
            {
                index = _currentIndex;
                return true;
            }

            for (var i = 0; i < _queue.Count; i++)
            {
                if (ReferenceEquals(_queue[i], track))
                {
                    index = i;
                    return true;
                }
            }

            for (var i = 0; i < _queue.Count; i++)
            {
                var queued = _queue[i];
                if (string.Equals(queued.Id, track.Id, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(queued.AudioUrl, track.AudioUrl, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    return true;
                }
            }

            index = -1;
            return false;
        }

        /// <summary>
        /// Empties the queue and the display. Overlay settings, the version and the token are kept,
        /// and a later play does nothing because PrepareQueueAudioForPlaybackAsync refuses an empty
        /// queue.
        /// </summary>
        public void ClearQueue()
        {
            _queue.Clear();
            _currentIndex = -1;
            _loadedTrack = null;
            _loadedLocalPlaylistId = null;
            TrackTitle.Text = "No track loaded";
            TrackMeta.Text = "Open the file window and send a track";
            TimeText.Text = "00:00";
            UpdateWavePrompt("Load a HypnoLibrary track");
            SetPlaybackActive(false);
            PostToWave(new { command = "stop" });
            RefreshQueueWindow();
        }

        /// <summary>
        /// Only shows a hint. The playlist link is kept, so saving overwrites the playlist with the
        /// edited queue.
        /// </summary>
        private void MarkLoadedPlaylistEdited()
        {
            if (!string.IsNullOrWhiteSpace(_loadedLocalPlaylistId))
            {
                TrackMeta.Text = "Playlist edited. Save queue to overwrite.";
            }
        }

        /// <summary>
        /// Panels already in the list are skipped, so a panel gets only one Closed handler, which
        /// takes it out of the list and restacks.
        /// </summary>
        private void AdoptDetachedOverlayPanels(IEnumerable<OverlayWindow> panels)
        {
            foreach (var panel in panels.Where(panel => panel.IsLoaded))
            {
                if (_detachedOverlayPanels.Contains(panel))
                {
                    continue;
                }

                _detachedOverlayPanels.Add(panel);
                panel.Closed += (_, _) =>
                {
                    _detachedOverlayPanels.Remove(panel);
                    ArrangeChildWindows();
                };
            }
        }
        /// <summary>
        /// Stacks the loaded panes below the player in a fixed order, each given the player's left
        /// edge and width, with an 8-unit gap. With the player at Top 100 and ActualHeight 120 and
        /// a library pane 300 high, the library goes to 228 and the next pane to 536. The online
        /// sessions window isn't placed.
        /// </summary>
        private void ArrangeChildWindows()
        {
            var nextTop = Top + ActualHeight + 8;
            if (_libraryWindow != null && _libraryWindow.IsLoaded)
            {
                _libraryWindow.Left = Left;
                _libraryWindow.Top = nextTop;
                _libraryWindow.Width = Width;
                nextTop += _libraryWindow.ActualHeight + 8;
            }

            if (_playlistWindow != null && _playlistWindow.IsLoaded)
            {
                _playlistWindow.Left = Left;
                _playlistWindow.Top = nextTop;
                _playlistWindow.Width = Width;
                nextTop += _playlistWindow.ActualHeight + 8;
            }

            if (_queueWindow != null && _queueWindow.IsLoaded)
            {
                _queueWindow.Left = Left;
                _queueWindow.Top = nextTop;
                _queueWindow.Width = Width;
                nextTop += _queueWindow.ActualHeight + 8;
            }

            if (_savePlaylistWindow != null && _savePlaylistWindow.IsLoaded)
            {
                _savePlaylistWindow.Left = Left;
                _savePlaylistWindow.Top = nextTop;
                _savePlaylistWindow.Width = Width;
                nextTop += _savePlaylistWindow.ActualHeight + 8;
            }

            if (_spectrumWindow != null && _spectrumWindow.IsLoaded)
            {
                _spectrumWindow.Left = Left;
                _spectrumWindow.Top = nextTop;
                _spectrumWindow.Width = Width;
                nextTop += _spectrumWindow.ActualHeight + 8;
            }

            if (_overlayWindow != null && _overlayWindow.IsLoaded)
            {
                _overlayWindow.Left = Left;
                _overlayWindow.Top = nextTop;
                _overlayWindow.Width = Width;
                // The overlay pane then places its own child panels relative to itself.
                _overlayWindow.ArrangeChildPanels();
                nextTop += _overlayWindow.ActualHeight + 8;
            }

            foreach (var panel in _detachedOverlayPanels.Where(panel => panel.IsLoaded).ToList())
            {
                panel.Left = Left;
                panel.Top = nextTop;
                panel.Width = Width;
                nextTop += panel.ActualHeight + 8;
            }

            if (_sessionsWindow != null && _sessionsWindow.IsLoaded)
            {
                _sessionsWindow.Left = Left;
                _sessionsWindow.Top = nextTop;
                _sessionsWindow.Width = Width;
                nextTop += _sessionsWindow.ActualHeight + 8;
            }

            if (_publishSessionWindow != null && _publishSessionWindow.IsLoaded)
            {
                _publishSessionWindow.Left = Left;
                _publishSessionWindow.Top = nextTop;
                _publishSessionWindow.Width = Width;
                nextTop += _publishSessionWindow.ActualHeight + 8;
            }

            if (_sessionNameWindow != null && _sessionNameWindow.IsLoaded)
            {
                _sessionNameWindow.Left = Left;
                _sessionNameWindow.Top = nextTop;
                _sessionNameWindow.Width = Width;
                nextTop += _sessionNameWindow.ActualHeight + 8;
            }

            if (_operationProgressWindow != null && _operationProgressWindow.IsLoaded)
            {
                _operationProgressWindow.Left = Left;
                _operationProgressWindow.Top = nextTop;
                _operationProgressWindow.Width = Width;
                nextTop += _operationProgressWindow.ActualHeight + 8;
            }
        }

        /// <summary>
        /// Creates a WebView2 environment with its own data folder and an autoplay flag, so the
        /// page can start audio from posted commands without a click inside the page. The cache
        /// server is attached and both handlers are registered before Source is set, so the first
        /// navigation result isn't missed. Any failure shows as ERROR with the exception message.
        /// </summary>
        private async void WinampPlayerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVan", "WavePlayerWebView2");
                var environmentOptions = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder, options: environmentOptions);
                await WaveView.EnsureCoreWebView2Async(environment);
                AudioCacheHttpServer.Attach(WaveView.CoreWebView2);
                WaveView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WaveView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                WaveView.CoreWebView2.WebMessageReceived += WaveView_WebMessageReceived;
                WaveView.CoreWebView2.NavigationCompleted += WaveView_NavigationCompleted;

                var playerPath = Path.Combine(AppContext.BaseDirectory, "Assets", "player.html");
                WaveView.Source = new Uri(playerPath);
            }
            catch (Exception ex)
            {
                SetStatus("ERROR");
                TrackMeta.Text = ex.Message;
            }
        }

        private void WaveView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A failed navigation leaves _waveReady false, so every later post is dropped.
            if (!e.IsSuccess)
            {
                SetStatus("ERROR");
                return;
            }

            _waveReady = true;
            SetStatus("READY");
            // A track queued before the page was ready only gets a prompt here. It is not sent
            // until the user plays it.
            if (_pendingTrack != null)
            {
                UpdateWavePrompt("Ready to play");
            }
        }

        /// <summary>
        /// Async void. While the page isn't ready, the track only becomes pending. Otherwise it is
        /// resolved through the cache, a playable URL is built from the resolved track, and the
        /// page gets a load message with autoplay and a new token. Then the next queue entry is
        /// warmed. A track with no playable URI shows NO URL.
        /// </summary>
        private async void SendTrackToWave(LibraryTrack track)
        {
            // Bumping the version here makes any background caching still running for an earlier
            // track stop before it updates the status or prompt, and a later send or load makes
            // this one drop its track when its fetch ends.
            var version = ++_audioPrepareVersion;
            if (!_waveReady || WaveView.CoreWebView2 == null)
            {
                _pendingTrack = track;
                return;
            }

            if (track.GetPlayableUri() == null)
            {
                SetStatus("NO URL");
                return;
            }

            SetStatus(track.IsLocal ? "PLAY" : "CACHE");
            SetAudioLoading(true);
            UpdateWavePrompt(track.IsLocal ? "Loading audio..." : "Fetching audio file...");
            LibraryTrack playableTrack;
            try
            {
                playableTrack = await AudioCacheStore.ResolvePlayableTrackAsync(track);
            }
            catch (Exception ex)
            {
                if (version != _audioPrepareVersion)
                {
                    return;
                }

                SetStatus("ERROR");
                UpdateWavePrompt("Audio cache failed");
                TrackMeta.Text = "Could not cache audio: " + ex.Message;
                SetPlaybackActive(false);
                SetAudioLoading(false);
                return;
            }

            if (version != _audioPrepareVersion)
            {
                return;
            }

            // Local files are served through the cache HTTP server's URL. Remote tracks use the
            // resolved track's absolute URI.
            string audioUrl = GetWavePlayableUrl(playableTrack);

            if (string.IsNullOrWhiteSpace(audioUrl))
            {
                SetStatus("NO URL");
                SetAudioLoading(false);
                return;
            }

            _pendingTrack = null;
            // Incremented only once a load is really posted, so the finish check matches exactly
            // this load.
            var trackToken = ++_waveTrackToken;
            SetStatus("PLAY");
            SetTransportState("play");
            PostToWave(new
            {
                command = "load",
                token = trackToken,
                title = track.Title,
                meta = track.Meta,
                audioUrl,
                autoplay = true,
                buffering = track.IsLocal || track.Meta.Contains("cached", StringComparison.OrdinalIgnoreCase)
                    ? "Loading audio file..."
                    : "Fetching audio file..."
            });
            WarmNextQueueTrack();
        }

        /// <summary>
        /// Caches one track without playing it, showing progress on the page. Failures and results
        /// that a newer request has overtaken are dropped, as in SendTrackToWave.
        /// </summary>
        private async Task PrepareTrackAudioAsync(LibraryTrack track, int version)
        {
            SetStatus("CACHE");
            SetAudioLoading(true);
            UpdateWavePrompt("Fetching audio file...");

            try
            {
                await AudioCacheStore.ResolvePlayableTrackAsync(track);
            }
            catch (Exception ex)
            {
                if (version != _audioPrepareVersion)
                {
                    return;
                }

                SetStatus("ERROR");
                SetAudioLoading(false);
                UpdateWavePrompt("Audio cache failed");
                TrackMeta.Text = "Could not cache audio: " + ex.Message;
                return;
            }

            if (version != _audioPrepareVersion)
            {
                return;
            }

            SetStatus("READY");
            SetAudioLoading(false);
            UpdateWavePrompt("Ready to play");
        }

        /// <summary>
        /// True only for a non-local track whose AudioUrl is an absolute http or https URL.
        /// Relative paths and other schemes play without caching first.
        /// </summary>
        private static bool ShouldCacheBeforePlay(LibraryTrack track)
        {
            return !track.IsLocal
                && Uri.TryCreate(track.AudioUrl, UriKind.Absolute, out var remoteUri)
                && (remoteUri.Scheme == Uri.UriSchemeHttp || remoteUri.Scheme == Uri.UriSchemeHttps);
        }

        private static string GetWavePlayableUrl(LibraryTrack track)
        {
            if (track.IsLocal)
            {
                return AudioCacheHttpServer.GetLocalAudioUrl(track.AudioUrl);
            }

            return track.GetPlayableUri()!.AbsoluteUri;
        }

        /// <summary>
        /// Names of anonymous properties are serialized as written, so the page receives keys such
        /// as command and audioUrl in exactly this case.
        /// </summary>
        private void PostToWave(object payload)
        {
            if (!_waveReady || WaveView.CoreWebView2 == null)
            {
                return;
            }

            var json = JsonSerializer.Serialize(payload);
            WaveView.CoreWebView2.PostWebMessageAsJson(json);
        }

        private void UpdateWavePrompt(string text)
        {
            PostToWave(new { command = "setEmpty", text });
        }

        /// <summary>
        /// Band indexes outside the saved array are ignored. Each change is saved at once and sent
        /// to the page.
        /// </summary>
        private void SpectrumWindow_EqualizerBandChanged(int index, double value)
        {
            if (index < 0 || index >= _equalizerSettings.Bands.Length)
            {
                return;
            }

            _equalizerSettings.Bands[index] = value;
            EqualizerSettingsStore.Save(_equalizerSettings);
            SendEqualizerSettings();
        }

        private void SpectrumWindow_EqualizerEnabledChanged(bool enabled)
        {
            _equalizerSettings.Enabled = enabled;
            EqualizerSettingsStore.Save(_equalizerSettings);
            SendEqualizerSettings();
        }

        /// <summary>
        /// Band 0 goes as low and the rest as others. Ten saved bands therefore send low plus an
        /// array of nine.
        /// </summary>
        private void SendEqualizerSettings()
        {
            var otherBands = _equalizerSettings.Bands.Skip(1).ToArray();
            PostToWave(new
            {
                command = "equalizer",
                enabled = _equalizerSettings.Enabled,
                low = _equalizerSettings.Bands[0],
                others = otherBands
            });
        }

        /// <summary>
        /// Parses each message from the page on the UI thread. Messages without a type property are
        /// ignored, and unknown types fall through without effect.
        /// </summary>
        private void WaveView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            if (!document.RootElement.TryGetProperty("type", out var typeElement))
            {
                return;
            }

            var type = typeElement.GetString();
            if (type == "time")
            {
                var current = document.RootElement.TryGetProperty("current", out var currentElement) ? currentElement.GetDouble() : 0;
                var duration = document.RootElement.TryGetProperty("duration", out var durationElement) ? durationElement.GetDouble() : 0;
                // With current 75 and duration 200 this shows 01:15/03:20, and without a duration
                // only 01:15. Only the minutes and seconds parts of the time are shown.
                TimeText.Text = duration > 0
                    ? $"{TimeSpan.FromSeconds(current):mm\\:ss}/{TimeSpan.FromSeconds(duration):mm\\:ss}"
                    : TimeSpan.FromSeconds(current).ToString("mm\\:ss");
                _desktopOverlayWindow?.SetAudioTime(current);
            }
            else if (type == "ready")
            {
                SetStatus("READY");
                SetAudioLoading(false);
                SendEqualizerSettings();
            }
            else if (type == "playing")
            {
                SetStatus("PLAY");
                SetAudioLoading(false);
                SetPlaybackActive(true);
                SetTransportState("play");
            }
            else if (type == "paused")
            {
                SetPlaybackActive(false);
            }
            else if (type == "finish")
            {
                var token = document.RootElement.TryGetProperty("token", out var tokenElement) && tokenElement.ValueKind == JsonValueKind.Number
                    ? tokenElement.GetInt32()
                    : 0;
                // A missing or zero token always advances. A tokened finish advances only for the
                // newest load and only once: with the token at 6, a finish carrying 5 is ignored,
                // and a second finish carrying 6 is ignored too.
                if (token > 0 && (token != _waveTrackToken || token == _lastFinishedWaveTrackToken))
                {
                    return;
                }

                if (token > 0)
                {
                    _lastFinishedWaveTrackToken = token;
                }

                SetStatus("DONE");
                SetTransportState(null);
                PlayNextFromQueue();
            }
            else if (type == "error")
            {
                if (document.RootElement.TryGetProperty("message", out var messageElement))
                {
                    var message = messageElement.GetString() ?? "WaveSurfer error";
                    // Errors whose text contains abort are ignored without changing the status.
                    if (message.Contains("abort", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    TrackMeta.Text = message;
                }
                SetStatus("ERROR");
                SetAudioLoading(false);
            }
            else if (type == "spectrum" && document.RootElement.TryGetProperty("bins", out var bins))
            {
                var values = bins.EnumerateArray().Select(value => value.GetDouble()).ToArray();
                _spectrumWindow?.UpdateSpectrum(values);
                if (_overlaySettings.AudioReactive)
                {
                    // Treats the bins as 0–255 values, averaged and clamped to 0.08–1. An average
                    // of 51 gives 0.2, while an average of 10 gives 0.039, which is raised to
                    // 0.08.
                    _desktopOverlayWindow?.SetEnergy(Math.Clamp(values.Average() / 255.0, 0.08, 1.0));
                }
            }
            else if (type == "spectrumError")
            {
                _spectrumWindow?.SetStatus("Analyzer unavailable for this track");
            }
            else if (type == "transport"
                && document.RootElement.TryGetProperty("command", out var commandElement))
            {
                HandleWaveTransport(commandElement.GetString() ?? "");
            }
        }

        /// <summary>
        /// Buttons inside the page go through the same handlers as the window's own buttons.
        /// Unknown commands are ignored.
        /// </summary>
        private void HandleWaveTransport(string command)
        {
            switch (command)
            {
                case "prev":
                    Prev_Click(this, new RoutedEventArgs());
                    break;
                case "playPause":
                    PlayPause_Click(this, new RoutedEventArgs());
                    break;
                case "next":
                    Next_Click(this, new RoutedEventArgs());
                    break;
                case "restart":
                    Restart_Click(this, new RoutedEventArgs());
                    break;
                case "stop":
                    Stop_Click(this, new RoutedEventArgs());
                    break;
            }
        }
        public void SetStatus(string status)
        {
            _statusText = status;
            StatusText.Text = "PLAYER | " + status;
        }

        /// <summary>
        /// Lights the toolbar button of each pane that is loaded.
        /// </summary>
        private void UpdateToggleButtons()
        {
            SetButtonActive(FilesButton, _libraryWindow != null && _libraryWindow.IsLoaded);
            SetButtonActive(QueueButton, _queueWindow != null && _queueWindow.IsLoaded);
            SetButtonActive(ListsButton, _playlistWindow != null && _playlistWindow.IsLoaded);
            SetButtonActive(SpectrumButton, _spectrumWindow != null && _spectrumWindow.IsLoaded);
            SetButtonActive(OverlayButton, _overlayWindow != null && _overlayWindow.IsLoaded);
            SetButtonActive(SessionsButton, _sessionsWindow != null && _sessionsWindow.IsLoaded);
        }

        /// <summary>
        /// Sends the current loading and playing flags along with the command, so the order of
        /// calls matters: a call made before SetPlaybackActive still reports the previous playing
        /// state.
        /// </summary>
        private void SetTransportState(string? activeCommand)
        {
            PostToWave(new
            {
                command = "transportState",
                activeCommand,
                isPlaying = _isPlaying,
                isLoading = _isAudioLoading
            });
        }

        /// <summary>
        /// Posts only when the value really changes, so repeated calls don't flood the page.
        /// </summary>
        private void SetAudioLoading(bool isLoading)
        {
            if (_isAudioLoading == isLoading)
            {
                return;
            }

            _isAudioLoading = isLoading;
            RefreshPlayPauseButton();
        }

        /// <summary>
        /// New brushes are created on every call. The active and inactive colours are fixed here.
        /// </summary>
        private static void SetButtonActive(Button button, bool isActive)
        {
            button.Background = isActive
                ? new SolidColorBrush(Color.FromRgb(0xff, 0x14, 0x93))
                : new SolidColorBrush(Color.FromArgb(0x33, 0x14, 0x14, 0x14));
            button.BorderBrush = isActive
                ? new SolidColorBrush(Color.FromRgb(0xff, 0x69, 0xb4))
                : new SolidColorBrush(Color.FromArgb(0x66, 0xff, 0x14, 0x93));
        }

        /// <summary>
        /// The same message as SetTransportState, but without an activeCommand property.
        /// </summary>
        private void RefreshPlayPauseButton()
        {
            PostToWave(new
            {
                command = "transportState",
                isPlaying = _isPlaying,
                isLoading = _isAudioLoading
            });
        }

        /// <summary>
        /// Finds the current track in the queue again, since the queue may have changed since it
        /// was loaded. With A, B, C and B current, the index goes to 1, then 2, and C loads and
        /// plays. At the last entry the page is stopped and the index stays where it is.
        /// </summary>
        private void PlayNextFromQueue()
        {
            var currentTrack = _loadedTrack ?? _pendingTrack;
            if (currentTrack != null && TryFindQueueTrackIndex(currentTrack, out var currentTrackIndex))
            {
                _currentIndex = currentTrackIndex;
            }
            else if (currentTrack != null && _currentIndex >= 0)
            {
                // The loaded track was removed from the queue and the index kept its slot, so the
                // item now in that slot comes next.
                _currentIndex--;
            }

            if (_currentIndex + 1 >= _queue.Count)
            {
                SetPlaybackActive(false);
                PostToWave(new { command = "stop" });
                RefreshQueueWindow();
                return;
            }

            _currentIndex++;
            LoadCurrent(play: true);
            WarmNextQueueTrack();
            RefreshQueueWindow();
        }

        /// <summary>
        /// A launcher of type MainWindow is kept on top. A LauncherWindow is shown again only while
        /// the player is hidden.
        /// </summary>
        private void BringLauncherToFront()
        {
            if (Owner is MainWindow main)
            {
                main.KeepLauncherOnTop();
            }
            else if (_isHiddenByLauncher && Owner is LauncherWindow launcher)
            {
                // The backend launcher hid itself when it opened this player; it comes back so
                // its Launch button can show the hidden player again.
                launcher.ShowForHiddenPlayer();
            }
        }

        /// <summary>
        /// Makes the player and each visible pane Topmost and activates them in stacking order. The
        /// launcher comes last.
        /// </summary>
        private void BringVisibleToolWindowsToFront()
        {
            if (IsLoaded && IsVisible)
            {
                Topmost = true;
                Activate();
            }

            BringLoadedWindowToFront(_libraryWindow);
            BringLoadedWindowToFront(_playlistWindow);
            BringLoadedWindowToFront(_queueWindow);
            BringLoadedWindowToFront(_spectrumWindow);
            BringLoadedWindowToFront(_overlayWindow);
            foreach (var panel in _detachedOverlayPanels.Where(panel => panel.IsLoaded && panel.IsVisible))
            {
                BringLoadedWindowToFront(panel);
            }
            BringLoadedWindowToFront(_sessionsWindow);
            BringLoadedWindowToFront(_onlineSessionsWindow);
            BringLoadedWindowToFront(_publishSessionWindow);
            BringLoadedWindowToFront(_sessionNameWindow);
            BringLoadedWindowToFront(_savePlaylistWindow);
            BringLoadedWindowToFront(_operationProgressWindow);
            BringLauncherToFront();
        }

        private static void BringLoadedWindowToFront(Window? window)
        {
            if (window == null || !window.IsLoaded || !window.IsVisible)
            {
                return;
            }

            window.Topmost = true;
            window.Activate();
        }

        /// <summary>
        /// Warms the entry after the current one on the thread pool. Its errors are swallowed,
        /// since this is only prefetching. The track is picked when the call is made.
        /// </summary>
        private void WarmNextQueueTrack()
        {
            var nextIndex = _currentIndex + 1;
            if (nextIndex < 0 || nextIndex >= _queue.Count)
            {
                return;
            }

            var nextTrack = _queue[nextIndex];
            _ = Task.Run(async () =>
            {
                try
                {
                    await AudioCacheStore.WarmPlayableTrackAsync(nextTrack);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Passes the queue list itself with the current index. Without an open queue pane it does
        /// nothing.
        /// </summary>
        public void RefreshQueueWindow()
        {
            _queueWindow?.SetQueue(_queue, _currentIndex);
        }

        /// <summary>
        /// Returns the instance the player is using, not a copy.
        /// </summary>
        public OverlaySettings GetOverlaySettings()
        {
            return _overlaySettings;
        }

        public void SaveOverlaySettings(OverlaySettings settings)
        {
            _overlaySettings = settings;
            OverlaySettingsStore.Save(settings);
            ApplyOverlayState();
        }

        /// <summary>
        /// Applies the settings without saving them. A later save, import or reset replaces them.
        /// </summary>
        public void ApplyOverlaySettingsPreview(OverlaySettings settings)
        {
            _overlaySettings = settings;
            ApplyOverlayState();
        }

        /// <summary>
        /// Sets the flag, updates the page's button and then the overlay. Stopping playback always
        /// stops the overlay's background media. stopOverlayMedia also stops it while playing.
        /// </summary>
        private void SetPlaybackActive(bool isPlaying, bool stopOverlayMedia = false)
        {
            _isPlaying = isPlaying;
            RefreshPlayPauseButton();
            if (!isPlaying || stopOverlayMedia)
            {
                _desktopOverlayWindow?.StopBackgroundMedia();
            }
            ApplyOverlayState();
        }

        /// <summary>
        /// With overlays disabled, the desktop overlay is closed. While the launcher hides the
        /// player, the overlay keeps its visuals only if it was asked to stay (and playback is on),
        /// and otherwise it is hidden and recorded for restore. When not playing it is hidden. When
        /// playing it is created if needed, shown, given the settings and activated, and the tool
        /// windows are raised. Every branch ends by bringing the launcher forward.
        /// </summary>
        private void ApplyOverlayState()
        {
            if (!_overlaySettings.Enabled)
            {
                CloseDesktopOverlay();
                BringLauncherToFront();
                return;
            }

            if (_isHiddenByLauncher)
            {
                if (_keepOverlayWhileHidden)
                {
                    if (_isPlaying && _overlaySettings.Enabled)
                    {
                        EnsureDesktopOverlay();
                        _desktopOverlayWindow?.ApplySettings(_overlaySettings);
                        _desktopOverlayWindow?.SetPlaybackActive(true);
                        // Hidden, the overlay keeps its visuals but not its video and video sound.
                        _desktopOverlayWindow?.StopBackgroundMedia();
                    }
                    BringLauncherToFront();
                    return;
                }

                if (_desktopOverlayWindow != null && _desktopOverlayWindow.IsLoaded && _desktopOverlayWindow.IsVisible)
                {
                    _desktopOverlayHiddenByLauncher = true;
                    _desktopOverlayWindow.Hide();
                }
                BringLauncherToFront();
                return;
            }

            if (!_isPlaying)
            {
                _desktopOverlayWindow?.SetPlaybackActive(false);
                if (_desktopOverlayWindow != null && _desktopOverlayWindow.IsLoaded)
                {
                    _desktopOverlayWindow.Hide();
                }
                BringLauncherToFront();
                return;
            }

            EnsureDesktopOverlay();
            if (_desktopOverlayWindow != null && _desktopOverlayWindow.IsLoaded && !_desktopOverlayWindow.IsVisible)
            {
                _desktopOverlayWindow.Show();
            }
            _desktopOverlayWindow?.ApplySettings(_overlaySettings);
            _desktopOverlayWindow?.SetPlaybackActive(true);
            BringLauncherToFront();
            BringVisibleToolWindowsToFront();
        }

        /// <summary>
        /// Does nothing while a loaded overlay exists. Otherwise it creates and shows a new one.
        /// </summary>
        private void EnsureDesktopOverlay()
        {
            if (_desktopOverlayWindow != null && _desktopOverlayWindow.IsLoaded)
            {
                return;
            }

            var overlay = new DesktopFractalOverlayWindow();
            _desktopOverlayWindow = overlay;
            // An older overlay that finishes closing later leaves the newer one in the field.
            overlay.Closed += (_, _) =>
            {
                if (_desktopOverlayWindow == overlay)
                {
                    _desktopOverlayWindow = null;
                }
            };
            _desktopOverlayWindow.Show();
            BringLauncherToFront();
        }

        /// <summary>
        /// Async void. The field is cleared before the await, so calls made meanwhile don't reuse
        /// the overlay that is closing and EnsureDesktopOverlay builds a new one. Media is stopped
        /// before the window closes.
        /// </summary>
        private async void CloseDesktopOverlay()
        {
            var overlay = _desktopOverlayWindow;
            _desktopOverlayWindow = null;
            if (overlay != null && overlay.IsLoaded)
            {
                await overlay.StopPlaybackMediaAsync();
                overlay.Close();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The Closed handler set in the constructor stops the page, disposes the view and
            // closes the panes and the overlay.
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Dragging anywhere on the window moves it, and LocationChanged then restacks the
            // panes.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
