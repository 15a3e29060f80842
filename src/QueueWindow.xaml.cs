/*
 * A window that shows the player's play queue and forwards every edit (remove, move, clear, save,
 * play) to the owning player window instead of changing its own list. The player pushes the queue
 * in through SetQueue, which rebuilds all rows. When the audio cache changes, the window asks the
 * player to refresh it, so cached marks stay current.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVan;

public partial class QueueWindow : Window
{
    private readonly WinampPlayerWindow _playerWindow;
    private readonly ObservableCollection<QueueItemViewModel> _items = new();

    public QueueWindow(WinampPlayerWindow playerWindow)
    {
        InitializeComponent();
        _playerWindow = playerWindow;
        QueueList.ItemsSource = _items;
        AudioCacheStore.CacheChanged += AudioCacheStore_CacheChanged;
        // Unsubscribes from the static cache event on close, because a static event would
        // otherwise keep referencing and calling this window.
        Closed += (_, _) => AudioCacheStore.CacheChanged -= AudioCacheStore_CacheChanged;
    }

    private void AudioCacheStore_CacheChanged()
    {
        // Runs the player's refresh on this window's UI thread through the Dispatcher, blocking
        // the caller until it finishes.
        Dispatcher.Invoke(_playerWindow.RefreshQueueWindow);
    }

    public void SetQueue(IReadOnlyList<LibraryTrack> queue, int currentIndex)
    {
        // Rows are rebuilt on every call. Each row's Index keeps its queue position so row buttons
        // and double-click can address the queue.
        _items.Clear();
        for (var i = 0; i < queue.Count; i++)
        {
            var track = AudioCacheStore.MarkCachedForDisplay(queue[i]);
            // The current row is marked ">" and the others show 1-based positions. For example,
            // with currentIndex 1 the markers read 1, >, 3.
            _items.Add(new QueueItemViewModel
            {
                Index = i,
                Marker = i == currentIndex ? ">" : (i + 1).ToString(),
                Title = track.Title,
                Meta = track.Meta,
                IsCurrent = i == currentIndex
            });
        }

        SummaryText.Text = queue.Count == 0 ? "No tracks queued" : $"{queue.Count} individual tracks queued";
        // A currentIndex of -1 or one past the end leaves the list selection unchanged.
        if (currentIndex >= 0 && currentIndex < _items.Count)
        {
            QueueList.SelectedIndex = currentIndex;
        }
    }

    private void RemoveRow_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their queue index in Tag. Marking the event handled stops the click
        // from bubbling further up to the list.
        if (sender is FrameworkElement element && element.Tag is int index)
        {
            _playerWindow.RemoveQueueIndex(index);
            e.Handled = true;
        }
    }

    private void MoveUpRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is int index)
        {
            // A step of -1 moves the item up and 1 moves it down.
            _playerWindow.MoveQueueItem(index, -1);
            e.Handled = true;
        }
    }

    private void MoveDownRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is int index)
        {
            _playerWindow.MoveQueueItem(index, 1);
            e.Handled = true;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => _playerWindow.ClearQueue();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // An empty queue is refused here, before the player's naming dialog is opened.
        if (_items.Count == 0)
        {
            SummaryText.Text = "Queue is empty.";
            return;
        }

        _playerWindow.SaveQueueAsPlaylist(this);
        SummaryText.Text = "Name the playlist to save it.";
    }

    private void QueueList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => PlaySelected();

    private void PlaySelected()
    {
        // Double-clicking with no row selected does nothing.
        if (QueueList.SelectedItem is QueueItemViewModel item)
        {
            _playerWindow.PlayQueueIndex(item.Index);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        Height = Math.Clamp(Height + e.VerticalChange, MinHeight, 760);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}

/// <summary>
/// Immutable row data for one queue entry. Index is the 0-based queue position used for commands,
/// and Marker is the label shown beside the row.
/// </summary>
public sealed class QueueItemViewModel
{
    public int Index { get; init; }
    public required string Marker { get; init; }
    public required string Title { get; init; }
    public required string Meta { get; init; }
    public bool IsCurrent { get; init; }
}
