/*
 * Shows the session bundles under the player's sessions folder as a flat list drawn like a tree.
 * Within each folder, subfolders come first by name, then *.bssession files newest first, and an
 * expanded folder's contents are inserted right after its row at one level deeper. Which folders
 * are expanded is kept in a set of normalized paths. Every toggle, refresh or export rebuilds the
 * whole list from disk through LoadSessions. Loading, exporting and publishing are handed to the
 * player window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVan;

public partial class SessionsWindow : Window
{
    private readonly ObservableCollection<SessionViewModel> _sessions = new();
    /// <summary>
    /// Holds paths produced by NormalizeFolderPath, compared case-insensitively, so a folder
    /// written with a trailing slash or in other casing counts as one entry; it outlives each
    /// rebuild of _sessions.
    /// </summary>
    private readonly HashSet<string> _expandedFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly WinampPlayerWindow _playerWindow;
    public SessionsWindow(WinampPlayerWindow playerWindow)
    {
        InitializeComponent();
        _playerWindow = playerWindow;
        SessionList.ItemsSource = _sessions;
        // The list is first filled when the window is loaded, not in the constructor.
        Loaded += (_, _) => LoadSessions();
        SessionList.SelectionChanged += (_, _) => UpdateShareButton();
    }

    /// <summary>
    /// Rebuilds from scratch: old rows are cleared and new objects created, so the previous
    /// selection does not carry over. CreateDirectory makes sure the root exists before it is
    /// enumerated.
    /// </summary>
    private void LoadSessions()
    {
        _sessions.Clear();
        var folder = _playerWindow.GetSessionsFolder();
        Directory.CreateDirectory(folder);
        HeaderSubtitle.Text = "Disk: " + folder;
        AddFolderContents(folder, 0);
        // A warning from LorvalixContentFolders takes priority over the empty-state message. Folders
        // alone still count as "no sessions", because only non-folder rows are checked.
        StatusText.Text = string.IsNullOrWhiteSpace(LorvalixContentFolders.LastWarning)
            ? (_sessions.Any(item => !item.IsFolder) ? "" : "No local sessions yet.")
            : LorvalixContentFolders.LastWarning;
        UpdateShareButton();
    }

    /// <summary>
    /// Unlike AddExpandedFolderChildren, an empty root adds no placeholder row; the empty-state
    /// text in StatusText covers that case.
    /// </summary>
    private void AddFolderContents(string folder, int depth)
    {
        foreach (var childFolder in Directory.EnumerateDirectories(folder).OrderBy(Path.GetFileName))
        {
            _sessions.Add(SessionViewModel.ForFolder(childFolder, depth));
            if (IsFolderExpanded(childFolder))
            {
                AddExpandedFolderChildren(childFolder, depth + 1);
            }
        }

        foreach (var file in Directory.EnumerateFiles(folder, "*.bssession", SearchOption.TopDirectoryOnly).OrderByDescending(File.GetLastWriteTimeUtc))
        {
            _sessions.Add(CreateSessionItem(file, depth));
        }
    }

    /// <summary>
    /// Both listings are collected first so an empty folder can be detected before any row is
    /// added. Example: expanded "Mix" at depth 0 holding expanded "Old" and a.bssession gives rows
    /// Mix(0), Old(1), Old's contents(2), a.bssession(1).
    /// </summary>
    private void AddExpandedFolderChildren(string folder, int depth)
    {
        var childFolders = Directory.EnumerateDirectories(folder).OrderBy(Path.GetFileName).ToList();
        var sessionFiles = Directory.EnumerateFiles(folder, "*.bssession", SearchOption.TopDirectoryOnly).OrderByDescending(File.GetLastWriteTimeUtc).ToList();
        if (childFolders.Count == 0 && sessionFiles.Count == 0)
        {
            _sessions.Add(SessionViewModel.Placeholder("No sessions in this folder.", depth));
            return;
        }

        foreach (var childFolder in childFolders)
        {
            _sessions.Add(SessionViewModel.ForFolder(childFolder, depth));
            if (IsFolderExpanded(childFolder))
            {
                AddExpandedFolderChildren(childFolder, depth + 1);
            }
        }

        foreach (var file in sessionFiles)
        {
            _sessions.Add(CreateSessionItem(file, depth));
        }
    }

    /// <summary>
    /// Any failure while reading the manifest still yields a loadable row, titled by the file name
    /// without extension and marked "Could not read manifest".
    /// </summary>
    private static SessionViewModel CreateSessionItem(string path, int depth)
    {
        try
        {
            var manifest = LorvalixSessionBundleExporter.ReadManifest(path);
            // A blank manifest title falls back to the file name; Meta reads like "12 tracks | "
            // plus the local export time in short "g" format.
            return new SessionViewModel
            {
                Path = path,
                Title = string.IsNullOrWhiteSpace(manifest.Title) ? Path.GetFileNameWithoutExtension(path) : manifest.Title,
                Description = manifest.Description,
                FileName = Path.GetFileName(path),
                Meta = $"{manifest.Queue.Count} tracks | {manifest.ExportedAt.LocalDateTime:g}",
                Depth = depth
            };
        }
        catch
        {
            return new SessionViewModel
            {
                Path = path,
                Title = Path.GetFileNameWithoutExtension(path),
                Description = "",
                FileName = Path.GetFileName(path),
                Meta = "Could not read manifest",
                Depth = depth
            };
        }
    }

    private bool IsFolderExpanded(string folder) => _expandedFolders.Contains(NormalizeFolderPath(folder));

    /// <summary>
    /// Resolves to a full path and strips trailing separators, so "C:\S\Mix\" and "C:\S\Mix" match
    /// in the set and in IsUnderFolder.
    /// </summary>
    private static string NormalizeFolderPath(string folder) => Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private async void ExportCurrent_Click(object sender, RoutedEventArgs e)
    {
        // A blank path means nothing was exported. The status is set after LoadSessions because
        // the rebuild overwrites StatusText.
        var path = await _playerWindow.ExportSessionBundleAsync(this);
        if (!string.IsNullOrWhiteSpace(path))
        {
            LoadSessions();
            StatusText.Text = "Exported: " + Path.GetFileName(path);
        }
    }

    private async void Publish_Click(object sender, RoutedEventArgs e)
    {
        // Access is checked on every click; without it the publish panel is not toggled.
        if (!await _playerWindow.EnsureActiveSupporterSessionAccessAsync())
        {
            StatusText.Text = "Sharing sessions requires active supporter access.";
            return;
        }

        // Passes null when no row is selected.
        _playerWindow.TogglePublishSessionWindow((SessionList.SelectedItem as SessionViewModel)?.Path);
    }

    private void UpdateShareButton()
    {
        ShareButton.Visibility = SessionList.SelectedItem is SessionViewModel { IsFolder: false, IsPlaceholder: false } session
            && CanShareSession(session.Path)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private bool CanShareSession(string sessionPath)
    {
        if (string.IsNullOrWhiteSpace(sessionPath))
        {
            return false;
        }

        // Example with root C:\S: a session in C:\S\Favorites or C:\S\Downloaded Sessions\x is
        // refused, while one in C:\S or C:\S\Mine is allowed.
        var root = NormalizeFolderPath(_playerWindow.GetSessionsFolder());
        var downloaded = NormalizeFolderPath(Path.Combine(root, "Downloaded Sessions"));
        var favorites = NormalizeFolderPath(Path.Combine(root, "Favorites"));
        var folder = NormalizeFolderPath(Path.GetDirectoryName(sessionPath) ?? "");
        return IsUnderFolder(folder, root) && !IsUnderFolder(folder, downloaded) && !IsUnderFolder(folder, favorites);
    }

    private static bool IsUnderFolder(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        // The separator is appended so "C:\S\Favorites2" is not taken as inside "C:\S\Favorites";
        // equality covers the folder itself.
        return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private async void LoadSessionItem_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its row. Selecting it first fires SelectionChanged, which
        // updates the share button before loading.
        if ((sender as Button)?.Tag is SessionViewModel session && !session.IsFolder && !session.IsPlaceholder)
        {
            SessionList.SelectedItem = session;
            await LoadSession(session);
        }
    }

    private async void SessionList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a folder row toggles it instead of loading.
        if (SessionList.SelectedItem is SessionViewModel { IsFolder: true } folder)
        {
            ToggleFolder(folder);
            return;
        }

        await LoadSelectedSession();
    }

    private void SessionList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its ListBoxItem. Folder rows toggle on a single
        // click, and marking the event handled keeps the ListBox from processing the press.
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext is SessionViewModel { IsFolder: true } folder)
        {
            ToggleFolder(folder);
            e.Handled = true;
        }
    }

    private async Task LoadSelectedSession()
    {
        if (SessionList.SelectedItem is not SessionViewModel session)
        {
            StatusText.Text = "Select a session first.";
            return;
        }

        await LoadSession(session);
    }

    private async Task LoadSession(SessionViewModel session)
    {
        if (session.IsFolder || session.IsPlaceholder)
        {
            return;
        }

        await _playerWindow.ImportSessionBundleAsync(this, session.Path);
        // Clears any earlier warning or message once the import call returns.
        StatusText.Text = "";
    }

    private void ToggleFolder(SessionViewModel folder)
    {
        if (string.IsNullOrWhiteSpace(folder.Path))
        {
            return;
        }

        var normalized = NormalizeFolderPath(folder.Path);
        // Add returns false when the folder is already expanded, so removing it collapses it.
        if (!_expandedFolders.Add(normalized))
        {
            _expandedFolders.Remove(normalized);
        }

        // Selection is cleared before the rows it points at are replaced.
        SessionList.SelectedItem = null;
        LoadSessions();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadSessions();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Dragging the grip up shrinks the window, but never below MinHeight.
        Height = Math.Max(MinHeight, Height + e.VerticalChange);
    }
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Checks the starting element itself before its visual parents; returns null when no element
    /// of type T is found.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}

/// <summary>
/// One list row, which is a folder, a placeholder or, when both flags are false, a session file.
/// The computed properties exist for XAML bindings.
/// </summary>
public sealed class SessionViewModel
{
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Meta { get; set; } = "";
    public int Depth { get; set; }
    public bool IsFolder { get; set; }
    public bool IsPlaceholder { get; set; }

    /// <summary>
    /// 16 pixels per level; depth 2 gives a 32-pixel left margin, and negative depths are treated
    /// as 0.
    /// </summary>
    public Thickness RowIndent => new(Math.Max(0, Depth) * 16, 0, 0, 0);
    /// <summary>
    /// The tree line sits 8 pixels left of the row indent and extends 16 pixels above and below the
    /// row. Depth 1 gives a left margin of 8; depth 0 clamps to 0 but the line is hidden then.
    /// </summary>
    public Thickness TreeLineMargin => new(Math.Max(0, Depth * 16 - 8), -16, 0, -16);
    public Visibility TreeLineVisibility => Depth > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FolderIconVisibility => IsFolder ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LoadButtonVisibility => IsFolder || IsPlaceholder ? Visibility.Collapsed : Visibility.Visible;
    public Visibility DescriptionVisibility => IsFolder || IsPlaceholder || string.IsNullOrWhiteSpace(Description) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Placeholder rows are drawn dimmed.
    /// </summary>
    public double RowOpacity => IsPlaceholder ? .72 : 1;

    /// <summary>
    /// Folder rows show the folder name as title and the full path as Meta.
    /// </summary>
    public static SessionViewModel ForFolder(string path, int depth) => new()
    {
        Path = path,
        Title = System.IO.Path.GetFileName(path),
        Meta = path,
        Depth = depth,
        IsFolder = true
    };

    /// <summary>
    /// Placeholder rows keep an empty Path; the load and share checks exclude them by their flag.
    /// </summary>
    public static SessionViewModel Placeholder(string text, int depth) => new()
    {
        Title = text,
        Meta = "",
        Depth = depth,
        IsPlaceholder = true
    };
}
