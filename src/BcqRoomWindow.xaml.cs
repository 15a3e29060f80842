/*
 * A chat-room window for one BCQ conversation. It loads the conversation's messages through the
 * client into an observable list bound to the message list, adding date-divider entries whenever
 * the local calendar day changes, and merges later pushes, updates and deletions into that same
 * list by message id. Scrolling to the top pages in older messages before the oldest loaded id.
 * Sending uploads the selected files one at a time and keeps finished uploads so a retry resumes,
 * then posts the text with them. While any loaded video attachment is not yet stream-playable, a
 * 20-second timer re-fetches messages to refresh attachments and closes a processing notice once
 * the watched video becomes playable.
 */
namespace CalvaVan;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>
/// Provides the BCQ Room Window experience.
/// </summary>
public partial class BcqRoomWindow : Window
{
    /// <summary>
    /// Stores the client value.
    /// </summary>
    private readonly BcqClient _client;
    /// <summary>
    /// Stores the encoded user value.
    /// </summary>
    private readonly string _encodedUser;
    /// <summary>
    /// Stores the token value.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// Stores the current user id value.
    /// </summary>
    private readonly int _currentUserId;
    /// <summary>
    /// Stores the conversation value.
    /// </summary>
    private readonly BcqConversation _conversation;
    /// <summary>
    /// Stores the messages value.
    /// </summary>
    private readonly ObservableCollection<BcqMessage> _messages = new();
    /// <summary>
    /// Stores the last message date value.
    /// </summary>
    private DateOnly? _lastMessageDate;
    /// <summary>
    /// Stores the has more messages value.
    /// </summary>
    private bool _hasMoreMessages = true;
    /// <summary>
    /// Stores the is loading older value.
    /// </summary>
    private bool _isLoadingOlder;
    /// <summary>
    /// Stores the sending value.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Stores the uploaded attachments value.
    /// </summary>
    private IReadOnlyList<BcqAttachment>? _uploadedAttachments;
    /// <summary>
    /// Stores the selected attachment paths value.
    /// </summary>
    private readonly List<string> _selectedAttachmentPaths = new();
    /// <summary>
    /// Stores the media status timer value.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _mediaStatusTimer;
    /// <summary>
    /// Stores the refreshing media status value.
    /// </summary>
    private bool _refreshingMediaStatus;
    /// <summary>
    /// Stores the video processing notice value.
    /// </summary>
    private AccessNoticeWindow? _videoProcessingNotice;
    /// <summary>
    /// Stores the video processing storage path value.
    /// </summary>
    private string? _videoProcessingStoragePath;
    /// <summary>
    /// Stores the attachment allow download value.
    /// </summary>
    private bool _attachmentAllowDownload = true;
    /// <summary>
    /// Set while the last load of the messages failed; BCQ's next ready event loads them again.
    /// </summary>
    private bool _loadFailed;

