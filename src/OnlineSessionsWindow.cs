/*
 * Lists the public shared sessions, lets the user filter them by tag in a companion tags window,
 * and downloads, imports and likes sessions through the owning player window. _sessions holds
 * every loaded session, and _visibleSessions, which the list shows, is rebuilt from it on each
 * filter change. _tags holds one entry for "All" plus one per tag with its count. It is shared
 * with OnlineSessionTagsWindow, whose selection calls back ApplyTagFilter. The tags window is kept
 * 8 units beside this window after every move or resize, and closing it resets the filter.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CalvaVan;

public partial class OnlineSessionsWindow : Window
{
    /// <summary>
    /// The player window supplies the download folder, the login check and the session import.
    /// </summary>
    private readonly WinampPlayerWindow _playerWindow;
    private readonly ObservableCollection<SharedSessionViewModel> _sessions = new();
    private readonly ObservableCollection<SharedSessionViewModel> _visibleSessions = new();
    private readonly ObservableCollection<TagFilterViewModel> _tags = new();
    private OnlineSessionTagsWindow? _tagsWindow;
    private string _activeTag = "";
    /// <summary>
    /// While a download runs, filter changes leave the status line alone so that progress messages
    /// stay visible.
    /// </summary>
    private bool _isDownloading;

    public OnlineSessionsWindow(WinampPlayerWindow playerWindow)
    {
        InitializeComponent();
        _playerWindow = playerWindow;
        SessionList.ItemsSource = _visibleSessions;
        // The window is centred first, so the tags window created after loading is placed beside
        // its final position.
        Loaded += async (_, _) =>
        {
            CenterOnWorkArea();
            await LoadSessionsAsync();
        };
        LocationChanged += (_, _) => PositionTagsWindow();
        // Closing the tags window fires its own Closed handler, which calls TagsWindowClosed on
        // this window.
        Closed += (_, _) =>
        {
            _tagsWindow?.Close();
            _tagsWindow = null;
        };
    }

    private async Task LoadSessionsAsync()
    {
        try
        {
            StatusText.Text = "Loading online sessions...";
            // Both lists are cleared before the await, so stale sessions disappear while the new
            // list loads.
            _sessions.Clear();
            _visibleSessions.Clear();
            var sessions = await SharedSessionsService.LoadPublicSessionsAsync();
            foreach (var session in sessions)
            {
                session.HasLocalCopy = SharedSessionsService.HasLocalSessionQuick(session, _playerWindow.GetDownloadedSessionsFolder());
                _sessions.Add(session);
            }
            // The order matters: tags are counted from the full list, the filter is then reset so
            // "All" is marked active, and only after that is the tags window created or refreshed.
            RefreshTags();
            ApplyTagFilter("");
            EnsureTagsWindow();
            StatusText.Text = _visibleSessions.Count == 0 ? "No online sessions yet." : "";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not load online sessions: " + ex.Message;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadSessionsAsync();
    }

    /// <summary>
    /// An empty or whitespace tag shows every session. Otherwise tags match case-insensitively, so
    /// "chill" also picks a session tagged "Chill".
    /// </summary>
    public void ApplyTagFilter(string tag)
    {
        _activeTag = tag;
        _visibleSessions.Clear();
        foreach (var session in _sessions.Where(session =>
            string.IsNullOrWhiteSpace(tag) ||
            session.TagValues.Contains(tag, StringComparer.OrdinalIgnoreCase)))
        {
            _visibleSessions.Add(session);
        }

        foreach (var filter in _tags)
        {
            // With no tag, the "All" entry is the one marked active.
            filter.IsActive = string.Equals(filter.Tag, string.IsNullOrWhiteSpace(tag) ? "All" : tag, StringComparison.OrdinalIgnoreCase);
        }

        if (!_isDownloading)
        {
            StatusText.Text = string.IsNullOrWhiteSpace(tag) ? "" : "Filtered by tag: " + tag;
        }
    }

    /// <summary>
    /// "All" comes first with the total session count. Each tag then counts at most once per
    /// session, even when a session lists it twice in different case, and tags are sorted by count
    /// descending, then by name. Sessions tagged [A, a, B] and [A] give All (2), A (2), B (1).
    /// </summary>
    private void RefreshTags()
    {
        _tags.Clear();
        _tags.Add(new TagFilterViewModel("All", _sessions.Count));

        var grouped = _sessions
            .SelectMany(session => session.TagValues.Distinct(StringComparer.OrdinalIgnoreCase))
            .GroupBy(tag => tag, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key);

        foreach (var group in grouped)
        {
            _tags.Add(new TagFilterViewModel(group.Key, group.Count()));
        }
    }

    private void EnsureTagsWindow()
    {
        // An existing tags window is rebound and repositioned instead of being opened a second
        // time.
        if (_tagsWindow != null)
        {
            _tagsWindow.SetTags(_tags);
            PositionTagsWindow();
            return;
        }

        // It starts 8 units to the right at the same top and height. As an owned window it stays
        // above this window and closes with it.
        _tagsWindow = new OnlineSessionTagsWindow(this, _tags)
        {
            Owner = this,
            Height = Height,
            Left = Left + Width + 8,
            Top = Top
        };
        _tagsWindow.Show();
    }

    /// <summary>
    /// The tags window is gone, so the filter is reset to all sessions and cannot stay stuck on a
    /// tag the user can no longer change.
    /// </summary>
    public void TagsWindowClosed()
    {
        _tagsWindow = null;
        ApplyTagFilter("");
    }

    private async void LoadSessionItem_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its session in Tag. The row is selected as well, so the list
        // highlights what is loading.
        if (sender is Button { Tag: SharedSessionViewModel session })
        {
            SessionList.SelectedItem = session;
            await LoadSessionAsync(session);
        }
    }

    private async void LikeSessionItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: SharedSessionViewModel session })
        {
            try
            {
                if (!await _playerWindow.EnsureLorvalixIdSessionAccessAsync())
                {
                    StatusText.Text = "Log in with LorvalixID to like shared sessions.";
                    return;
                }
                // A like is allowed only after the session has been loaded here, which sets
                // HasLocalCopy.
                if (!session.HasLocalCopy)
                {
                    StatusText.Text = "Load this session before liking it.";
                    return;
                }

                var nextLiked = !session.LikedByMe;
                StatusText.Text = nextLiked ? "Liking session..." : "Removing like...";
                var result = await SharedSessionsService.SetSessionLikeAsync(session, nextLiked);
                // When the service returns a result, its like state and count replace the local
                // ones.
                if (result != null)
                {
                    session.LikedByMe = result.LikedByMe;
                    session.LikeCount = result.LikeCount;
                }
                StatusText.Text = nextLiked ? "Liked." : "Like removed.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not update like: " + ex.Message;
            }
        }
    }

    private async void SessionList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SessionList.SelectedItem is not SharedSessionViewModel session)
        {
            return;
        }

        await LoadSessionAsync(session);
    }

    private async Task LoadSessionAsync(SharedSessionViewModel session)
    {
        try
        {
            // Demo sessions skip the login check; every other session needs LorvalixID access before
            // downloading.
            if (!session.IsDemo && !await _playerWindow.EnsureLorvalixIdSessionAccessAsync())
            {
                StatusText.Text = "Log in with LorvalixID to download shared sessions.";
                return;
            }
            _isDownloading = true;
            // Progress invokes this callback on the UI thread it was created on. The callback
            // updates both this status line and the main window's download badge.
            var progress = new Progress<OperationProgress>(p =>
            {
                StatusText.Text = p.Message;
                (Application.Current.MainWindow as MainWindow)?.SetOnlineSessionDownloadProgress(true, p.Percent);
            });

            StatusText.Text = "Checking session...";
            var download = await SharedSessionsService.DownloadSessionAsync(session, _playerWindow.GetDownloadedSessionsFolder(), progress);
            if (download.AlreadyExists)
            {
                StatusText.Text = "Session already downloaded. Loading local copy...";
            }
            else
            {
                StatusText.Text = "Importing session...";
            }
            // The bundle is imported whether it was just downloaded or already present.
            // HasLocalCopy is set only after the import succeeds.
            await _playerWindow.ImportSessionBundleAsync(this, download.Path);
            session.HasLocalCopy = true;
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not load session: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed download does not block later filter messages in the
            // status line, nor leave the rail's badge showing progress.
            _isDownloading = false;
            (Application.Current.MainWindow as MainWindow)?.SetOnlineSessionDownloadProgress(false);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Resizing from the thumb also moves the tags window, because its height follows this
        // window's height.
        Width = Math.Max(MinWidth, Width + e.HorizontalChange);
        Height = Math.Max(MinHeight, Height + e.VerticalChange);
        PositionTagsWindow();
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        PositionTagsWindow();
    }

    private void PositionTagsWindow()
    {
        if (_tagsWindow == null)
        {
            return;
        }

        // The default spot is 8 units to the right, with the same top and height.
        _tagsWindow.Left = Left + Width + 8;
        _tagsWindow.Top = Top;
        _tagsWindow.Height = Height;

        var workArea = SystemParameters.WorkArea;
        // When that spot crosses the work area's right edge, the tags window flips to the left
        // side, but never past the work area's left edge. With Left 1500, Width 400 and a tags
        // width of 200 on a 1920-wide area, 2108 overflows and the tags window moves to 1292.
        if (_tagsWindow.Left + _tagsWindow.Width > workArea.Right)
        {
            _tagsWindow.Left = Math.Max(workArea.Left, Left - _tagsWindow.Width - 8);
        }
        // Top is clamped so the tags window stays inside the work area vertically. When it is
        // taller than the area, it is pinned to the area's top.
        _tagsWindow.Top = Math.Min(Math.Max(workArea.Top, Top), Math.Max(workArea.Top, workArea.Bottom - _tagsWindow.Height));
    }

    private void CenterOnWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        // The size only ever shrinks: it leaves about 260 units horizontally and 120 vertically
        // around the window, but never goes below the minimums. In a 1920-wide area a width of
        // 1800 becomes 1660, and Left becomes 130.
        Width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 260));
        Height = Math.Min(Height, Math.Max(MinHeight, workArea.Height - 120));
        Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
            // DragMove returns only after the button is released, so the tags window jumps to the
            // new place once the drag ends.
            PositionTagsWindow();
        }
    }
}

/// <summary>
/// One entry in the tag list. Tag and Count are fixed, so IsActive is the only property that raises
/// change notifications.
/// </summary>
public sealed class TagFilterViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isActive;

    public TagFilterViewModel(string tag, int count)
    {
        Tag = tag;
        Count = count;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public string Tag { get; }
    public int Count { get; }
    public string Label => $"{Tag} ({Count})";
    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Setting the same value raises no notification.
            if (_isActive == value)
            {
                return;
            }
            _isActive = value;
            OnPropertyChanged();
        }
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}

public partial class OnlineSessionTagsWindow : Window
{
    /// <summary>
    /// The tags window binds to the sessions window's own tag collection, so RefreshTags updates it
    /// in place.
    /// </summary>
    private readonly OnlineSessionsWindow _sessionsWindow;

    public OnlineSessionTagsWindow(OnlineSessionsWindow sessionsWindow, ObservableCollection<TagFilterViewModel> tags)
    {
        InitializeComponent();
        _sessionsWindow = sessionsWindow;
        TagList.ItemsSource = tags;
        Closed += (_, _) => _sessionsWindow.TagsWindowClosed();
    }

    public void SetTags(ObservableCollection<TagFilterViewModel> tags)
    {
        TagList.ItemsSource = tags;
    }

    private void TagList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TagList.SelectedItem is not TagFilterViewModel item)
        {
            return;
        }
        // The "All" entry maps to an empty tag, which means no filtering.
        _sessionsWindow.ApplyTagFilter(string.Equals(item.Tag, "All", StringComparison.OrdinalIgnoreCase) ? "" : item.Tag);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