    /// <summary>
    /// Initializes a new instance of the BcqRoomWindow class.
    /// </summary>
    public BcqRoomWindow(
        BcqClient client,
        string encodedUser,
        string token,
        int currentUserId,
        BcqConversation conversation)
    {
        // The client, user encoding, token and conversation id captured here are passed unchanged
        // to every BCQ call the window makes.
        _client = client;
        _encodedUser = encodedUser;
        _token = token;
        _currentUserId = currentUserId;
        _conversation = conversation;

        InitializeComponent();
        // The timer is created stopped; UpdateMediaStatusRefresh starts it while any loaded video
        // is still processing and stops it otherwise, and each tick re-fetches the message list.
        _mediaStatusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _mediaStatusTimer.Tick += async (_, _) => await RefreshMediaStatusAsync();
        // Stopping on Closed keeps ticks from calling the client after the window is gone;
        // Close_Click only hides the window, which does not raise Closed.
        Closed += (_, _) => _mediaStatusTimer.Stop();
        // Keyed by type, this style applies the dark template to every Button in the window that
        // does not set its own style.
        Resources[typeof(Button)] = CreateDarkButtonStyle();
        // A zero caption height and no glass frame remove the system title bar and leave a 7-pixel
        // resize border, so this class supplies header dragging and the close button itself.
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(7),
            GlassFrameThickness = new Thickness(0)
        });
        RoomTitle.Text = conversation.DisplayName;
        // These lookups walk the visual tree, which only exists once templates are applied, so
        // they wait for Loaded.
        Loaded += (_, _) =>
        {
            MoveLiveRoomLabel();
            StyleCloseButton();
            EnableHeaderDrag();
        };
        // Because the list is bound to the observable collection, every Add, Insert, Remove and
        // Clear below shows on screen directly.
        MessageList.ItemsSource = _messages;
        // A second Loaded handler; handlers run in subscription order, so the header is rearranged
        // before the first load starts.
        Loaded += async (_, _) => await LoadMessagesAsync();
    }

    /// <summary>
    /// Loads messages async.
    /// </summary>
    private async Task LoadMessagesAsync()
    {
        // The overlay is hidden only on success, so a failed load leaves it visible with the error
        // text and no spinner.
        SetRoomConnectionState("CONNECTING", "Connecting to this BCQ conversation...", true);
        // Cleared before fetching so that a retry that succeeds leaves the flag off.
        _loadFailed = false;
        try
        {
            var loaded = await _client.GetMessagesAsync(_encodedUser, _conversation.Id, _token);
            // Each message goes through AddMessage for owner flags and dividers; dividers only
            // mark day changes between consecutive messages, so they come out in order only if the
            // messages arrive in chronological order.
            foreach (var message in loaded)
            {
                AddMessage(message);
            }
            // AddMessage already does this per message; this call also covers an empty result,
            // where it stops the timer.
            UpdateMediaStatusRefresh();
            if (_messages.Count > 0)
            {
                // BeginInvoke defers the scroll until the list has generated items for the newly
                // added entries.
                Dispatcher.BeginInvoke(() => MessageList.ScrollIntoView(_messages.Last()));
            }
            RoomConnectionOverlay.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // The exception text is appended to the overlay message and the spinner stops; the
            // overlay stays until a later load succeeds.
            SetRoomConnectionState("CONNECTION FAILED", "Unable to load this conversation. Retrying when BCQ reconnects. " + ex.Message, false);
            _loadFailed = true;
        }
    }

    /// <summary>
    /// Loads the messages again after a failed load; what arrived meanwhile comes with them.
    /// </summary>
    public async Task RetryFailedLoadAsync()
    {
        // Does nothing unless the last load failed, so repeated ready events cannot load the same
        // messages twice.
        if (!_loadFailed)
        {
            return;
        }
        // Both resets are needed: without clearing _lastMessageDate, a first reloaded message on
        // the same day as the last one shown would get no divider.
        _messages.Clear();
        _lastMessageDate = null;
        await LoadMessagesAsync();
    }

    /// <summary>
    /// Receives message.
    /// </summary>
    public void ReceiveMessage(BcqMessage message)
    {
        // A deleted push is ignored here; removing a message that is already shown is done in
        // UpdateMessage.
        if (message.IsDeleted)
        {
            return;
        }
        // Matching by Id means a message that arrives both from the send response and from a
        // server event is listed once.
        var existing = _messages.FirstOrDefault(item => item.Id == message.Id);
        if (existing is null)
        {
            AddMessage(message);
            MessageList.ScrollIntoView(_messages.Last());
        }
        else if (message.Attachments.Count > 0)
        {
            // For a known message only attachments are replaced, and only when the incoming copy
            // has some, so a push without attachments does not wipe those already shown.
            existing.Attachments = message.Attachments;
        }
        // Re-evaluated because new or replaced attachments can add a processing video or finish
        // one.
        UpdateMediaStatusRefresh();
    }

    /// <summary>
    /// Updates the message.
    /// </summary>
    public void UpdateMessage(BcqMessage updated)
    {
        // Updates for messages not in the list are dropped.
        var existing = _messages.FirstOrDefault(item => item.Id == updated.Id);
        if (existing is null)
        {
            return;
        }
        if (updated.IsDeleted)
        {
            _messages.Remove(existing);
            return;
        }
        // Only the like state and, when present, the attachments are copied; the text and other
        // fields of the listed instance stay as they were.
        existing.LikeCount = updated.LikeCount;
        existing.LikedByMe = updated.LikedByMe;
        if (updated.Attachments.Count > 0)
        {
            existing.Attachments = updated.Attachments;
        }
        UpdateMediaStatusRefresh();
    }

    /// <summary>
    /// Sets the message owner.
    /// </summary>
    private void SetMessageOwner(BcqMessage message)
    {
        // A null SenderIdentity makes the left side null, which never equals the int, so such
        // messages count as not own.
        message.IsOwnMessage = message.SenderIdentity?.UserId == _currentUserId;
    }

    /// <summary>
    /// Adds message.
    /// </summary>
    private void AddMessage(BcqMessage message)
    {
        // Deleted messages are never listed.
        if (message.IsDeleted)
        {
            return;
        }
        SetMessageOwner(message);
        // CreatedAt is parsed with the current culture; text that does not parse falls back to
        // now, placing the message under today's divider. A value without an offset parses with
        // Unspecified kind, which ToLocalTime treats as UTC.
        var createdAt = DateTime.TryParse(message.CreatedAt, out var parsed) ? parsed.ToLocalTime() : DateTime.Now;
        var messageDate = DateOnly.FromDateTime(createdAt);
        // Compares with the day of the previously appended message: three messages on Monday then
        // one on Tuesday give divider Monday, three messages, divider Tuesday, one message.
        if (_lastMessageDate != messageDate)
        {
            // The divider is a synthetic BcqMessage with only IsDateDivider and DateLabel set; the
            // format gives the full weekday, the day without a leading zero and the full month
            // name in the current culture.
            _messages.Add(new BcqMessage
            {
                IsDateDivider = true,
                DateLabel = createdAt.ToString("dddd, d MMMM")
            });
            _lastMessageDate = messageDate;
        }
        _messages.Add(message);
        UpdateMediaStatusRefresh();
    }

    /// <summary>
    /// Updates the media status refresh.
    /// </summary>
    private void UpdateMediaStatusRefresh()
    {
        // A video counts as processing while StreamPlayable is false, with the kind compared
        // case-insensitively and dividers skipped; one such attachment keeps the timer running,
        // none stops it.
        var hasProcessingVideo = _messages
            .Where(message => !message.IsDateDivider)
            .SelectMany(message => message.Attachments)
            .Any(attachment => attachment.Kind.Equals("VIDEO", StringComparison.OrdinalIgnoreCase) && !attachment.StreamPlayable);
        if (hasProcessingVideo)
        {
            _mediaStatusTimer.Start();
        }
        else
        {
            _mediaStatusTimer.Stop();
        }
    }

    /// <summary>
    /// Refreshes media status.
    /// </summary>
    private async Task RefreshMediaStatusAsync()
    {
        // A tick that fires while the previous fetch is still awaiting returns here instead of
        // starting a second request.
        if (_refreshingMediaStatus)
        {
            return;
        }
        _refreshingMediaStatus = true;

        try
        {
            // The same call as the initial load, so only messages it returns get refreshed.
            var messages = await _client.GetMessagesAsync(_encodedUser, _conversation.Id, _token);
            foreach (var serverMessage in messages)
            {
                var existing = _messages.FirstOrDefault(item => item.Id == serverMessage.Id);
                // Only attachments of messages already in the list are replaced; messages in the
                // response that are not listed are not added here.
                if (existing is not null && serverMessage.Attachments.Count > 0)
                {
                    existing.Attachments = serverMessage.Attachments;
                }
            }
            // The notice check runs on the fresh attachments before the timer is re-evaluated.
            CloseVideoProcessingNoticeIfReady();
            UpdateMediaStatusRefresh();
        }
        catch
        {
            // Keep last known state when BCQ is temporarily unavailable.
        }
        finally
        {
            // Reset in finally so a failed fetch does not block every later tick.
            _refreshingMediaStatus = false;
        }
    }

    /// <summary>
    /// Close the processing notice when the watched video is ready.
    /// </summary>
    private void CloseVideoProcessingNoticeIfReady()
    {
        // Nothing to watch unless a notice is open and has a storage path.
        if (_videoProcessingNotice is null || string.IsNullOrWhiteSpace(_videoProcessingStoragePath))
        {
            return;
        }
        // Matches by storage path across all loaded attachments, so any message carrying that file
        // counts once it is playable.
        var ready = _messages
            .Where(message => !message.IsDateDivider)
            .SelectMany(message => message.Attachments)
            .Any(attachment => attachment.StoragePath == _videoProcessingStoragePath && attachment.StreamPlayable);
        if (ready)
        {
            // Closing raises the Closed handler set in Attachment_Click, which clears both the
            // notice and the watched path.
            _videoProcessingNotice.Close();
        }
    }

    /// <summary>
    /// Handles the MessageList ScrollChanged interaction.
    /// </summary>
    private async void MessageList_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged also fires when content changes; _isLoadingOlder keeps the inserts made by
        // a running load from starting another request at offset zero.
        if (e.VerticalOffset <= 0 && _hasMoreMessages && !_isLoadingOlder)
        {
            await LoadOlderMessagesAsync();
        }
    }

    /// <summary>
    /// Loads older messages async.
    /// </summary>
    private async Task LoadOlderMessagesAsync()
    {
        // The cursor is the smallest positive Id among real messages, not the first item in the
        // list; dividers are excluded.
        var oldest = _messages.Where(message => !message.IsDateDivider && message.Id > 0).OrderBy(message => message.Id).FirstOrDefault();
        if (oldest is null)
        {
            // With no real message there is no cursor, so nothing loads and _hasMoreMessages stays
            // true.
            return;
        }
        _isLoadingOlder = true;
        try
        {
            // The fourth argument passes the cursor id to the client to request messages before
            // it.
            var messages = await _client.GetMessagesAsync(_encodedUser, _conversation.Id, _token, oldest.Id);
            if (messages.Count == 0)
            {
                // An empty page ends paging for the rest of this window's life; later scrolls to
                // the top do nothing.
                _hasMoreMessages = false;
                return;
            }
            // Reversing and inserting each at index 0 keeps the page's order: a page a, b, c
            // inserts c, then b, then a, giving a, b, c above the existing items. These skip
            // AddMessage, so they get no date dividers and _lastMessageDate is not changed.
            foreach (var message in messages.Reverse())
            {
                if (message.IsDeleted)
                {
                    continue;
                }
                SetMessageOwner(message);
                _messages.Insert(0, message);
            }
            // Scrolls back to the message that was oldest before, keeping the view near where the
            // user was instead of at the new top.
            Dispatcher.BeginInvoke(() => MessageList.ScrollIntoView(oldest));
        }
        catch
        {
            // Keep loaded history if another older-message request fails.
        }
        finally
        {
            _isLoadingOlder = false;
        }
    }

    /// <summary>
    /// Creates dark button style.
    /// </summary>
    private static Style CreateDarkButtonStyle()
    {
        // The template is built in code: a Border bound to the button's Background, BorderBrush
        // and BorderThickness around a centered ContentPresenter whose margin is the button's
        // Padding.
        var template = new ControlTemplate(typeof(Button));
        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Control.BorderThicknessProperty));
        var content = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.MarginProperty, new System.Windows.TemplateBindingExtension(Control.PaddingProperty));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        // The hover trigger lives on the template, so while the mouse is over the button its
        // colors win over the style setters below.
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(53, 17, 38))));
        hover.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(255, 155, 203))));
        template.Triggers.Add(hover);
        // Default colors and the template; buttons with their own Background or BorderBrush set
        // locally keep those until hovered.
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(12, 9, 12))));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(255, 20, 147))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    /// <summary>
    /// Creates pink scroll bar style.
    /// </summary>
    private static Style CreatePinkScrollBarStyle()
    {
        // A 9-pixel-wide scroll bar style with a dark background and pink foreground.
        var style = new Style(typeof(System.Windows.Controls.Primitives.ScrollBar));
        style.Setters.Add(new Setter(WidthProperty, 9.0));
        style.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(12, 9, 12))));
        style.Setters.Add(new Setter(ForegroundProperty, new SolidColorBrush(Color.FromRgb(255, 20, 147))));
        return style;
    }

    /// <summary>
    /// Handles the ResizeGrip DragDelta interaction.
    /// </summary>
    private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Each drag delta resizes by the change, clamped to the minimum: Width 400, MinWidth 300
        // and a change of -150 gives 300, not 250.
        Width = Math.Max(MinWidth, Width + e.HorizontalChange);
        Height = Math.Max(MinHeight, Height + e.VerticalChange);
    }

    /// <summary>
    /// Sets the room connection state.
    /// </summary>
    private void SetRoomConnectionState(string title, string message, bool spinning)
    {
        // Always makes the overlay visible; only the successful load path hides it again.
        RoomConnectionOverlay.Visibility = Visibility.Visible;
        RoomConnectionTitle.Text = title;
        RoomConnectionText.Text = message;
        RoomConnectionSpinner.Visibility = spinning ? Visibility.Visible : Visibility.Collapsed;
        // Passing null removes the running animation from the angle, which stops the spinner;
        // spinning starts a 0 to 360 degree turn each second, repeated forever.
        RoomConnectionSpinnerRotation.BeginAnimation(
            System.Windows.Media.RotateTransform.AngleProperty,
            spinning
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                }
                : null);
    }

    /// <summary>
    /// Enables header drag.
    /// </summary>
    private void EnableHeaderDrag()
    {
        // The header is taken to be the DockPanel that holds RoomTitle; any other parent leaves
        // the header without dragging.
        if (RoomTitle.Parent is not DockPanel panel)
        {
            return;
        }
        // A transparent background makes the panel's empty areas hit-testable; with no background,
        // clicks there would not reach the panel.
        panel.Background = Brushes.Transparent;
        // The preview event lets the drag start before child elements handle the press.
        panel.PreviewMouseLeftButtonDown += Header_PreviewMouseLeftButtonDown;
    }

    /// <summary>
    /// Handles the Header PreviewMouseLeftButtonDown interaction.
    /// </summary>
    private void Header_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Presses on a button or anything inside one are left alone so the header buttons still
        // click.
        if (FindButtonAncestor(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            // DragMove throws unless the left button is down, hence the check first.
            DragMove();
        }
    }

    /// <summary>
    /// Finds button ancestor.
    /// </summary>
    private static Button? FindButtonAncestor(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is Button button)
            {
                return button;
            }
            // Steps to whatever PanelChrome.GetParent returns, ending at the first Button or when
            // it returns null.
            source = PanelChrome.GetParent(source);
        }
        return null;
    }

    /// <summary>
    /// Hides the live room label.
    /// </summary>
    private static void HideLiveRoomLabel(DependencyObject parent)
    {
        // Depth-first search for the exact text; return ends only the current call, so enclosing
        // calls go on to later siblings.
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            if (child is TextBlock { Text: "LIVE BCQ ROOM" } label)
            {
                label.Visibility = Visibility.Collapsed;
                return;
            }
            HideLiveRoomLabel(child);
        }
    }

    /// <summary>
    /// Moves the live room label into the header.
    /// </summary>
    private void MoveLiveRoomLabel()
    {
        // The label is found by exact text in depth-first order; the first match is used.
        var label = FindLiveRoomLabel(this);
        // The label must sit in a Panel so it can be removed from its Children, and the header
        // must be a DockPanel; otherwise it stays where it is.
        if (label?.Parent is not Panel source || RoomTitle.Parent is not DockPanel target)
        {
            return;
        }
        // Removing first is required because an element can have only one logical parent, and
        // adding it while still parented throws.
        source.Children.Remove(label);
        label.Margin = new Thickness(12, 2, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        target.Children.Add(label);
    }

    /// <summary>
    /// Styles the close button.
    /// </summary>
    private void StyleCloseButton()
    {
        // The close button is the first Button whose Content is the string X, found depth-first;
        // if none exists nothing is styled.
        var button = FindCloseButton(this);
        if (button is null)
        {
            return;
        }
        button.FontWeight = FontWeights.Bold;
        button.FontSize = 12;
        button.Width = 28;
        button.Height = 24;
    }

    /// <summary>
    /// Finds live room label.
    /// </summary>
    private static TextBlock? FindLiveRoomLabel(DependencyObject parent)
    {
        // Pre-order depth-first search that returns the first TextBlock with exactly this text, or
        // null.
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            if (child is TextBlock { Text: "LIVE BCQ ROOM" } label)
            {
                return label;
            }
            var nested = FindLiveRoomLabel(child);
            if (nested is not null)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds close button.
    /// </summary>
    private static Button? FindCloseButton(DependencyObject parent)
    {
        // Same search shape as FindLiveRoomLabel, matching a Button whose Content is the string X.
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            if (child is Button { Content: "X" } button)
            {
                return button;
            }
            var nested = FindCloseButton(child);
            if (nested is not null)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Handles the Send Click interaction.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // The handler awaits, so without this guard a second click could start a parallel send.
        if (_sending)
        {
            return;
        }

        var text = ComposeTextBox.Text.Trim();
        // Text is trimmed; a send with empty text goes ahead only when files are selected.
        if (string.IsNullOrWhiteSpace(text) && _selectedAttachmentPaths.Count == 0)
        {
            return;
        }

        _sending = true;
        var uploading = false;
        try
        {
            // Inputs stay locked for the whole send; the finally block unlocks them even after a
            // failure.
            AttachmentButton.IsEnabled = false;
            RemoveAttachmentButton.IsEnabled = false;
            ComposeTextBox.IsReadOnly = true;
            if (_selectedAttachmentPaths.Count > 0)
            {
                uploading = true;
                UploadStatusText.Visibility = Visibility.Visible;
                // Resumes after a failed attempt: with three files selected and two uploaded
                // before the third failed, index starts at 2 and only the third file is uploaded.
                var uploaded = _uploadedAttachments?.ToList() ?? new List<BcqAttachment>();
                var index = uploaded.Count;
                while (index < _selectedAttachmentPaths.Count)
                {
                    var path = _selectedAttachmentPaths[index];
                    var fileName = Path.GetFileName(path);
                    var uploadNumber = index + 1;
                    // Once all bytes are sent, progress reports stop while the server stores the
                    // file, so this per-file timer re-renders the elapsed time once a second.
                    var storageTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    var storageStopwatch = new System.Diagnostics.Stopwatch();
                    storageTimer.Tick += (_, _) => UploadStatusText.Text =
                        $"Saving file {uploadNumber} of {_selectedAttachmentPaths.Count} to secure storage... {storageStopwatch.Elapsed:mm\\:ss}";
                    // Progress posts its callbacks to the UI context captured here, so a report
                    // can arrive after the loop has moved on; the uploading check drops those.
                    var progress = new Progress<BcqUploadProgress>(value =>
                    {
                        if (!uploading)
                        {
                            return;
                        }
                        UploadStatusText.Visibility = Visibility.Visible;
                        // When uploaded equals total, the message switches to the storage stage
                        // and the clock starts only once.
                        if (value.UploadedBytes == value.TotalBytes)
                        {
                            if (!storageStopwatch.IsRunning)
                            {
                                storageStopwatch.Start();
                                storageTimer.Start();
                            }
                            UploadStatusText.Text =
                                $"Saving file {uploadNumber} of {_selectedAttachmentPaths.Count} to secure storage... {storageStopwatch.Elapsed:mm\\:ss}";
                            return;
                        }
                        // Example: 5242880 of 10485760 bytes shows 5.0 / 10.0 MB (50%); the
                        // percentage uses integer division, so it rounds down.
                        UploadStatusText.Text =
                            $"Uploading {uploadNumber} of {_selectedAttachmentPaths.Count}: {fileName} " +
                            $"{value.UploadedBytes / 1048576.0:F1} / {value.TotalBytes / 1048576.0:F1} MB " +
                            $"({value.UploadedBytes * 100 / value.TotalBytes}%)";
                    });
                    UploadStatusText.Text = $"Preparing file {uploadNumber} of {_selectedAttachmentPaths.Count}: {fileName}";
                    try
                    {
                        // The single allow-download choice from the chooser is sent with each
                        // file.
                        var finalized = await _client.UploadAttachmentAsync(_encodedUser, _conversation.Id, path, _token, _attachmentAllowDownload, progress);
                        uploaded.AddRange(finalized);
                    }
                    finally
                    {
                        // Stopped in finally so a failed upload does not leave the timer rewriting
                        // the status text.
                        storageTimer.Stop();
                    }
                    // Saved after each file so a later failure keeps this progress for the retry.
                    _uploadedAttachments = uploaded.ToList();
                    index++;
                }
                uploading = false;
            }
            // With no selected paths, any leftover uploads are ignored and an empty list is sent.
            IReadOnlyList<BcqAttachment> attachments = _selectedAttachmentPaths.Count == 0
                ? Array.Empty<BcqAttachment>()
                : _uploadedAttachments ?? Array.Empty<BcqAttachment>();
            if (attachments.Count > 0)
            {
                UploadStatusText.Visibility = Visibility.Visible;
                UploadStatusText.Text = "Sending message...";
            }
            var response = await _client.SendMessageAsync(_encodedUser, _conversation.Id, text, _token, attachments);
            // Only after a successful send is the compose state reset, including the download flag
            // and the attachment button's look, matching RemoveAttachment_Click.
            ComposeTextBox.Clear();
            _selectedAttachmentPaths.Clear();
            _uploadedAttachments = null;
            PendingAttachmentRow.Visibility = Visibility.Collapsed;
            _attachmentAllowDownload = true;
            AttachmentButton.Background = new SolidColorBrush(Color.FromRgb(12, 9, 12));
            AttachmentButton.ToolTip = "Choose a file to attach";
            UploadStatusText.Visibility = Visibility.Collapsed;
            // The sent message goes through ReceiveMessage, which skips it if a server event
            // already added the same id.
            if (response.Message is not null)
            {
                ReceiveMessage(response.Message);
            }
        }
        catch (Exception ex)
        {
            UploadStatusText.Visibility = Visibility.Visible;
            // uploading is still true only when the failure came from the upload loop; paths and
            // finished uploads are kept so the next Send retries from there.
            UploadStatusText.Text = (uploading ? "Upload" : "Send") + " failed: " + ex.Message;
        }
        finally
        {
            uploading = false;
            AttachmentButton.IsEnabled = true;
            RemoveAttachmentButton.IsEnabled = true;
            ComposeTextBox.IsReadOnly = false;
            _sending = false;
        }
    }

    /// <summary>
    /// Handles the Like Click interaction.
    /// </summary>
    private async void Like_Click(object sender, RoutedEventArgs e)
    {
        // The message comes from the button's Tag; messages with CanLike false are ignored.
        if (sender is not Button button || button.Tag is not BcqMessage message || !message.CanLike)
        {
            return;
        }

        // Disabled during the request so repeated clicks cannot send overlapping toggles.
        button.IsEnabled = false;
        try
        {
            var response = await _client.ToggleMessageLikeAsync(_encodedUser, _conversation.Id, message.Id, _token);
            if (response.Message is not null)
            {
                // The server's copy is merged through UpdateMessage, which takes its like count
                // and liked flag.
                UpdateMessage(response.Message);
            }
        }
        catch
        {
            // The next room refresh or event will reconcile state with the server.
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Handles the MessageOptions Click interaction.
    /// </summary>
    private void MessageOptions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not BcqMessage message)
        {
            return;
        }
        // A new menu is built on every click and attached to the button just before opening.
        var menu = new ContextMenu
        {
            Background = new SolidColorBrush(Color.FromRgb(21, 7, 17)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 20, 147)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        // This template replaces the default menu chrome with a Border bound to the menu's colors
        // and padding around an ItemsPresenter.
        var menuTemplate = new ControlTemplate(typeof(ContextMenu));
        var menuBorder = new System.Windows.FrameworkElementFactory(typeof(Border));
        menuBorder.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        menuBorder.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
        menuBorder.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Control.BorderThicknessProperty));
        menuBorder.SetValue(Border.PaddingProperty, new System.Windows.TemplateBindingExtension(Control.PaddingProperty));
        menuBorder.AppendChild(new System.Windows.FrameworkElementFactory(typeof(ItemsPresenter)));
        menuTemplate.VisualTree = menuBorder;
        menu.Template = menuTemplate;

        // Each item gets its own template: a ContentPresenter showing the Header inside a Border
        // whose background changes while the item is highlighted.
        void AddItem(string label, Action action)
        {
            var item = new MenuItem
            {
                Header = label,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 155, 203)),
                FontSize = 11,
                Padding = new Thickness(10, 7, 10, 7)
            };
            var itemTemplate = new ControlTemplate(typeof(MenuItem));
            var itemBorder = new System.Windows.FrameworkElementFactory(typeof(Border));
            itemBorder.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
            var itemContent = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            itemContent.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            itemContent.SetValue(FrameworkElement.MarginProperty, new System.Windows.TemplateBindingExtension(Control.PaddingProperty));
            itemBorder.AppendChild(itemContent);
            itemTemplate.VisualTree = itemBorder;
            var hover = new Trigger { Property = MenuItem.IsHighlightedProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(70, 15, 44))));
            itemTemplate.Triggers.Add(hover);
            item.Template = itemTemplate;
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // Contact actions appear only for other users' messages with a positive BcqNumber, and
        // only when the owner window is a BcqWindow.
        if (!message.IsOwnMessage && message.SenderIdentity?.BcqNumber > 0 && Owner is BcqWindow home)
        {
            AddItem("Direct chat", () => home.OpenMessageDirectAsync(message));
            AddItem("Add to contacts", () => home.AddMessageContact(message));
            AddItem("Block direct messages", () => home.BlockMessageUser(message));
        }
        if (message.IsOwnMessage)
        {
            // Deleting goes through a confirmation window, which is given DeleteMessageAsync to
            // run for this message.
            AddItem("Delete message", () =>
                new AccessNoticeWindow("DELETE MESSAGE", "Your message", "Delete this message for everyone?", "Delete", () => DeleteMessageAsync(message), true) { Owner = this }.ShowDialog());
        }
        // With no applicable actions no menu opens at all.
        if (menu.Items.Count == 0)
        {
            return;
        }
        button.ContextMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Deletes message async.
    /// </summary>
    private async Task DeleteMessageAsync(BcqMessage message)
    {
        try
        {
            // The message is removed locally only after the server call succeeds; on failure it
            // stays and a modal notice is shown.
            await _client.DeleteMessageAsync(_encodedUser, _conversation.Id, message.Id, _token);
            _messages.Remove(message);
        }
        catch
        {
            new AccessNoticeWindow("DELETE FAILED", "Message kept", "The message could not be deleted. Please try again.", "OK", () => { }, true) { Owner = this }.ShowDialog();
        }
    }

    /// <summary>
    /// Handles the ChooseAttachment Click interaction.
    /// </summary>
    private void ChooseAttachment_Click(object sender, RoutedEventArgs e)
    {
        // The chooser opens with no preselected paths and is modal, so nothing changes unless it
        // returns true.
        var chooser = new BcqAttachmentWindow(Array.Empty<string>(), true) { Owner = this };
        if (chooser.ShowDialog() != true)
        {
            return;
        }

        // A new choice replaces the earlier selection and discards uploads from a failed send,
        // since those belonged to the old files.
        _selectedAttachmentPaths.Clear();
        _selectedAttachmentPaths.AddRange(chooser.SelectedPaths);
        _uploadedAttachments = null;
        // One download setting applies to every chosen file.
        _attachmentAllowDownload = chooser.AllowDownload;
        AttachmentButton.Background = new SolidColorBrush(Color.FromRgb(53, 17, 38));
        // One file gives Attached: 1 file; three give Attached: 3 files.
        AttachmentButton.ToolTip = $"Attached: {_selectedAttachmentPaths.Count} file{(_selectedAttachmentPaths.Count == 1 ? "" : "s")}";
        PendingAttachmentText.Text = string.Join(Environment.NewLine, _selectedAttachmentPaths
            .Select(path => $"{Path.GetFileName(path)} | Downloads {(_attachmentAllowDownload ? "on" : "off")}"));
        PendingAttachmentText.ToolTip = PendingAttachmentText.Text;
        PendingAttachmentRow.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Handles the RemoveAttachment Click interaction.
    /// </summary>
    private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        // Ignored during a send, because the upload loop reads the selected paths by index while
        // it runs.
        if (_sending)
        {
            return;
        }

        _selectedAttachmentPaths.Clear();
        _uploadedAttachments = null;
        _attachmentAllowDownload = true;
        PendingAttachmentRow.Visibility = Visibility.Collapsed;
        UploadStatusText.Visibility = Visibility.Collapsed;
        AttachmentButton.Background = new SolidColorBrush(Color.FromRgb(12, 9, 12));
        AttachmentButton.ToolTip = "Choose a file to attach";
    }

    /// <summary>
    /// Handles the Attachment Click interaction.
    /// </summary>
    private void Attachment_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries the attachment; anything else is ignored.
        if ((sender as FrameworkElement)?.Tag is not BcqAttachment attachment)
        {
            return;
        }

        // Images and videos open in windows inside the app, with kinds compared
        // case-insensitively; any other kind is opened from its URL.
        if (attachment.Kind.Equals("IMAGE", StringComparison.OrdinalIgnoreCase))
        {
            new BcqImageViewerWindow(attachment) { Owner = this }.Show();
            return;
        }

        if (attachment.Kind.Equals("VIDEO", StringComparison.OrdinalIgnoreCase))
        {
            if (!attachment.StreamPlayable)
            {
                // Any earlier notice is closed so only one processing notice is tracked.
                _videoProcessingNotice?.Close();
                _videoProcessingStoragePath = attachment.StoragePath;
                _videoProcessingNotice = new AccessNoticeWindow(
                    "VIDEO PROCESSING",
                    attachment.FileName ?? "Video",
                    "Bunny is processing this video. This window will close when it is ready to play.",
                    "",
                    null,
                    true)
                { Owner = this };
                // Clearing both fields when the notice closes, whether by the user or by the
                // refresh, stops CloseVideoProcessingNoticeIfReady from checking it again.
                _videoProcessingNotice.Closed += (_, _) =>
                {
                    _videoProcessingNotice = null;
                    _videoProcessingStoragePath = null;
                };
                // Shown non-modally so the refresh timer can close it once the video is playable.
                _videoProcessingNotice.Show();
                return;
            }
            new BcqVideoViewerWindow(attachment) { Owner = this }.Show();
            return;
        }

        // Only absolute http or https URLs are handed to the shell; anything else does nothing.
        if (Uri.TryCreate(attachment.OpenUrl, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Handles the close click interaction.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Hiding keeps the window, its messages and its timer, so the same instance can be shown
        // again.
        Hide();
    }

    /// <summary>
    /// Handles the Window MouseLeftButtonDown interaction.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Same rule as the header handler, for presses anywhere in the window: button presses are
        // skipped, and DragMove runs only while the left button is down.
        if (FindButtonAncestor(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
